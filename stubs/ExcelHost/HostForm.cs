// Plays Excel for the add-in, and no more: the ribbon's tab as rows of buttons, toggles and labels
// that follow their state; the workbook's visible sheets as tabs, each a grid of the used range that
// writes edits back to the cells (a typed number or date as such, as Excel does), refuses edits to
// locked cells of protected sheets, hides hidden columns (also when the sheet's own controls hide
// them) and raises SheetSelectionChange; the controls the add-in puts on a sheet and its task panes
// beside the grid; a menu that does what Excel's does for the events the add-in handles. As Excel, it
// shows an exception that leaves the add-in and goes on.
// Start: mono ExcelHost.exe [workbook file]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public sealed class HostForm : Form
    {
        private readonly AddInLoader _loader;
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 140, WrapContents = false, AutoScroll = true };
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel _side = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 260, FlowDirection = FlowDirection.TopDown };
        private readonly Dictionary<RibbonControl, Control> _ribbonControls = new Dictionary<RibbonControl, Control>();
        /// <summary>
        /// The ribbon's labels, states and the hidden columns are polled on this timer every 300
        /// ms, so a change the add-in makes outside a ribbon click shows up with that delay, unlike
        /// Excel, whose ribbon follows at once.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 300 };
        private bool _refreshing;

        public HostForm(AddInLoader loader)
        {
            _loader = loader;
            Text = "Excel (stand-in) - " + Workbook.FullName;
            Size = new Size(1250, 760);
            Application.SaveAsDialog = AskSaveAsFileName;
            Application.Hwnd = (int)Handle;
            Controls.Add(_tabs);
            Controls.Add(_side);
            Controls.Add(_ribbon);
            Controls.Add(BuildMenu());
            BuildRibbon();
            _tabs.SelectedIndexChanged += (sender, e) =>
            {
                if (!_refreshing && _tabs.SelectedTab?.Tag is Excel.Worksheet sheet) ((Excel._Worksheet)sheet).Select();
                RefreshSide();
            };
            _timer.Tick += (sender, e) =>
            {
                RefreshRibbon();
                RefreshColumns();
            };
            _timer.Start();
            RefreshSheets();
        }

        private Excel.Application Application => _loader.Application;
        private Excel.Workbook Workbook => Application.ActiveWorkbook;

        private MenuStrip BuildMenu()
        {
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Open...", null, (sender, e) => Open());
            file.DropDownItems.Add("Save", null, (sender, e) => Save(false));
            file.DropDownItems.Add("Save As...", null, (sender, e) => Save(true));
            file.DropDownItems.Add("Delete sheet", null, (sender, e) => DeleteSheet());
            file.DropDownItems.Add("Close", null, (sender, e) => Close());
            var menu = new MenuStrip();
            menu.Items.Add(file);
            return menu;
        }

        private void BuildRibbon()
        {
            foreach (var group in _loader.Ribbons.SelectMany(r => r.Tabs).SelectMany(t => t.Groups))
            {
                var box = new GroupBox { Text = group.Label, Size = new Size(190 * ((group.Items.Count + 2) / 3), 115) };
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
                box.Controls.Add(row);
                foreach (var item in group.Items)
                {
                    Control control;
                    switch (item)
                    {
                        case RibbonButton button:
                            control = new Button { AutoSize = true };
                            control.Click += (sender, e) => Run(button.PerformClick);
                            break;
                        case RibbonToggleButton toggle:
                            control = new CheckBox { Appearance = Appearance.Button, AutoSize = true };
                            control.Click += (sender, e) => Run(toggle.PerformClick);
                            break;
                        default:
                            control = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
                            break;
                    }
                    control.Name = item.Name;
                    _ribbonControls[item] = control;
                    row.Controls.Add(control);
                }
                _ribbon.Controls.Add(box);
            }
            RefreshRibbon();
        }

        private void RefreshRibbon()
        {
            foreach (var entry in _ribbonControls)
            {
                entry.Value.Text = entry.Key.Label;
                entry.Value.Enabled = entry.Key.Enabled;
                entry.Value.Visible = entry.Key.Visible;
                if (entry.Value is CheckBox box) box.Checked = ((RibbonToggleButton)entry.Key).Checked;
            }
        }

        /// <summary>Runs an action of the add-in, then shows what it changed.</summary>
        private void Run(Action action)
        {
            Guard(action);
            RefreshRibbon();
            RefreshSheets();
        }

        /// <summary>As Excel does with an add-in's callback: an exception ends the command, is shown, and the host goes on.</summary>
        private void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Add-in error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>The shown grid follows the columns that the sheet's own controls hide or show.</summary>
        private void RefreshColumns()
        {
            if (!(_tabs.SelectedTab?.Tag is Excel.Worksheet sheet) || !(_tabs.SelectedTab.Controls[0] is DataGridView grid)) return;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                var visible = !IsHidden(sheet, column.Index + 1);
                if (column.Visible != visible) column.Visible = visible;
            }
        }

        private static bool IsHidden(Excel.Worksheet sheet, int column) => (bool)((Excel.Range)sheet.Cells[1, column]).EntireColumn.Hidden;

        public void RefreshSheets()
        {
            _refreshing = true;
            _tabs.TabPages.Clear();
            foreach (var sheet in Workbook.Sheets.Cast<Excel.Worksheet>().Where(s => s.Visible == Excel.XlSheetVisibility.xlSheetVisible))
            {
                var page = new TabPage(sheet.Name) { Tag = sheet };
                page.Controls.Add(BuildGrid(sheet));
                _tabs.TabPages.Add(page);
                if (sheet == Workbook.ActiveSheet) _tabs.SelectedTab = page;
            }
            _refreshing = false;
            Text = "Excel (stand-in) - " + Workbook.FullName;
            RefreshSide();
        }

        private void RefreshSide()
        {
            _side.Controls.Clear();
            if (_tabs.SelectedTab?.Tag is Excel.Worksheet sheet)
            {
                foreach (var site in _loader.Factory.GetVstoObject(sheet).Controls)
                    _side.Controls.Add(site.Control);
            }
            foreach (var pane in _loader.Factory.CustomTaskPanes?.Where(p => p.Visible) ?? Enumerable.Empty<Microsoft.Office.Tools.CustomTaskPane>())
            {
                _side.Controls.Add(new Label { Text = pane.Title, AutoSize = true });
                _side.Controls.Add(pane.Control);
            }
        }

        private DataGridView BuildGrid(Excel.Worksheet sheet)
        {
            var cells = sheet.UsedRange.Cells.Cast<Excel.Range>().ToList();
            // Only the used range plus a margin is shown: at least 20 rows and 10 columns, or 5
            // rows and 2 columns past the last used cell (a last cell at row 40, column 12 gives
            // 45 rows and 14 columns), unlike Excel's full sheet.
            var rows = Math.Max(20, cells.Max(c => c.Row) + 5);
            var columns = Math.Max(10, cells.Max(c => c.Column) + 2);
            var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, ColumnCount = columns, RowCount = rows };
            for (var c = 1; c <= columns; c++)
            {
                grid.Columns[c - 1].HeaderText = ColumnName(c);
                grid.Columns[c - 1].Visible = !IsHidden(sheet, c);
                grid.Columns[c - 1].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            for (var r = 1; r <= rows; r++)
            {
                grid.Rows[r - 1].HeaderCell.Value = r.ToString();
            }
            foreach (var cell in cells)
            {
                // Each cell shows its formula, not its calculated value, unlike Excel's grid,
                // which shows the value and keeps the formula for the formula bar.
                grid[cell.Column - 1, cell.Row - 1].Value = cell.Formula;
            }
            grid.CellBeginEdit += (sender, e) =>
            {
                var cell = (Excel.Range)sheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1];
                // A locked cell of a protected sheet just refuses the edit here, while Excel also
                // shows a message saying the cell is protected.
                e.Cancel = sheet.ProtectContents && (bool)cell.Locked;
                Application.EditMode = !e.Cancel;
            };
            grid.DataError += (sender, e) =>
            {
                // Text that the grid can't read as the number or truth value the cell held, an emptied cell's too: Excel takes the text.
                if (!e.Context.HasFlag(DataGridViewDataErrorContexts.Commit)) return;
                var edited = grid[e.ColumnIndex, e.RowIndex];
                edited.Value = edited.EditedFormattedValue;
                BeginInvoke((Action)(() => grid.EndEdit()));
            };
            grid.CellEndEdit += (sender, e) =>
            {
                Application.EditMode = false;
                // A number or a date typed into such a cell comes back parsed, as Excel keeps it; an emptied date's cell as DateTime.MinValue.
                var value = grid[e.ColumnIndex, e.RowIndex].Value;
                if (value is DateTime date && date == DateTime.MinValue) value = null;
                var cell = (Excel.Range)sheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1];
                // The cell takes a text that starts with "=" as its formula.
                cell.Value = value is string typed && double.TryParse(typed, out var number) ? (object)number : value;
            };
            grid.SelectionChanged += (sender, e) =>
            {
                var selected = grid.SelectedCells.Cast<DataGridViewCell>().ToList();
                if (_refreshing || selected.Count == 0) return;
                var target = sheet.Range[sheet.Cells[selected.Min(c => c.RowIndex) + 1, selected.Min(c => c.ColumnIndex) + 1],
                    sheet.Cells[selected.Max(c => c.RowIndex) + 1, selected.Max(c => c.ColumnIndex) + 1]];
                Guard(() => Application.RaiseSheetSelectionChange(sheet, target));
            };
            return grid;
        }

        private static string ColumnName(int column) =>
            column < 1 ? "" : ColumnName((column - 1) / 26) + (char)('A' + (column - 1) % 26);

        private string AskSaveAsFileName(string initialFileName, string filter)
        {
            using (var dialog = new SaveFileDialog { FileName = Path.GetFileName(initialFileName ?? "Book1") + ".xlsx", Filter = "Workbook (*.xlsx)|*.xlsx|All files|*.*" })
            {
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private void Open()
        {
            using (var dialog = new OpenFileDialog { Filter = "Workbook (*.xlsx)|*.xlsx|All files|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Application.Open(dialog.FileName);
                    RefreshSheets();
                }
            }
        }

        /// <summary>As Excel: BeforeSave (a handler may cancel), then the file; a new workbook asks for its name.</summary>
        private void Save(bool saveAs)
        {
            var askName = saveAs || !Path.IsPathRooted(Workbook.FullName);
            // Unlike Excel, which raises WorkbookBeforeSave before its Save As dialog so that a
            // handler may cancel the dialog, this asks for the name first and raises the event
            // only afterwards; a plain Save of a new workbook passes false here, where Excel
            // passes true for SaveAsUI.
            var fileName = askName ? Application.GetSaveAsFilename(Workbook.FullName) as string : null;
            if (askName && fileName == null) return;
            Run(() =>
            {
                if (Application.RaiseWorkbookBeforeSave(saveAs)) return;
                if (fileName != null) Workbook.SaveAs(fileName);
                else Workbook.Save();
            });
        }

        private void DeleteSheet()
        {
            if (!(_tabs.SelectedTab?.Tag is Excel.Worksheet sheet)) return;
            Run(() =>
            {
                Application.RaiseSheetBeforeDelete(sheet);
                // The sheet is deleted without asking, unlike Excel, which asks for confirmation
                // before deleting a sheet that holds data.
                sheet.Delete();
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            var cancel = false;
            Guard(() => cancel = !_loader.Close());
            e.Cancel = cancel;
            base.OnFormClosing(e);
        }

        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            var application = new Excel.Application();
            if (args.Length > 0) application.Open(args[0]);
            var loader = new AddInLoader(application);
            System.Windows.Forms.Application.Run(new HostForm(loader));
        }
    }
}
