// Stand-in for the Infragistics WPF grid (Infragistics.Controls.Grids), compile-only: the collection of
// selected rows that the browser view model receives from the grid, with each row's cells by column key.
// There is no grid control.
using System.Collections.Generic;

namespace Infragistics.Controls.Grids
{
    public class SelectedRowsCollection : List<Row>
    {
    }

    public class Row
    {
        /// <summary>The row's cells by column key.</summary>
        public Dictionary<string, Cell> Cells { get; } = new Dictionary<string, Cell>();
    }

    public class Cell
    {
        public object Value { get; set; }
    }
}
