/*
 * Starts Excel with the add-in loaded over a data file that the session writes from the bundled
 * sample data. It gives the tests ways to log in, pick the project, import, click ribbon controls
 * and find cells. The data file path is published through the BIMPLUS_DATA_FILE environment
 * variable. The team's subscription is revoked at start and granted at login. Both are
 * process-wide, so the assembly runs its tests one at a time. Dialogs answers the modal boxes a
 * step opens, polling from a Windows Forms timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BimPlus.Client.Integration;
using BimPlus.Sdk.Data.Analysis;
using BimPlusExcelIntegration;
using ExcelHost;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BimPlusExcelIntegration.Tests
{
    /// <summary>
    /// Excel with the add-in loaded the way the host program loads it, over a BimPlus data file that
    /// the test writes (the sample data, changed by the test where it needs).
    /// </summary>
    public sealed class AddInSession : IDisposable
    {
        /// <summary>
        /// Ids looked up in the sample data: the team, the project, two walls and two issues.
        /// </summary>
        public static readonly Guid TeamId = new Guid("8a5b0000-0000-4000-8000-000000000001");
        public static readonly Guid ProjectId = new Guid("8a5b0000-0000-4000-8000-00000000000a");
        public static readonly Guid Wall1 = new Guid("8a5b0000-0000-4000-8000-0000000000c9");
        public static readonly Guid Wall2 = new Guid("8a5b0000-0000-4000-8000-0000000000ca");
        public static readonly Guid Issue1 = new Guid("8a5b0000-0000-4000-8000-000000000190");
        public static readonly Guid Issue2 = new Guid("8a5b0000-0000-4000-8000-000000000191");

        /// <summary>
        /// The order matters: the data file and environment variable exist before Excel and the
        /// add-in start, and a workbook to reconnect is open before the add-in loads.
        /// </summary>
        public AddInSession(Action<JObject> changeData = null, string workbookFile = null)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bimplus-data.json")));
            changeData?.Invoke(data);
            // A new file name per session, so sessions never share or overwrite each other's data.
            DataFile = Path.Combine(Path.GetTempPath(), "bimplus-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(DataFile, data.ToString());
            Environment.SetEnvironmentVariable("BIMPLUS_DATA_FILE", DataFile);
            // Each session begins without a subscription; LogIn or the test itself grants it.
            Subscriptions.Revoke(TeamId);
            // _window is created by its field initializer, which runs before this constructor
            // body, so its handle already exists here.
            Application = new Excel.Application { Hwnd = (int)_window.Handle };
            if (workbookFile != null) Application.Open(workbookFile);
            Loader = new AddInLoader(Application);
        }

        /// <summary>Excel's main window, which owns the add-in's messages.</summary>
        private readonly Form _window = new Form();

        public string DataFile { get; }
        public Excel.Application Application { get; }
        public AddInLoader Loader { get; }
        public ThisAddIn AddIn => Loader.AddIn;
        public Excel.Workbook Workbook => Application.ActiveWorkbook;
        public IntegrationBase Integration => Field<IntegrationBase>("_integrationBase");
        /// <summary>
        /// Parsed afresh from the file on each access; editing the result changes nothing until it
        /// is written back, as the update test does.
        /// </summary>
        public JObject Data => JObject.Parse(File.ReadAllText(DataFile));

        /// <summary>
        /// Looks for a non-public instance field first and falls back to a property of that name.
        /// </summary>
        public T Field<T>(string name) => (T)(typeof(ThisAddIn).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(AddIn)
            ?? typeof(ThisAddIn).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AddIn));

        public object Call(string method, params object[] arguments) =>
            typeof(ThisAddIn).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AddIn, arguments);

        public RibbonControl Ribbon(string name) => Loader.Control(name);

        public void Click(string name)
        {
            // Buttons and toggle buttons are clicked; any other control type is left alone.
            switch (Ribbon(name))
            {
                case RibbonButton button: button.PerformClick(); break;
                case RibbonToggleButton toggle: toggle.PerformClick(); break;
            }
        }

        /// <summary>
        /// Null when no sheet has that name, which tests use to check that a sheet is gone.
        /// </summary>
        public Excel.Worksheet Sheet(string name) => Workbook.Sheets.Cast<Excel.Worksheet>().FirstOrDefault(s => s.Name == name);

        public static Excel.Range Cell(Excel.Worksheet sheet, int row, int column) => (Excel.Range)sheet.Cells[row, column];

        /// <summary>The cell under the header cell with this text, in the row of the object with this id.</summary>
        public static Excel.Range Cell(Excel.Worksheet sheet, string header, Guid id)
        {
            // Collects the used range once; the header's column and the id's row each come from
            // the first cell whose text matches, and First throws when either is missing.
            var cells = sheet.UsedRange.Cells.Cast<Excel.Range>().ToList();
            var column = cells.First(c => c.Value as string == header).Column;
            // Ids are matched in Guid's default lower-case form with hyphens.
            var row = cells.First(c => c.Value as string == id.ToString()).Row;
            return Cell(sheet, row, column);
        }

        /// <summary>Logs in as a user does, behind the licence: the test grants the team's subscription.</summary>
        public void LogIn(string user = "anna@example.test", string password = "anna-password")
        {
            // The licence check needs the team's subscription, which the constructor revoked.
            Subscriptions.Grant(TeamId, new DtoSubscription { Value = "Bimplus ExplorerExcel", Status = "valid" });
            // Only the login form is answered; any further box during login gets the default
            // Cancel.
            using (Dialogs.Answer(Dialogs.Login(user, password)))
            {
                Click("LoginButton");
            }
            Assert.True(Integration.IsLoggedIn);
        }

        /// <summary>The project chosen, as the project selection makes it current.</summary>
        public void SelectProject()
        {
            Integration.CurrentProject = Integration.ApiCore.Projects.GetShortProject(ProjectId);
        }

        /// <summary>A session logged in, its project chosen, the walls (and the issues) imported.</summary>
        public static AddInSession Imported(bool issues = false, Action<JObject> changeData = null)
        {
            // The steps run in the order a user takes them, each needing the one before.
            var session = new AddInSession(changeData);
            session.LogIn();
            session.SelectProject();
            session.ImportWalls();
            if (issues) session.Click("ImportIssuesButton");
            return session;
        }

        public Excel.Worksheet ImportWalls()
        {
            // The project must have exactly one division; Single throws otherwise.
            var model = Integration.ApiCore.Divisions.GetProjectDivisions(ProjectId).Single();
            // Calls the add-in's private import with that division and only the Wall type, and the
            // Wall sheet is then looked up by name.
            Call("ImportBuildingTypes", Integration.ApiCore.Divisions.Get(model.Id), new List<Type> { typeof(BimPlus.Sdk.Data.IfcData.Wall) });
            return Sheet("Wall");
        }

        public void Dispose()
        {
            // Deletes the temporary data file the constructor wrote.
            File.Delete(DataFile);
            _window.Dispose();
        }
    }

    /// <summary>Answers the dialogs that open, in order, as a user would; records what each showed.</summary>
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// Answers in the order the dialogs are expected to open.
        /// </summary>
        private readonly Queue<Action<Form>> _answers;
        /// <summary>
        /// Forms already handled, so a dialog still open on the next tick is not answered or
        /// recorded twice.
        /// </summary>
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so it fires while a modal dialog's message
        /// loop runs.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };

        private Dialogs(Action<Form>[] answers)
        {
            _answers = new Queue<Action<Form>>(answers);
            _timer.Tick += (sender, e) =>
            {
                // The list is copied first, because answering a form can close it and change
                // OpenForms during the loop.
                foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && !_answered.Contains(f)).ToList())
                {
                    _answered.Add(form);
                    // Recorded before answering, so Shown keeps the order in which the dialogs
                    // appeared.
                    Shown.Add(Text(form));
                    (_answers.Count > 0 ? _answers.Dequeue() : Reply(DialogResult.Cancel))(form);
                }
            };
            _timer.Start();
        }

        public List<string> Shown { get; } = new List<string>();

        public static Dialogs Answer(params Action<Form>[] answers) => new Dialogs(answers);

        /// <summary>
        /// Setting DialogResult on a modal form closes it with that result.
        /// </summary>
        public static Action<Form> Reply(DialogResult result) => form => form.DialogResult = result;

        public static Action<Form> Yes => Reply(DialogResult.Yes);
        public static Action<Form> No => Reply(DialogResult.No);
        public static Action<Form> Ok => Reply(DialogResult.OK);

        /// <summary>
        /// Fills the form's User and Password controls and presses its Login button.
        /// </summary>
        public static Action<Form> Login(string user, string password) => form =>
        {
            form.Controls["User"].Text = user;
            form.Controls["Password"].Text = password;
            form.Controls.OfType<Button>().First(b => b.Text == "Login").PerformClick();
        };

        /// <summary>A message box's caption and text, or a form's caption.</summary>
        private static string Text(Form form)
        {
            // Read from a private msgbox_text field when the form has one; otherwise only the
            // caption and separator remain.
            var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            return form.Text + ": " + message;
        }

        public void Dispose()
        {
            // Stopping the timer ends the answering, but Shown stays readable afterwards, which
            // Reconnect's callers rely on.
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
