/*
 * Code-behind of the record picker window. Besides loading its XAML, it turns each grid selection
 * change into Infragistics rows and sends them to the view model's command.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using PellaRel.WPF.Common;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    public partial class SelectRecordWindow : Window
    {
        public SelectRecordWindow()
        {
            InitializeComponent();

            WPFUtils.OptimizateRender(this);
        }

        /// <summary>
        /// Hands the selected rows to the view model's SetSelectedUriCommand in the form it takes,
        /// each row's cells by column name.
        /// </summary>
        private void grdRecords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new collection is built on each change and holds only the rows selected now. An
            // empty selection therefore sends an empty collection.
            var rows = new SelectedRowsCollection();
            foreach (var item in grdRecords.SelectedItems)
            {
                var rowView = item as DataRowView;
                // Items that are not DataRowView rows are skipped and never reach the command.
                if (rowView == null)
                    continue;

                var row = new Row();
                foreach (DataColumn column in rowView.Row.Table.Columns)
                {
                    // Every column of the row's table becomes one cell. For example, columns Id
                    // and Name give cells "Id" and "Name".
                    row.Cells[column.ColumnName] = new Cell { Value = rowView[column.ColumnName] };
                }
                rows.Add(row);
            }

            // The "as" cast gives null when the property's value is not an ICommand, and then
            // nothing is executed.
            var command = ((dynamic)DataContext).SetSelectedUriCommand as ICommand;
            if (command != null)
            {
                command.Execute(rows);
            }
        }
    }
}
