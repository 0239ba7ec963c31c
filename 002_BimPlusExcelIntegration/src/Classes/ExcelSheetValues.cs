/*
 * Holds a map from integer column keys to attribute names, and a SheetSizes area, for one sheet.
 */
namespace BimPlusExcelIntegration.Classes
{
    using System.Collections.Generic;

    /// <summary>
    /// Defines sheet values.
    /// </summary>
    public class ExcelSheetValues
    {
        internal Dictionary<int, string> ColumnToAttributeName;
        internal SheetSizes BimPlusArea;
    }
}
