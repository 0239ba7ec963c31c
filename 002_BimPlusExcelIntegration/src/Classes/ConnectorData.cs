/*
 * Plain data holders with no behaviour. ConnectorProperties carries string fields for one
 * connector entry. ConnectorData gathers, for one worksheet, its connector property list, the ID
 * range and cell lists, the first and last ID row, and the sheet's values.
 */
namespace BimPlusExcelIntegration.Classes
{
    using Microsoft.Office.Interop.Excel;
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// Defines a connector property.
    /// </summary>
    [DebuggerDisplay("{SheetNumber} - {SheetNumber} : {SheetObjecType} - {SheetType} : {SheetValue1} {SheetValue2} - Column: {SheetColumn}")]
    public class ConnectorProperties
    {
        internal string SheetNumber;
        internal string SheetName;
        internal string SheetObjecType;
        internal string SheetType;
        internal string SheetValue1;
        internal string SheetValue2;
        internal string SheetColumn;
    }

    /// <summary>
    /// Defines connector data per sheet.
    /// </summary>
    [DebuggerDisplay("{ConnectorProperties} - {IdRange} - {FormulaCells}")]
    public class ConnectorData
    {
        /// <summary>
        /// Neither class has a constructor or initializers, so every field starts as null or zero
        /// until code elsewhere assigns it.
        /// </summary>
        internal Worksheet Worksheet;
        internal List<ConnectorProperties> ConnectorProperties;
        internal Range IdRange;
        internal List<Range> UsedCellsList;
        internal List<Range> IdCells;
        internal List<Range> FormulaCells;
        internal int FirstIdRow;
        internal int LastIdRow;
        internal ExcelSheetValues ExcelSheetValues;
    }
}
