/*
 * Checks how ExifFormatEntry handles text: setting exifValueStr and reading it back for each data
 * type, the bytes it stores in exifValue, and the text exifName gives for known and unknown tag
 * ids.
 */
using System;
using Xunit;

namespace ExifWork.Tests {
    public class ExifFormatEntryTests {

        /// <summary>
        /// Tag 271 with an empty starting value; only the type differs between cases.
        /// </summary>
        static ExifFormatEntry rule(Exif.DataType type) {
            return new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.UPDATE, 271, (short)type, new byte[0]);
        }

        /// <summary>
        /// Each text is already in the form value2String produces, with ", " separators and
        /// uppercase hex, so it must come back unchanged. The ASCII case contains ", " and must
        /// stay whole because ASCII is not split, and code 6 has no member, so it exercises the hex
        /// fallback.
        /// </summary>
        [Theory]
        [InlineData(Exif.DataType.BYTE, "1, 255")]
        [InlineData(Exif.DataType.ASCII, "Canon, EOS")]
        [InlineData(Exif.DataType.SHORT, "65535")]
        [InlineData(Exif.DataType.LONG, "4294967295")]
        [InlineData(Exif.DataType.RATIONAL, "72/1, 1/3")]
        [InlineData(Exif.DataType.UNDEFINED, "30, 32, 33, 30")]
        [InlineData(Exif.DataType.SLONG, "-7")]
        [InlineData(Exif.DataType.SRATIONAL, "-1/3")]
        [InlineData((Exif.DataType)6, "FF")]
        public void exifValueStr_comesBackAsSet(Exif.DataType type, string text) {
            var entry = rule(type);
            entry.exifValueStr = text;
            Assert.Equal(text, entry.exifValueStr);
        }

        [Fact]
        public void exifValueStr_writesLittleEndianBytes() {
            var entry = rule(Exif.DataType.ASCII);
            entry.exifValueStr = "AB";
            Assert.Equal(new byte[] { 0x41, 0x42, 0x00 }, entry.exifValue);

            entry = rule(Exif.DataType.SHORT);
            entry.exifValueStr = "1, 258";
            // Each SHORT is stored low byte first: 258 becomes 2, 1.
            Assert.Equal(new byte[] { 1, 0, 2, 1 }, entry.exifValue);

            entry = rule(Exif.DataType.SRATIONAL);
            entry.exifValueStr = "-1/2";
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 2, 0, 0, 0 }, entry.exifValue);

            entry = rule(Exif.DataType.LONG);
            // Empty text gives no bytes, while non-numeric text for LONG raises FormatException.
            entry.exifValueStr = "";
            Assert.Empty(entry.exifValue);
            Assert.Throws<FormatException>(() => entry.exifValueStr = "x");
        }

        [Fact]
        public void exifName_namesKnownIdsAndBracesUnknownOnes() {
            Assert.Equal("EquipMake", new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.KEEP, 271).exifName);
            // 37510 has no TagId member, so the name is the number in braces.
            Assert.Equal("{37510}", new ExifFormatEntry(true, ExifFormatEntry.FormatMethod.KEEP, 37510).exifName);
        }
    }
}
