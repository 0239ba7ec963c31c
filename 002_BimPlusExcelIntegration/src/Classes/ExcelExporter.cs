/*
 * Wraps one Excel application to turn values into cell-friendly text, to find, create, name and
 * delete worksheets, and to build in-cell list validations. It keeps add-only custom properties on
 * the workbook and on single sheets. It also re-fits an analysed sheet onto a freshly written one.
 * BaseAnalyzeStoredSheet finds the identity column and fills a ConnectorData with the id cells,
 * first and last id row and formula cells. FillReconnectedFormulaCells and
 * FillReconnectedOuterCells then move formulas and the cells outside the data area to the new
 * sheet. They map columns through ExcelSheetValues.ColumnToAttributeName and shift rows by the
 * change in LastIdRow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Newtonsoft.Json;
using BimPlus.Sdk.Data.ProjectManagement;
using BimPlus.Client.Integration;
using BimPlus.Sdk.IfcData;
using BimPlus.Sdk.Message;
using BimPlus.Sdk.Data.Authentication;
using System.Reflection;
using System.Runtime.CompilerServices;
using BimPlus.Sdk.Utilities;
using BimPlus.LightCaseClient;
using System.Windows.Forms;

namespace BimPlusExcelIntegration.Classes
{
    public class ExcelExporter
    {
        #region Member
        /// <summary>
        /// Application that every instance workbook method works on, always through its
        /// ActiveWorkbook.
        /// </summary>
        Excel.Application _application;
        /// <summary>
        /// Name of the custom document property that marks a workbook;
        /// SaveBimPLusExcelAddInProperty writes true.ToString() under it and IsBimPlusWorkbook
        /// compares against that same text.
        /// </summary>
        internal string _addInName = "bimPlusExcelAddIn";
        /// <summary>
        /// Cell ID value that tags the header cell of the identity column;
        /// GetIdentityIdentifierRange and BaseAnalyzeStoredSheet match Range.ID against it.
        /// </summary>
        protected static string _identityIdentifier = "bimPlusIdentityIdentifier";
        /// <summary>
        /// Default id positions, replaced together only through SetIdIndices.
        /// </summary>
        internal int _idColumnIndex = 1;
        internal int _idPropertyIndex = 2;
        internal int _idRowIndex = 1;
        #endregion

        #region Constructor
        /// <summary>
        /// Private, so code outside the class can only build an instance with an application and an
        /// edit flag.
        /// </summary>
        private ExcelExporter()
        {
        }

        public ExcelExporter(Excel.Application application, bool userCanEdit)
        {
            _application = application;
            UserCanEdit = userCanEdit;
        }
        #endregion
        #region Properties
        public Excel.Application Application {  get { return _application; } }

        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        protected bool UserCanEdit { get; private set; }

        internal static string ShortDatePattern { get; set; }

        public string SelectedRange { get; set; }
        #endregion
        #region Methods
        #region Convert
        List<string> GetAll_TextInfo_ListSeparators()
        {
            List<string> list = new List<string>();
            return list;
        }

        /// <summary>
        /// Returns null for a null or empty sequence; otherwise each non-null item's ToString is
        /// written on its own line, so ["a", null, "b"] gives "a", newline, "b", newline, with a
        /// trailing line break.
        /// </summary>
        public string EnumerableToString(IEnumerable<object> enumerable)
        {
            string returnValue = null;
            if (enumerable != null)
            {
                if (enumerable.Count() > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var item in enumerable)
                    {
                        if (item != null)
                            sb.AppendLine(item.ToString());
                    }
                    returnValue = sb.ToString();
                }
                else
                    returnValue = null;
            }
            
            return returnValue;
        }

        /// <summary>
        /// A value at exactly midnight with a year before 1900, such as DateTimeOffset.MinValue,
        /// counts as no date and gives null. Anything else gives the current culture's short date
        /// text with the time and offset dropped, so 1850-03-01 12:00 still yields a date because
        /// its time is not zero.
        /// </summary>
        public object DateTimeOffsetToString(DateTimeOffset dateTimeOffset)
        {
            object returnValue = dateTimeOffset;
            if (dateTimeOffset.TimeOfDay.TotalMilliseconds == 0 && dateTimeOffset.Date.Year < 1900)
                returnValue = null;
            else
                returnValue = dateTimeOffset.DateTime.ToShortDateString();
            

            return returnValue;
        }

        /// <summary>
        /// Same rule as DateTimeOffsetToString: midnight in a year before 1900 (for example
        /// DateTime.MinValue) becomes null, every other value becomes the culture's short date
        /// string without time.
        /// </summary>
        public object DateTimeToString(DateTime dateTime)
        {
            object returnValue = dateTime;
            if (dateTime.TimeOfDay.TotalMilliseconds == 0 && dateTime.Date.Year < 1900)
                returnValue = null;

            else
                returnValue = dateTime.ToShortDateString();


            return returnValue;
        }

        /// <summary>
        /// Guid.Empty becomes null; any other GUID becomes its default hyphenated text form.
        /// </summary>
        public object GuidToString(Guid guid)
        {
            object returnValue = guid;
            if (guid == Guid.Empty)
                returnValue = null;
            return returnValue != null ? returnValue.ToString() : null;
        }

        /// <summary>
        /// Only Color.Empty gives null (black is not empty); other colors use Color.ToString, e.g.
        /// "Color [Red]".
        /// </summary>
        public object ColorToString(System.Drawing.Color color)
        {
            if (color.IsEmpty)
                return null;
            else
                return color.ToString();
        }

        /// <summary>
        /// Flattens the indented JSON text of a JObject. Trace for {"a":1,"b":2}: "{\r\n  \"a\":
        /// 1,\r\n  \"b\": 2\r\n}" loses the opening "{\r\n", its leading spaces and the final "}".
        /// Each ",\r\n" plus the next line's indentation is then replaced by a bare "\r\n", giving
        /// "\"a\": 1\r\n\"b\": 2\r\n" with quotes kept.
        /// </summary>
        public object JObjectToString(Newtonsoft.Json.Linq.JObject jObject)
        {
            if (jObject != null)
            {
                string returnValue = jObject.ToString();
                // Text that does not start with "{\r\n", such as "{}" for an empty object, is
                // returned untouched.
                int curlyBraceOpen = returnValue.IndexOf("{\r\n");
                if (curlyBraceOpen == 0)
                {
                    returnValue = returnValue.Remove(curlyBraceOpen, 3);
                    int removeIndex = returnValue.IndexOf(" ");
                    while(removeIndex == 0 )
                    {
                        returnValue = returnValue.Remove(curlyBraceOpen, 1);
                        removeIndex = returnValue.IndexOf(" ");
                    }
                    curlyBraceOpen = returnValue.LastIndexOf("}");
                    if (curlyBraceOpen == returnValue.Length - 1)
                    {
                        returnValue = returnValue.Remove(curlyBraceOpen, 1);
                    }
                    // Each pass removes one ",\r\n" and the indentation after it, then re-inserts
                    // a line break at the same spot, so nested lines lose their indentation too.
                    curlyBraceOpen = returnValue.IndexOf(",\r\n");
                    while (curlyBraceOpen >= 0)
                    {
                        returnValue = returnValue.Remove(curlyBraceOpen, 3);
                         removeIndex = returnValue.IndexOf(" ", curlyBraceOpen);
                        while (removeIndex == curlyBraceOpen)
                        {
                            returnValue = returnValue.Remove(curlyBraceOpen, 1);
                            removeIndex = returnValue.IndexOf(" ", curlyBraceOpen);
                        }

                        returnValue = returnValue.Insert(curlyBraceOpen, "\r\n");
                        curlyBraceOpen = returnValue.IndexOf(",\r\n");
                    }
                    
                }
                return returnValue; }
            else
                return null;
                
        }

        /// <summary>
        /// Picks a conversion by runtime type in a fixed order, and that order matters. A JObject
        /// also passes the IEnumerable&lt;object&gt; test through covariance, so it is handled
        /// inside that branch. A string is only IEnumerable&lt;char&gt;, so it falls through to
        /// ToString. Null input returns null.
        /// </summary>
        public object ObjectToString(object value)
        {
            object returnValue = value;
            if (value != null)
            {
                if (value is System.Drawing.Color)
                    return ColorToString((System.Drawing.Color)value);

                // Lists of reference types, JArray and JObject all land here; value-type
                // collections such as List<int> do not and end at ToString.
                if (value is IEnumerable<object>)
                {
                    Newtonsoft.Json.Linq.JObject jObject = value as Newtonsoft.Json.Linq.JObject;
                    if (jObject != null)
                    {
                        int childrenCount = jObject.Children().Count();
                        if (childrenCount > 0)
                        {
                            // Builds a single line "{name: value, ...}"; for {"a":1,"b":"x"} this
                            // gives "{a: 1, b: x}", since JValue.ToString drops string quotes.
                            if (jObject.Children().First() is Newtonsoft.Json.Linq.JProperty)
                            {
                                string jString = "{";
                                int counter = 0;
                                foreach (Newtonsoft.Json.Linq.JProperty child in jObject.Children())
                                {
                                    if (child != null)
                                    {
                                        if (child.Value != null)
                                        {
                                            jString += String.Format("{0}: {1}", child.Name, child.Value.ToString());
                                            // No separator after the last child, judged by
                                            // position among all children rather than by how many
                                            // were written.
                                            if (counter < childrenCount - 1)
                                                jString += ", ";
                                        }


                                    }
                                    counter++;
                                }
                                jString += "}";
                                return jString;
                            }
                        }
                    }
                    // Any other sequence, or a JObject with no children, is written one item per
                    // line; an empty sequence gives null.
                    return EnumerableToString((IEnumerable<object>)value);
                }
                    
                if (value is DateTimeOffset)
                    return DateTimeOffsetToString((DateTimeOffset)value);
                if (value is DateTime)
                    return DateTimeToString((DateTime)value);
                if (value is Guid)
                    return GuidToString((Guid)value);
                if (value is DtoMediumUser)
                    return (value as DtoMediumUser).Email;

                // These numeric types are returned boxed so Excel stores numbers; other numeric
                // types such as float or decimal become text at the end.
                if (value is int || value is double || value is long)
                    return value;
                if (value is bool)
                    return BoolToString((bool)value);
                return value.ToString();
            }
            return returnValue;

        }
        
        /// <summary>
        /// Shared by BoolToString and StringToBool, so both directions use the same words.
        /// </summary>
        internal static string FalseString = "FALSE";
        internal static string TrueString = "TRUE";
        public string BoolToString(bool value)
        {
            if (value)
                return TrueString;
            else
                return FalseString;
        }

        /// <summary>
        /// Case-sensitive exact match with TrueString: "true", null or any other text gives false.
        /// </summary>
        public bool StringToBool(string value)
        {
            if (value == TrueString)
                return true;
            return false;
        }

        #endregion

        #region Workbook
        
        /// <summary>
        /// The Sheets.Add arguments are Before, After, Count and Type, so the new sheet goes right
        /// after insertAfter in the active workbook.
        /// </summary>
        public Excel.Worksheet AddWorkSheet(Object insertAfter)
        {
            return _application.ActiveWorkbook.Sheets.Add(Type.Missing, insertAfter, Type.Missing, Type.Missing) as Excel.Worksheet;
        }

        /// <summary>
        /// True only when no cell of the used range has a value. Any exception while reading,
        /// including a null sheet, yields false, so such a sheet is treated as occupied. The scan
        /// touches every used cell, so its cost grows with the used area.
        /// </summary>
        public static bool IsEmptyWorksheet(Excel.Worksheet workSheet)
        {
            try
            {
                foreach (Excel.Range cell in workSheet.UsedRange.Cells)
                {
                    if (cell.Value != null)
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches for an empty Worksheet in the provided Workbook
        /// and, if no empty sheet was found, creates a new one
        /// </summary>
        /// <param name="workBook"></param>
        /// <returns></returns>
        public Excel.Worksheet GetFreeSheet(Excel.Workbook workBook)
        {
            Excel.Worksheet lastSheet = null;
            // Chart sheets become null through the cast and fail IsEmptyWorksheet, so only
            // worksheets are ever returned.
            foreach (object sheet in workBook.Sheets)
            {
                Excel.Worksheet workSheet = sheet as Excel.Worksheet;
                if (IsEmptyWorksheet(workSheet))
                {
                    return workSheet;
                }
                lastSheet = workSheet;
            }
            // The new sheet is inserted after the last sheet visited.
            lastSheet = AddWorkSheet(lastSheet);
            return lastSheet;
        }

        /// <summary>
        /// Excel will not delete the last visible sheet of a workbook, so when the target is the
        /// only visible one a blank sheet is added first. The visible count is taken from the
        /// application's active workbook. DisplayAlerts is switched off to skip the confirmation
        /// prompt and then set back to true. A failed delete is swallowed.
        /// </summary>
        public static void DeleteWorksheet(Excel.Worksheet workSheet)
        {

            if(workSheet != null)
            {
                Excel.Application application = workSheet.Application;
                if (application != null)
                {
                    var visibleSheets = GetWorksheets(application.ActiveWorkbook).Where(wb => wb.Visible == Excel.XlSheetVisibility.xlSheetVisible).ToList();
                    if (visibleSheets.Count == 1 && workSheet.Visible == Excel.XlSheetVisibility.xlSheetVisible)
                        application.ActiveWorkbook.Sheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                    application.DisplayAlerts = false;
                    try
                    {
                        workSheet.Delete();
                    }
                    catch (Exception)
                    {

                    }

                    application.DisplayAlerts = true;

                }
            }
        }

        /// <summary>
        /// A sheet counts as taken when its name (case-insensitive) matches, whatever its Model
        /// property. The Model and Type properties are written under the name the sheet gets.
        /// </summary>
        public void SetWorkSheetName(Excel.Workbook workBook, Excel.Worksheet workSheet, string name, string model, Type tp)
        {
            Excel.Worksheet existingSheet = GetExistingSheetByName(workBook, name);
            if (existingSheet == null)
            {
                workSheet.Name = name;
            }
            else if (!(existingSheet == workSheet && IsEmptyWorksheet(existingSheet)))
            {                
                // Reached when the name is taken by another sheet, or by this sheet while it still
                // holds data; e.g. with "Walls" and "Walls1" taken, the sheet becomes "Walls2".
                int sheetCounter = 0;
                string newName;
                // Tries name1, name2, ... until no sheet with that name exists, or the one found
                // is this same sheet and still empty.
                do
                {
                    sheetCounter++;
                    newName = name + sheetCounter.ToString();
                    existingSheet = GetExistingSheetByName(workBook, newName);

                }
                while (existingSheet != null && !(IsEmptyWorksheet(existingSheet) && existingSheet == workSheet));
                workSheet.Name = newName;
            }
            // SetWorksheetProperty only adds missing properties, so a sheet that already carries
            // Model or Type keeps its earlier values.
            SetWorksheetProperty(workSheet, "Model", model);
            SetWorksheetProperty(workSheet, "Type", tp.Name);

        }
        /// <summary>
        /// Walks the range for the cell in column 1 at the given row and selects it; a null row
        /// never matches, and any error from Select is swallowed.
        /// </summary>
        public static void SelectFirstCell(Excel.Range range, int? row = 1)
        {
            foreach (Excel.Range cell in range)
            {
                if (cell.Column == 1 && cell.Row == row)
                {
                    try
                    {
                        cell.Select();
                        return;
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// If the active sheet is empty it is returned whatever its name. Otherwise the sheets are
        /// searched by a culture-sensitive upper-case comparison and the first match, or null, is
        /// returned. An active chart sheet gives null.
        /// </summary>
        public Excel.Worksheet GetWorksheetByName(Excel.Workbook workBook, string sheetName)
        {
            Excel.Worksheet targetSheet = null;
            Excel.Worksheet workSheet = null;

            workSheet = workBook.ActiveSheet as Excel.Worksheet;

            if (workSheet == null)
                return null;

            if(!IsEmptyWorksheet(workSheet))
            {
                for (int i = 1; i <= workBook.Sheets.Count; i++)
                {
                    Excel.Worksheet sheet = workBook.Sheets[i] as Excel.Worksheet;
                    if (sheet != null)
                    {
                        if (sheet.Name.ToUpper() == sheetName.ToUpper())
                        {
                            targetSheet = sheet;
                            break;
                        }
                    }
                }
            }
            else
            {
                return workSheet;
            }

            return targetSheet;
        }

        /// <summary>
        /// Compares lower-cased invariant names, so "Walls" and "WALLS" match; returns the first
        /// matching worksheet or null.
        /// </summary>
        public Excel.Worksheet GetExistingSheetByName(Excel.Workbook workBook, string name)
        {
            name = name.ToLowerInvariant();
            foreach (object item in workBook.Sheets)
            {
                Excel.Worksheet sheet = item as Excel.Worksheet;
                if (sheet != null)
                {
                    // Sheet names are unique in a workbook, so a sheet of another model, or of none,
                    // takes the name too.
                    if (!string.IsNullOrEmpty(sheet.Name) && sheet.Name.ToLowerInvariant().Equals(name))
                        return sheet;
                }
            }

            return null;
        }


        /// <summary>
        /// Empty strings count as null, and two non-null values are equal when their ToString texts
        /// match exactly: "" and null are equal, 5 and "5" are equal, 5 and null are not.
        /// </summary>
        public bool ObjectEquals(object x, object y)
        {
            if (x is string && string.IsNullOrEmpty(x as string))
                x = null;
            if (y is string && string.IsNullOrEmpty(y as string))
                y = null;
            if (x != null && y != null)
            {
                return x.ToString().Equals(y.ToString());
            }
            else if (x == null && y == null)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Builds an in-cell list validation and probes it by writing the first non-empty item and
        /// reading Validation.Value. While the probe fails, it rebuilds with another separator. The
        /// second try keeps the culture separator when that is "," or ";" and uses "," otherwise.
        /// The third try uses ";" and is applied without a further check. Returns false only when
        /// the first Add throws.
        /// </summary>
        public static bool CreateDropDown(Excel.Range range, List<string> items)
        {
            string separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            bool separatorIsCommaOrSemicolon = (separator == "," || separator == ";");
            string flatList = String.Join(separator, items.ToArray());
            // Drops the leading separator left by an empty first item.
            RemoveEmptyFirstItem(ref flatList, separator);
            range.Validation.Delete();
            try
            {
                range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertInformation, XlFormatConditionOperator.xlBetween, flatList, Type.Missing);
                range.Validation.IgnoreBlank = true;
                range.Validation.InCellDropdown = true;
            }
            catch (Exception)
            {
                range.Validation.Delete();
                return false;
            }
            // Null when every item is empty, so the probe then writes an empty value.
            string initialValue = items.FirstOrDefault(s => !string.IsNullOrEmpty(s));
            range.Value = initialValue;
            if (!range.Validation.Value)
            {


                if (!separatorIsCommaOrSemicolon)
                {
                    separator = ",";
                }

                flatList = String.Join(separator, items.ToArray());
                RemoveEmptyFirstItem(ref flatList, separator);
                range.Validation.Delete();
                range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertInformation, XlFormatConditionOperator.xlBetween, flatList, Type.Missing);
                range.Validation.IgnoreBlank = true;
                range.Validation.InCellDropdown = true;

                range.Value = initialValue;
                if (!range.Validation.Value)
                {
                    separator = ";";
                    flatList = String.Join(separator, items.ToArray());
                    RemoveEmptyFirstItem(ref flatList, separator);
                    range.Validation.Delete();
                    range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertInformation, XlFormatConditionOperator.xlBetween, flatList, Type.Missing);
                    range.Validation.IgnoreBlank = true;
                    range.Validation.InCellDropdown = true;
                }
            }
            // Clears the probe value so the range is left blank with only the dropdown.
            range.Value = null;
            return true;
        }

        /// <summary>
        /// Returns false straight away when Interactive is already off. Otherwise it toggles
        /// Interactive off and back on, and any exception from that toggle is reported as edit
        /// mode.
        /// </summary>
        internal static bool IsInEditMode(Excel.Application Application)
        {
            if (Application.Interactive == false)
                return false;
            try
            {
                Application.Interactive = false;
                Application.Interactive = true;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Locking also fills the range light grey (240,240,240); unlocking leaves the fill as it
        /// was. Locked only takes effect once the sheet is protected.
        /// </summary>
        public static void SetLockedValue(Excel.Range range, bool locked)
        {
            range.Locked = locked;
            if (locked)
                range.Interior.Color = System.Drawing.Color.FromArgb(240, 240, 240).ToArgb();
        }

        /// <summary>
        /// Scans only the row numbered headerLinesCount and returns the column of the first cell
        /// whose text or ID is "Id", or -1. The condition reads as (text is "Id") or (ID is "Id").
        /// </summary>
        public static int GetIdColumn(int headerLinesCount, Excel.Range cells)
        {
            int idColumn = -1;
            foreach (Excel.Range cell in cells)
            {
                if (cell.Row == headerLinesCount)
                {
                    if (cell.Value2 is string && cell.Value2 == "Id" || cell.ID == "Id")
                    {
                        idColumn = cell.Column;
                        break;
                    }
                }
            }

            return idColumn;
        }
        /// <summary>
        /// Searches every row and returns the first cell, in the range's row-by-row order, whose
        /// text is "Id" or whose ID is the identity marker; null when none matches.
        /// </summary>
        public static Excel.Range GetIdentityIdentifierRange(Excel.Range cells)
        {
            Excel.Range idRange = null;
            using (new TraceCodeTime("Search", "GetIdentityIdentifierRange", TracingLevel.Info))
            {
                foreach (Excel.Range cell in cells)
                {
                    if (cell.Value2 is string && cell.Value2 == "Id" || cell.ID == _identityIdentifier)
                    {
                        idRange = cell;
                        break;
                    }
                }
            }

            return idRange;
        }

        /// <summary>
        /// Header row count used by callers; one line unless a derived class overrides it.
        /// </summary>
        public virtual int GetHeaderLinesCount()
        {
            return 1;
        }

        /// <summary>
        /// Returns null instead of throwing when the used range cannot be read.
        /// </summary>
        public static Excel.Range GetUsedCells(Excel.Worksheet existingSheet)
        {
            Excel.Range usedCells = null;
            try { usedCells = existingSheet.UsedRange.Cells; }
            catch(Exception)
            {
            }
            return usedCells;
        }

        /// <summary>
        /// Copies the used range into a list of single-cell ranges so it can be filtered several
        /// times with LINQ.
        /// </summary>
        public static List<Excel.Range> GetUsedCellsList(Excel.Worksheet existingSheet)
        {
            Excel.Range usedCellsRange = null;
            using (new TraceCodeTime("GetUsedCells", "GetChangedItems", TracingLevel.Info))
            {
                usedCellsRange = ExcelExporter.GetUsedCells(existingSheet);
            }

            List<Excel.Range> usedCells = new List<Excel.Range>();
            foreach (Excel.Range item in usedCellsRange)
            {
                usedCells.Add(item);
            }
            return usedCells;
        }

        /// <summary>
        /// Keeps only cells whose Value is not null.
        /// </summary>
        public static List<Excel.Range> GetUsedCellsListWithsValue(Excel.Worksheet existingSheet)
        {
            return ExcelExporter.GetUsedCellsList(existingSheet).Where(c => c.Value != null).ToList();
        }

        /// <summary>
        /// New Excel cells are locked by default, so every used cell that was never explicitly
        /// unlocked is returned.
        /// </summary>
        public List<Excel.Range> GetLockedCells(Excel.Worksheet existingSheet)
        {
            List<Excel.Range> excelRanges = new List<Excel.Range>();
            foreach (Excel.Range cell in GetUsedCells(existingSheet))
            {
                if (cell.Locked)
                    excelRanges.Add(cell);
            }
            return excelRanges;
        }

        /// <summary>
        /// Returns true also when the sheet is null or not visible, because nothing is attempted
        /// then; false only when Select throws.
        /// </summary>
        public static bool TrySelectWorkSheet(Excel.Worksheet workSheet)
        {
            bool couldSelectWorkSheet = true;
            try
            {
                if (workSheet != null)
                    if(workSheet.Visible == XlSheetVisibility.xlSheetVisible )
                        ((Excel._Worksheet)workSheet).Select();
            }
            catch (Exception)
            {
                couldSelectWorkSheet = false;
            }
            return couldSelectWorkSheet;
        }

        public void SetIdIndices(int idColumnIndex, int idPropertyIndex, int idRowIndex)
        {
            _idColumnIndex = idColumnIndex;
            _idPropertyIndex = idPropertyIndex;
            _idRowIndex = idRowIndex;
        }
        #endregion
        #region Methode
        /// <summary>
        /// Parses the stored strings as 1-based indices and returns Cells[row, column], so ("3",
        /// "2") gives C2; null when either text is not an integer.
        /// </summary>
        protected Excel.Range GetIdentityIdentifierRangeFromStoredSheet(Excel.Worksheet sheet, string columnString, string rowString)
        {
            int columnInt;
            int rowInt;
            if (int.TryParse(columnString, out columnInt) && int.TryParse(rowString, out rowInt))
            {
                return sheet.Cells[rowInt, columnInt];
            }
            else
                return null;
        }
        /// <summary>
        /// Empty list for null or empty input; otherwise every used cell with a formula, wherever
        /// it sits on the sheet.
        /// </summary>
        protected static List<Excel.Range> GetFormulaCellsFromStoredSheet(List<Excel.Range> usedCells)
        {
            List<Excel.Range> formulaCellsList = new List<Excel.Range>();
            if (usedCells != null && usedCells.Count > 0)
            {
                formulaCellsList = usedCells.Where(r => r.HasFormula && r.Formula != null).ToList();
            }
            return formulaCellsList;
        }

        /// <summary>
        /// Collects cells in the id column whose value parses as a GUID. Rows above the marker are
        /// not excluded, but the "Id" header text itself never parses. Missing or non-positive
        /// positions give an empty list.
        /// </summary>
        protected static List<Excel.Range> GetIdentiesFromStoredSheet(List<Excel.Range> usedCells, Excel.Range idRange)
        {
            List<Excel.Range> idRanges = new List<Excel.Range>();
            Guid id;

            if (usedCells != null && usedCells.Count > 0 && idRange != null &&
                idRange.Column > 0 && idRange.Row > 0)
            {
                foreach (Excel.Range cell in usedCells.Where(c => c.Column == idRange.Column).ToList())
                {
                    if (cell.Value != null)
                    {
                        if (Guid.TryParse(cell.Value.ToString(), out id))
                        {
                            idRanges.Add(cell);
                        }
                    }
                }
            }
            return idRanges;
        }

        /// <summary>
        /// OfType skips chart sheets, so only worksheets are returned.
        /// </summary>
        internal static List<Excel.Worksheet> GetWorksheets(Excel.Workbook workBook)
        {
            var existingSheets = new List<Excel.Worksheet>();
            foreach (Excel.Worksheet sheet in workBook.Sheets.OfType<Excel.Worksheet>())
            {
                existingSheets.Add(sheet);
            }
            return existingSheets;
        }
        /// <summary>
        /// Exactly one marker cell becomes IdRange directly. With no marker the fallback loop does
        /// nothing and IdRange stays null. With several markers, the first one wins if more than a
        /// third of the used cells below it in its column hold GUIDs.
        /// </summary>
        internal static ConnectorData BaseAnalyzeStoredSheet(Excel.Worksheet sheet, List<ConnectorProperties> connectorProperties)
        {
            ConnectorData storedConnectorData = new ConnectorData();
            storedConnectorData.Worksheet = sheet;
            storedConnectorData.ConnectorProperties = connectorProperties;

            storedConnectorData.UsedCellsList = GetUsedCellsList(storedConnectorData.Worksheet);

            List<Excel.Range> idColumnIndicators = storedConnectorData.UsedCellsList.Where(c => c.ID == _identityIdentifier).ToList();
            if (idColumnIndicators.Count == 1)
            {
                storedConnectorData.IdRange = idColumnIndicators[0];
            }
            else //in edit mode, columns may be hidden, so the _identityIdentifier may not be saved
            {
                foreach (Excel.Range cell in idColumnIndicators)
                {
                    int column = cell.Column;
                    int row = cell.Row;
                    List<Excel.Range> potentialIds = storedConnectorData.UsedCellsList.Where(c => c.Row > row && c.Column == column).ToList();
                    int counter = 0;
                    if (potentialIds.Count > 0)
                    {
                        foreach (var potentialIdCell in potentialIds)
                        {
                            string value = null;
                            if (potentialIdCell.Value != null)
                            {
                                if (potentialIdCell.Value is string)
                                    value = potentialIdCell.Value as string;
                                else
                                    value = potentialIdCell.Value.ToString();
                                Guid result;
                                if (value != null && Guid.TryParse(value, out result))
                                {
                                    counter++;
                                }
                            }
                        }
                        // Integer division: with 10 cells below, 10/3 is 3, so at least 4 GUIDs
                        // are needed; with 9 cells, 4 GUIDs also pass.
                        if(counter > potentialIds.Count/3)
                        {
                            storedConnectorData.IdRange = cell;
                            break;
                        }
                    }
                }
            }
            if(storedConnectorData.IdRange != null)
                storedConnectorData.IdCells = GetIdentiesFromStoredSheet(storedConnectorData.UsedCellsList, storedConnectorData.IdRange);
            // FirstIdRow, LastIdRow and FormulaCells are only filled when at least one id was
            // found.
            if (storedConnectorData.IdCells.Count > 0)
            {
                // First and last rows are the smallest and largest rows among id cells, not
                // necessarily a gap-free block.
                storedConnectorData.FirstIdRow = storedConnectorData.IdCells.Min(r => r.Row);
                storedConnectorData.LastIdRow= storedConnectorData.IdCells.Max(r => r.Row);

                storedConnectorData.FormulaCells = GetFormulaCellsFromStoredSheet(storedConnectorData.UsedCellsList);
            }
            return storedConnectorData;
        }

        /// <summary>
        /// Bijective base-26, where A is 1 and Z is 26. For 28: (27)/26 = 1 rest 1 gives "B", then
        /// (0)/26 = 0 rest 0 gives "A", so "AB". 26 gives "Z", and numbers below 1 give "".
        /// </summary>
        internal static string ColumnNumberToString(int number)
        {
            if (number < 1)
                return "";

            int num = number;

            List<Tuple<int,int>> remainders = new List<Tuple<int, int>>();
            int rest = num;
            while(rest > 0)
            {
                rest = (num-1)/_columnCharsCount;
                int remainder = ((num - 1) % _columnCharsCount);
                Tuple<int,int> rem = new Tuple<int, int>(rest, remainder);
                remainders.Add(rem);
                num = rest;
            }
            string returnValue = "";

            foreach (var item in remainders)
            {
                returnValue = _columnChars[item.Item2].ToString() + returnValue;
            }
            return returnValue;
        }
        /// <summary>
        /// Alphabet and its length, shared by both column conversions.
        /// </summary>
        static string _columnChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        static int _columnCharsCount = 26;

        /// <summary>
        /// Inverse of ColumnNumberToString for upper-case letters: "AB" gives 1×26 + 2 = 28. A
        /// character outside the alphabet (lower case, digit) has IndexOf -1 and adds 0, so "ab"
        /// gives 0.
        /// </summary>
        internal static int ColumnStringToNumber(string columnString)
        {
            int result = 0;

            char[] chars = columnString.ToArray();
            int j = 0;
            for (int i = chars.Length-1; i >= 0; i--)
            {
                char item = chars[i];
                j = chars.Length-1 - i;
                int value = _columnChars.IndexOf(item);
                value++;
                for(int k = 0; k < j; k++)
                {
                    value *= _columnCharsCount;
                }
                result += value;
            }
            return result;
        }

        /// <summary>
        /// Splits on both parentheses and only handles an odd number of pieces, taking the middle
        /// piece as the innermost argument. "=SUM(C2:C10)" splits into "=SUM(", "C2:C10" and ")".
        /// "=ROUND(SUM(C2:C10),2)" yields six pieces and is returned unchanged with changeRowValues
        /// false.
        /// </summary>
        internal static string ConvertFormula(string oldFormula, int newColumn, ConnectorData oldConnectorData, ConnectorData newConnectorData, out bool changeRowValues)
        {
            string returnValue = oldFormula;
            changeRowValues = false;
            string[] subStringsBrackets = returnValue.Split(new Char[] { '(', ')' });
            int modulo = subStringsBrackets.Length % 2;
            int halfCount = subStringsBrackets.Length / 2;
            if (modulo == 1)
            {
                string newFormulaStart = "";
                string newPartCore = null;
                string newFormulaEnd = "";
                for (int i = 0; i < subStringsBrackets.Length; i++)
                {
                    string subStringBracket = subStringsBrackets[i];
                    if (i < halfCount)
                    {
                        newFormulaStart += subStringBracket + "(";
                    }
                    else if (i == halfCount)
                    {
                        newPartCore = subStringBracket;
                    }
                    else
                    {
                        newFormulaEnd += ")" + subStringBracket;
                    }

                }

                // Tries a range "A:B" first, then a pair "A,B"; anything other than exactly two
                // endpoints is returned unchanged.
                char formulaSplitter = ':';
                string[] newFormulaCorePositions = newPartCore.Split(new Char[] { formulaSplitter });
                if (newFormulaCorePositions.Length < 2)
                {
                    formulaSplitter = ',';
                    newFormulaCorePositions = newPartCore.Split(new Char[] { formulaSplitter });
                }

                if (newFormulaCorePositions.Length == 2)
                {
                    List<CellLocation> cellPositions = new List<CellLocation>();
                    for (int j = 0; j < newFormulaCorePositions.Length; j++)
                    {
                        cellPositions.Add(CellLocation.ConvertFromString(newFormulaCorePositions[j]));
                    }
                    ArrayList cellPositionsAL = new ArrayList(cellPositions);
                    // Endpoints are ordered with CellLocation as the comparer before the column of
                    // both is replaced by newColumn.
                    cellPositionsAL.Sort( new CellLocation());
                    List<string> newFormulaCorePositionsList = new List<string>();
                    for (int j = 0; j < cellPositionsAL.Count; j++)
                    {
                        newFormulaCorePositionsList.Add(CellLocation.ConvertFromCellLocation(cellPositionsAL[j] as CellLocation));
                    }
                    newFormulaCorePositions = newFormulaCorePositionsList.ToArray();
                    CellLocation cellPositionStart = CellLocation.ConvertFromString(newFormulaCorePositions[0]);
                    cellPositionStart.Column = newColumn;
                    CellLocation cellPositionEnd = CellLocation.ConvertFromString(newFormulaCorePositions[1]);
                    cellPositionEnd.Column = newColumn;

                    // A reference spanning exactly the old id rows is stretched to the new id
                    // rows, e.g. old 2..10 and new 2..14 turn C2:C10 into rows 2..14.
                    if (cellPositionStart.Row == oldConnectorData.FirstIdRow && cellPositionEnd.Row == oldConnectorData.LastIdRow)
                    {
                        cellPositionStart.Row = newConnectorData.FirstIdRow;
                        cellPositionEnd.Row = newConnectorData.LastIdRow;
                        changeRowValues = true;
                    }
                    else
                    {
                        // Both branches end up moving only the end row by (new size - old size)
                        // and keep the start row: with old rows 2..10, new 2..14 and C3:C5, the
                        // end moves from 5 to 9.
                        int newOptionEndRow = cellPositionEnd.Row - cellPositionStart.Row;
                        int oldAreaSize = oldConnectorData.LastIdRow - oldConnectorData.FirstIdRow;
                        int newAreaSize = newConnectorData.LastIdRow - newConnectorData.FirstIdRow;

                        if (newOptionEndRow < oldAreaSize)
                        {
                            cellPositionEnd.Row = cellPositionStart.Row + newOptionEndRow + newAreaSize - oldAreaSize;
                            changeRowValues = true;
                        }
                        else
                        {
                            cellPositionEnd.Row = cellPositionEnd.Row - oldAreaSize + newAreaSize;
                            changeRowValues = true;
                        }
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.Append(newFormulaStart);
                    sb.Append(CellLocation.ConvertFromCellLocation(cellPositionStart));
                    sb.Append(formulaSplitter);
                    sb.Append(CellLocation.ConvertFromCellLocation(cellPositionEnd));
                    sb.Append(newFormulaEnd);
                    return sb.ToString();
                }
            }
            return oldFormula;
        }
        
        /// <summary>
        /// Places each old formula cell in the new column that carries the same attribute name, one
        /// row lower or higher by the change in LastIdRow (old 10, new 14: row 12 goes to 16). A
        /// Key of 0 means no such column, since real columns start at 1. Formula cells in columns
        /// without an attribute are skipped.
        /// </summary>
        internal static string FillReconnectedFormulaCells(Excel.Worksheet newSheet, ConnectorData oldConnectorData, ConnectorData newConnectorData)
        {
            List<string> formulasToCheck = new List<string>();
            if (oldConnectorData.FormulaCells.Count > 0)
            {
                foreach (Excel.Range formulaCell in oldConnectorData.FormulaCells)
                {
                    int oldColumn = formulaCell.Column;
                    int oldRow = formulaCell.Row;
                    int newRow = oldRow + newConnectorData.LastIdRow - oldConnectorData.LastIdRow;
                    string attribute = null;
                    if (oldConnectorData.ExcelSheetValues.ColumnToAttributeName.TryGetValue(oldColumn, out attribute))
                    {
                        string formula = formulaCell.Formula as string;
                        var newColumnToAttributNameItem = newConnectorData.ExcelSheetValues.ColumnToAttributeName.FirstOrDefault(kvp => kvp.Value == attribute);
                        if (newColumnToAttributNameItem.Key != 0)
                        {
                            int newColumn = newColumnToAttributNameItem.Key;
                            Excel.Range cell = newSheet.Cells[newRow, newColumnToAttributNameItem.Key];

                            bool changeRowValues = false;
                            formula = ConvertFormula(formula, newColumn, oldConnectorData, newConnectorData, out changeRowValues);
                            if (changeRowValues == false)
                            {
                                // Rewritten in place but flagged for checking by its new address,
                                // because ConvertFormula did not adjust its rows.
                                string formulaErrorValue = ColumnNumberToString(newColumnToAttributNameItem.Key) + newRow.ToString();
                                AddRangeToFormulasToCheck(formulasToCheck, formulaErrorValue);
                            }
                            cell.Formula = formula;
                        }
                        else
                        {
                            // The attribute has no column on the new sheet, so nothing is written
                            // and the old address is reported with an "(old cell)" suffix.
                            string formulaErrorValue = ColumnNumberToString(oldColumn) + oldRow.ToString() + " (old cell)";
                            AddRangeToFormulasToCheck(formulasToCheck, formulaErrorValue);

                        }

                    }

                }

            }

            // Joins the collected entries into text like "D16, F3 (old cell)"; empty when nothing
            // needs checking.
            StringBuilder sb = new StringBuilder();
            foreach (var item in formulasToCheck)
            {
                sb.Append(item);
            }
            return sb.ToString();

        }

        /// <summary>
        /// Puts ", " before every entry except the first, so the joined list reads as
        /// comma-separated.
        /// </summary>
        static void AddRangeToFormulasToCheck(List<string> formulasToCheck, string rangeKey)
        {
            if (formulasToCheck.Count > 0)
            {
                formulasToCheck.Add(", ");
            }
            formulasToCheck.Add(rangeKey);
        }

        /// <summary>
        /// Copies cells from outside the data area of the old sheet to the new one. When the old
        /// area is wider, cells in its rightmost columnDiff columns are dropped.
        /// </summary>
        internal static void FillReconnectedOuterCells(Excel.Worksheet newSheet, List<Excel.Range> outerCells, ConnectorData oldConnectorData, ConnectorData newConnectorData)
        {
            SheetSizes oldSheetSizes = oldConnectorData.ExcelSheetValues.BimPlusArea;
            SheetSizes newSheetSizes = newConnectorData.ExcelSheetValues.BimPlusArea;
            HashSet<int> diffColumnIndexes = new HashSet<int>();
            // Positive when the old area was wider; for example, old width 8 and new width 6 drop
            // the old columns Right and Right-1.
            int columnDiff = oldSheetSizes.Width - newSheetSizes.Width;
            if (columnDiff > 0)
            {
                for (int i = 0; i < columnDiff; i++)
                {

                    diffColumnIndexes.Add(oldSheetSizes.Right - i);
                }

            }
            int rowDiff = oldSheetSizes.Bottom - newSheetSizes.Bottom;
            if(outerCells.Count > 0)
            {
                for (int i = 0; i < outerCells.Count; i++)
                {
                    var cell = outerCells[i];
                    Excel.Range newCell = null;
                    if (!(diffColumnIndexes.Contains(cell.Column)))
                    {
                        int column = cell.Column;
                        int row = cell.Row + newConnectorData.LastIdRow - oldConnectorData.LastIdRow;
                        // Cells under the new bottom but inside the old column span follow their
                        // attribute's column and the LastIdRow shift. If the attribute is missing
                        // on the new sheet they are skipped. Cells in columns with no attribute
                        // fall through to plain positioning below.
                        if (column >= oldSheetSizes.Left && column <= oldSheetSizes.Right && cell.Row > newSheetSizes.Bottom)
                        {
                            string attribute = null;
                            if (oldConnectorData.ExcelSheetValues.ColumnToAttributeName.TryGetValue(column, out attribute))
                            {
                                var newColumnToAttributNameItem = newConnectorData.ExcelSheetValues.ColumnToAttributeName.FirstOrDefault(kvp => kvp.Value == attribute);
                                if (newColumnToAttributNameItem.Key == 0)
                                    continue;
                                newCell = newSheet.Cells[row, newColumnToAttributNameItem.Key];
                                CopyCellValues(cell, newCell);
                                continue;
                            }
                        }
                        else if (columnDiff > 0)
                        {
                            if (column > columnDiff && column > oldSheetSizes.Right)
                                column -= columnDiff;
                        }
                        else
                        {
                            // With columnDiff zero or negative, columns right of the old area move
                            // right by the width gained, and by nothing when widths match.
                            if (column > oldSheetSizes.Right)
                                column -= columnDiff;

                        }

                        // Rows below the old bottom move with the bottom edge: old bottom 20 and
                        // new 25 give rowDiff -5, so row 22 goes to 27.
                        row = cell.Row;
                        if (row > oldSheetSizes.Bottom)
                            row -= rowDiff;
                        newCell = newSheet.Cells[row, column];
                        CopyCellValues(cell, newCell);

                    }
                }
            }




        }
        /// <summary>
        /// Non-formula cells with a value that lie outside the rectangle Left..Right by
        /// Top..Bottom.
        /// </summary>
        internal static List<Excel.Range> GetOuterCells(Excel.Worksheet sheet, SheetSizes bimPlusArea)
        {
            return ExcelExporter.GetUsedCellsListWithsValue(sheet).Where(c=> (c.Column < bimPlusArea.Left || c.Column > bimPlusArea.Right || c.Row > bimPlusArea.Bottom || c.Row < bimPlusArea.Top) && c.HasFormula == false).ToList();

        }
        #region Copy/Paste
        /// <summary>
        /// Copies Value and then Value2, so the Value2 write is what remains, plus number format
        /// and these font settings; fill, borders and validation are not copied.
        /// </summary>
        public static void CopyCellValues(Excel.Range oldCell, Excel.Range newCell)
        {
            newCell.Value = oldCell.Value;
            newCell.Value2 = oldCell.Value2;
            newCell.NumberFormat = oldCell.NumberFormat;
            newCell.Font.Size = oldCell.Font.Size;
            newCell.Font.Color = oldCell.Font.Color;
            newCell.Font.Bold = oldCell.Font.Bold;
            newCell.Font.Italic = oldCell.Font.Italic;
            newCell.Font.Underline = oldCell.Font.Underline;
            newCell.Font.FontStyle = oldCell.Font.FontStyle;
            newCell.Font.Background = oldCell.Font.Background;


        }

        #endregion
        #region DocumentProperties

        /// <summary>
        /// Add-only: if a property with this name already exists, true is returned and its value is
        /// left unchanged. False when there is no active workbook.
        /// </summary>
        internal bool SaveDocumentProperties(string propertyName, string propertyValue)
        {
            DocumentProperties properties = GetWorkbookProperties();
            if (properties != null)
            {
                if (ReadDocumentProperty(propertyName) != null)
                    return true;
                else
                    return properties.Add(propertyName, false, MsoDocProperties.msoPropertyTypeString,
                        propertyValue, System.Type.Missing) != null;
            }
            return false;
        }

        /// <summary>
        /// Returns the active workbook's custom properties collection, or null when no workbook is
        /// active.
        /// </summary>
        internal DocumentProperties GetWorkbookProperties()
        {
            Workbook activeWorkbook = _application.ActiveWorkbook;
            if (activeWorkbook != null)
            {
                dynamic customDocumentProperties = activeWorkbook.CustomDocumentProperties;
                return customDocumentProperties;
            }
            else
                return null;
        }

        /// <summary>
        /// Values that are not strings (numbers, dates, booleans) are stored as null because of the
        /// as cast.
        /// </summary>
        internal Dictionary<string, string> GetWorkbookPropertiesDictionary()
        {
            var result = new Dictionary<string, string>();
            Workbook activeWorkbook = _application.ActiveWorkbook;
            if (activeWorkbook != null)
            {
                dynamic customDocumentProperties = activeWorkbook.CustomDocumentProperties;
                foreach (var customDocumentProperty in customDocumentProperties)
                {
                    Microsoft.Office.Core.DocumentProperty docProp = customDocumentProperty as Microsoft.Office.Core.DocumentProperty;
                    if (docProp != null)
                        result.Add(docProp.Name, docProp.Value as string);
                }
            }
            return result;
        }

        /// <summary>
        /// Case-sensitive name match; returns the first matching value as text, or null.
        /// </summary>
        internal string ReadDocumentProperty(string propertyName)
        {
            DocumentProperties properties = GetWorkbookProperties();
            if (properties != null)
            {
                foreach (Microsoft.Office.Core.DocumentProperty property in properties)
                {
                    if (property.Name == propertyName)
                        return property.Value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Stores "True"; being add-only, an existing property of this name is kept as it was.
        /// </summary>
        internal void SaveBimPLusExcelAddInProperty()
        {
            SaveDocumentProperties(_addInName, true.ToString());
        }

        /// <summary>
        /// True only when the stored value is exactly "True".
        /// </summary>
        internal bool IsBimPlusWorkbook()
        {
            string isBimPLusWorkbook = ReadDocumentProperty(_addInName);
            return isBimPLusWorkbook == true.ToString();
        }
        #endregion
        #region WorkbookProperty

        /// <summary>
        /// Add-only like SaveDocumentProperties: an existing property keeps its old value and true
        /// is returned; a null sheet returns false.
        /// </summary>
        internal bool SetWorksheetProperty(Excel.Worksheet workSheet, string propertyName, object propertyValue)
        {
            if (workSheet != null)
            {
                if (GetWorksheetProperty(workSheet, propertyName) != null)
                    return true;
                else
                    return workSheet.CustomProperties.Add(propertyName, propertyValue) != null;
            }
            return false;
        }

        /// <summary>
        /// Returns the first custom property with this exact name, or null when it is absent or the
        /// sheet is null.
        /// </summary>
        internal object GetWorksheetProperty(Excel.Worksheet workSheet, string propertyName)
        {
            if (workSheet != null)
            {
                foreach (Excel.CustomProperty customProperty in workSheet.CustomProperties)
                {
                    if (customProperty.Name == propertyName)
                        return customProperty.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Each value is cast straight to string, so every worksheet custom property is expected to
        /// hold text.
        /// </summary>
        internal Dictionary<string, string> GetWorksheetProperties(Excel.Worksheet workSheet)
        {
            Dictionary<string, string> customProperties = new Dictionary<string, string>();
            if (workSheet != null)
            {
                foreach (Excel.CustomProperty customProperty in workSheet.CustomProperties)
                {
                    customProperties.Add(customProperty.Name, (string)customProperty.Value);
                }
            }
            return customProperties;
        }
        #endregion

        #endregion
        #region Static Methods
        /// <summary>
        /// Only the first separator character is checked and only one character removed: ";A;B"
        /// becomes "A;B", while "A;B" is left alone.
        /// </summary>
        internal static void RemoveEmptyFirstItem(ref string flatList, string separator)
        {
            if (flatList.IndexOf(separator[0]) == 0)
            {
                flatList = flatList.Remove(0, 1);
            }
        }
        #endregion
        #endregion
    }
}
