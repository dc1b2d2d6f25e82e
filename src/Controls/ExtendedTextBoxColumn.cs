using System.Windows;
using System.Windows.Controls;

namespace ExifWork.Controls
{
    /// <summary>
    /// Text column with the alignment that a derived column gives the element it shows.
    /// </summary>
    public class ExtendedTextBoxColumn : DataGridTextColumn
    {
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }
}
