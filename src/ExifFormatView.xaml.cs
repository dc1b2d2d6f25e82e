/*
 * Hosts the EXIF format editor: the control creates an ExifFormatModel and makes it the data
 * context, so the grid edits its formatCollection while combo boxes take their choices from the
 * model's method, type and tag lists. A tag choice that two or more rows already carry is undone
 * when the drop-down closes. Header clicks are routed through MySort, so rows are ordered by each
 * entry's display values instead of the grid's own sort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Timers;
using System.Collections.ObjectModel;
namespace ExifWork {
    public partial class ExifFormatView : UserControl {

        ExifFormatModel _exifFormatModel;
        public ExifFormatModel exifFormatModel { get { return _exifFormatModel; } }

        public ExifFormatView() {
            InitializeComponent();
            this.DataContext = _exifFormatModel = new ExifFormatModel();
        }

        /// <summary>
        /// Counts rows whose exifId equals the chosen tag and stops once two are found; with rows
        /// 271, 272 and 271 and tag 271 chosen, n reaches 2 and the selection is set to null. A
        /// null selection returns at once.
        /// </summary>
        private void TagIDComboBox_DropDownClosed(object sender, EventArgs e) {

            TagIDEntry tagIDEntry = (TagIDEntry)((ComboBox)sender).SelectedItem;

            if (tagIDEntry == null) { return; }

            int n = 0;

            foreach (ExifFormatEntry entry in _exifFormatModel.formatCollection) {
                if (entry.exifId == tagIDEntry.id) { ++n; }
                if (n > 1) { break; }
            }

            if (n > 1) { ((ComboBox)sender).SelectedItem = null; }
        }

        ///////////////////////////////////////////////////////////////
        //
        //   DataGrid Sorting
        //
        ///////////////////////////////////////////////////////////////

        public class MySort : IComparer {
            public MySort(ListSortDirection direction, DataGridColumn column) {
                this.Direction = direction;
                this.Column = column;
            }
            public ListSortDirection Direction { get; private set; }
            public DataGridColumn Column { get; private set; }

            /// <summary>
            /// Orders two ExifFormatEntry rows by the field that the column header names, with d of
            /// -1 reversing each result for descending; a header outside the listed strings returns
            /// 0 for every pair.
            /// </summary>
            int IComparer.Compare(object X, object Y) {

                int d = (Direction == ListSortDirection.Ascending) ? 1 : -1;

                switch ((string)Column.Header) {
                    case "Enabled": {
                            bool x = ((ExifFormatEntry)X).isEnabled;
                            bool y = ((ExifFormatEntry)Y).isEnabled;
                            return d * x.CompareTo(y);
                        }
                    case "Method": {
                            int x = (int)((ExifFormatEntry)X).method;
                            int y = (int)((ExifFormatEntry)Y).method;
                            return d * x.CompareTo(y);
                        }
                    case "TagName": {
                            string x = ((ExifFormatEntry)X).exifName;
                            string y = ((ExifFormatEntry)Y).exifName;
                            return d * x.CompareTo(y);
                        }
                    case "TagID": {
                            int x = ((ExifFormatEntry)X).exifId;
                            int y = ((ExifFormatEntry)Y).exifId;
                            return d * x.CompareTo(y);
                        }
                    case "Type": {
                            string x = ((ExifFormatEntry)X).exifTypeName;
                            string y = ((ExifFormatEntry)Y).exifTypeName;
                            return d * x.CompareTo(y);
                        }
                    // Values compare as their display strings, so 10 sorts before 9 in ascending
                    // order.
                    case "Value": {
                            string x = ((ExifFormatEntry)X).exifValueStr;
                            string y = ((ExifFormatEntry)Y).exifValueStr;
                            return d * x.CompareTo(y);
                        }
                }
                
                return 0;
            }
        }
        
        private void ExifFormatList_Sorting(object sender, DataGridSortingEventArgs e) {
            // Handled suppresses the grid's own sort so only the custom comparer orders the
            // view.
            e.Handled = true;

            var header = e.Column;
            // A column with no sort or a descending sort becomes ascending, and an ascending one
            // becomes descending, so the first click sorts ascending.
            var direction = (header.SortDirection != ListSortDirection.Ascending) ?
                ListSortDirection.Ascending : ListSortDirection.Descending;
            header.SortDirection = direction;

            // The cast holds when ItemsSource is a list such as the model's ObservableCollection;
            // assigning CustomSort makes the view re-sort at once.
            var sortlist = (ListCollectionView)CollectionViewSource.GetDefaultView(ExifFormatList.ItemsSource);
            var mySort = new MySort(direction, header);
            sortlist.CustomSort = mySort;
        }
    }

    /// <summary>
    /// Builds the lists the editor binds to: formatCollection starts empty, methods follow
    /// ExifFormatEntry.allMethods, types follow Exif.allTypes, and tag ids follow the key order of
    /// Exif.id2Name.
    /// </summary>
    public class ExifFormatModel {

        public ObservableCollection<ExifFormatEntry> formatCollection { get; set; }
        public IList<MethodEntry> methodEntries { get; set; }
        public IList<TagIDEntry> tagIdEntries { get; set; }
        public IList<TypeEntry> typeEntries { get; set; }

        public ExifFormatModel() {
            formatCollection = new ObservableCollection<ExifFormatEntry>();
            methodEntries = new List<MethodEntry>();
            tagIdEntries = new List<TagIDEntry>();
            typeEntries = new List<TypeEntry>();

            foreach (ExifFormatEntry.FormatMethod i in ExifFormatEntry.allMethods){
                methodEntries.Add(new MethodEntry() { methodId = i });
            }

            foreach (Exif.DataType i in Exif.allTypes) {
                typeEntries.Add(new TypeEntry() { id = (short)i });
            }

            foreach (int k in Exif.id2Name.Keys) {
                tagIdEntries.Add(new TagIDEntry() { id = k });
            }
        }
    }

    /// <summary>
    /// Pairs a type code with its display name for the type picker.
    /// </summary>
    public class TypeEntry {
        public short id { get; set; }
        public string name { get { return Exif.type2Name((Exif.DataType)id); } }
    }

    public class TagIDEntry {
        public int id { get; set; }
        /// <summary>
        /// Unknown ids give an empty name, unlike ExifFormatEntry.exifName, which shows the id in
        /// braces.
        /// </summary>
        public string name { get { return Exif.id2Name.ContainsKey(id) ? Exif.id2Name[id] : ""; } }
    }

    public class MethodEntry {
        public ExifFormatEntry.FormatMethod methodId { get; set; }
        public string methodName { get { return ExifFormatEntry.method2Name(methodId); } }
    }
}
