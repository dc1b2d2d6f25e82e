/*
 * Runs ExifFormater.formatImageExif on real files in the temp folder: a JPEG with a metadata
 * segment built by hand, a file that is not an image, and a PNG that the JPEG encoder rejects. The
 * tests check that the rewritten file is still a JPEG of the same size with its last-write time
 * unchanged, that a non-image is left byte for byte, and that a failed save keeps the original and
 * leaves no new temp files behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace ExifWork.Tests {
    public class ExifFormaterTests {

        // A small JPEG with an APP1 segment holding one IFD: Make "AB" and Orientation 1.
        static void writeJpegWithExif(string path) {
            byte[] jpeg;
            // GDI+ encodes a blank bitmap to give a valid JPEG, and the segment is spliced in
            // after its first two bytes.
            using (var bitmap = new Bitmap(16, 8))
            using (var stream = new MemoryStream()) {
                bitmap.Save(stream, ImageFormat.Jpeg);
                jpeg = stream.ToArray();
            }
            byte[] tiff = {
                0x49, 0x49, 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00, 0x02, 0x00,
                0x0F, 0x01, 0x02, 0x00, 0x03, 0x00, 0x00, 0x00, 0x41, 0x42, 0x00, 0x00,
                0x12, 0x01, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00
            };
            byte[] exif = new byte[] { 0x45, 0x78, 0x69, 0x66, 0x00, 0x00 }.Concat(tiff).ToArray();
            // The length field counts its own two bytes plus the payload but not the marker, and
            // is stored high byte first.
            int length = exif.Length + 2;
            byte[] app1 = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(exif).ToArray();
            File.WriteAllBytes(path, jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray());
        }

        [Fact]
        public void formatImageExif_rewritesJpegAndRestoresItsTime() {
            string path = Path.GetTempFileName();
            writeJpegWithExif(path);
            DateTime modified = new DateTime(2020, 1, 2, 3, 4, 5);
            // A fixed timestamp lets the final assert tell whether the write time was restored
            // after the rewrite.
            File.SetLastWriteTime(path, modified);
            using (var image = Image.FromFile(path)) {
                // Confirms GDI+ reads tag 271 from the inserted segment, so the test really starts
                // from a file that has metadata.
                Assert.Contains(image.PropertyItems, p => p.Id == 271);
            }
            // Uses one rule of each kind, keyed by tag id; the asserts check only format, size and
            // time, not the resulting tags.
            var rules = new Dictionary<int, ExifFormatEntry> {
                { 271, new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.UPDATE, 271, 2, Exif.string2Value(Exif.DataType.ASCII, "XY")) },
                { 274, new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.DELETE, 274) },
                { 305, new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.ADD, 305, 2, Exif.string2Value(Exif.DataType.ASCII, "Z")) }
            };

            ExifFormater.formatImageExif(path, rules, true);

            // Image.FromFile holds the file until it is disposed, so the using block must end
            // before the time is read and the file deleted.
            using (var image = Image.FromFile(path)) {
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(16, 8), image.Size);
            }
            Assert.Equal(modified, File.GetLastWriteTime(path));
            File.Delete(path);
        }

        [Fact]
        public void formatImageExif_leavesFileThatIsNoImage() {
            string path = Path.GetTempFileName();
            byte[] text = { 0x6E, 0x6F, 0x20, 0x69, 0x6D, 0x61, 0x67, 0x65 };
            File.WriteAllBytes(path, text);

            ExifFormater.formatImageExif(path, new Dictionary<int, ExifFormatEntry>(), true);

            Assert.Equal(text, File.ReadAllBytes(path));
            File.Delete(path);
        }

        [Fact]
        public void formatImageExif_failedSaveKeepsFileAndLeavesNoTempFile() {
            // The JPEG encoder refuses an image wider than 65500 pixels.
            string path = Path.GetTempFileName();
            // The 70000-pixel width is over the encoder limit stated above; saving as PNG still
            // works.
            using (var bitmap = new Bitmap(70000, 1)) {
                bitmap.Save(path, ImageFormat.Png);
            }
            byte[] png = File.ReadAllBytes(path);
            // A sorted snapshot of the names that GetTempFileName creates, compared after the call
            // to show no temp file was left.
            var tempFiles = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").OrderBy(f => f);

            // ThrowsAny accepts any exception type, derived ones included.
            Assert.ThrowsAny<Exception>(() => ExifFormater.formatImageExif(path, new Dictionary<int, ExifFormatEntry>(), true));

            Assert.Equal(png, File.ReadAllBytes(path));
            Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").OrderBy(f => f));
            File.Delete(path);
        }
    }
}
