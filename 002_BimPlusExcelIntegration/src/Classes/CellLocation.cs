namespace BimPlusExcelIntegration.Classes
{
    using System.Collections;
    using System.Linq;

    /// <summary>
    /// A cell address such as "B10" (or "$B$10") as column and row numbers. As a comparer it orders
    /// top-left first: by row, then by column.
    /// </summary>
    public class CellLocation : IComparer
    {
        public int Row { get; set; }
        public int Column { get; set; }

        /// <summary>
        /// "B10" gives column 2 and row 10. Text that is no cell address gives row 0.
        /// </summary>
        public static CellLocation ConvertFromString(string a1Ref)
        {
            var text = (a1Ref ?? "").Replace("$", "").Trim();
            var letters = new string(text.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
            int.TryParse(text.Substring(letters.Length), out var row);
            return new CellLocation { Column = ExcelExporter.ColumnStringToNumber(letters), Row = row };
        }

        public static string ConvertFromCellLocation(CellLocation cellLocation)
        {
            return ExcelExporter.ColumnNumberToString(cellLocation.Column) + cellLocation.Row;
        }

        public int Compare(object x, object y)
        {
            var a = (CellLocation)x;
            var b = (CellLocation)y;
            return a.Row != b.Row ? a.Row.CompareTo(b.Row) : a.Column.CompareTo(b.Column);
        }
    }
}
