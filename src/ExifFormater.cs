/*
 * Rewrites the EXIF properties of an image file in place from a map of tag ids to format entries.
 * formatImageExif loads the image, then updates, deletes or adds property items according to each
 * entry's method. It saves the result twice through the JPEG encoder with opposite rotations into
 * temp files, replaces the original file, and restores its creation time, write time and
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.IO;
using System.Drawing.Imaging;

namespace ExifWork {
    public class ExifFormater {

        /// <summary>
        /// Searches the installed encoders one by one for the MIME type and returns null when none
        /// matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType) {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j) {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        public static void formatImageExif(string imageFileName, Dictionary<int, ExifFormatEntry> formatInfo, bool removeUnappointed) {

            Image image = null;

            // Captured before loading, because replacing the file would otherwise reset them.
            DateTime dateTimeCreated = File.GetCreationTime(imageFileName);
            DateTime dateTimeModified = File.GetLastWriteTime(imageFileName);
            FileAttributes fileAttributes = File.GetAttributes(imageFileName);

            try {
                image = Image.FromFile(imageFileName);
            }
            catch {}

            // A file that cannot be loaded as an image is skipped silently, since the load error
            // is swallowed.
            if (image == null) { return; }

            PropertyItem[] items = image.PropertyItems;

            // Only the method field decides the action; isEnabled is not read here. Tags in the
            // map marked KEEP or ADD are left as they are, and with removeUnappointed set, tags
            // absent from the map are removed.
            for (int i = 0; i < items.Length; ++i) {
                PropertyItem item = items[i];
                if (formatInfo.ContainsKey(item.Id)) {
                    var f = formatInfo[item.Id];
                    if (f.method == ExifFormatEntry.FormatMethod.UPDATE) {
                        item.Type = f.exifType;
                        item.Len = f.exifValue.Length;
                        item.Value = f.exifValue;
                        image.SetPropertyItem(item);
                    }
                    if (f.method == ExifFormatEntry.FormatMethod.DELETE) {
                        image.RemovePropertyItem(item.Id);
                    }
                }
                else if (removeUnappointed) {
                    image.RemovePropertyItem(item.Id);
                }
            }

            // PropertyItem has no public constructor, so an existing item is reused as a template
            // and rewritten for each ADD entry; an image with no properties gets none of the
            // additions.
            PropertyItem newItem = items.Length > 0 ? items[0] : null;
            foreach (var fi in formatInfo.Values) {
                if (fi.method != ExifFormatEntry.FormatMethod.ADD || newItem == null) { continue; }
                newItem.Id = fi.exifId;
                newItem.Type = fi.exifType;
                newItem.Len = fi.exifValue.Length;
                newItem.Value = fi.exifValue;
                image.SetPropertyItem(newItem);
            }
            
            string tempFileName = System.IO.Path.GetTempFileName();
            // The second save goes here, so the original is replaced only after both saves succeed.
            string savedFileName = System.IO.Path.GetTempFileName();

            try {
                var enc = System.Drawing.Imaging.Encoder.Transformation;
                EncoderParameters encoderParameters = new EncoderParameters(1);

                EncoderParameter encoderParameter;
                ImageCodecInfo jpgEncoder = GetEncoderInfo("image/jpeg");

                // The 90 and 270 degree rotations cancel each other, so the final file keeps its
                // original orientation.
                encoderParameter = new EncoderParameter(enc, (long)EncoderValue.TransformRotate90);
                encoderParameters.Param[0] = encoderParameter;
                image.Save(tempFileName, jpgEncoder, encoderParameters);

                // Image.FromFile keeps its file locked until the image is disposed, so the image
                // is released before the temp file is reopened and before the original is deleted.
                image.Dispose();
                image = null;
                GC.Collect();

                image = Image.FromFile(tempFileName);

                encoderParameter = new EncoderParameter(enc, (long)EncoderValue.TransformRotate270);
                encoderParameters.Param[0] = encoderParameter;
                image.Save(savedFileName, jpgEncoder, encoderParameters);

                image.Dispose();
                image = null;
                GC.Collect();

                // Removed first so the copy can write under the original name.
                File.Delete(imageFileName);
                File.Copy(savedFileName, imageFileName);

                File.SetCreationTime(imageFileName, dateTimeCreated);
                File.SetLastWriteTime(imageFileName, dateTimeModified);
                File.SetAttributes(imageFileName, fileAttributes);
            }
            finally {
                // A failed save leaves the image open; the temp files can only go once it is disposed.
                if (image != null) { image.Dispose(); }
                File.Delete(tempFileName);
                File.Delete(savedFileName);
            }
    
        }
    }
}
