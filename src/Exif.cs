/*
 * Names the numeric property types and tag ids of GDI+ PropertyItem, and turns a property's raw
 * bytes into editable text and back. value2String cuts the byte array into fixed-size values by
 * valueSize, formats each with oneValue2String and joins them with ", ". string2Value splits text
 * on commas and spaces, parses each piece with string2OneValue and concatenates the bytes, so for
 * well-formed input the two are inverses. ASCII skips the per-value path and is handled as one
 * NUL-terminated string. Multi-byte values go through BitConverter, so byte order is the
 * machine's, which the tests expect to be little-endian.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExifWork {
    /// <summary>
    /// The property types and tag ids of GDI+'s PropertyItem, and the text shown for a value.
    /// </summary>
    public static class Exif {

        /// <summary>
        /// Values are the type codes stored in PropertyItem.Type as a short; any code not listed
        /// here, such as 6, falls to the default branches below and is handled as single bytes in
        /// hex.
        /// </summary>
        public enum DataType : short {
            BYTE = 1, ASCII = 2, SHORT = 3, LONG = 4, RATIONAL = 5, UNDEFINED = 7, SLONG = 9, SRATIONAL = 10
        };
        /// <summary>
        /// Every DataType member, in ascending code order.
        /// </summary>
        public static DataType[] allTypes = {
            DataType.BYTE, DataType.ASCII, DataType.SHORT, DataType.LONG,
            DataType.RATIONAL, DataType.UNDEFINED, DataType.SLONG, DataType.SRATIONAL
        };

        /// <summary>
        /// Member names are the display names: id2Name is built from them, so renaming a member
        /// changes the text shown for that tag.
        /// </summary>
        public enum TagId {
            GpsVer = 0x0000, GpsLatitudeRef = 0x0001, GpsLatitude = 0x0002, GpsLongitudeRef = 0x0003,
            GpsLongitude = 0x0004, GpsAltitudeRef = 0x0005, GpsAltitude = 0x0006, GpsGpsTime = 0x0007,
            GpsGpsSatellites = 0x0008, GpsGpsStatus = 0x0009, GpsGpsMeasureMode = 0x000A, GpsGpsDop = 0x000B,
            GpsSpeedRef = 0x000C, GpsSpeed = 0x000D, GpsTrackRef = 0x000E, GpsTrack = 0x000F,
            GpsImgDirRef = 0x0010, GpsImgDir = 0x0011, GpsMapDatum = 0x0012, GpsDestLatRef = 0x0013,
            GpsDestLat = 0x0014, GpsDestLongRef = 0x0015, GpsDestLong = 0x0016, GpsDestBearRef = 0x0017,
            GpsDestBear = 0x0018, GpsDestDistRef = 0x0019, GpsDestDist = 0x001A,

            NewSubfileType = 0x00FE, SubfileType = 0x00FF, ImageWidth = 0x0100, ImageHeight = 0x0101,
            BitsPerSample = 0x0102, Compression = 0x0103, PhotometricInterp = 0x0106, ThreshHolding = 0x0107,
            CellWidth = 0x0108, CellHeight = 0x0109, FillOrder = 0x010A, DocumentName = 0x010D,
            ImageDescription = 0x010E, EquipMake = 0x010F, EquipModel = 0x0110, StripOffsets = 0x0111,
            Orientation = 0x0112, SamplesPerPixel = 0x0115, RowsPerStrip = 0x0116, StripBytesCount = 0x0117,
            MinSampleValue = 0x0118, MaxSampleValue = 0x0119, XResolution = 0x011A, YResolution = 0x011B,
            PlanarConfig = 0x011C, PageName = 0x011D, XPosition = 0x011E, YPosition = 0x011F,
            FreeOffset = 0x0120, FreeByteCounts = 0x0121, GrayResponseUnit = 0x0122, GrayResponseCurve = 0x0123,
            T4Option = 0x0124, T6Option = 0x0125, ResolutionUnit = 0x0128, PageNumber = 0x0129,
            TransferFunction = 0x012D, SoftwareUsed = 0x0131, DateTime = 0x0132, Artist = 0x013B,
            HostComputer = 0x013C, Predictor = 0x013D, WhitePoint = 0x013E, PrimaryChromaticities = 0x013F,
            ColorMap = 0x0140, HalftoneHints = 0x0141, TileWidth = 0x0142, TileLength = 0x0143,
            TileOffset = 0x0144, TileByteCounts = 0x0145, InkSet = 0x014C, InkNames = 0x014D,
            NumberOfInks = 0x014E, DotRange = 0x0150, TargetPrinter = 0x0151, ExtraSamples = 0x0152,
            SampleFormat = 0x0153, SMinSampleValue = 0x0154, SMaxSampleValue = 0x0155, TransferRange = 0x0156,
            JPEGProc = 0x0200, JPEGInterFormat = 0x0201, JPEGInterLength = 0x0202, JPEGRestartInterval = 0x0203,
            JPEGLosslessPredictors = 0x0205, JPEGPointTransforms = 0x0206, JPEGQTables = 0x0207, JPEGDCTables = 0x0208,
            JPEGACTables = 0x0209, YCbCrCoefficients = 0x0211, YCbCrSubsampling = 0x0212, YCbCrPositioning = 0x0213,
            REFBlackWhite = 0x0214, Gamma = 0x0301, ICCProfileDescriptor = 0x0302, SRGBRenderingIntent = 0x0303,
            ImageTitle = 0x0320, Copyright = 0x8298, ICCProfile = 0x8773, ExifIFD = 0x8769, GpsIFD = 0x8825,

            ThumbnailData = 0x501B, ThumbnailImageWidth = 0x5020, ThumbnailImageHeight = 0x5021,
            ThumbnailBitsPerSample = 0x5022, ThumbnailCompression = 0x5023, ThumbnailPhotometricInterp = 0x5024,
            ThumbnailImageDescription = 0x5025, ThumbnailEquipMake = 0x5026, ThumbnailEquipModel = 0x5027,
            ThumbnailStripOffsets = 0x5028, ThumbnailOrientation = 0x5029, ThumbnailSamplesPerPixel = 0x502A,
            ThumbnailRowsPerStrip = 0x502B, ThumbnailStripBytesCount = 0x502C, ThumbnailResolutionX = 0x502D,
            ThumbnailResolutionY = 0x502E, ThumbnailPlanarConfig = 0x502F, ThumbnailResolutionUnit = 0x5030,
            ThumbnailTransferFunction = 0x5031, ThumbnailSoftwareUsed = 0x5032, ThumbnailDateTime = 0x5033,
            ThumbnailArtist = 0x5034, ThumbnailWhitePoint = 0x5035, ThumbnailPrimaryChromaticities = 0x5036,
            ThumbnailYCbCrCoefficients = 0x5037, ThumbnailYCbCrSubsampling = 0x5038, ThumbnailYCbCrPositioning = 0x5039,
            ThumbnailRefBlackWhite = 0x503A, ThumbnailCopyRight = 0x503B, LuminanceTable = 0x5090, ChrominanceTable = 0x5091,

            ExifExposureTime = 0x829A, ExifFNumber = 0x829D, ExifExposureProg = 0x8822, ExifSpectralSense = 0x8824,
            ExifISOSpeed = 0x8827, ExifOECF = 0x8828, ExifVer = 0x9000, ExifDTOrig = 0x9003,
            ExifDTDigitized = 0x9004, ExifCompConfig = 0x9101, ExifCompBPP = 0x9102, ExifShutterSpeed = 0x9201,
            ExifAperture = 0x9202, ExifBrightness = 0x9203, ExifExposureBias = 0x9204, ExifMaxAperture = 0x9205,
            ExifSubjectDist = 0x9206, ExifMeteringMode = 0x9207, ExifLightSource = 0x9208, ExifFlash = 0x9209,
            ExifFocalLength = 0x920A, ExifMakerNote = 0x927C, ExifDTSubsec = 0x9290, ExifDTOrigSS = 0x9291,
            ExifDTDigSS = 0x9292, ExifFPXVer = 0xA000, ExifColorSpace = 0xA001, ExifPixXDim = 0xA002,
            ExifPixYDim = 0xA003, ExifRelatedWav = 0xA004, ExifInterop = 0xA005, ExifFlashEnergy = 0xA20B,
            ExifSpatialFR = 0xA20C, ExifFocalXRes = 0xA20E, ExifFocalYRes = 0xA20F, ExifFocalResUnit = 0xA210,
            ExifSubjectLoc = 0xA214, ExifExposureIndex = 0xA215, ExifSensingMethod = 0xA217, ExifFileSource = 0xA300,
            ExifSceneType = 0xA301, ExifCfaPattern = 0xA302
        };
        /// <summary>
        /// ToDictionary throws on a repeated key, so each TagId value must stay distinct; an alias
        /// sharing a value would make the class fail to initialize. Example: 271 maps to
        /// "EquipMake".
        /// </summary>
        public static Dictionary<int, string> id2Name =
            Enum.GetValues(typeof(TagId)).Cast<TagId>().ToDictionary(t => (int)t, t => t.ToString());

        /// <summary>
        /// For a code with no member, such as 6, Enum.ToString gives the number itself, "6".
        /// </summary>
        public static string type2Name(DataType type) {
            return type.ToString();
        }

        /// <summary>
        /// Bytes a single value of the type takes. UNDEFINED and unknown types are single bytes shown in hex.
        /// </summary>
        static int valueSize(DataType type) {
            // BYTE, ASCII, UNDEFINED and any unlisted code fall through to a size of 1.
            switch (type) {
                case DataType.SHORT: return 2;
                case DataType.LONG: case DataType.SLONG: return 4;
                case DataType.RATIONAL: case DataType.SRATIONAL: return 8;
            }
            return 1;
        }

        /// <summary>
        /// Reads one value starting at offset i; the caller must leave at least valueSize(type)
        /// bytes from i. A rational is two 4-byte halves, numerator then denominator, so the bytes
        /// of 72 and 1 give "72/1". The fallback writes one byte as two uppercase hex digits, so
        /// 255 gives "FF".
        /// </summary>
        static string oneValue2String(DataType type, byte[] value, int i) {
            switch (type) {
                case DataType.BYTE: return value[i].ToString();
                case DataType.SHORT: return BitConverter.ToUInt16(value, i).ToString();
                case DataType.LONG: return BitConverter.ToUInt32(value, i).ToString();
                case DataType.SLONG: return BitConverter.ToInt32(value, i).ToString();
                case DataType.RATIONAL: return oneValue2String(DataType.LONG, value, i) + "/" + oneValue2String(DataType.LONG, value, i + 4);
                case DataType.SRATIONAL: return oneValue2String(DataType.SLONG, value, i) + "/" + oneValue2String(DataType.SLONG, value, i + 4);
            }
            return value[i].ToString("X2");
        }

        /// <summary>
        /// Parse throws FormatException on non-numeric text and OverflowException when out of
        /// range, for example "256" as BYTE. The fallback reads hex, so "FF" gives the single byte
        /// 255.
        /// </summary>
        static byte[] string2OneValue(DataType type, string text) {
            switch (type) {
                case DataType.BYTE: return new byte[] { Byte.Parse(text) };
                case DataType.SHORT: return BitConverter.GetBytes(UInt16.Parse(text));
                case DataType.LONG: return BitConverter.GetBytes(UInt32.Parse(text));
                case DataType.SLONG: return BitConverter.GetBytes(Int32.Parse(text));
                case DataType.RATIONAL:
                case DataType.SRATIONAL: {
                        // Both halves of a fraction use the 4-byte type of matching sign. "-1/2"
                        // gives FF FF FF FF for -1, then 02 00 00 00 for 2. Text without a '/'
                        // throws when fraction[1] is read, and pieces after a second '/' are not
                        // used.
                        DataType part = type == DataType.RATIONAL ? DataType.LONG : DataType.SLONG;
                        string[] fraction = text.Split('/');
                        return string2OneValue(part, fraction[0]).Concat(string2OneValue(part, fraction[1])).ToArray();
                    }
            }
            return new byte[] { Convert.ToByte(text, 16) };
        }

        /// <summary>
        /// ASCII is shown as its text without the closing NUL; other types as their values, separated by ", ".
        /// </summary>
        public static string value2String(DataType type, byte[] value) {
            // TrimEnd removes every trailing NUL, not only the last, so "AB\0\0" shows as "AB"; an
            // empty array gives "".
            if (type == DataType.ASCII) { return Encoding.ASCII.GetString(value).TrimEnd('\0'); }
            List<string> values = new List<string>();
            int size = valueSize(type);
            // The loop stops when fewer than size bytes remain, so a tail shorter than one value
            // is not shown: 5 bytes of SHORT give two values. An empty array gives "".
            for (int i = 0; i + size <= value.Length; i += size) {
                values.Add(oneValue2String(type, value, i));
            }
            return String.Join(", ", values);
        }

        public static byte[] string2Value(DataType type, string text) {
            // One NUL is appended, so "AB" becomes 41 42 00 and value2String turns it back into
            // "AB".
            if (type == DataType.ASCII) { return Encoding.ASCII.GetBytes(text + "\0"); }
            List<byte> value = new List<byte>();
            // Splitting on both ',' and ' ' with empty entries removed lets "1, 255" yield "1" and
            // "255"; empty or blank text gives an empty array. A space inside a fraction, as in "1
            // / 3", splits it into separate pieces.
            foreach (string one in text.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                value.AddRange(string2OneValue(type, one));
            }
            return value.ToArray();
        }
    }
}
