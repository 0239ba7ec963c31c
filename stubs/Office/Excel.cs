// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel), Excel being the host program of
// the add-in: not rebuilt. Only the members that the add-in calls, over an in-memory workbook: cells
// with value, formula, ID tag, lock, number format, font and validation; sheets with name,
// visibility, custom properties and protection; the application's events, raised by the host program
// (stubs/ExcelHost) through the Raise... methods. Drawing-only calls (merge, auto-fit, auto-filter,
// row height) change nothing. Workbooks are saved to and opened from the stand-in's own JSON form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Keeps each sheet's cells in a dictionary keyed by row and column, filled only where
    /// something is written, and makes every Range a plain rectangle over it. Changes made through
    /// ranges, sheet names, visibility and sheet lists mark the workbook unsaved, and the Raise
    /// methods let the host fire the application's events.
    /// </summary>
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlApplicationInternational { xlYearCode = 19, xlMonthCode = 20, xlDayCode = 21 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlAutoFilterOperator { xlAnd = 1 }
    public enum XlDVType { xlValidateList = 3 }
    public enum XlDVAlertStyle { xlValidAlertInformation = 3 }
    public enum XlFormatConditionOperator { xlBetween = 1 }

    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetBeforeDeleteEventHandler(object Sh);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public interface _Application { }

    public interface _Worksheet
    {
        void Select(object Replace = null);
    }

    public class Application : _Application
    {
        public Application(Workbook workbook = null)
        {
            ActiveWorkbook = workbook ?? new Workbook();
            ActiveWorkbook.Application = this;
            ActiveWindow = new Window(this);
        }

        public Workbook ActiveWorkbook { get; private set; }
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Window ActiveWindow { get; }
        public Range ActiveCell => (ActiveWorkbook?.ActiveSheet as Worksheet)?.ActiveCell;
        /// <summary>Excel's main window: the host's, set by the host.</summary>
        public int Hwnd { get; set; }
        public dynamic StatusBar { get; set; }
        public bool DisplayAlerts { get; set; } = true;

        /// <summary>True while the user edits a cell (set by the host); Excel then refuses Interactive changes.</summary>
        public bool EditMode { get; set; }
        private bool _interactive = true;
        public bool Interactive
        {
            get => _interactive;
            set
            {
                if (EditMode) throw new InvalidOperationException("Excel is in cell edit mode.");
                _interactive = value;
            }
        }

        /// <summary>Asked by GetSaveAsFilename: the host shows a save dialog; null means cancelled.</summary>
        public Func<string, string, string> SaveAsDialog { get; set; }

        public bool QuitRequested { get; private set; }

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetBeforeDeleteEventHandler SheetBeforeDelete;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        /// <summary>
        /// Only records the request and closes nothing, unlike Excel.
        /// </summary>
        public void Quit() => QuitRequested = true;

        /// <summary>
        /// The date codes are fixed to y, m and d, and any other index gives the culture's list
        /// separator; Excel gives its locale's codes and a separate answer for each index.
        /// </summary>
        public object get_International(object Index = null)
        {
            switch (Index)
            {
                case XlApplicationInternational.xlYearCode: return "y";
                case XlApplicationInternational.xlMonthCode: return "m";
                case XlApplicationInternational.xlDayCode: return "d";
                default: return CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            }
        }

        /// <summary>Like Excel: the chosen file name, or false when the dialog is cancelled.</summary>
        public object GetSaveAsFilename(object InitialFilename = null, object FileFilter = null, object FilterIndex = null, object Title = null, object ButtonText = null)
        {
            return (object)SaveAsDialog?.Invoke(InitialFilename as string, FileFilter as string) ?? false;
        }

        /// <summary>Opens a workbook that the stand-in saved, in place of the current one.</summary>
        public Workbook Open(string fileName)
        {
            ActiveWorkbook = Workbook.Load(fileName);
            ActiveWorkbook.Application = this;
            return ActiveWorkbook;
        }

        public void RaiseSheetSelectionChange(Worksheet sheet, Range target)
        {
            sheet.ActiveCellPosition = (target.Row, target.Column);
            SheetSelectionChange?.Invoke(sheet, target);
        }

        public void RaiseSheetBeforeDelete(Worksheet sheet) => SheetBeforeDelete?.Invoke(sheet);

        /// <summary>Raises WorkbookBeforeSave and returns whether a handler cancelled the save.</summary>
        public bool RaiseWorkbookBeforeSave(bool saveAsUI)
        {
            var cancel = false;
            WorkbookBeforeSave?.Invoke(ActiveWorkbook, saveAsUI, ref cancel);
            return cancel;
        }

        public bool RaiseWorkbookBeforeClose()
        {
            var cancel = false;
            WorkbookBeforeClose?.Invoke(ActiveWorkbook, ref cancel);
            return cancel;
        }
    }

    public class Window
    {
        private readonly Application _application;

        internal Window(Application application) => _application = application;

        private Worksheet Sheet => _application.ActiveWorkbook.ActiveSheet as Worksheet;
        public dynamic ActiveSheet => Sheet;
        public bool FreezePanes { get => Sheet.FreezePanes; set => Sheet.FreezePanes = value; }
        public int SplitRow { get => Sheet.SplitRow; set => Sheet.SplitRow = value; }
        public int SplitColumn { get => Sheet.SplitColumn; set => Sheet.SplitColumn = value; }
    }

    public class Workbook
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private Worksheet _active;
        private int _sheetNumber;

        public Workbook()
        {
            Sheets = new Sheets(this);
            AddSheet(null);
            Saved = true;
        }

        internal Application Application { get; set; }
        internal IList<Worksheet> SheetList => _sheets;
        public Sheets Sheets { get; }
        public Sheets Worksheets => Sheets;
        public dynamic ActiveSheet => _active;
        public bool Saved { get; set; }
        public string FullName { get; private set; } = "Book1";
        public dynamic CustomDocumentProperties { get; } = new Core.DocumentProperties();
        internal Core.DocumentProperties DocumentProperties => CustomDocumentProperties;

        internal void Activate(Worksheet sheet) => _active = sheet;

        internal Worksheet AddSheet(Worksheet after, string name = null)
        {
            var sheet = new Worksheet(this, name ?? "Sheet" + ++_sheetNumber);
            var index = after != null ? _sheets.IndexOf(after) + 1 : _active != null ? _sheets.IndexOf(_active) : 0;
            _sheets.Insert(Math.Max(0, index), sheet);
            _active = sheet;
            Saved = false;
            return sheet;
        }

        /// <summary>As Excel: a sheet may be hidden or deleted only while another one stays visible.</summary>
        internal void RequireAnotherVisibleSheet(Worksheet sheet)
        {
            if (!_sheets.Any(s => s != sheet && s.Visible == XlSheetVisibility.xlSheetVisible))
                throw new InvalidOperationException("A workbook must contain at least one visible worksheet.");
        }

        internal void Remove(Worksheet sheet)
        {
            RequireAnotherVisibleSheet(sheet);
            var index = _sheets.IndexOf(sheet);
            _sheets.Remove(sheet);
            if (_active == sheet)
                _active = _sheets.Skip(index).Concat(_sheets.Take(index).Reverse()).First(s => s.Visible == XlSheetVisibility.xlSheetVisible);
            Saved = false;
        }

        /// <summary>
        /// Writes without raising WorkbookBeforeSave; Excel raises it for a Save or SaveAs called
        /// from code too.
        /// </summary>
        public void Save()
        {
            var json = new JObject
            {
                ["documentProperties"] = new JArray(DocumentProperties.Cast<Core.DocumentProperty>().Select(p => new JObject { ["name"] = p.Name, ["value"] = JToken.FromObject(p.Value) })),
                ["activeSheet"] = _active?.Name,
                ["sheets"] = new JArray(_sheets.Select(s => s.ToJson()))
            };
            File.WriteAllText(FullName, json.ToString(Formatting.Indented));
            Saved = true;
        }

        /// <summary>
        /// Only Filename is used; format, passwords and the other options are ignored, where Excel
        /// applies them.
        /// </summary>
        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            FullName = Path.GetFullPath((string)Filename);
            Save();
        }

        internal static Workbook Load(string fileName)
        {
            var json = JObject.Parse(File.ReadAllText(fileName));
            var workbook = new Workbook { FullName = Path.GetFullPath(fileName) };
            workbook._sheets.Clear();
            foreach (var sheet in (JArray)json["sheets"])
            {
                workbook._sheets.Add(Worksheet.FromJson(workbook, (JObject)sheet));
            }
            foreach (var property in (JArray)json["documentProperties"])
            {
                workbook.DocumentProperties.Add((string)property["name"], false, null, ((JValue)property["value"]).Value);
            }
            workbook._sheetNumber = workbook._sheets.Count;
            workbook._active = workbook._sheets.FirstOrDefault(s => s.Name == (string)json["activeSheet"]) ?? workbook._sheets.First();
            workbook.Saved = true;
            return workbook;
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _workbook;

        internal Sheets(Workbook workbook) => _workbook = workbook;

        public int Count => _workbook.SheetList.Count;
        /// <summary>
        /// An unknown name gives null and a number out of range throws ArgumentOutOfRangeException;
        /// Excel raises a COM error for both.
        /// </summary>
        public object this[object Index] => Index is string name ? _workbook.SheetList.FirstOrDefault(s => s.Name == name) : _workbook.SheetList[Convert.ToInt32(Index) - 1];

        /// <summary>
        /// Before, Count and Type are ignored, so exactly one sheet is added; Excel honours Before
        /// and adds Count sheets.
        /// </summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            return _workbook.AddSheet(After as Worksheet);
        }

        public IEnumerator GetEnumerator() => _workbook.SheetList.ToList().GetEnumerator();
    }

    internal sealed class Cell
    {
        public object Value;
        public string Formula;
        public string ID;
        public bool Locked = true;
        public object NumberFormat = "General";
        public object InteriorColor;
        public string ValidationList;
        public Dictionary<string, object> Font = new Dictionary<string, object>();

        public bool IsEmpty => Value == null && Formula == null && ID == null && ValidationList == null;

        /// <summary>A new cell with this cell's format.</summary>
        public Cell WithFormat() => new Cell { Locked = Locked, NumberFormat = NumberFormat, InteriorColor = InteriorColor, Font = new Dictionary<string, object>(Font) };
    }

    public class Worksheet : _Worksheet
    {
        internal const int MaxRow = 1048576, MaxColumn = 16384;
        internal readonly Dictionary<(int Row, int Column), Cell> CellMap = new Dictionary<(int, int), Cell>();
        internal readonly HashSet<int> HiddenColumns = new HashSet<int>();

        /// <summary>The format that formatting the whole sheet gave; new cells start with it.</summary>
        internal Cell DefaultCell = new Cell();
        internal readonly List<(int Row, int Column, int LastRow, int LastColumn)> MergedAreas = new List<(int, int, int, int)>();
        private readonly Workbook _workbook;
        private string _name;
        private XlSheetVisibility _visible = XlSheetVisibility.xlSheetVisible;

        internal Worksheet(Workbook workbook, string name)
        {
            _workbook = workbook;
            _name = name;
            CustomProperties = new CustomProperties(workbook);
            Range = new RangeAccessor(this);
        }

        internal Workbook Workbook => _workbook;
        internal (int Row, int Column) ActiveCellPosition { get; set; } = (1, 1);
        internal Range ActiveCell => new Range(this, ActiveCellPosition.Row, ActiveCellPosition.Column, ActiveCellPosition.Row, ActiveCellPosition.Column);
        internal bool FreezePanes { get; set; }
        internal int SplitRow { get; set; }
        internal int SplitColumn { get; set; }

        /// <summary>Protected as by Protect(...); the host refuses edits to locked cells then.</summary>
        public bool ProtectContents { get; private set; }

        public string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrEmpty(value) || value.Length > 31 || value.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0)
                    throw new ArgumentException("Invalid sheet name: " + value);
                if (_workbook.SheetList.Any(s => s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("That name is already taken: " + value);
                _name = value;
                _workbook.Saved = false;
            }
        }

        public XlSheetVisibility Visible
        {
            get => _visible;
            set
            {
                if (value != XlSheetVisibility.xlSheetVisible) _workbook.RequireAnotherVisibleSheet(this);
                _visible = value;
                _workbook.Saved = false;
            }
        }

        public Application Application => _workbook.Application;
        public CustomProperties CustomProperties { get; }
        public Range Cells => new Range(this, 1, 1, MaxRow, MaxColumn);
        public Range Rows => new Range(this, 1, 1, MaxRow, MaxColumn, RangeKind.Rows);
        public Range Columns => new Range(this, 1, 1, MaxRow, MaxColumn, RangeKind.Columns);
        public RangeAccessor Range { get; }

        /// <summary>From the first to the last non-empty cell, as Excel's used range; A1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get
            {
                // Only a value, formula, ID or validation counts here; Excel's used range also
                // covers cells that only carry formatting.
                var used = CellMap.Where(c => !c.Value.IsEmpty).Select(c => c.Key).ToList();
                return used.Count == 0
                    ? new Range(this, 1, 1, 1, 1)
                    : new Range(this, used.Min(c => c.Row), used.Min(c => c.Column), used.Max(c => c.Row), used.Max(c => c.Column));
            }
        }

        public void Select(object Replace = null)
        {
            if (_visible != XlSheetVisibility.xlSheetVisible)
                throw new InvalidOperationException("A hidden sheet cannot be selected.");
            _workbook.Activate(this);
        }

        /// <summary>
        /// Neither raises SheetBeforeDelete nor asks for confirmation while DisplayAlerts is true,
        /// as Excel does.
        /// </summary>
        public void Delete() => _workbook.Remove(this);

        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            // Password and UserInterfaceOnly are ignored and no setter checks ProtectContents, so
            // code can still change locked cells; Excel refuses such writes unless
            // UserInterfaceOnly was set.
            ProtectContents = Contents as bool? ?? true;
        }

        internal Cell GetCell(int row, int column, bool create)
        {
            if (!CellMap.TryGetValue((row, column), out var cell) && create)
            {
                cell = DefaultCell.WithFormat();
                CellMap[(row, column)] = cell;
            }
            return cell;
        }

        internal void Changed() => _workbook.Saved = false;

        /// <summary>
        /// The ID tag is saved here; Excel keeps a cell's ID only when the workbook is saved as a
        /// web page.
        /// </summary>
        internal JObject ToJson() => new JObject
        {
            ["name"] = _name,
            ["visible"] = (int)_visible,
            ["protected"] = ProtectContents,
            ["freezePanes"] = FreezePanes,
            ["splitRow"] = SplitRow,
            ["splitColumn"] = SplitColumn,
            ["hiddenColumns"] = new JArray(HiddenColumns),
            ["defaultLocked"] = DefaultCell.Locked,
            ["customProperties"] = new JArray(CustomProperties.Items.Select(p => new JObject { ["name"] = p.Name, ["value"] = JToken.FromObject((object)p.Value) })),
            ["cells"] = new JArray(CellMap.Where(c => !c.Value.IsEmpty || !c.Value.Locked).Select(c => new JObject
            {
                ["row"] = c.Key.Row,
                ["column"] = c.Key.Column,
                ["value"] = c.Value.Value == null ? null : JToken.FromObject(c.Value.Value),
                ["formula"] = c.Value.Formula,
                ["id"] = c.Value.ID,
                ["locked"] = c.Value.Locked,
                ["numberFormat"] = JToken.FromObject(c.Value.NumberFormat ?? "General"),
                ["validation"] = c.Value.ValidationList,
                ["font"] = JObject.FromObject(c.Value.Font)
            }))
        };

        internal static Worksheet FromJson(Workbook workbook, JObject json)
        {
            var sheet = new Worksheet(workbook, (string)json["name"])
            {
                _visible = (XlSheetVisibility)(int)json["visible"],
                ProtectContents = (bool)json["protected"],
                FreezePanes = (bool)json["freezePanes"],
                SplitRow = (int)json["splitRow"],
                SplitColumn = (int)json["splitColumn"]
            };
            sheet.HiddenColumns.UnionWith(json["hiddenColumns"].Values<int>());
            sheet.DefaultCell.Locked = (bool)json["defaultLocked"];
            foreach (var property in (JArray)json["customProperties"])
            {
                sheet.CustomProperties.Add((string)property["name"], ((JValue)property["value"]).Value);
            }
            foreach (var c in (JArray)json["cells"])
            {
                var cell = sheet.GetCell((int)c["row"], (int)c["column"], true);
                cell.Value = (c["value"] as JValue)?.Value;
                cell.Formula = (string)c["formula"];
                cell.ID = (string)c["id"];
                cell.Locked = (bool)c["locked"];
                cell.NumberFormat = ((JValue)c["numberFormat"]).Value;
                cell.ValidationList = (string)c["validation"];
                cell.Font = c["font"].ToObject<Dictionary<string, object>>();
            }
            return sheet;
        }
    }

    /// <summary>The accessor behind Worksheet.Range[Cell1, Cell2]: the rectangle that spans both cells.</summary>
    public class RangeAccessor
    {
        private readonly Worksheet _sheet;

        internal RangeAccessor(Worksheet sheet) => _sheet = sheet;

        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                var a = (Range)Cell1;
                var b = Cell2 as Range ?? a;
                return new Range(_sheet, Math.Min(a.Row, b.Row), Math.Min(a.Column, b.Column),
                    Math.Max(a.LastRow, b.LastRow), Math.Max(a.LastColumn, b.LastColumn));
            }
        }
    }

    internal enum RangeKind { Cells, Rows, Columns }

    public class Range : IEnumerable
    {
        private readonly Worksheet _sheet;
        private readonly RangeKind _kind;

        internal Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn, RangeKind kind = RangeKind.Cells)
        {
            _sheet = sheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
            _kind = kind;
        }

        public int Row { get; }
        public int Column { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }
        internal Worksheet Worksheet => _sheet;
        private bool IsSingle => Row == LastRow && Column == LastColumn;
        private int Width => LastColumn - Column + 1;
        private long CellCount => (long)(LastRow - Row + 1) * Width;
        /// <summary>
        /// Capped, so Cells.Count of a whole sheet (1048576 × 16384 cells) gives 2147483647; Excel
        /// raises an overflow error.
        /// </summary>
        public int Count => (int)Math.Min(int.MaxValue, CellCount);

        public Range Cells => new Range(_sheet, Row, Column, LastRow, LastColumn);
        public Range Columns => new Range(_sheet, Row, Column, LastRow, LastColumn, RangeKind.Columns);
        public Range EntireColumn => new Range(_sheet, 1, Column, Worksheet.MaxRow, LastColumn);

        /// <summary>
        /// Relative to the range's first cell. With one index, Rows[n] is the n-th row, Columns[n] the
        /// n-th column, and Cells[n] the n-th cell counted across, then down.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                var row = Convert.ToInt32(RowIndex);
                if (ColumnIndex == null || ColumnIndex == System.Type.Missing)
                {
                    switch (_kind)
                    {
                        case RangeKind.Rows: return new Range(_sheet, Row + row - 1, Column, Row + row - 1, LastColumn);
                        case RangeKind.Columns: return new Range(_sheet, Row, Column + row - 1, LastRow, Column + row - 1);
                        default:
                            var r = Row + (row - 1) / Width;
                            var c = Column + (row - 1) % Width;
                            return new Range(_sheet, r, c, r, c);
                    }
                }
                var column = Convert.ToInt32(ColumnIndex);
                return new Range(_sheet, Row + row - 1, Column + column - 1, Row + row - 1, Column + column - 1);
            }
            set
            {
                Range target = this[RowIndex, ColumnIndex];
                target.Value = value;
            }
        }

        private IEnumerable<Cell> Existing(bool create)
        {
            if (create)
            {
                for (var r = Row; r <= LastRow; r++)
                    for (var c = Column; c <= LastColumn; c++)
                        yield return _sheet.GetCell(r, c, true);
            }
            else
            {
                foreach (var entry in _sheet.CellMap.Where(e => Holds(e.Key)).ToList())
                    yield return entry.Value;
            }
        }

        private bool Holds((int Row, int Column) position) =>
            position.Row >= Row && position.Row <= LastRow && position.Column >= Column && position.Column <= LastColumn;

        private Cell First => _sheet.GetCell(Row, Column, false);

        private void Set(Action<Cell> change)
        {
            // Whole rows or columns only touch the cells that exist; a single cell or block is filled.
            // Formatting the whole sheet also formats the cells made later.
            foreach (var cell in Existing(CellCount <= 100000))
                change(cell);
            if (Row == 1 && Column == 1 && LastRow == Worksheet.MaxRow && LastColumn == Worksheet.MaxColumn)
                change(_sheet.DefaultCell);
            _sheet.Changed();
        }

        public dynamic Value
        {
            get
            {
                if (IsSingle) return First?.Value;
                var values = Array.CreateInstance(typeof(object), new[] { LastRow - Row + 1, Width }, new[] { 1, 1 });
                for (var r = Row; r <= LastRow; r++)
                    for (var c = Column; c <= LastColumn; c++)
                        values.SetValue(_sheet.GetCell(r, c, false)?.Value, r - Row + 1, c - Column + 1);
                return values;
            }
            set
            {
                // An array is stored whole in every cell; Excel spreads a two-dimensional array
                // over the range.
                object stored = value is int || value is long || value is short || value is float || value is decimal ? Convert.ToDouble(value) : (object)value;
                if (stored is string s && s.Length == 0) stored = null;
                if (_sheet.MergedAreas.Contains((Row, Column, LastRow, LastColumn)))
                {
                    // A merged area holds its value in its first cell.
                    ((Range)this[1, 1]).Value = stored;
                    return;
                }
                Set(cell =>
                {
                    cell.Value = stored;
                    // The formula is never calculated, so Value gives its text; Excel gives its
                    // result.
                    cell.Formula = stored is string f && f.StartsWith("=") ? f : null;
                });
            }
        }

        public dynamic Value2
        {
            get { var value = Value; return value is DateTime d ? d.ToOADate() : value; }
            set => Value = value;
        }

        public object Formula
        {
            // Several cells or an empty cell give null; Excel gives an array of formulas or an
            // empty string.
            get => IsSingle ? First?.Formula ?? First?.Value : null;
            set => Value = value;
        }

        /// <summary>
        /// True when any cell has a formula; Excel gives true only when all do and null when they
        /// are mixed.
        /// </summary>
        public dynamic HasFormula => IsSingle ? First?.Formula != null : Existing(false).Any(c => c.Formula != null);

        public dynamic Locked
        {
            get => First?.Locked ?? true;
            set { bool locked = value; Set(cell => cell.Locked = locked); }
        }

        public string ID
        {
            get => First?.ID ?? "";
            set => Set(cell => cell.ID = value);
        }

        public object NumberFormat
        {
            get => First?.NumberFormat ?? "General";
            set => Set(cell => cell.NumberFormat = value);
        }

        public dynamic RowHeight { get; set; }
        public dynamic Height => 15.0 * (LastRow - Row + 1);

        /// <summary>
        /// Always acts on columns, even for a Rows range, where Excel hides the rows.
        /// </summary>
        public dynamic Hidden
        {
            get => Enumerable.Range(Column, Width).All(_sheet.HiddenColumns.Contains);
            set
            {
                for (var c = Column; c <= LastColumn; c++)
                {
                    if ((bool)value) _sheet.HiddenColumns.Add(c);
                    else _sheet.HiddenColumns.Remove(c);
                }
            }
        }

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Validation Validation => new Validation(this);

        internal Dictionary<string, object> FontOf() => First?.Font ?? new Dictionary<string, object>();
        internal void SetFont(string name, object value) => Set(cell => cell.Font[name] = value);
        internal void SetInterior(object color) => Set(cell => cell.InteriorColor = color);
        internal string ValidationList => First?.ValidationList;
        internal void SetValidation(string list) => Set(cell => cell.ValidationList = list);

        public object AutoFit() => true;
        public void Merge(object Across = null) => _sheet.MergedAreas.Add((Row, Column, LastRow, LastColumn));
        public object AutoFilter(object Field = null, object Criteria1 = null, XlAutoFilterOperator Operator = XlAutoFilterOperator.xlAnd, object Criteria2 = null, object VisibleDropDown = null) => true;

        /// <summary>
        /// Activates the sheet first and raises no SheetSelectionChange; Excel refuses to select on
        /// an inactive sheet and raises the event.
        /// </summary>
        public object Select()
        {
            ((_Worksheet)_sheet).Select();
            _sheet.ActiveCellPosition = (Row, Column);
            return true;
        }

        public object Clear()
        {
            foreach (var key in _sheet.CellMap.Keys.Where(Holds).ToList())
                _sheet.CellMap.Remove(key);
            _sheet.Changed();
            return true;
        }

        /// <summary>
        /// Cells row by row, or rows, or columns. Walking every cell of whole rows or columns stops at
        /// the last used cell, as nothing lies beyond it.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            switch (_kind)
            {
                case RangeKind.Columns:
                    for (var c = Column; c <= LastColumn; c++)
                        yield return new Range(_sheet, Row, c, LastRow, c);
                    break;
                case RangeKind.Rows:
                    for (var r = Row; r <= LastRow; r++)
                        yield return new Range(_sheet, r, Column, r, LastColumn);
                    break;
                default:
                    var lastRow = LastRow;
                    var lastColumn = LastColumn;
                    if (CellCount > 100000)
                    {
                        var used = _sheet.UsedRange;
                        lastRow = Math.Min(lastRow, used.LastRow);
                        lastColumn = Math.Min(lastColumn, used.LastColumn);
                    }
                    for (var r = Row; r <= lastRow; r++)
                        for (var c = Column; c <= lastColumn; c++)
                            yield return new Range(_sheet, r, c, r, c);
                    break;
            }
        }
    }

    public class Font
    {
        private readonly Range _range;

        internal Font(Range range) => _range = range;

        private object Get(string name, object fallback) => _range.FontOf().TryGetValue(name, out var value) ? value : fallback;

        public dynamic Name { get => Get("Name", "Calibri"); set => _range.SetFont("Name", value); }
        public dynamic Size { get => Get("Size", 11.0); set => _range.SetFont("Size", value); }
        public dynamic Bold { get => Get("Bold", false); set => _range.SetFont("Bold", value); }
        public dynamic Italic { get => Get("Italic", false); set => _range.SetFont("Italic", value); }
        public dynamic Underline { get => Get("Underline", -4142); set => _range.SetFont("Underline", value); }
        public dynamic FontStyle { get => Get("FontStyle", "Regular"); set => _range.SetFont("FontStyle", value); }
        public dynamic Background { get => Get("Background", -4105); set => _range.SetFont("Background", value); }
        public dynamic Color { get => Get("Color", 0.0); set => _range.SetFont("Color", value); }
    }

    public class Interior
    {
        private readonly Range _range;

        internal Interior(Range range) => _range = range;

        public dynamic Color { set => _range.SetInterior(value); }
    }

    public class Validation
    {
        private readonly Range _range;

        internal Validation(Range range) => _range = range;

        public bool IgnoreBlank { get; set; } = true;
        public bool InCellDropdown { get; set; } = true;

        /// <summary>Excel refuses a list of more than 255 characters.</summary>
        public void Add(XlDVType Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            // An existing list is replaced and AlertStyle, Operator and Formula2 are ignored;
            // Excel throws while the range already has a validation.
            var list = Formula1 as string ?? "";
            if (list.Length > 255)
                throw new ArgumentException("The list of a validation may hold 255 characters at most.");
            _range.SetValidation(list);
        }

        public void Delete() => _range.SetValidation(null);

        /// <summary>Whether every cell's value is one of the list's items, split at the culture's list separator.</summary>
        public bool Value
        {
            get
            {
                var list = _range.ValidationList;
                if (list == null) return true;
                var items = list.Split(new[] { CultureInfo.CurrentCulture.TextInfo.ListSeparator }, StringSplitOptions.None);
                object value = _range.Value;
                return value == null || items.Contains(value.ToString());
            }
        }
    }

    public class CustomProperties : IEnumerable
    {
        private readonly Workbook _workbook;
        internal readonly List<CustomProperty> Items = new List<CustomProperty>();

        internal CustomProperties(Workbook workbook) => _workbook = workbook;

        public CustomProperty Add(string Name, object Value)
        {
            var property = new CustomProperty(this, Name, Value);
            Items.Add(property);
            _workbook.Saved = false;
            return property;
        }

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public class CustomProperty
    {
        private readonly CustomProperties _owner;

        internal CustomProperty(CustomProperties owner, string name, object value)
        {
            _owner = owner;
            Name = name;
            Value = value;
        }

        public void Delete() => _owner.Items.Remove(this);

        public string Name { get; }
        public dynamic Value { get; }
    }
}
