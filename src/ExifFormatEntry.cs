/*
 * Holds one row of an EXIF editing plan: a tag id, its data type and raw value bytes, the action
 * to take and an enabled flag, with display strings derived through the Exif helpers. As an
 * IEqualityComparer it looks only at exifId, so two rows for the same tag count as equal whatever
 * their type, value or method.
 */
using System;
using System.Collections.Generic;

namespace ExifWork {
    public class ExifFormatEntry : IEqualityComparer<ExifFormatEntry> {
        public bool isEnabled { get; set; }
        public FormatMethod method { get; set; }
        
        public int exifId { get; set; }
        public short exifType { get; set; }
        public byte[] exifValue { get; set; }
        
        public string methodName { get { return formatMethodName[(int)method]; } }
        /// <summary>
        /// An id that Exif.id2Name does not know is shown in braces, so an unknown 65000 reads as
        /// {65000}.
        /// </summary>
        public string exifName { get { return Exif.id2Name.ContainsKey(exifId) ? Exif.id2Name[exifId] : String.Format("{{{0}}}", exifId); } }
        public string exifTypeName { get { return Exif.type2Name((Exif.DataType)exifType); } }
        public string exifValueStr {
            get { return exifValue == null ? "" : Exif.value2String((Exif.DataType)exifType, exifValue); }
            // The setter parses the text using the current exifType, so the type must be set
            // before the value string.
            set { exifValue = Exif.string2Value((Exif.DataType)exifType, value); }
        }

        public enum FormatMethod { KEEP, ADD, UPDATE, DELETE };
        /// <summary>
        /// Display names indexed by the FormatMethod value, so their order must match the enum's
        /// order.
        /// </summary>
        static string[] formatMethodName = { "유지", "추가", "수정", "삭제" };
        public static FormatMethod[] allMethods = { 
             FormatMethod.KEEP,  FormatMethod.ADD,  FormatMethod.UPDATE,  FormatMethod.DELETE
        };

        public ExifFormatEntry(bool isEnabled, FormatMethod method, int id) {
            this.isEnabled = isEnabled;
            this.method = method;
            this.exifId = id;
            // A new row starts with type BYTE and an empty value.
            this.exifType = (short)Exif.DataType.BYTE;
            this.exifValue = new byte[0];
        }
        public ExifFormatEntry(bool isEnabled, FormatMethod method, int id, short type, byte[] value) {
            this.isEnabled = isEnabled;
            this.method = method;
            this.exifId = id;
            this.exifType = type;
            this.exifValue = value;
        }

        public static string method2Name(FormatMethod method) {
            // Values at or past the end of the array give an empty string instead of an exception.
            if ((int)method >= formatMethodName.Length) { return ""; }
            return formatMethodName[(int)method];
        }
        
        public bool Equals(ExifFormatEntry x, ExifFormatEntry y) {
            return x.exifId == y.exifId;
        }
        public int GetHashCode(ExifFormatEntry obj) {
            return obj.exifId;
        }
    }

}
