/*
 * Records, in a very hidden worksheet named InternalData, where each exported worksheet keeps its
 * identifier range, headline row and attribute or property columns, and reads that record back.
 * SaveSheetProperties rebuilds the sheet on save. Cell A1 holds the project id, and from row 2 one
 * row per fact is written across the seven columns named by the static column fields, with all
 * rows of one worksheet kept together. GetSavedProjectId reads A1 back, and GetSavedProperties
 * groups the rows by sheet number into lists keyed by object type. GetConnectorProperties then
 * filters one such list by row kind.
 */
using BimPlus.Sdk.Data.DbCore;
using BimPlus.Sdk.Data.TenantDto;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BimPlusExcelIntegration.Classes
{
    /// <summary>
    /// Holds the project id and the per-type exporters that supply the attribute values and
    /// property names SaveSheetProperties records.
    /// </summary>
    public class SavedSheetsConnector
    {
        /// <summary>
        /// Column numbers of the InternalData layout, 1-based as Excel's Cells indexer expects:
        /// sheet number, sheet name, object type, row kind, two values, and the matched column.
        /// SaveSheetProperties writes with these numbers and GetSavedProperties reads with them, so
        /// changing one stops InternalData sheets written with the old numbers from being read
        /// correctly.
        /// </summary>
        internal static int SheetNumberColumn = 1;
        internal static int SheetNameColumn = 2;
        internal static int SheetObjecTypeColumn = 3;
        internal static int SheetTypeColumn = 4;
        internal static int SheetValue1Column = 5;
        internal static int SheetValue2Column = 6;
        internal static int SheetColumnColumn = 7;
        /// <summary>
        /// Values written to the row-kind column to mark the three kinds of row;
        /// GetConnectorProperties filters on them.
        /// </summary>
        internal static string IdRangeName = "IdRange";
        internal static string MinHeadlineNumber = "MinHeadlineNumber";
        internal static string AttributeName = "Attribute";
        /// <summary>
        /// Both saving and reading find the sheet by this exact name.
        /// </summary>
        internal static string InternalDataSheetName = "InternalData";

        /// <summary>
        /// Maps an item type read from a worksheet to its exporter; SaveSheetProperties casts the
        /// exporter to BuildingTypeExporter or IssueExporter to choose which rows to write.
        /// </summary>
        Dictionary<Type, ExcelExporter> _typeExcelExporterDictionary;
        Guid _projectId;

        private Microsoft.Office.Interop.Excel.Application Application;
        /// <summary>
        /// Keeps the Excel application for creating an ExcelExporter during saving, and the project
        /// id that gates saving and fills cell A1.
        /// </summary>
        public SavedSheetsConnector(Microsoft.Office.Interop.Excel.Application application, Dictionary<Type, Microsoft.Office.Interop.Excel.Worksheet> typeSheetDictionary, Dictionary<Type, ExcelExporter> typeExcelExporterDictionary, Guid projectId)
        {
            Application = application;
            _typeExcelExporterDictionary = typeExcelExporterDictionary;
            _projectId = projectId;
        }

        /// <summary>
        /// Does nothing unless the workbook has a project id and at least one worksheet with an
        /// identifier range; in that case any InternalData already present is left as it is.
        /// </summary>
        internal void SaveSheetProperties(Workbook Wb)
        {
            if (_projectId == Guid.Empty) return;

            // Active worksheet
            Worksheet selectedSheet = Wb.ActiveSheet;

            // Prüfen, ob ein Arbeitsblatt einen Id-Bereich enthält
            var containsSheet = false;
            Worksheet currentSheet = null;

            // containsSheet becomes true if any worksheet has an identifier range at row and
            // column 1 or above, and currentSheet ends as the last worksheet scanned.
            foreach (dynamic sheet in Wb.Sheets.OfType<Worksheet>())
            {

                var idRange = ExcelExporter.GetIdentityIdentifierRange(sheet.UsedRange);
                if (idRange != null && idRange.Column >= 1 && idRange.Row >= 1) containsSheet = true;
                currentSheet = sheet;
            }
            // Taken before InternalData is deleted; DeleteInternalDataSheet uses its count to
            // decide whether a spare sheet must be added first.
            List<Worksheet> sheets = ExcelExporter.GetWorksheets(Wb);
            ExcelExporter excelExporter = new ExcelExporter(Application, true);
            using (new TraceCodeTime("SaveSheetProperties","SavedSheetsConnector",TracingLevel.Info))
            { 
                if (containsSheet && currentSheet!=null)
                {
                    // Info Sheet wird gelöscht und neu hinzugefügt, dass nur das letzte Save-Sheet vorhanden ist
                    var infoSheet = DeleteInternalDataSheet(sheets, excelExporter);
                    // Takes the last entry of Wb.Sheets as the reference for placing a new
                    // InternalData sheet; an entry that is not a worksheet gives null.
                    foreach (dynamic col in Wb.Sheets)
                    {
                        currentSheet = col as Worksheet;
                    }
                    // After the delete this lookup normally finds nothing; if the sheet is still
                    // there, its cells are cleared so that no rows from an earlier save remain.
                    var savingSheet = ExcelExporter.GetWorksheets(Wb).FirstOrDefault(s => s.Name == InternalDataSheetName);
                    if (savingSheet != null) savingSheet.Cells.Clear();
                    if (savingSheet == null)
                    {
                        // Creates the sheet through the exporter relative to currentSheet and
                        // makes it very hidden, a state users cannot undo from Excel's own
                        // interface.
                        savingSheet = excelExporter.AddWorkSheet(currentSheet);
                        savingSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                        savingSheet.Name = InternalDataSheetName;
                    }

                    { 
                        // i is the next free row. Row 1 holds only the project id, so sheet rows
                        // start at 2, which is where GetSavedProperties begins reading.
                        int i = 1;
                        var projIdCell = savingSheet.Cells[1, 1];
                        projIdCell.Value = _projectId.ToString();
                        projIdCell.Locked = true;
                        i += 1;
                        int sheetNumber = 0;
                        foreach (Worksheet sheet in Wb.Sheets.OfType<Worksheet>())
                        {
                            // sheetNumber counts every worksheet, including sheets without an
                            // identifier range and InternalData itself, so the stored sheet number
                            // is the sheet's 1-based position among the worksheets, not a running
                            // count of exported sheets.
                            sheetNumber++;
                            var idRange = ExcelExporter.GetIdentityIdentifierRange(sheet.UsedRange);
                            if (idRange!=null && idRange.Column >= 1 && idRange.Row >= 1)
                            {
                                Type itemType;
                                // A sheet with an identifier range but no resolvable item type
                                // produces no rows, yet it still advances sheetNumber.
                                itemType = Globals.ThisAddIn.WorksheetType(sheet);
                                if (itemType != null)
                                {
                                    // If the type is missing from the map, FirstOrDefault gives a
                                    // default pair whose Value is null. Both casts below are then
                                    // null, so only the IdRange row is written for this sheet.
                                    var excelPair = _typeExcelExporterDictionary.FirstOrDefault(ted => ted.Key == itemType);
                                    var itemExporter = excelPair.Value;
                                    var btExporter = itemExporter as BuildingTypeExporter;
                                    var issueExporter = itemExporter as IssueExporter;
                                    string objecType = null;

                                    // Writes the IdRange row. For example, sheet 3 named Walls
                                    // with its identifier range at column 1, row 5 gives 3 | Walls
                                    // | object type | IdRange | 1 | 5.
                                    savingSheet.Cells[i, SheetNumberColumn] = sheetNumber;
                                    savingSheet.Cells[i, SheetNameColumn] = sheet.Name;
                                    // Any exporter that is not a BuildingTypeExporter is labelled
                                    // with the DtoIssue type name, and GetSavedProperties later
                                    // files this sheet's rows under that key.
                                    if (btExporter != null) objecType = btExporter.Type.ToString();
                                    else objecType = typeof(DtoIssue).ToString();

                                    int idRangeColumn = idRange.Column;
                                    int idRangeRow = idRange.Row;

                                    savingSheet.Cells[i, SheetObjecTypeColumn] = objecType;
                                    savingSheet.Cells[i, SheetTypeColumn] = IdRangeName;
                                    savingSheet.Cells[i, SheetValue1Column] = idRangeColumn;
                                    savingSheet.Cells[i, SheetValue2Column] = idRangeRow;
                                    i++;

                                    // Only cells that hold a value are kept, because the matching
                                    // below compares cell values with group, attribute and
                                    // property names.
                                    List<Range> usedRanges = ExcelExporter.GetUsedCellsList(sheet).FindAll(c => c.Value != null);
                                    List<dynamic> cellStrings = new List<dynamic>();
                                    for (int c = 0; c < usedRanges.Count; c++)
                                    {
                                        dynamic currentItem = usedRanges[c];

                                        if (currentItem.Value != null) cellStrings.Add(currentItem);
                                    }

                                    /* All lines for individiual building types */
                                    if (btExporter != null)
                                    {
                                        var allAttributeValues = btExporter.GetAllAttributeValues();
                                        if (allAttributeValues != null)
                                        {

                                            // Distinct attribute group names, in the order they
                                            // first appear.
                                            var attributeGroups = allAttributeValues.GroupBy(a => a.AttributeGroup).Select(l => l.Key).ToList();
                                            Dictionary<string, int> firstAttributeGroups = new Dictionary<string, int>();

                                            // Die Y-Achsenwerte der Überschriften ermitteln
                                            foreach (var name in attributeGroups)
                                            {
                                                if (!firstAttributeGroups.ContainsKey(name))
                                                {
                                                    // Ermittelt die erste Zelle, in der die aktuelle Überschrift steht
                                                    Range firstCell = cellStrings.FirstOrDefault(c => c.Value.ToString().ToUpper() == name.ToUpper());

                                                    if (firstCell != null)
                                                    {
                                                        firstAttributeGroups.Add(name, firstCell.Row);
                                                    }
                                                }
                                            }

                                            // Niedrigste Zeile in der einer der Überschriften-Range gefunden wurde
                                            // (0 when no group name is found)
                                            int minRow = firstAttributeGroups.Values.DefaultIfEmpty().Min();

                                            // Zeile für die Überschrift
                                            savingSheet.Cells[i, SheetNumberColumn] = sheetNumber;
                                            // Writes the MinHeadlineNumber row, which carries only
                                            // the first value column.
                                            savingSheet.Cells[i, SheetNameColumn] = sheet.Name;
                                            savingSheet.Cells[i, SheetObjecTypeColumn] = objecType;
                                            savingSheet.Cells[i, SheetTypeColumn] = MinHeadlineNumber;
                                            // Stored as text. For example, headlines found in rows
                                            // 4 and 7 store "4", and no headline found stores "0".
                                            savingSheet.Cells[i, SheetValue1Column] = minRow.ToString();
                                            i++;

                                            // Group headers are looked for one row above the
                                            // identifier row and attribute names on the identifier
                                            // row itself; for an identifier range at row 5 these
                                            // are rows 4 and 5.
                                            List < Range> valueGroupCell = usedRanges.Where(c => c.Row == (idRangeRow - 1)).ToList();
                                            List < Range> valueCell = usedRanges.Where(c => c.Row == (idRangeRow)).ToList();


                                            using (new TraceCodeTime("Test","SavedSheetsConnector", TracingLevel.Info))
                                            {
                                                // Writes one Attribute row per attribute value,
                                                // keyed as group|name. The attribute definition id
                                                // goes into the second value column when the value
                                                // is a DtoAttributDefinition.
                                                foreach (BuildingTypeExporter.AttributeValue attributeValue in allAttributeValues)
                                                {
                                                    {
                                                        savingSheet.Cells[i, SheetNumberColumn] = sheetNumber;
                                                        savingSheet.Cells[i, SheetNameColumn] = sheet.Name;
                                                        savingSheet.Cells[i, SheetObjecTypeColumn] = objecType;
                                                        savingSheet.Cells[i, SheetTypeColumn] = AttributeName;
                                                        savingSheet.Cells[i, SheetValue1Column] = attributeValue.AttributeGroup + "|" + attributeValue.AttributeName;
                                                        if ((attributeValue.Value) is DtoAttributDefinition dtoAttributeDef)
                                                        {
                                                            savingSheet.Cells[i, SheetValue2Column] = dtoAttributeDef.Id.ToString();
                                                        }

                                                        // The column is found in two steps. The group header
                                                        // must occur exactly once in the header row, and
                                                        // then the leftmost attribute-name cell at or to the
                                                        // right of that header's column is taken. For
                                                        // example, a group in column 4 and the name in
                                                        // columns 2 and 6 gives 6. A missing or repeated
                                                        // group, or no such name cell, leaves -1.
                                                        List<Range> groupColumns = valueGroupCell.OrderBy(c => c.Column).Where(c => c.Value == attributeValue.AttributeGroup).ToList();
                                                        List<Range> parameterColums = valueCell.OrderBy(c => c.Column).Where(c => c.Value == attributeValue.AttributeName).ToList();
                                                        int groupColumn = -1;
                                                        int parameterColumn = -1;
                                                        if (groupColumns.Count == 1)
                                                        {
                                                            groupColumn = groupColumns[0].Column;
                                                            var parameter = parameterColums.FirstOrDefault(c => c.Column >= groupColumn);
                                                            if (parameter!=null && parameter.Column > 0)
                                                            {
                                                                parameterColumn = parameter.Column;
                                                            }
                                                        }
                                                        savingSheet.Cells[i, SheetColumnColumn] = parameterColumn;
                                                    }
                                                    i++;
                                                }
                                            }
                                        }


                                    }
                                    /* All lines für Issues */
                                    else if (issueExporter != null)
                                    {
                                        // Issue sheets write one Attribute row per property name,
                                        // with no second value. The column comes from the single
                                        // cell at or above the identifier row whose value equals
                                        // the name, and it stays empty when there are none or
                                        // several such cells.
                                        foreach (string propertyName in issueExporter.GetPropertyNames())
                                        {
                                            savingSheet.Cells[i, SheetNumberColumn] = sheetNumber;
                                            savingSheet.Cells[i, SheetNameColumn] = sheet.Name;
                                            savingSheet.Cells[i, SheetObjecTypeColumn] = objecType;
                                            savingSheet.Cells[i, SheetTypeColumn] = AttributeName;
                                            savingSheet.Cells[i, SheetValue1Column] = propertyName;
                                            List<Range> columnCells_2 = usedRanges.Where(c => c.Row <= idRangeRow && c.Value == propertyName).ToList();
                                            if (columnCells_2.Count == 1) savingSheet.Cells[i, SheetColumnColumn] = columnCells_2[0].Column;
                                            i++;
                                        }
                                    }

                                }
                            }

                        }
                    }


                    // Column widths are fitted to the written rows before the sheet is locked and
                    // protected.
                    foreach (dynamic colSheet in savingSheet.Columns)
                    {
                        (colSheet as Microsoft.Office.Interop.Excel.Range).AutoFit();
                    }


                    // Locks every used cell so that the protection applied below covers all the
                    // rows that were written.
                    foreach (dynamic cell in savingSheet.UsedRange)
                    {

                        var value = cell.Value;
                        cell.Locked = true;
                    }

                    // Protects the sheet without a password. In Worksheet.Protect's argument
                    // order, the third argument protects contents and the fifth sets
                    // UserInterfaceOnly, so users cannot edit the locked cells while code can
                    // still write to them.
                    savingSheet.Protect(null, false, true, true, true, false, true, false, false, true, false, false, false, false, true, false);

                    // The sheet is hidden again after protecting. The sheet that was active when
                    // saving began is then reselected, so the user ends up on the sheet they were
                    // on.
                    savingSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                    if (selectedSheet != null && !string.IsNullOrEmpty(selectedSheet.Name))
                        ExcelExporter.TrySelectWorkSheet(selectedSheet);
                }
            }
        }             

        /// <summary>
        /// Löscht das Datenblatt falls es vorhanden ist und gibt das Sheet falls es gefunden wurde zurück.
        /// </summary>
        /// <param name="sheets">Arbeitsblätter</param>
        /// <param name="excelExporter">Exporter</param>
        /// <returns>Null oder Datenblatt</returns>
        private static Microsoft.Office.Interop.Excel.Worksheet DeleteInternalDataSheet(List<Worksheet> sheets, ExcelExporter excelExporter)
        {
            // Excel refuses to delete the last sheet of a workbook, so when InternalData is the
            // only sheet in the list, another worksheet is added before deleting. The returned
            // reference is the deleted sheet, or null when none was found.
            Microsoft.Office.Interop.Excel.Worksheet deleteSheet = sheets.FirstOrDefault(s => s.Name == InternalDataSheetName);
            if (deleteSheet != null)
            {
                deleteSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                if (sheets.Count > 1)
                {
                    ExcelExporter.DeleteWorksheet(deleteSheet);
                }
                else
                {
                    excelExporter.AddWorkSheet(deleteSheet);
                    ExcelExporter.DeleteWorksheet(deleteSheet);
                }
            }
            return deleteSheet;
        }

        /// <summary>
        /// Returns Guid.Empty when there is no InternalData sheet, when A1 is empty, or when A1
        /// does not parse as a Guid, because TryParse sets its out value to Guid.Empty on failure.
        /// </summary>
        internal Guid GetSavedProjectId(Workbook Wb)
        {
            var projectId = Guid.Empty;
            var infoSheet = ExcelExporter.GetWorksheets(Wb).FirstOrDefault(sh => sh.Name == InternalDataSheetName);
            if (infoSheet != null)
            {
                dynamic projectIdData = infoSheet.Cells[1, 1];
                if (projectIdData.Value != null)
                {
                    var projectIdExportString = projectIdData.Value.ToString();
                    Guid.TryParse(projectIdExportString, out projectId);
                    return projectId;
                }
            }
            return projectId;
        }

        /// <summary>
        /// Gibt die gespeicherten Daten des Internaldata-Arbeitsblatts in einem Wb zurück. 
        /// </summary>
        /// <param name="Wb">Arbeitsmappe</param>
        /// <returns>Connector-Properties</returns>
        internal Dictionary<string, List<ConnectorProperties>> GetSavedProperties(Workbook Wb)
        {

            // Reads from row 2 downward until the first row whose sheet-number cell is empty.
            // Value cells left blank leave the matching properties unset.
            Dictionary<string, List<ConnectorProperties>> allProperties = new Dictionary<string, List<ConnectorProperties>>();
            var infoSheet = ExcelExporter.GetWorksheets(Wb).FirstOrDefault(sh => sh.Name == InternalDataSheetName);
            if (infoSheet != null)
            {
                // Alle Lines durchgehen, so lange der Wert in der Spalte 1, der Fortlaufenden Nummer nicht NULL ist                
                int projLin = 2;
                // Sheet numbers start at 1, so "0" makes the first row always open a new group.
                string lastPropertiesNumber = "0";

                List<ConnectorProperties> exportList = new List<ConnectorProperties>();

                while (true)
                {
                    var connectorProperty = new ConnectorProperties();
                    var loopValue = infoSheet.Cells[projLin, SheetNumberColumn].Value;

                    if (loopValue == null) break;

                    connectorProperty.SheetNumber = loopValue.ToString();
                    connectorProperty.SheetName = infoSheet.Cells[projLin, SheetNameColumn].Value;
                    connectorProperty.SheetObjecType = infoSheet.Cells[projLin, SheetObjecTypeColumn].Value;
                    connectorProperty.SheetType = infoSheet.Cells[projLin, SheetTypeColumn].Value;

                    loopValue = infoSheet.Cells[projLin, SheetValue1Column].Value;
                    if (loopValue != null) connectorProperty.SheetValue1 = loopValue.ToString();

                    loopValue = infoSheet.Cells[projLin, SheetValue2Column].Value;
                    if (loopValue != null) connectorProperty.SheetValue2 = loopValue.ToString();

                    loopValue = infoSheet.Cells[projLin, SheetColumnColumn].Value;
                    if (loopValue != null) connectorProperty.SheetColumn = loopValue.ToString();


                    // A new group starts whenever the sheet number changes, which relies on
                    // SaveSheetProperties writing all rows of one sheet together. Of two saved
                    // sheets of the same object type, for example two issue sheets, the later one
                    // is kept.
                    if (connectorProperty.SheetNumber != lastPropertiesNumber)
                    {
                        lastPropertiesNumber = connectorProperty.SheetNumber;
                        exportList = new List<ConnectorProperties>();
                        allProperties[connectorProperty.SheetObjecType] = exportList;
                    }

                    // Adds the row to the current group's list. For example, rows with sheet
                    // numbers 2, 2 and 5 give one list of two rows and then one list of one row.
                    exportList.Add(connectorProperty);
                    projLin++;

                }
            }
            return allProperties;
        }

        /// <summary>
        /// Returns the rows of one kind; for example, parameterName IdRange gives the single
        /// IdRange row from a sheet's list. It returns null, not an empty list, when the list is
        /// null or the name is empty.
        /// </summary>
        internal static List<ConnectorProperties> GetConnectorProperties(List<ConnectorProperties> allProperties, string parameterName)
        {
            List<ConnectorProperties> conectors = null;
            if (allProperties != null & !string.IsNullOrEmpty(parameterName))
            {
                conectors = allProperties.Where(p => p.SheetType == parameterName).ToList();
            }

            return conectors;
        }

        /// <summary>
        /// Reads the worksheet custom property whose name is exactly Type (case-sensitive) and maps
        /// its text through DbObjectList.GetType. A sheet without that property gives null.
        /// </summary>
        internal Type WorksheetType(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            foreach (CustomProperty property in sheet.CustomProperties)
            {
                if (property.Name.Equals("Type"))
                {
                    return DbObjectList.GetType(property.Value as string);
                }
            }
            return null;
        }
    }
}
