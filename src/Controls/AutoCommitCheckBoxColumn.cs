/*
 * A DataGrid check box column whose editing check box commits the cell edit whenever it is checked
 * or unchecked. The change reaches the bound item without the user first leaving the cell.
 */
using System.Windows;
using System.Windows.Controls;

namespace ExifWork.Controls
{
    public class AutoCommitCheckBoxColumn : DataGridCheckBoxColumn
    {
        void checkBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitCellEdit((FrameworkElement)sender);
        }

        void checkBox_Checked(object sender, RoutedEventArgs e)
        {
            CommitCellEdit((FrameworkElement)sender);
        }

        /// <summary>
        /// The handlers are attached to each editing check box the base column generates.
        /// </summary>
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            CheckBox checkBox = (CheckBox)base.GenerateEditingElement(cell, dataItem);

            checkBox.Checked += new RoutedEventHandler(checkBox_Checked);
            checkBox.Unchecked += new RoutedEventHandler(checkBox_Unchecked);

            return checkBox;
        }
    }
}
