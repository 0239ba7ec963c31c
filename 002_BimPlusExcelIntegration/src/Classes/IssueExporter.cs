/*
 * Writes DtoIssue objects into an Excel worksheet and reads user edits back into them. The
 * constructor builds, by reflection, the ordered list of DtoIssue property names that become
 * columns and loads the project's members for the Responsible column. ImportIssues turns each
 * issue into a name-to-value dictionary via GetProperties, writes a header row and one row per
 * issue, unlocks only the cells the rights allow, then protects the sheet. That same dictionary
 * must later be passed to GetChangedIssues, which compares each cell with the stored value and
 * sets changed properties on the issues themselves.
 */
using BimPlus.Client.Integration;
using BimPlus.Sdk.Data.Analysis;
using BimPlus.Sdk.Data.Authentication;
using BimPlus.Sdk.Data.TenantDto;
using BimPlus.Sdk.Data.UserAdministration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace BimPlusExcelIntegration.Classes
{
    /// <summary>
    /// Uses members it does not declare, such as _idRowIndex, _idColumnIndex and
    /// _identityIdentifier, for where the table starts and how the Id header is tagged.
    /// </summary>
    public class IssueExporter : ExcelExporter
    {
        private string _userName = null;
        /// <summary>
        /// Maps each column name to its DtoIssue property; it is filled only by BuildPropertyNames,
        /// so a name missing here is neither written to nor read back from the sheet.
        /// </summary>
        private Dictionary<string, PropertyInfo> _propertyInfosDictionary = null;
        /// <summary>
        /// Column order: Id first when DtoIssue has it, then the remaining properties that are not
        /// blacklisted.
        /// </summary>
        private List<string> _propertyNames = null;
        /// <summary>
        /// Project members sorted by email; GetChangedIssues looks up the new Responsible here by
        /// exact email match.
        /// </summary>
        private List<DtoUser> _projectMembers = null;
        /// <summary>
        /// The same emails in the same order, used as the drop-down list of editable Responsible
        /// cells.
        /// </summary>
        private List<string> _projectMemberEmails = null;

        /// <summary>
        /// These names get special handling: Name and Description cells are formatted as text, and
        /// Responsible gets the member drop-down and the email lookup.
        /// </summary>
        private static string _descriptionName = "Description";
        private static string _nameName = "Name";
        private static string _responsibleName = "Responsible";

        public IssueExporter(Microsoft.Office.Interop.Excel.Application application, Guid projectId, IntegrationBase integrationBase, string userName, bool userCanEdit) : base(application, userCanEdit)
        {
            // Must run first, because GetProperties and both sheet methods depend on the lists it
            // fills.
            BuildPropertyNames();
            _userName = userName;
            // A null member list leaves _projectMembers empty, so the Responsible drop-down has no
            // entries and any changed Responsible email is rejected in GetChangedIssues.
            List<DtoProjectMember> projectMembers = integrationBase.ApiCore.Projects.GetMembers(projectId);
            _projectMembers = new List<DtoUser>();
            if (projectMembers != null)
            {
                foreach (DtoProjectMember projectMember in projectMembers)
                {
                    _projectMembers.Add(projectMember.User);
                }
            }
            _projectMembers = _projectMembers.OrderBy(m => m.Email).ToList();
            _projectMemberEmails = _projectMembers.Select(m => m.Email).ToList();
        }

        /// <summary>
        /// Returns the per-issue value dictionary that GetChangedIssues needs later; the sheet is
        /// filled only when one is given. Keys of editablePropertiesDictionary are issue ids, and
        /// each container holds the lowercased names of the properties that may be edited.
        /// </summary>
        public Dictionary<DtoIssue, Dictionary<string, object>> ImportIssues(List<DtoIssue> issues, Type itemType, Microsoft.Office.Interop.Excel.Worksheet workSheet, 
            Dictionary<Guid, PropertyContainer> editablePropertiesDictionary)
        {
            // Rights and ScenesId get no column; every other name in _propertyNames gets one, in
            // list order, in both the header and each data row, so headers and values stay
            // aligned.
            HashSet<string> propertyNamesToSkipInFirstRow = new HashSet<string>() { "Rights", "ScenesId" };

            // Sortieren nach ShortId
            issues = issues.OrderByDescending(i => i.ShortId).ToList();

            // Rows are written by walking the sorted issue list, not this dictionary, so the
            // highest ShortId comes first.
            Dictionary<DtoIssue, Dictionary<string, object>> properties = GetProperties(issues);
            if (workSheet == null)
            {
                return properties;
            }
            // Everything starts unlocked; cells are locked one by one below, and the Protect call
            // at the end makes those locks take effect.
            workSheet.Cells.Locked = false;
            workSheet.Cells.Font.Name = "Arial";
            workSheet.Cells.Font.Size = 10;
            object height = workSheet.Cells.Height;

            int objectRow = _idRowIndex;
            int column = _idColumnIndex;
            for (int i = 0; i < _propertyNames.Count; i++)
            {
                string name = _propertyNames[i];
                if (!propertyNamesToSkipInFirstRow.Contains(name))
                {
                    workSheet.Cells[objectRow, column] = name;
                    Microsoft.Office.Interop.Excel.Range range = workSheet.Cells[objectRow, column] as Microsoft.Office.Interop.Excel.Range;
                    range.Locked = true;
                    range.Font.Bold = true;
                    range.Font.Size = 10;
                    if (name == "Id")
                    {
                        // Tags the Id header cell with _identityIdentifier, setting it apart from
                        // the other header cells.
                        range.ID = _identityIdentifier;
                    }
                    column++;
                }
            }
            objectRow++;

            foreach (DtoIssue item in issues)
            {
                Dictionary<string, object> itemPropertyValues = null;
                if (properties.TryGetValue(item, out itemPropertyValues))
                {
                    column = _idColumnIndex;
                    for (int i = 0; i < _propertyNames.Count; i++)
                    {
                        string name = _propertyNames[i];
                        if (!propertyNamesToSkipInFirstRow.Contains(name))
                        {
                            object value = null;
                            PropertyInfo propertyInfo = null;
                            // A cell is written only when both the value entry and its
                            // PropertyInfo exist; otherwise the column still advances and the cell
                            // stays empty, so later columns keep their place.
                            if (itemPropertyValues.TryGetValue(name, out value) && _propertyInfosDictionary.TryGetValue(name, out propertyInfo))
                            {
                                // Row height is set once per row, on the Id column, which comes
                                // first.
                                if(name == "Id")
                                {
                                    (workSheet.Rows[objectRow] as Microsoft.Office.Interop.Excel.Range).RowHeight = 12;
                                }
                                Microsoft.Office.Interop.Excel.Range range = workSheet.Cells[objectRow, column] as Microsoft.Office.Interop.Excel.Range;
                                Type type = propertyInfo.PropertyType;
                                // Excel receives a plain DateTime; the offset is dropped and the
                                // clock time is kept, e.g. 10:00 +02:00 becomes 10:00.
                                if(value is DateTimeOffset)
                                {
                                    value = ((DateTimeOffset)value).DateTime;
                                }
                                else if(value is List<DtoMediumUser>)
                                {
                                    // A list of users becomes their emails joined by ", ", e.g.
                                    // two users give "first, second"; an empty list gives an empty
                                    // string.
                                    string emails = string.Empty;
                                    List<DtoMediumUser> users = value as List<DtoMediumUser>;
                                    if(users.Count > 0)
                                    {
                                        foreach(DtoMediumUser user in users)
                                        {
                                            emails += (!string.IsNullOrEmpty(emails) ? ", " : "") + user.Email;
                                        }
                                    }
                                    value = emails;
                                }
                                else
                                {
                                    // GetChangedIssues applies the same ObjectToString conversion
                                    // to the stored values when it compares them with cells.
                                    value = ObjectToString(value);
                                }
                                // Only date properties get a number format; type is the declared
                                // property type, so a nullable DateTimeOffset counts as well.
                                string numberFormat = GetNumberFormat(type);
                                if (numberFormat != null)
                                {
                                    range.NumberFormat = numberFormat;
                                }
                                // Name and Description are forced to text format, so Excel keeps
                                // typed text as entered instead of turning it into a number or
                                // date.
                                if (name == _nameName || name == _descriptionName)
                                {
                                    range.NumberFormat = "@";
                                }
                                // A null value leaves the cell empty.
                                if (value != null)
                                {
                                    workSheet.Cells[objectRow, column] = value;
                                }

                                // Cells stay locked unless the issue's rights list this property
                                // under its lowercased name, the form in which PropertyContainer
                                // stores it.
                                bool lockValue = true;
                                PropertyContainer pc = null;
                                if (editablePropertiesDictionary.TryGetValue(item.Id, out pc))
                                {
                                    List<string> values = null;
                                    // Property allowed to edit
                                    if (pc.TryGetValue(name.ToLowerInvariant(), out values))
                                    {
                                        lockValue = false;
                                        // A null value list means free input, while a list becomes
                                        // a drop-down. The value is read before CreateDropDown and
                                        // written back after it, so the cell keeps the issue's
                                        // value.
                                        if (values != null)
                                        {
                                            object oldValue = range.Value;
                                            CreateDropDown(range, values);
                                            range.Value = oldValue;
                                        }
                                    }
                                }
                                // An editable Responsible cell is given the project-member emails
                                // as its drop-down.
                                if (!lockValue && name == _responsibleName)
                                {
                                    object oldValue = range.Value;
                                    CreateDropDown(range, _projectMemberEmails);
                                    range.Value = oldValue;
                                }
                                SetLockedValue(range, lockValue);
                            }
                            column++;
                        }
                    }
                    objectRow++;
                }
            }
            (workSheet.Rows[_idRowIndex] as Microsoft.Office.Interop.Excel.Range).AutoFilter(1, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, true);
            // The first entry only supplies the column count. The loop fits columns from the
            // sheet's first column onward and stops after Count + 1 of them, e.g. 12 names fit
            // columns 1 to 13, whatever _idColumnIndex is. With no issues, nothing is fitted.
            KeyValuePair<DtoIssue, Dictionary<string, object>> kvp = properties.FirstOrDefault();
            if (kvp.Key != null && kvp.Value != null)
            {
                int attributeColumn = _idColumnIndex;
                foreach (Microsoft.Office.Interop.Excel.Range r in workSheet.Columns)
                {
                    r.AutoFit();
                    attributeColumn++;
                    if (attributeColumn > kvp.Value.Count + _idColumnIndex)
                    {
                        break;
                    }
                }
            }

            // With userInterfaceOnly, code can still change the protected sheet, while users can
            // only edit unlocked cells, format columns, insert rows and filter.
            object password = null;
            bool drawingObjects = false;
            bool contents = true;
            bool scenarios = true;
            bool userInterfaceOnly = true;
            bool allowFormattingCells = false;
            bool allowFormattingColumns = true;
            bool allowFormattingRows = false;
            bool allowInsertingColumns = false;
            bool allowInsertingRows = true;
            bool allowInsertingHyperlinks = false;
            bool allowDeletingColumns = false;
            bool allowDeletingRows = false;
            bool allowSorting = false;
            bool allowFiltering = true;
            bool allowUsingPivotTables = false;
            workSheet.Protect(password, drawingObjects, contents, scenarios, userInterfaceOnly, allowFormattingCells, allowFormattingColumns, 
                allowFormattingRows, allowInsertingColumns, allowInsertingRows, allowInsertingHyperlinks, allowDeletingColumns, allowDeletingRows, 
                allowSorting, allowFiltering, allowUsingPivotTables);

            // Freezes the first row and the first column, so headers and ids stay visible while
            // scrolling.
            Application.ActiveWindow.SplitRow = 1;
            Application.ActiveWindow.SplitColumn = 1;
            Application.ActiveWindow.FreezePanes = true;
            SelectFirstCell(workSheet.Cells, 2);

            return properties;
        }

        /// <summary>
        /// Compares every cell below the header row, from the Id column rightwards, with the value
        /// stored for that row's issue and sets differing values on the issue objects.
        /// propertieValues must come from GetProperties or ImportIssues for the same issues.
        /// invalidUserUsed turns true when a changed Responsible cell holds an email that belongs
        /// to no project member; that cell is skipped.
        /// </summary>
        public List<DtoIssue> GetChangedIssues(Dictionary<DtoIssue, Dictionary<string, object>> propertieValues, 
            Microsoft.Office.Interop.Excel.Worksheet existingSheet, out bool invalidUserUsed)
        {
            invalidUserUsed = false;
            List<DtoIssue> changedIssues = new List<DtoIssue>();
            Microsoft.Office.Interop.Excel.Range usedCells = GetUsedCells(existingSheet);
            if(usedCells == null)
            {
                return changedIssues;
            }
            Microsoft.Office.Interop.Excel.Range identityIdentifierRange = GetIdentityIdentifierRange(usedCells);
            int identityIdentifierColumn = identityIdentifierRange.Column;
            // A column below 1 means no Id header was found, so no row can be matched to an issue.
            if (identityIdentifierColumn < 1)
            {
                return changedIssues;
            }
            int attributeRow = identityIdentifierRange.Row;
            foreach (Microsoft.Office.Interop.Excel.Range cell in usedCells)
            {
                int column = cell.Column;
                int row = cell.Row;
                // Skips the header row and any columns left of the Id column.
                if (row > attributeRow && column >= identityIdentifierColumn)
                {
                    // The header text names the property, so columns can be in any order as long
                    // as their headers match property names.
                    string propertyName = (existingSheet.Cells[attributeRow, column] as Microsoft.Office.Interop.Excel.Range).Value2 as string;
                    if (!string.IsNullOrEmpty(propertyName))
                    {
                        Microsoft.Office.Interop.Excel.Range idCheckRange = existingSheet.Cells[row, identityIdentifierColumn] as Microsoft.Office.Interop.Excel.Range;
                        string idText = null;
                        if (idCheckRange != null)
                        {
                            idText = idCheckRange.Value2 as string;
                        }
                        Guid id = Guid.Empty;
                        // Rows without a parseable GUID in the Id column, such as newly inserted
                        // rows, are ignored.
                        if (!string.IsNullOrEmpty(idText) && Guid.TryParse(idText, out id))
                        {
                            // Checked before this cell's change is applied, so an issue changed in
                            // several cells is added only once.
                            bool alreadyInList = (changedIssues.FirstOrDefault(i => i.Id == id) != null);
                            // Issues are matched by Id; the stored dictionary is then fetched
                            // through the matching key.
                            KeyValuePair<DtoIssue, Dictionary<string, object>> kvp = propertieValues.FirstOrDefault(pair => pair.Key.Id == id);
                            DtoIssue issue = kvp.Key;
                            if (issue != null)
                            {
                                Dictionary<string, object> propertyDictionary;
                                if (propertieValues.TryGetValue(issue, out propertyDictionary))
                                {
                                    object currentCellValue = (existingSheet.Cells[row, column] as Microsoft.Office.Interop.Excel.Range).Value;
                                    object currentString = ObjectToString(currentCellValue);
                                    object propertyValue = null;
                                    if (propertyDictionary.TryGetValue(propertyName, out propertyValue))
                                    {
                                        object oldValue = ObjectToString(propertyValue);
                                        // Both sides go through ObjectToString first, so only a
                                        // differing converted form counts as a change.
                                        if (!ObjectEquals(currentString, oldValue))
                                        {
                                            PropertyInfo propertyInfo = null;
                                            if (_propertyInfosDictionary.TryGetValue(propertyName, out propertyInfo))
                                            {
                                                if (currentCellValue != null)
                                                {
                                                    DateTime dt;
                                                    // Text that parses as a date becomes a
                                                    // DateTimeOffset, with the local offset, only for
                                                    // nullable DateTimeOffset properties; for other
                                                    // types the raw cell value is kept.
                                                    if (DateTime.TryParse(currentCellValue.ToString(), out dt))
                                                    {
                                                        if (propertyInfo.PropertyType == typeof(DateTimeOffset?))
                                                        {
                                                            currentCellValue = new DateTimeOffset?(new DateTimeOffset(dt));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Suche Member nach mail
                                                        if (propertyInfo.Name == _responsibleName)
                                                        {
                                                            // The cell text must equal a member's email exactly;
                                                            // the matching DtoUser becomes the new Responsible.
                                                            DtoUser member = _projectMembers.FirstOrDefault(m => m.Email == currentString as string);
                                                            if (member != null)
                                                            {
                                                                currentCellValue = member;
                                                            }
                                                            else
                                                            {
                                                                invalidUserUsed = true;
                                                                // Skips the rest of this cell, so the cell neither
                                                                // sets a value nor adds the issue.
                                                                continue;
                                                            }
                                                        }
                                                        else if (propertyInfo.PropertyType.IsEnum && currentString is string)
                                                        {
                                                            // The name is matched ignoring case. Text that is no
                                                            // member stays as it is, and the property cannot take it.
                                                            object enumValue = null;
                                                            try
                                                            {
                                                                enumValue = Enum.Parse(propertyInfo.PropertyType, currentString as string, true);
                                                            }
                                                            catch (ArgumentException)
                                                            {
                                                            }
                                                            if (enumValue != null)
                                                            {
                                                                currentCellValue = enumValue;
                                                            }
                                                        }
                                                    }
                                                }
                                                // A text property takes the cell's text. A value
                                                // the property cannot take is dropped, the property
                                                // keeps its old value and this cell does not count
                                                // the issue as changed.
                                                try
                                                {
                                                    propertyInfo.SetValue(issue, propertyInfo.PropertyType == typeof(string) ? currentString : currentCellValue);
                                                }
                                                catch(Exception)
                                                {
                                                    continue;
                                                }
                                            }
                                            if (!alreadyInList)
                                            {
                                                changedIssues.Add(issue);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return changedIssues;
        }

        /// <summary>
        /// Builds one entry per issue, keyed by the issue, holding every name in _propertyNames
        /// with its current value as read by GetPropertyValue. An issue already present as a key
        /// makes Add throw.
        /// </summary>
        public Dictionary<DtoIssue, Dictionary<string, object>> GetProperties(IList<DtoIssue> items)
        {
            Dictionary<DtoIssue, Dictionary<string, object>> properties = new Dictionary<DtoIssue, Dictionary<string, object>>();
            foreach (DtoIssue item in items)
            {
                Dictionary<string, object> itemDictionary = new Dictionary<string, object>();
                foreach (string name in _propertyNames)
                {
                    object value = GetPropertyValue(item, name);
                    itemDictionary.Add(name, value);
                }
                properties.Add(item, itemDictionary);
            }
            return properties;
        }


        /// <summary>
        /// BaseAnalyzeStoredSheet must run first, because GetExcelSheetValues reads its IdRange,
        /// UsedCellsList, LastIdRow and ConnectorProperties.
        /// </summary>
        public ConnectorData AnalyzeStoredSheet(Microsoft.Office.Interop.Excel.Worksheet sheet, List<ConnectorProperties> connectorProperties)
        {
            ConnectorData connectorData = BaseAnalyzeStoredSheet(sheet, connectorProperties);

            connectorData.ExcelSheetValues = GetExcelSheetValues(connectorData);

            return connectorData;
        }

        /// <summary>
        /// Returns the exporter's own list, not a copy, so changes a caller makes also alter the
        /// columns used here.
        /// </summary>
        public List<string> GetPropertyNames()
        {
            return _propertyNames;
        }

        /// <summary>
        /// Reads the public properties of DtoIssue, moves Id to the front so it becomes the first
        /// column, and drops the blacklisted names. Names come from the type itself, so every other
        /// public property becomes a column.
        /// </summary>
        private void BuildPropertyNames()
        {
            List<PropertyInfo> list = typeof(DtoIssue).GetProperties().ToList<PropertyInfo>();
            PropertyInfo propertyInfo = list.FirstOrDefault(pi => pi.Name == "Id");
            if (propertyInfo != null)
            {
                list.Remove(propertyInfo);
                list.Insert(0, propertyInfo);
            }
            string[] blackList = new string[]{
                "Scene",
                "ScenesId",
                "AttachmentsCount",
                "PinsCount",
                "CommentsCount",
                "HyperlinksCount",
                "ProjectId",
                "CreatedAt",
                "ModifiedAt",
                "ModifiedAt",
                "Solution",
                "Revision",
                "CcUsers",
                "ClashId",
            };
            _propertyNames = new List<string>();
            foreach (PropertyInfo p in list)
            {
                if (blackList.FirstOrDefault(s => s == p.Name) == null)
                {
                    _propertyNames.Add(p.Name);
                }
            }
            // Built after filtering, so only column properties can be read or set by name.
            _propertyInfosDictionary = new Dictionary<string, PropertyInfo>();
            foreach (string propertyName in _propertyNames)
            {
                PropertyInfo property = list.FirstOrDefault(pi => pi.Name == propertyName);
                if (property != null)
                {
                    _propertyInfosDictionary.Add(propertyName, property);
                }
            }
        }

        /// <summary>
        /// Users are reduced to their email, which is what the sheet shows and what
        /// GetChangedIssues compares against; an unknown name gives null.
        /// </summary>
        private object GetPropertyValue(DtoIssue item, string propertyName)
        {
            object value = null;
            PropertyInfo propertyInfo = null;
            if (_propertyInfosDictionary.TryGetValue(propertyName, out propertyInfo))
            {
                value = propertyInfo.GetValue(item);
                if (value is DtoUser)
                {
                    value = (value as DtoUser).Email;
                }
                if (value is DtoMediumUser)
                {
                    value = (value as DtoMediumUser).Email;
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the base short date pattern for date properties, nullable or not, and null for
        /// every other type, so that cell's format is left unchanged.
        /// </summary>
        private string GetNumberFormat(Type type)
        {
            string format = null;
            if (type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?))
            {
                return ExcelExporter.ShortDatePattern;
            }
            return format;
        }

        /// <summary>
        /// Maps sheet columns to header names, starting at the Id column and stopping at the first
        /// empty header. With connector properties, only headers matching some SheetValue1, plus
        /// Id, are kept; without them, every header is kept. A header row below 1 leaves the map
        /// empty and the area unset.
        /// </summary>
        private ExcelSheetValues GetExcelSheetValues(ConnectorData connectorData)
        {
            ExcelSheetValues excelSheetValues = new ExcelSheetValues();
            Dictionary<int, string> columnToAttributeName = new Dictionary<int, string>();
            int attributeRow = connectorData.IdRange.Row;
            int idColumn = connectorData.IdRange.Column;
            if (attributeRow > 0)
            {
                List<Microsoft.Office.Interop.Excel.Range> attributeColumns = connectorData.UsedCellsList.Where(r => r.Row == attributeRow && r.Column >= idColumn).ToList();
                for (int i = 0; i < attributeColumns.Count; i++)
                {
                    Microsoft.Office.Interop.Excel.Range cell = attributeColumns[i];
                    string name = cell.Value;
                    if (string.IsNullOrEmpty(name))
                    {
                        break;
                    }
                    if (connectorData.ConnectorProperties != null)
                    {
                        if (connectorData.ConnectorProperties.FirstOrDefault(p => p.SheetValue1 == name) != null || name == "Id")
                        {
                            columnToAttributeName.Add(cell.Column, name);
                        }
                    }
                    else
                    {
                        columnToAttributeName.Add(cell.Column, cell.Value);
                    }
                }
                int left = connectorData.IdRange.Column;
                // The area spans as many columns as were mapped, counted from the Id column; e.g.
                // Id in column 2 with 5 mapped headers gives Left 2 and Right 6. Top is one row
                // above the header, Bottom the last row with an id.
                int right = (left + columnToAttributeName.Count) - 1;
                int top = attributeRow - 1;
                int bottom = connectorData.LastIdRow;
                SheetSizes sheetSizes = new SheetSizes
                {
                    Left = left,
                    Right = right,
                    Top = top,
                    Bottom = bottom
                };
                excelSheetValues.BimPlusArea = sheetSizes;
            }
            excelSheetValues.ColumnToAttributeName = columnToAttributeName;
            return excelSheetValues;
        }
    }
}
