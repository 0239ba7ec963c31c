/*
 * Connects Excel workbooks to a Bimplus project. After login and a subscription check, it imports
 * the object types of a project model and the project's issues into worksheets, remembers the
 * values it wrote, and sends cells the user edited back to the server. Ribbon handlers such as
 * OnLoginButton, OnImportTypeButton_Click and SaveAllWorkSheets are the entry points. Login wires
 * the Excel and integration events that keep the ribbon, the viewer selection and save/close
 * handling in step. Two dictionaries keyed by a sheet's type hold each type sheet's exporter and
 * original values, and _importedIssueProperties holds the issue sheet's; every import replaces
 * these entries and every save compares the sheet against them to find changes. A worksheet counts
 * as an add-in sheet through its "Type" custom property, and SavedSheetsConnector reconnects saved
 * workbooks by re-importing each sheet next to a renamed old copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Security.Permissions;
using System.Windows.Threading;
using BimPlus.Client;
using BimPlus.Client.Integration;
using BimPlus.Client.Integration.Login;
using BimPlus.Client.WebControls.WPF;
using BimPlus.LightCaseClient;
using BimPlus.Sdk.Api;
using BimPlus.Sdk.Data.DbCore;
using BimPlus.Sdk.Data.Setting;
using BimPlus.Sdk.Data.TenantDto;
using BimPlus.Sdk.Data.UserAdministration;
using BimPlus.Sdk.IfcData;
using BimPlus.Sdk.Utilities.V2;
using BimPlusExcelIntegration.Classes;
using BimPlusExcelIntegration.Properties;
using BimPlusExcelIntegration.WinForms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Application = Microsoft.Office.Interop.Excel.Application;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;
using Excel = Microsoft.Office.Interop.Excel;
using Forms = System.Windows.Forms;
using IntegrationBase = BimPlus.Client.Integration.IntegrationBase;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using _Application = Microsoft.Office.Interop.Excel._Application;

namespace BimPlusExcelIntegration
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [StartupObject(0)]
    public sealed partial class ThisAddIn : Forms.IWin32Window
    {
        /// <summary>
        /// Created in ThisAddIn_Startup. It carries the login state, the current team and project,
        /// and the ApiCore used for every server request in this class. Many handlers dereference
        /// it without a null check, so they rely on Startup having run first.
        /// </summary>
        private IntegrationBase _integrationBase;
        /// <summary>
        /// Written at startup and again on a locale change from
        /// CultureInfo.CurrentCulture.DisplayName; this class only assigns it.
        /// </summary>
        private string _cultureName = "";
        /// <summary>
        /// Fixed application id. It goes both to the IntegrationBase constructor and to
        /// LoginSettings.LoadSettings, so both read the same stored settings.
        /// </summary>
        private static readonly Guid _excelApplicationId = new Guid("00000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Subscription passed to LoginForm.Login on the first login attempt in OnLoginButton.
        /// </summary>
        private static string _excelSubscription = "YOUR_EXCEL_SUBSCRIPTION_ID";
        /// <summary>
        /// Subscription passed to the second login attempt, which runs only when the first one did
        /// not end in a usable team subscription.
        /// </summary>
        private static string _trialExcelSubscription = "YOUR_TRIAL_EXCEL_SUBSCRIPTION_ID";
        /// <summary>
        /// Handed to the IntegrationBase constructor at startup.
        /// </summary>
        private StreamWriter _streamWriter;
        /// <summary>
        /// The project the add-in has accepted, a copy of IntegrationBase.CurrentProject taken in
        /// EventHandlerCoreOnProjectChanged only when a license is present. Null means no project:
        /// the issue import does nothing and the type import returns at once.
        /// StoreDataAndDeleteSheets clears it.
        /// </summary>
        private DtoShortProject _currentProject;
        /// <summary>
        /// Set when a login succeeded but HasExcelSubscription found no matching team subscription.
        /// That login is then undone, but the flag stays set, and EventHandlerCoreOnProjectChanged
        /// accepts projects while it is true even without a team subscription.
        /// </summary>
        private bool _hasUserLicenseForExcel;

        /// <summary>
        /// ServicePointManager.SecurityProtocol is process-wide. The value in effect before Startup
        /// forced TLS 1.2 is kept here so Shutdown can restore it for other code in the Excel
        /// process.
        /// </summary>
        private SecurityProtocolType _originalSecurityProtocol;

        // dictionary to save the importet object with all the properties, from the worksheet associated with the type, to find the changed objects.
        private Dictionary<Type, Dictionary<DtObject, Dictionary<string, object>>> _typePropertieValuesDictionary;

        // dictionary for the exporter objects with the type, to find them quickly.
        private Dictionary<Type, ExcelExporter> _typeExcelExporterDictionary;

        /// <summary>
        /// Maps each issue written to the issue sheet to the property values read at import time.
        /// It is the baseline that GetChangedIssues compares against. ImportIssues sets it;
        /// SheetBeforeDelete and ClearDictionariesAndSheets set it to null, which marks "no issue
        /// sheet". After storing, entries are swapped for the stored values so the next comparison
        /// starts from what the server now holds.
        /// </summary>
        private Dictionary<DtoIssue, Dictionary<string, object>> _importedIssueProperties;
        /// <summary>
        /// Status-bar text shown while ReadIssuesAndProperties waits for the server.
        /// </summary>
        private static string _importIssuesMessage = "Importing issues...";
        /// <summary>
        /// Types whose edited values were sent to the server. The next ImportBuildingType of such a
        /// type reloads its objects through RefreshLayerTypeObjectsDictionary and then removes the
        /// type from this list.
        /// </summary>
        private List<Type> _deletedOrChangedTypeColumns;
        /// <summary>
        /// Base sheet name that ImportIssues passes to SetWorkSheetName for the issue sheet.
        /// </summary>
        private static string _taskName = "Issue";
        /// <summary>
        /// Divisions of the accepted project that have a TopologyDivisionId, rebuilt on each
        /// project change. The type-import dialog offers them, and CheckWorkBookProperties finds a
        /// saved sheet's model by name here. An empty list makes the type import show "No models
        /// available."
        /// </summary>
        private List<DtoDivision> Models { get; set; } = new List<DtoDivision>();
        /// <summary>
        /// Created lazily by ShowBimPlusViewer. It is disposed when its host control is disposed or
        /// a workbook closes, and set back to null so the next ShowBimPlusViewer builds a new one.
        /// Application_SheetSelectionChange does nothing while it is null.
        /// </summary>
        private WebViewer _webViewer;
        /// <summary>
        /// Task pane titled "BimExplorer" that hosts the viewer; ShowBimPlusViewer sets its width
        /// and visibility on every call.
        /// </summary>
        private CustomTaskPane _taskPane;
        /// <summary>
        /// Set at login from IntegrationBase.UserName and handed to each IssueExporter.
        /// </summary>
        private string _userName;
        /// <summary>
        /// Request options passed to every GetObjects and GetObject call in this class that does
        /// not use the free-attribute overload.
        /// </summary>
        private ObjectRequestProperties _objectRequestProperties = (ObjectRequestProperties)24;

        // content: DtoDivision and a dictionary with the Types and list of objects, for faster performance to load the right objects for an issue
        Dictionary<DbLayer, Dictionary<Type, List<DtObject>>> _layerTypeObjectsDictionary;
        /// <summary>
        /// Built with the current project id in EventHandlerCoreOnProjectChanged and with
        /// Guid.Empty in OnUpdateWorkSheetsButton_Click. UpdateConnectSheetsButtonState calls
        /// GetSavedProperties on it whenever it exists.
        /// </summary>
        private SavedSheetsConnector _savedSheetsConnector;
        /// <summary>
        /// The project's ProjectEdit right. When false, StoreChangedTypeItems returns false before
        /// sending anything, RefreshLayerTypeObjectsDictionary returns an empty list, and the save
        /// buttons stay disabled; exporters also receive it.
        /// </summary>
        private bool _userCanEdit;
        /// <summary>
        /// Loaded at startup. SaveAddInSettings writes it back at shutdown and then drops it.
        /// </summary>
        private AddInSettings _addInSettings;
        /// <summary>
        /// Chooses which GetObjects overload loads objects. The type-filter dialog updates it, and
        /// SaveAddInSettings persists it.
        /// </summary>
        private bool _useFreeAttributes;
        /// <summary>
        /// Appended to the name of a reconnected sheet's old copy. CheckWorkBookProperties also
        /// strips that copy's Type property, so it no longer counts as an add-in sheet.
        /// </summary>
        private static string _oldSheetSuffix = "_old";
        /// <summary>
        /// Old copies left by CheckWorkBookProperties. HandleOldBimPlusSheets offers to delete them
        /// before the next save and clears the list once none of them remains in the workbook.
        /// </summary>
        private List<Worksheet> _oldBimPlusSheets;
        /// <summary>
        /// Ribbon captured at startup. Of the methods that use it, only ShowDiconnectedUI checks it
        /// for null.
        /// </summary>
        private RibbonUI _ribbonUI;

#region startup
        internal static class AssemblyInfoHelper
        {
            private static readonly Assembly _assembly;

            static AssemblyInfoHelper()
            {
                _assembly = Assembly.GetExecutingAssembly();
            }


            /// <summary>
            /// Formatted by Version.ToString, so it lists the components the assembly version
            /// defines.
            /// </summary>
            public static string AssemblyVersion => _assembly.GetName().Version.ToString();
            /// <summary>
            /// Null when the assembly has no AssemblyCopyrightAttribute, through the
            /// null-conditional access.
            /// </summary>
            public static string Copyright => _assembly.GetCustomAttributes<AssemblyCopyrightAttribute>().FirstOrDefault()?.Copyright;
            /// <summary>
            /// Only the first AssemblyTitleAttribute is read, and inherited attributes are not
            /// searched.
            /// </summary>
            public static string AssemblyTitle
            {
                get
                {
                    //Get all attributes of type AssemblyTitleAttribute of _assembly.
                    object[] attributes = _assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

                    //Check and see if there are any elements contained in the AssemblyTitleAttribute object[] attributes variable.
                    if (attributes.Length != 0)
                    {
                        //Assign the value of the title attribute (if any exists) to the title variable
                        var titleAttribute = (AssemblyTitleAttribute)attributes[0];

                        //Check if the title is non-empty.
                        if (titleAttribute.Title != string.Empty)
                        {
                            //It is, return the value.
                            return titleAttribute.Title;
                        }
                    }
                    // Reached both when the assembly has no title attribute and when its title is
                    // empty, so callers cannot tell these cases apart.
                    return null;
                }
            }
        }

        /// <summary>
        /// Order matters here: _integrationBase must exist before Webview2RuntimeNotInstalled runs,
        /// because that method's catch block reports through it. The dictionaries must exist before
        /// any Excel or ribbon event can reach the handlers that use them.
        /// </summary>
        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            _originalSecurityProtocol = ServicePointManager.SecurityProtocol;
            // Forces TLS 1.2 for all web requests of the process. ThisAddIn_Shutdown restores the
            // saved value.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Starting with empty maps means an add-in start tracks no sheets until an import or
            // reconnect fills them.
            _typePropertieValuesDictionary = new Dictionary<Type, Dictionary<DtObject, Dictionary<string, object>>>();
            _typeExcelExporterDictionary = new Dictionary<Type, ExcelExporter>();
            _deletedOrChangedTypeColumns = new List<Type>();
            // Ribbon1 must already be created when Startup runs, because later handlers update its
            // buttons through this reference.
            _ribbonUI = Globals.Ribbons.Ribbon1;
            // The saved free-attribute choice becomes the default for the next type import.
            _addInSettings = AddInSettings.Load();
            _useFreeAttributes = _addInSettings.UseFreeAttributes;

            _taskPane = null;
            // The translation culture is fixed to en-GB, whatever the user's regional settings
            // are.
            _integrationBase = new IntegrationBase(
                _excelApplicationId,
                _streamWriter, false, "Bimplus Excel-Addin")
            {TranslationCultureInfo = CultureInfo.CreateSpecificCulture("en-GB")}; 

            // SystemEvents is static and keeps its handlers alive. ThisAddIn_Shutdown removes this
            // one again.
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

            _cultureName = CultureInfo.CurrentCulture.DisplayName;
            // ExcelExporter.ShortDatePattern is static, so every exporter created later formats
            // dates with the pattern current at this point.
            ExcelExporter.ShortDatePattern = GetExcelShortDatePattern();

            // Versions Check
            var autoUpdate = new AutoUpdate("https://updates.example/Shop/prod/bimplus/Bimplus_Excel_AddIn.info",
                                           "https://updates.example/Shop/prod/bimplus/Bimplus_Excel_AddIn.exe",
                                           "\\Bimplus_Excel_AddIn.exe",
                                           new StartDownLoadClass(this), null)
            { Window = this };
            // When the download finishes, AutoUpdate_DownloadUpdateCompleted starts the installer
            // and closes Excel.
            autoUpdate.DownloadUpdateCompleted += AutoUpdate_DownloadUpdateCompleted;
            autoUpdate.StartDownload();

            // Install WebViewRuntime
            if (Webview2RuntimeNotInstalled())
            {
                // The embedded WebView2 setup is written under the user's local application data
                // folder.
                var webViewSetupPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MicrosoftEdgeWebview2Setup.exe";
                // FileMode.Create overwrites a setup file left by an earlier start.
                var fileStream = new FileStream(webViewSetupPath, FileMode.Create, FileAccess.Write);
                try
                {
                    if (fileStream.CanWrite)
                    {
                        fileStream.Write(Resources.MicrosoftEdgeWebview2Setup, 0, Resources.MicrosoftEdgeWebview2Setup.Length);
                    }
                }
                finally
                {
                    // The setup starts only if the file holds exactly as many bytes as the
                    // embedded resource. A failed or short write leaves the file unstarted, and
                    // the exception, if any, continues after the finally block. The stream is
                    // closed before the start so the setup can open the file.
                    if (fileStream.Length == Resources.MicrosoftEdgeWebview2Setup.Length)
                    {
                        fileStream.Close();
                        AutoUpdate.StartProcessAsynchron(webViewSetupPath);
                    }
                    // Dispose after Close has no further effect; it releases the handle on the
                    // path where the byte count did not match.
                    fileStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Excel quits only when the downloaded installer started. If the start fails, Excel keeps
        /// running unchanged.
        /// </summary>
        private void AutoUpdate_DownloadUpdateCompleted(object sender, DownloadUpdateCompletedArgs e)
        {
            if (AutoUpdate.StartProcessAsynchron(e.DownloadFileName))
            {
                Application.Quit();
            }
            return;
        }

        /// <summary>
        /// True when GetAvailableBrowserVersionString returns null or empty, or throws
        /// WebView2RuntimeNotFoundException. Other exceptions are not caught here and leave
        /// ThisAddIn_Startup.
        /// </summary>
        bool Webview2RuntimeNotInstalled()
        {
            try
            {
                return string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null));
            }
            catch(WebView2RuntimeNotFoundException e)
            {
                _integrationBase.AddExceptionMessage(e, "Webview2RuntimeNotInstalled" );
                return true;
            }
        }

        /// <summary>
        /// Settings are saved first, then the ribbon is disabled, the static SystemEvents handler
        /// is removed, and the process-wide security protocol is restored.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            SaveAddInSettings();
            ShowDiconnectedUI();
            SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
            ServicePointManager.SecurityProtocol = _originalSecurityProtocol;
        }

        /// <summary>
        /// Handles the UserPreferenceChanged event of the SystemEvents control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="UserPreferenceChangedEventArgs"/> instance containing the event data.</param>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Only locale changes are handled. ClearCachedData makes CurrentCulture read the new
            // regional settings before the pattern is taken again. Cells already written keep
            // their old formatting, which is why the user is warned.
            if (e.Category == UserPreferenceCategory.Locale)
            {
                CultureInfo.CurrentCulture.ClearCachedData();
                _cultureName = CultureInfo.CurrentCulture.DisplayName;
                ExcelExporter.ShortDatePattern = GetExcelShortDatePattern();
                MessageBoxHelper.ShowInformation("Please do not change the region settings at runtime of the Excel addin.\r\n\r\nThe formatting of the date values could be destroyed.", null);
            }
        }

        /// <summary>
        /// Gets the excel short date pattern.
        /// </summary>
        /// <returns>the excel short date pattern</returns>
        private string GetExcelShortDatePattern()
        {
            // Comes from the Windows culture, not from Excel. For en-GB this is "dd/MM/yyyy".
            // DateFormatComponentCodes reads Excel's own date codes instead.
            return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        }

        /// <summary>
        /// Keeps the first character of Excel's year, month and day codes from
        /// Application.International, for example 'y', 'm' and 'd' in English Excel.
        /// </summary>
        [DebuggerDisplay("{Year} - {Month} - {Day}")]
        internal sealed class DateFormatComponentCodes
        {
            /// <summary>
            /// Leaves all three codes at '\0'.
            /// </summary>
            public DateFormatComponentCodes()
            {
            }
            /// <summary>
            /// Initializes a new instance of the <see cref="DateFormatComponentCodes" /> class.
            /// </summary>
            /// <param name="application">The application.</param>
            public DateFormatComponentCodes(Application application)
            {
                // Takes only the first character of each code string; an empty string would throw
                // IndexOutOfRangeException here.
                Year = application.get_International(XlApplicationInternational.xlYearCode).ToString()[0];
                Month = application.get_International(XlApplicationInternational.xlMonthCode).ToString()[0];
                Day = application.get_International(XlApplicationInternational.xlDayCode).ToString()[0];
            }
            public char Year { get; }

            public char Month { get; }

            public char Day { get; }
        }
#endregion


        /// <summary>
        /// Toggles the session: when logged in it asks before logging out and clearing the sheets,
        /// otherwise it runs the login. Because the method is async void, every failure, including
        /// those of the awaited logins, is caught below and reported to IntegrationBase instead of
        /// escaping to Excel.
        /// </summary>
        public async void OnLoginButton(RibbonUI ribbonUI)
        {
            try
            {
                if (_integrationBase.IsLoggedIn)
                {
                    if (ShowLogoutQuestion())
                    {
                        // The sheets are cleared and deleted only after a successful logout.
                        bool success = BimPlus.Client.Integration.Login.LoginForm.Logout(_integrationBase);
                        if (success)
                        {
                            ShowDiconnectedUI();
                            StoreDataAndDeleteSheets(true);
                        }
                    }
                }
                else
                {
                    // First attempt with the regular subscription.
                    bool success = await BimPlus.Client.Integration.Login.LoginForm.Login(_integrationBase, _excelSubscription);
                    // Should have already this license?
                    if (success && !HasExcelSubscription())
                    {
                        // The login succeeded but the team has no usable subscription. The flag is
                        // set, the session is ended, and success is reset, so the trial attempt
                        // below runs.
                        _hasUserLicenseForExcel = true;
                        _integrationBase.Logout();
                        success = false;
                    }

                    // no valid licenses found for user, try trial license
                    if (!success && !HasExcelSubscription())
                    {
                        // Second attempt, with the trial subscription. It runs when the first
                        // attempt failed or was undone above and the team still has no usable
                        // subscription.
                        success = await BimPlus.Client.Integration.Login.LoginForm.Login(_integrationBase, _trialExcelSubscription);
                        // Should have already this license?
                        if (success && !HasExcelSubscription())
                        {
                            _hasUserLicenseForExcel = true;
                            _integrationBase.Logout();
                            success = false;
                        }
                    }

                    // Only a login that survived both subscription checks gets events and ribbon
                    // updates.
                    if (success)
                    {
                        // event handling, subscribed once however often the user logs in
                        _integrationBase.TeamChanged -= EventHandlerCore_TeamChanged;
                        _integrationBase.ProjectChanged -= EventHandlerCoreOnProjectChanged;
                        _integrationBase.ApplicationException -= _integrationBase_ApplicationException;
                        Application.SheetSelectionChange -= Application_SheetSelectionChange;
                        Application.SheetBeforeDelete -= Application_SheetBeforeDelete;
                        Application.WorkbookBeforeSave -= Application_WorkbookBeforeSave;
                        Application.WorkbookBeforeClose -= Application_WorkbookBeforeClose;
                        // Removing each handler first and then adding it keeps exactly one
                        // subscription. Removing a handler that was never added is a no-op.
                        _integrationBase.TeamChanged += EventHandlerCore_TeamChanged;
                        _integrationBase.ProjectChanged += EventHandlerCoreOnProjectChanged;
                        _integrationBase.ApplicationException += _integrationBase_ApplicationException;

                        // Nothing in this class unsubscribes these Excel events on logout, so they
                        // keep firing afterwards and the handlers check the state themselves.
                        Application.SheetSelectionChange += Application_SheetSelectionChange;
                        Application.SheetBeforeDelete += Application_SheetBeforeDelete;
                        Application.WorkbookBeforeSave += Application_WorkbookBeforeSave;
                        Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;

                        // Switches to the project's team when it differs from the current one. If
                        // no such team is found, the user has to pick a project instead.
                        success = FindTeamFromProject(_integrationBase.CurrentProject);
                        if (!success)
                        {
                            StartProjectSelection = true;
                        }

                        // StartProjectSelection can also still be true from
                        // EventHandlerCoreOnProjectChanged, which sets it when the project's team
                        // has no license.
                        if (StartProjectSelection)
                        {
                            ShowProjectSelection();
                        }
                        else
                        {
                            // next steps after login
                            CheckWorkBookProperties();
                        }
                        // The button now offers logout, and the user name is cached for later
                        // issue exporters.
                        ribbonUI.LoginButton.Label = @"Logout";
                        ribbonUI.Username.Label = _userName = _integrationBase.UserName;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported through IntegrationBase. An exception escaping an async void method
                // would otherwise be raised on Excel's synchronization context.
                _integrationBase.AddExceptionMessage(ex); 
            }
        }

        /// <summary>
        /// Set when a project has to be chosen after login; ShowProjectSelection resets it first
        /// thing.
        /// </summary>
        public bool StartProjectSelection { get; set; }

        /// <summary>
        /// IWin32Window implementation on Excel's main window handle. Passing this as owner keeps
        /// dialogs and message boxes in front of Excel.
        /// </summary>
        public IntPtr Handle => new IntPtr(Application.Hwnd);
        
        public void OnConnectSheetsButton_Click()
        {
            StartConnectSheetsToBimPlus();
        }

        /// <summary>
        /// With showQuestion false the logout runs without confirmation. Without a session nothing
        /// happens.
        /// </summary>
        public void OnLogoutButton(bool showQuestion)
        {
            if (!_integrationBase.IsLoggedIn || (showQuestion && !ShowLogoutQuestion()))
                return;

            if (BimPlus.Client.Integration.Login.LoginForm.Logout(_integrationBase))
            {
                ShowDiconnectedUI();
                StoreDataAndDeleteSheets(true);
            }
        }

        /// <summary>
        /// Preconditions, checked in order: an accepted project, no cell being edited, the
        /// project's team found, and at least one model.
        /// </summary>
        public void OnImportTypeButton_Click()
        {
            if (_currentProject is null || IsInEditModeMessage())
                return;

            if (!FindTeamFromProject(_integrationBase.CurrentProject))
                return;

            if (Models.Count == 0)
            {
                ShowNoModelMessage();
                return;
            }

            // IntBase must be set before the dialog's model is selected, which loads the element types.
            var typeFilterDialog = new TypeFilterDialog { IntBase = _integrationBase, Models = Models, UseFreeAttributes = _useFreeAttributes };
            // Makes Excel's main window the owner of the WPF dialog, so it stays in front of Excel
            // while modal.
            new System.Windows.Interop.WindowInteropHelper(typeFilterDialog).Owner = Handle;
            // ShowDialog returns a nullable bool. Only an explicit true with a result and a
            // selected model continues.
            if (typeFilterDialog.ShowDialog() != true || typeFilterDialog.Result == null || typeFilterDialog.SelectedDivision == null)
                return;

            // The free-attribute choice made in the dialog applies to this import and is saved at
            // shutdown.
            _useFreeAttributes = typeFilterDialog.UseFreeAttributes;
            ImportBuildingTypes(typeFilterDialog.SelectedDivision, typeFilterDialog.Result.Keys.ToList());
        }

        /// <summary>
        /// Refreshes a Bimplus workbook from the server. Pending changes are stored, the tracked
        /// state is cleared without deleting sheets, and, if the workbook is then saved, every
        /// saved sheet is re-imported without further questions.
        /// </summary>
        public void OnUpdateWorkSheetsButton_Click()
        {
            if (IsInEditModeMessage())
                return;

            var excelExporter = new ExcelExporter(Application, _userCanEdit);
            if (excelExporter.IsBimPlusWorkbook())
            {
                // updateFromBimPlus=true skips the save question. If the workbook still is not
                // saved afterwards, StoreDataAndDeleteSheets stops with a message. It also clears
                // _currentProject, which is why that field is set again below.
                StoreDataAndDeleteSheets(false, true);

                var workBook = Application.ActiveWorkbook;
                // Continues only when the workbook has no unsaved changes, so the reconnect reads
                // properties that match the file.
                if (workBook != null && workBook.Saved)
                {
                    _savedSheetsConnector = new SavedSheetsConnector(Application, null, _typeExcelExporterDictionary, Guid.Empty);
                    // Restores the project that StoreDataAndDeleteSheets cleared, because
                    // CheckWorkBookProperties uses it for the issue exporter.
                    _currentProject = _integrationBase.CurrentProject;

                    // keep activeSheet on event
                    var activeSheetName = "";
                    // Reconnecting adds new sheets and selects them. The sheet active now is
                    // selected again by name afterwards, if a sheet with that name still exists.
                    Worksheet activSheet = Application.ActiveWorkbook.ActiveSheet;
                    if (activSheet != null)
                    {
                        activeSheetName = activSheet.Name;
                    }

                    CheckWorkBookProperties(false);

                    // Matches by name only, so after a reconnect whatever sheet now carries that
                    // name is selected.
                    var sheet = ExcelExporter.GetWorksheets(workBook).FirstOrDefault(s => s.Name == activeSheetName);
                    if (sheet != null)
                        ExcelExporter.TrySelectWorkSheet(sheet);
                }
            }
        }

        /// <summary>
        /// Without an accepted project nothing is imported, but the button states are still
        /// refreshed at the end.
        /// </summary>
        public void OnImportIssuesButton_Click()
        {
            if (!(_currentProject is null))
            {
                if (IsInEditModeMessage())
                    return;

                if (!FindTeamFromProject(_integrationBase.CurrentProject))
                    return;

                // needed for paget focus/sheet order/...
                var oldSheets = GetOldSheetsDictionary();

                // Needs the same preconditions as the type import, except that no model is
                // required.
                List<DtoIssue> importedIssues = null;

                // dictionary to connect the issues (guid) with the additional not editable properties
                var editablePropertiesDictionary = new Dictionary<Guid, PropertyContainer>();

                // Fills editablePropertiesDictionary in place for the issues the user may edit.
                importedIssues = ReadIssuesAndProperties(editablePropertiesDictionary);

                // An empty list, including a null server reply turned into an empty list, shows a
                // message instead of a sheet.
                if (importedIssues.Count > 0)
                {
                    var sheet = ImportIssues(importedIssues, editablePropertiesDictionary);
                    // restore old sheets (focus, grid, ...)
                    RestoreOldSheets(oldSheets, sheet);
                }
                else
                {
                    ShowNoIssuesMessage();
                }
            }

            // Runs on every path, also when no project is set.
            UpdateConnectSheetsButtonState();
        }

        /// <summary>
        /// Creates the "BimExplorer" pane once and finds it by title on later calls. Those later
        /// calls only resize it and show or hide it. The pane is created only while IntegrationBase
        /// has a current project.
        /// </summary>
        public void ShowBimPlusViewer(bool enable = true)
        {
            if (CustomTaskPanes.FirstOrDefault(x => x.Title == "BimExplorer") == null)
            {
                if (_integrationBase.CurrentProject != null)
                {
                    // Custom task panes take a WinForms UserControl, so the WPF viewer is placed
                    // inside an ElementHost filling that control.
                    var host = new Forms.UserControl();
                    if (_webViewer == null)
                    {
                        _webViewer = new WebViewer(_integrationBase);
                    }
                    // Points the viewer, new or reused, at the current project.
                    _webViewer.NavigateToControl(_integrationBase.CurrentProject.Id);
                    var elementHost = new Forms.Integration.ElementHost
                    {
                        Child = _webViewer,
                        Dock = Forms.DockStyle.Fill
                    };

                    host.Controls.Add(elementHost);
                    _taskPane = Globals.ThisAddIn.CustomTaskPanes.Add(host, "BimExplorer");

                    // Disposing the host also disposes the viewer and resets the field, so the
                    // next call creates a new viewer.
                    host.Disposed += (sender, args) =>
                    {
                        _webViewer?.Dispose();
                        _webViewer = null;
                    };
                    // Keeps the ribbon's viewer toggle in step when the user closes the pane with
                    // its own close button.
                    _taskPane.VisibleChanged += _taskPane_VisibleChanged;
                }
            }
            // Width is set to 600 on every call, so a width the user chose is reset.
            _taskPane.Width = 600;
            _taskPane.Visible = enable;
        }

        /// <summary>
        /// Mirrors the pane's visibility into the ribbon toggle.
        /// </summary>
        private void _taskPane_VisibleChanged(object sender, EventArgs e)
        {
            _ribbonUI.ShowViewerButton.Checked = _taskPane.Visible;
        }

        /// <summary>
        /// Existing add-in sheets must be given up first: if the user declines replacing the
        /// project, nothing changes. Otherwise pending changes are stored and the sheets are
        /// deleted before the project picker opens.
        /// </summary>
        public void ShowProjectSelection()
        {
            StartProjectSelection = false;

            if (ExistWorksheets())
            {
                if (ShowChangeProjectQuestion())
                {
                    ShowDiconnectedUI();
                    StoreDataAndDeleteSheets(true);
                    _ribbonUI.ShowProjectSelection.Enabled = true;
                }
                else
                {
                    return;
                }
            }

            // Queues the picker on the current thread's dispatcher, so it runs after this method
            // has returned.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                var selector = new ProjectSelection(_integrationBase);
                // Guid.Empty means the picker was cancelled. Only a chosen project opens the
                // viewer and enables its toggle.
                var result = selector.SelectBimPlusProject();
                if (result != Guid.Empty)
                {
                    ShowBimPlusViewer();
                    _ribbonUI.ShowViewerButton.Enabled = true;
                    _ribbonUI.ShowViewerButton.Checked = true;
                }
            }));
        }


        /// <summary>
        /// Sends the edits of the active sheet only, without asking. Issue sheets and type sheets
        /// are stored through their own exporters, found by the sheet's Type property.
        /// </summary>
        public void SaveCurrentWorkSheet()
        {
            if (IsInEditModeMessage())
                return;

            Worksheet activSheet = Application.ActiveSheet;
            if (activSheet != null)
            {
                var worksheetType = WorksheetType(activSheet);
                if (worksheetType != null)
                {
                    ExcelExporter excelExporter;
                    if (_typeExcelExporterDictionary.TryGetValue(worksheetType, out excelExporter))
                    {
                        if (worksheetType == typeof(DtoIssue))
                        {
                            if (excelExporter is IssueExporter issueExporter)
                            {
                                // All imported issues are candidates. GetChangedIssues inside
                                // StoreChangedIssues decides which of them differ from the sheet.
                                var changedItems = _importedIssueProperties.Keys.ToList();
                                // changeOldItems=false, changeOldValues=true and
                                // hideQuestion=true: the baseline values are refreshed, the issue
                                // objects are not replaced, and there is no question.
                                if (!StoreChangedIssues(changedItems, issueExporter, activSheet, _importedIssueProperties, false, true, true))
                                    ShowNoChangesMessage();
                            }
                        }
                        else
                        {
                            if (!(excelExporter is BuildingTypeExporter buildingTypeExporter))
                                return;

                            Dictionary<DtObject, Dictionary<string, object>> properties;
                            if (!_typePropertieValuesDictionary.TryGetValue(worksheetType, out properties))
                                return;

                            // Compares the stored original values with the sheet's current cells.
                            var changedItems = buildingTypeExporter.GetChangedItems(properties, activSheet);
                            // With orgValues passed, the baseline of each stored object is
                            // replaced after sending, so saving the same sheet again reports no
                            // changes.
                            if (!StoreChangedTypeItems(properties.Keys.ToList(), worksheetType, changedItems, false, properties, true))
                                ShowNoChangesMessage();
                            else
                            {
                                // Marks the type so its next import reloads objects from the
                                // server rather than reusing cached ones.
                                if (!_deletedOrChangedTypeColumns.Contains(worksheetType))
                                {
                                    _deletedOrChangedTypeColumns.Add(worksheetType);
                                }
                            }
                            // Removing and adding back the same dictionary instance leaves the
                            // entry pointing at the object that StoreChangedTypeItems may have
                            // updated in place.
                            _typePropertieValuesDictionary.Remove(worksheetType);
                            _typePropertieValuesDictionary.Add(worksheetType, properties);
                        }
                    }
                }
                else
                {
                    // The active sheet has no Type property, so it is not an add-in sheet.
                    ShowNoChangesMessage();
                }
            }
        }


        /// <summary>
        /// Stores every type sheet and the issue sheet without questions, refreshes the baselines,
        /// and marks stored types for reloading.
        /// </summary>
        public void SaveAllWorkSheets()
        {
            if (IsInEditModeMessage())
                return;
            if (!CheckItemsToStoreWithProgress(true, false, true, true))
                ShowNoChangesMessage();
        }

        /// <summary>
        /// True only when the project exists, the id is not empty, and they match. A null project
        /// with an empty id, or a project whose own Id is empty, gives false.
        /// </summary>
        private bool IsProjectEqualsId(DtoShortProject project, Guid guid)
        {
            if (project == null && guid != Guid.Empty)
            {
                return false;
            }
            if (project != null && guid == Guid.Empty)
            {
                return false;
            }
            if (project != null && project.Id == guid)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the first subscription of the current team whose Value is exactly "Bimplus
        /// ExplorerExcel" and whose Status is not empty. It counts when the status is "valid" or
        /// when an expiration date is now or later in local time. For example, status "expired"
        /// with an expiration date tomorrow still counts. A null subscription list gives false.
        /// </summary>
        private bool HasExcelSubscription()
        {
            bool result = false;
            var subList = _integrationBase.ApiCore.GetSubscriptions(_integrationBase.CurrentTeam.Id);
            var excelSub = subList?.FirstOrDefault(o => !String.IsNullOrEmpty(o.Value) && !String.IsNullOrEmpty(o.Status) && 
                                                     string.CompareOrdinal(o.Value, "Bimplus ExplorerExcel") == 0);

            if (excelSub != null)
            {
                // a 'valid' status has no expiration date...
                if (string.CompareOrdinal(excelSub.Status, "valid") == 0 ||
                    (excelSub.ExpirationDate != null && excelSub.ExpirationDate >= DateTime.Now))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Accepts a project change only when the event's id is IntegrationBase's current project,
        /// that project differs from the accepted one, and a license exists. Otherwise
        /// _currentProject keeps its old value and the ribbon shows that project.
        /// </summary>
        private void EventHandlerCoreOnProjectChanged(object sender, BimPlusEventArgs eventArgs)
        {
            _ribbonUI.ShowProjectSelection.Enabled = true;
            _ribbonUI.ConnectSheetsButton.Enabled = false;

            var hasProjectChanged = false;

            if (_integrationBase.CurrentProject != null && _integrationBase.CurrentProject.Id == eventArgs.Id)
            {
                if (_currentProject == null || _currentProject.Id != _integrationBase.CurrentProject.Id)
                {
                    if (HasExcelSubscription() || _hasUserLicenseForExcel)
                    {
                        _currentProject = _integrationBase.CurrentProject;
                        hasProjectChanged = true;
                    }
                    else
                    {
                        // Rejected for lack of a license. The flag makes the next login pass open
                        // the project picker.
                        StartProjectSelection = true;
                        MessageBoxHelper.ShowInformation(
                            "No valid user license or team license for the BimPlus Add-In.\r\nPlease select another team with a valid license or visit our shop.");
                    }
                }
            }

            if (_currentProject != null)
            {
                if (hasProjectChanged)
                {
                    // Both caches belonged to the previous project's models, so they are emptied
                    // before the new models load.
                    _layerTypeObjectsDictionary = null;
                    Models.Clear();

                    // Only divisions with a topology are kept, and each one is fetched again
                    // individually, one request per model.
                    var divisions = _integrationBase.ApiCore.Divisions.GetProjectDivisions(_currentProject.Id);
                    foreach (var model in divisions.Where(model => model.TopologyDivisionId.HasValue))
                    {
                        Models.Add(_integrationBase.ApiCore.Divisions.Get(model.Id));
                    }
                }

                // The read-only marker in the label shows the user why the save buttons stay
                // disabled.
                _userCanEdit = _currentProject.Rights.ProjectEdit;
                _ribbonUI.Projekt.Label = _userCanEdit ? _currentProject.Name : _currentProject.Name + " (READONLY)";
                _ribbonUI.Projekt.Visible = true;
                _ribbonUI.ImportTypeButton.Enabled = true;
                _ribbonUI.ImportIssuesButton.Enabled = true;
                _ribbonUI.ShowViewerButton.Enabled = true;
            }
            else
            {
                _ribbonUI.Projekt.Label = "";
                _ribbonUI.ImportTypeButton.Enabled = false;
                _ribbonUI.ImportIssuesButton.Enabled = false;
                _ribbonUI.ShowViewerButton.Enabled = false;
            }

            // The viewer follows IntegrationBase's current project even when the change was not
            // accepted above.
            if (_integrationBase.CurrentProject != null && _webViewer != null)
            {
                _webViewer.NavigateToControl(_integrationBase.CurrentProject.Id);
            }

            if (_currentProject != null)
            {
                // Reconnecting applies only to workbooks the add-in wrote before.
                var excelExporter = new ExcelExporter(Application, _userCanEdit);
                if (!excelExporter.IsBimPlusWorkbook())
                    return;

                _savedSheetsConnector = new SavedSheetsConnector(Application, null, _typeExcelExporterDictionary, _currentProject.Id);

                // the active workbook was allready connected
                var projectId = _savedSheetsConnector.GetSavedProjectId(Application.ActiveWorkbook);
                // The connect button is enabled only when the workbook was saved for this same
                // project. Connecting then starts right away, after a question.
                _ribbonUI.ConnectSheetsButton.Enabled = projectId != Guid.Empty && projectId == _currentProject.Id;
                if (_ribbonUI.ConnectSheetsButton.Enabled)
                {
                    StartConnectSheetsToBimPlus();
                }
            }
        }

        /// <summary>
        /// Mirrors the selection of id cells into the viewer. It needs an add-in sheet with a
        /// tracked exporter, an open viewer, an id column in the used range, and a non-empty active
        /// cell in that column.
        /// </summary>
        private void Application_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            if (_integrationBase is null && _currentProject is null)
                return;

            var activSheet = Application.ActiveSheet as Worksheet;
            if (activSheet == null)
                return;

            var worksheetType = WorksheetType(activSheet);
            if (worksheetType == null)
                return;

            // Issue sheets show the issue's pins and scene; type sheets highlight the selected
            // objects themselves.
            bool isIssueType = worksheetType == typeof(DtoIssue);

            if (_webViewer is null)
                return;

            _typeExcelExporterDictionary.TryGetValue(worksheetType, out var excelExporter);
            if (excelExporter is null)
                return;

            // Closes the "pSets" checked combo box on the sheet, if there is one, when the
            // selection moves.
            var vstoSheet = Globals.Factory.GetVstoObject(activSheet);
            if (!(vstoSheet is null))
            {
                if (vstoSheet.Controls.Count > 0)
                {
                    var checkedComboBox = vstoSheet.Controls["pSets"] as CheckedComboBox;
                    if (checkedComboBox != null) checkedComboBox.CloseDropdown(true);
                }
            }

            var usedRange = ExcelExporter.GetUsedCells(activSheet);
            // The id column comes from the used range. A value below 1 means the sheet has no
            // identity column.
            var idColumn = ExcelExporter.GetIdentityIdentifierRange(usedRange).Column;


            if (idColumn < 1)
                return;

            Guid objectId;
            var objectIds = new List<Guid>(Target.Count);
            // Ids are collected only when the selection starts in column 1, and only from its
            // column-1 cells that parse as GUIDs. Selecting A2:C4 with GUIDs in A2 to A4 yields
            // three ids, while text such as a header is skipped.
            if (Target.Column == 1)
            {
                foreach (Excel.Range r in Target.Cells)
                {
                    if (r.Column == 1)
                    {
                        if (r.Value2 != null)
                        {
                            if (Guid.TryParse(r.Value2.ToString(), out objectId))
                            {
                                objectIds.Add(objectId);
                            }
                        }
                    }
                }
            }

            // With no parsed id, or the active cell outside the id column or empty, the viewer is
            // left as it is.
            if (Application.ActiveCell.Value2 == null || Application.ActiveCell.Column != idColumn)
                return;
            if (objectIds.Count == 0)
                return;
            // Exceptions from the viewer, the issue lookups or the scene parsing inside this block
            // are swallowed, so a selection change does not surface errors.
            try
            {
                Application.ActiveCell.Value2.ToString();

                if (isIssueType)
                {
                    if (_importedIssueProperties == null)
                        return;

                    // Only the first collected id is looked up among the imported issues; further
                    // selected ids are ignored on issue sheets.
                    var selectedIssue = _importedIssueProperties.FirstOrDefault(i => i.Key.Id == objectIds.First()).Key;
                    if (selectedIssue == null)
                        return;

                    // Each pin of the issue is selected in the viewer, one call per pin.
                    var issuePins = _integrationBase.ApiCore.Issues.GetIssuePins(selectedIssue.Id);
                    if (issuePins != null)
                    {
                        foreach (var pin in issuePins)
                        {
                            _webViewer.SelectPin(pin.Id, false);
                        }
                    }

                    List<Guid> highlightedGuids = new List<Guid>();
                    // The issue's scene is JSON. A missing scene, one that does not parse to
                    // DtoScene, or one without an Objects part ends the handler.
                    string scene = selectedIssue.Scene;
                    if (scene == null)
                        return;

                    if (!(JsonConvert.DeserializeObject(scene,
                        typeof(DtoScene)) is DtoScene sceneObj) || sceneObj.Objects == null)
                    {
                        return;
                    }

                    if (sceneObj.Objects.Selected != null)
                    {
                        highlightedGuids.AddRange(sceneObj.Objects.Selected);
                    }

                    if (sceneObj.Objects.HighlightedSelected != null)
                    {
                        highlightedGuids.AddRange(sceneObj.Objects.HighlightedSelected);
                    }
                    // ToLookup followed by its keys drops duplicates and keeps the order of first
                    // appearance, so [a, b, a] becomes [a, b].
                    highlightedGuids = highlightedGuids.ToLookup(g => g).Select(l => l.Key).ToList();
                    if (highlightedGuids.Count > 0)
                    {
                        _webViewer.HighlightObjectsByID(highlightedGuids, false, true, false);
                        // The view zooms to the last id of the deduplicated list.
                        _webViewer.ObjectZoomToFit(highlightedGuids.LastOrDefault(), false);
                    }
                }
                else
                {
                    // Object sheets highlight and zoom to every id selected in column 1.
                    _webViewer.HighlightObjectsByID(objectIds, true, true, true);
                    _webViewer.ObjectsZoomToFit(objectIds, true);
                }
            }
            catch (Exception)
            {
            }            
        }

        /// <summary>
        /// Runs before Excel removes a sheet, so edits can still be read from it. The button state
        /// is refreshed afterwards.
        /// </summary>
        private void Application_SheetBeforeDelete(object sh)
        {
            SheetBeforeDelete(sh);
            UpdateConnectSheetsButtonState();
        }

        /// <summary>
        /// Offers to send the sheet's edits before the sheet goes. Afterwards the sheet's type is
        /// dropped from every tracking map, whether the user agreed or not.
        /// </summary>
        private void SheetBeforeDelete(object sh)
        {
            var activSheet = sh as Worksheet;
            if (activSheet != null)
            {
                var worksheetType = WorksheetType(activSheet);
                ExcelExporter excelExporter;
                if (worksheetType != null && _typeExcelExporterDictionary.TryGetValue(worksheetType, out excelExporter))
                {
                    if (worksheetType == typeof(DtoIssue))
                    {
                        if (_importedIssueProperties != null)
                        {
                            if (excelExporter is IssueExporter issueExporter)
                            {
                                // Null old items with changeOldItems and changeOldValues false:
                                // the issues are sent, but nothing is reloaded because the
                                // tracking is discarded right after.
                                StoreChangedIssues(null, issueExporter, activSheet, _importedIssueProperties, false, false);
                            }
                        }
                    }
                    else
                    {
                        Dictionary<DtObject, Dictionary<string, object>> properties;
                        if (_typePropertieValuesDictionary.TryGetValue(worksheetType, out properties))
                        {
                            if (excelExporter is BuildingTypeExporter buildingTypeExporter)
                            {
                                var changedItems = buildingTypeExporter.GetChangedItems(properties, activSheet);
                                // Called with the question and without orgValues. A true result
                                // marks the type, so a later import reloads its objects.
                                if (StoreChangedTypeItems(null, worksheetType, changedItems, false))
                                {
                                    if (!_deletedOrChangedTypeColumns.Contains(worksheetType))
                                    {
                                        _deletedOrChangedTypeColumns.Add(worksheetType);
                                    }
                                }
                            }
                        }
                    }
                }
                // Runs even when nothing was stored, so a deleted sheet leaves no exporter or
                // baseline behind.
                if (worksheetType != null)
                {
                    _typePropertieValuesDictionary.Remove(worksheetType);
                    _typeExcelExporterDictionary.Remove(worksheetType);
                    if (worksheetType == typeof(DtoIssue))
                    {
                        _importedIssueProperties = null;
                    }
                }
                // The save buttons turn off when this was the last sheet with a "Model" property.
                CheckSaveButtons();
            }
        }

        /// <summary>
        /// SaveAsUI is not used; both Save and Save As go through the same steps.
        /// </summary>
        private void Application_WorkbookBeforeSave(Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            WorkbookBeforeSave(Wb, ref Cancel);
        }

        private void WorkbookBeforeSave(Workbook Wb, ref bool Cancel)
        {
            // The old-sheet question comes first. Declining it sets Cancel, which makes Excel
            // abandon the save, and the sheet properties are then not written.
            HandleOldBimPlusSheets(ref Cancel);

            if (Cancel)
            {
                ShowProjectNotSaved();
                return;
            }

            using (new TraceCodeTime("Before save"))
            {
                // Writes the sheet properties into the workbook so a later reconnect can find
                // project and sheets. Without an accepted project, Guid.Empty is stored as the
                // project id.
                SavedSheetsConnector connector = new SavedSheetsConnector(Application, null, _typeExcelExporterDictionary, _currentProject?.Id ?? Guid.Empty);
                connector.SaveSheetProperties(Wb);
            }
        }

        private void Application_WorkbookBeforeClose(Workbook Wb, ref bool Cancel)
        {
            // Asks whether to send pending edits. With changeOldItems and changeOldValues true,
            // baselines and old objects are refreshed. Cancel is never set, so the close goes
            // ahead.
            CheckItemsToStoreWithProgress(false, true, true, false);
            if (_webViewer != null)
            {
                // The viewer holds the current project view, so it is disposed with the workbook;
                // ShowBimPlusViewer creates a new one later.
                _webViewer.Dispose();
                _webViewer = null;
            }
        }

    #region IntegrationBase
    // *****
    // Start BimPlusAddIn

    #region eventhandling
        
        private void EventHandlerCore_TeamChanged(object sender, BimPlusEventArgs e)
        {
            // An empty team id carries no team to switch to.
            if (e.Id == Guid.Empty)
                return;

            // If the team cannot be fetched, the current team stays as it is.
            DtoClientTeam team = _integrationBase.ApiCore.GetTeam(e.Id.ToString());
            if (team == null)
            {
                return;
            }

            Trace.WriteLine("TeamChanged: " + team.Name);

            // The login settings are loaded here only to trace the server name.
            var loginSettings = new LoginSettings();
            loginSettings.LoadSettings(_excelApplicationId);
            Trace.WriteLine(loginSettings.ServerName);

            // Later subscription checks and FindTeamFromProject read this team.
            _integrationBase.CurrentTeam = team;
            HasExcelSubscription();
        }

        // only classes for the type validation (could be more complex...)
        private Dictionary<DbLayer, Dictionary<Type, List<DtObject>>> GetLayerTypeObjectsDictionary(DtoDivision model)
        {
            // Builds the layer → type → object-list skeleton from the element types of the model's
            // topology division. All lists start empty; RefreshLayerTypeObjectsDictionary fills
            // them later. Any exception is swallowed and returns whatever was built so far,
            // possibly nothing.
            var layerTypeObjectsDictionary = new Dictionary<DbLayer, Dictionary<Type, List<DtObject>>>();

            try
            {
                List<DtoElementType> modelElementTypes = new List<DtoElementType>();
                layerTypeObjectsDictionary = new Dictionary<DbLayer, Dictionary<Type, List<DtObject>>>();

                using (new TraceCodeTime("Load elements", "Import types"))
                {
                    using (new TraceCodeTime("GetProjectElementTypes", "Import types"))
                    {
                        // A model without TopologyDivisionId queries with Guid.Empty.
                        modelElementTypes = _integrationBase.ApiCore.Projects.GetProjectElementTypes((model.TopologyDivisionId ?? Guid.Empty));
                    }

                    foreach (var elementType in modelElementTypes)
                    {
                        var type = DbObjectList.GetType(elementType.Type);
                        // The layer comes from the discipline of the element type's id, the type
                        // from its type name. Two element types of the same layer give one layer
                        // entry holding two empty lists.
                        var layer = DbLayerHandler.GetLayer(DbObjectList.Discpline(elementType.Id));

                        // Creates each layer and type entry once, so element types that repeat a
                        // layer and type add nothing.
                        if (!layerTypeObjectsDictionary.ContainsKey(layer))
                        {
                            layerTypeObjectsDictionary.Add(layer, new Dictionary<Type, List<DtObject>>());
                        }
                        if (!layerTypeObjectsDictionary[layer].ContainsKey(type))
                        {
                            layerTypeObjectsDictionary[layer].Add(type, new List<DtObject>());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return layerTypeObjectsDictionary;
        }
#endregion




#region Actions
        /// <summary>
        /// Writes one sheet per type with the objects of the model, in its building structure.
        /// </summary>
        private void ImportBuildingTypes(DtoDivision model, List<Type> types)
        {
            // Rebuilds the layer cache for the chosen model, so all types of this import share it.
            _layerTypeObjectsDictionary = GetLayerTypeObjectsDictionary(model);

            // needed for paget focus/sheet order/...
            var oldSheets = GetOldSheetsDictionary();
            Worksheet lastSheet = null;
            foreach (var type in types)
            {
                // Shows "Read objects <type>." while that type is read; the text is cleared after
                // the loop.
                Application.StatusBar = GetReadingObjectsCaption(type);
                // A type without objects returns null after its message, and the last sheet
                // actually written is kept.
                lastSheet = ReadAndImportBuildingType(model, type) ?? lastSheet;
            }
            Application.StatusBar = "";

            // restore old sheets (focus, grid, ...)
            RestoreOldSheets(oldSheets, lastSheet);
        }

        /// <summary>
        /// Reads the objects of a type in the model's building structure and writes their sheet.
        /// </summary>
        private Worksheet ReadAndImportBuildingType(DtoDivision model, Type type)
        {
            // BuildingStructure loads the model's objects of this type together with its
            // building-structure levels and Depth.
            var buildingStructure = new BuildingStructure(_integrationBase, model, type, _useFreeAttributes);
            var items = buildingStructure.ObjectList;
            // Loads the objects directly only when the building structure found none; the
            // attribute templates returned are empty. With a structure of Depth 2, the call below
            // passes id column 1 and property column 3.
            var freeAttributes = GetObjectData(type, _useFreeAttributes, ref items);
            // The attributes follow the id column and the building structure's levels.
            return ImportBuildingType(items, type, buildingStructure.BuildingStructureList, freeAttributes, buildingStructure, 1, buildingStructure.Depth + 1);
        }

        /// <summary>
        /// The project's issues; each issue whose rights are known gets the container of the
        /// properties the user may edit.
        /// </summary>
        private List<DtoIssue> ReadIssuesAndProperties(Dictionary<Guid, PropertyContainer> editablePropertiesDictionary)
        {
            // The finally block clears the status bar even when the request fails.
            Application.StatusBar = _importIssuesMessage;
            try
            {
                // A null server reply becomes an empty list, so callers can test Count.
                var issues = _integrationBase.ApiCore.Issues.GetDtoIssues(_currentProject.Id) ?? new List<DtoIssue>();
                // Editable-property containers exist only for users with edit rights, and only for
                // issues that carry Rights. A repeated issue id overwrites its earlier container
                // through the indexer.
                if (_userCanEdit)
                {
                    foreach (var issue in issues.Where(i => i.Rights != null))
                    {
                        editablePropertiesDictionary[issue.Id] = new PropertyContainer(issue.Rights);
                    }
                }
                return issues;
            }
            finally
            {
                Application.StatusBar = "";
            }
        }

        /// <summary>
        /// Reconnects a saved Bimplus workbook: loads its project when another one is current, then
        /// imports each saved sheet anew beside the old one (renamed with the old-sheet suffix) and
        /// carries the user's outer cells and formulas over.
        /// </summary>
        private void CheckWorkBookProperties(bool showQuestions = true)
        {
            // Does nothing beyond refreshing buttons for workbooks without add-in data.
            var workBook = Application.ActiveWorkbook;
            var excelExporter = new ExcelExporter(Application, _userCanEdit);
            if (workBook == null || !excelExporter.IsBimPlusWorkbook())
            {
                UpdateConnectSheetsButtonState();
                return;
            }

            var connector = new SavedSheetsConnector(Application, null, _typeExcelExporterDictionary, _currentProject?.Id ?? Guid.Empty);
            var savedProjectId = connector.GetSavedProjectId(workBook);
            // A workbook without a saved project id has nothing to reconnect.
            if (savedProjectId == Guid.Empty)
                return;

            // The workbook belongs to another project. Without questions, or when the user
            // declines loading it, nothing happens. Otherwise the project is loaded and this
            // method returns, because the ProjectChanged event continues with connecting.
            if (!IsProjectEqualsId(_integrationBase.CurrentProject, savedProjectId))
            {
                if (showQuestions && ShowLoadAssociatedProjectQuestion())
                {
                    // If the project cannot be fetched, or its team cannot be found, the user gets
                    // a message and the current project stays.
                    var project = _integrationBase.ApiCore.Projects.GetShortProject(savedProjectId);
                    if (project == null || !FindTeamFromProject(project))
                    {
                        ShowAssociatedProjectNotFound();
                        return;
                    }
                    // The project change goes on with connecting the sheets (EventHandlerCoreOnProjectChanged).
                    _integrationBase.CurrentProject = project;
                    ShowAssociatedProjectLoaded(project.Name);
                }
                return;
            }

            var savedProperties = connector.GetSavedProperties(workBook);
            // Lists the saved sheet name of each saved type, for example "Walls, Issue". Each
            // entry's first record carries that name. With nothing saved this is an empty string
            // and the method returns on the next line.
            var sheetNames = string.Join(", ", savedProperties.Values.Select(p => p.First().SheetName));
            if (savedProperties.Count == 0 || (showQuestions && !ShowConnectSheetsToBimPlusQuestion(sheetNames)))
                return;

            // A new list replaces any earlier one, so old copies from an earlier reconnect are no
            // longer offered for deletion.
            _oldBimPlusSheets = new List<Worksheet>();
            Worksheet lastSheet = null;
            foreach (var saved in savedProperties)
            {
                // Saved sheets that no longer exist in the workbook are skipped.
                var oldSheet = ExcelExporter.GetWorksheets(workBook).FirstOrDefault(s => s.Name == saved.Value.First().SheetName);
                if (oldSheet == null)
                    continue;

                var attributeRecords = SavedSheetsConnector.GetConnectorProperties(saved.Value, SavedSheetsConnector.AttributeName);
                // Saved keys are full type names. Issue sheets match typeof(DtoIssue).ToString();
                // other keys are reduced to the short name, so "A.B.Wall" is looked up as "Wall".
                var isIssueSheet = saved.Key == typeof(DtoIssue).ToString();
                var type = isIssueSheet ? typeof(DtoIssue) : DbObjectList.GetType(GetShortTypeName(saved.Key));
                // The model is found by the name stored in the old sheet's "Model" property. Type
                // sheets whose model is no longer in Models are skipped.
                var model = Models.FirstOrDefault(m => m.Name == excelExporter.GetWorksheetProperty(oldSheet, "Model") as string);
                if (type == null || (!isIssueSheet && model == null))
                    continue;

                // Only an issue sheet needs the issue exporter, which loads the project's members.
                var issueExporter = isIssueSheet ? new IssueExporter(Application, _currentProject.Id, _integrationBase, _userName, _userCanEdit) : null;
                // The old sheet is analyzed before it is renamed, so the layout and values the
                // user saved can be matched with the new sheet.
                var oldData = isIssueSheet ? issueExporter.AnalyzeStoredSheet(oldSheet, attributeRecords) : BuildingTypeExporter.AnalyzeStoredSheet(oldSheet, attributeRecords);
                // Cells outside the old sheet's Bimplus area are the user's own content, which is
                // copied to the new sheet later.
                var outerCells = ExcelExporter.GetOuterCells(oldSheet, oldData.ExcelSheetValues.BimPlusArea);

                // The old sheet stays beside the new one until the next save, and is no type sheet any more.
                oldSheet.Name += _oldSheetSuffix;
                // Must happen before the import. Without its Type property, GetSheet and
                // WorksheetType no longer see the old sheet, so the import below creates a new
                // sheet instead of deleting this one.
                oldSheet.CustomProperties.OfType<CustomProperty>().First(p => p.Name == "Type").Delete();
                _oldBimPlusSheets.Add(oldSheet);

                Worksheet newSheet;
                if (isIssueSheet)
                {
                    var editablePropertiesDictionary = new Dictionary<Guid, PropertyContainer>();
                    // Issues are read fresh from the server for the new sheet.
                    newSheet = ImportIssues(ReadIssuesAndProperties(editablePropertiesDictionary), editablePropertiesDictionary);
                }
                else
                {
                    // Each reconnected type sheet rebuilds the layer cache for its own model.
                    _layerTypeObjectsDictionary = GetLayerTypeObjectsDictionary(model);
                    newSheet = ReadAndImportBuildingType(model, type);
                }
                if (newSheet == null)
                    continue;

                // The new sheet is analyzed with the same attribute records, so old and new rows
                // and columns line up for copying.
                var newData = isIssueSheet ? issueExporter.AnalyzeStoredSheet(newSheet, attributeRecords) : BuildingTypeExporter.AnalyzeStoredSheet(newSheet, attributeRecords);
                ExcelExporter.FillReconnectedOuterCells(newSheet, outerCells, oldData, newData);
                // Formulas that point into the Bimplus area are rewritten for the new layout.
                // Cells that could not be fully converted come back as a non-empty list for the
                // user to check.
                var formulasToCheck = ExcelExporter.FillReconnectedFormulaCells(newSheet, oldData, newData);
                if (!string.IsNullOrEmpty(formulasToCheck))
                {
                    ShowFormulasToCheck(type.Name, formulasToCheck);
                }
                lastSheet = newSheet;
            }

            // The last new sheet ends up active.
            ExcelExporter.TrySelectWorkSheet(lastSheet);
            CheckSaveButtons();
            UpdateConnectSheetsButtonState();
        }

        private void _integrationBase_ApplicationException(object sender, BimPlusEventArgs e)
        {
            // Integration exceptions are only traced, not shown to the user.
            Trace.WriteLine("Bimplus: " + e.Value);
        }

        /// <summary>
        /// Connects after one general question, without the per-sheet list or the load-project
        /// question.
        /// </summary>
        private void StartConnectSheetsToBimPlus()
        {
            if (ShowConnectSheetsToBimPlusQuestion())
            {
                CheckWorkBookProperties(false);
            }
        }

        /// <summary>
        /// Searches every layer for a type whose FullName equals typeName. The break leaves only
        /// the inner loop, so a match in a later layer replaces an earlier one. With no match, or
        /// no cache, the default pair with null key and list is returned.
        /// </summary>
        private KeyValuePair<Type, List<DtObject>> GetObjectKeyValuePairFromDictionary(string typeName)
        {
            var result = new KeyValuePair<Type, List<DtObject>>();
            if (_layerTypeObjectsDictionary != null)
            {
                foreach (var value in _layerTypeObjectsDictionary.Values)
                {
                    foreach (var kvp in value)
                    {
                        if (kvp.Key.FullName == typeName)
                        {
                            result = kvp;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the text after the last dot: "BimPlus.Sdk.Wall" gives "Wall". A name without a
        /// dot, or whose only dot is the first character, gives an empty string.
        /// </summary>
        private string GetShortTypeName(string typeName)
        {
            var result = "";
            if (!string.IsNullOrEmpty(typeName))
            {
                var index = typeName.LastIndexOf('.');
                if (index > 0 && index < typeName.Length)
                result = typeName.Remove(0, index + 1);
            }
            return result;
        }

        private void UpdateConnectSheetsButtonState()
        {
            if (!(_savedSheetsConnector is null))
            {
                // Reads the saved sheet properties of the active workbook again when a connector
                // exists.
                _savedSheetsConnector.GetSavedProperties(Application.ActiveWorkbook);
            }

            // The connect button is turned off here; only EventHandlerCoreOnProjectChanged turns
            // it on.
            _ribbonUI.ConnectSheetsButton.Enabled = false;
            // The exporter is used only for the workbook check, so its edit flag does not matter.
            var excelExporter = new ExcelExporter(Application, false);
            if (excelExporter.IsBimPlusWorkbook())
                _ribbonUI.UpdateWorkSheetsButton.Enabled = true;
            else
                _ribbonUI.UpdateWorkSheetsButton.Enabled = false;
        }
#endregion

#region helper
        /// <summary>
        /// Loads all objects of the type in the current project when none were passed in, and
        /// returns them through the ref parameter. The attribute-template list it returns starts
        /// empty and is never filled here.
        /// </summary>
        private List<DtoAttributeTemplate> GetObjectData(Type type, bool useFreeAttributes, ref List<DtObject> items)
        {
            var freeAttributes = new List<DtoAttributeTemplate>();
            if (items == null || items.Count == 0)
            {
                using (new TraceCodeTime($"Load objects {type.Name}", "Import types"))
                {
                    if (!useFreeAttributes)
                    {
                        // Without free attributes, the fixed request options decide which object
                        // data comes back.
                        items = _integrationBase.ApiCore.DtObjects.GetObjects(_integrationBase.CurrentProject.Id, type, _objectRequestProperties);
                    }
                    else
                    {
                        items = _integrationBase.ApiCore.DtObjects.GetObjects(_integrationBase.CurrentProject.Id, type, true, false, false);
                    }
                }
            }
            return freeAttributes;
        }

        /// <summary>
        /// Save buttons need edit rights and at least one sheet with a "Model" property.
        /// </summary>
        private void CheckSaveButtons()
        {
            if (_userCanEdit && ExistWorksheets())
            {
                _ribbonUI.SaveCurrentButton.Enabled = true;
                _ribbonUI.SaveAllButton.Enabled = true;
            }
            else
            {
                _ribbonUI.SaveCurrentButton.Enabled = false;
                _ribbonUI.SaveAllButton.Enabled = false;
            }
        }

        /// <summary>
        /// Freeze-pane position of a type sheet, recorded before an import and applied again
        /// afterwards.
        /// </summary>
        internal class OldSheetsValues
        {
            internal int SplitRow;
            internal int SplitColumn;
        }

        /// <summary>
        /// Records the frozen split of every add-in sheet in the active workbook, so imports that
        /// rebuild sheets can bring it back. Each sheet has to be activated because the split
        /// values belong to the active window. The first add-in sheet is active when this method
        /// ends.
        /// </summary>
        private Dictionary<Worksheet, OldSheetsValues> GetOldSheetsDictionary()
        {
            var oldSheetsDictionary = new Dictionary<Worksheet, OldSheetsValues>();
            var sheets = new List<Worksheet>();
            // A workbook without worksheets yields an empty map.
            if (Application.ActiveWorkbook.Worksheets.Count > 0)
            {
                foreach (var item in Application.ActiveWorkbook.Worksheets)
                {
                    if (item is Worksheet worksheet)
                    {
                        if (WorksheetType(worksheet) != null)
                        {
                            sheets.Add(worksheet);
                        }
                    }
                }
            }

            foreach (var sheet in sheets)
            {
                var oldSheetValue = GetOldSheetValue(sheet);
                if (oldSheetValue != null)
                {
                    oldSheetsDictionary.Add(sheet, oldSheetValue);
                }
            }
            if (sheets.Count > 0)
            {
                ExcelExporter.TrySelectWorkSheet(sheets[0]);
            }
            return oldSheetsDictionary;
        }
        /// <summary>
        /// Null when the sheet cannot be selected, another sheet ends up active, or the window has
        /// no frozen panes.
        /// </summary>
        private OldSheetsValues GetOldSheetValue(Worksheet sheet)
        {
            OldSheetsValues oldSheetValue = null;
            if (ExcelExporter.TrySelectWorkSheet(sheet))
            {
                var activSheet = Application.ActiveWindow.ActiveSheet as Worksheet;
                var sheetName = activSheet?.Name;

                if (sheetName == sheet.Name && Application.ActiveWindow.FreezePanes)
                {
                    oldSheetValue = new OldSheetsValues
                    {
                        SplitColumn = Application.ActiveWindow.SplitColumn,
                        SplitRow = Application.ActiveWindow.SplitRow
                    };
                }
            }
            return oldSheetValue;
        }
        /// <summary>
        /// Applies the recorded splits to the sheets that can still be selected, then activates the
        /// newly written sheet.
        /// </summary>
        private void RestoreOldSheets(Dictionary<Worksheet, OldSheetsValues> oldSheetsDictionary, Worksheet lastSheet)
        {
            foreach (var oldSheetValue in oldSheetsDictionary)
            {
                if (ExcelExporter.TrySelectWorkSheet(oldSheetValue.Key))
                {
                    RestoreOldSheet(oldSheetValue.Key, oldSheetValue.Value);
                }
            }
            if (lastSheet != null)
            {
                ExcelExporter.TrySelectWorkSheet(lastSheet);
            }
        }
        /// <summary>
        /// Removes the split and the freeze first, so the recorded values apply from an unsplit
        /// window. SplitRow 1 with SplitColumn 3 then freezes the header row and the first three
        /// columns.
        /// </summary>
        private void RestoreOldSheet(Worksheet sheet, OldSheetsValues oldSheetValue)
        {
            // set the focus ... 
            if (ExcelExporter.TrySelectWorkSheet(sheet))
            {
                Application.ActiveWindow.SplitRow = 0;
                Application.ActiveWindow.SplitColumn = 0;
                Application.ActiveWindow.FreezePanes = false;
                Application.ActiveWindow.SplitRow = oldSheetValue.SplitRow;
                Application.ActiveWindow.SplitColumn = oldSheetValue.SplitColumn;
                Application.ActiveWindow.FreezePanes = true;
            }
        }
        #endregion

        #region Message windows
        /// <summary>
        /// Every message box gets this add-in as owner, so it appears over Excel's window.
        /// </summary>
        private void ShowNoDataMessage()
        {
            MessageBoxHelper.ShowInformation("No objects available.", this);
        }

        private void ShowNoDataMessage(Type type)
        {
            MessageBoxHelper.ShowInformation("No objects of type " + type.Name + " found.", this);
        }

        private void ShowNoModelMessage()
        {
            MessageBoxHelper.ShowInformation("No models available.", this);
        }

        private void ShowNoIssuesMessage()
        {
            MessageBoxHelper.ShowInformation("No issues available.", this);
        }

        /// <summary>
        /// Callers abort when this returns true, because Excel is still editing a cell; the user is
        /// asked to finish the input first.
        /// </summary>
        private bool IsInEditModeMessage()
        {
            if (ExcelExporter.IsInEditMode(Application))
            {
                MessageBoxHelper.ShowInformation("Please confirm the input.", this);
                return true;
            }
            return false;
        }

        private void ShowNoChangesMessage()
        {
            MessageBoxHelper.ShowInformation("No modified data available.", this);
        }

        private void ShowTaskForbiddenMessage()
        {
            MessageBoxHelper.ShowInformation("You do not own the rights to change all issues.", this);
        }

        private void ShowWritePermissioMessage()
        {
            MessageBoxHelper.ShowInformation("You have no write permission for this project.", this);
        }

        private void ShowTeamNotFoundMessage()
        {
            // The name shown is that of the current team, not one derived from the project.
            MessageBoxHelper.ShowInformation($"The team for the project {_integrationBase.CurrentTeam.Name} could not be determined.", this);
        }

        private void ShowInvalidUserUsed()
        {
            MessageBoxHelper.ShowInformation($"Some entered users are not members of this project.", this);
        }

        private void ShowFormulasToCheck(string type, string formulasToCheck)
        {
            MessageBoxHelper.ShowInformation("Type " + type + ":\r\n\r\nFormula(s) " + formulasToCheck + " could not be completely converted.", this);
        }

        private void ShowAssociatedProjectNotFound()
        {
            MessageBoxHelper.ShowInformation("The corresponding project could not be loaded.", this);
        }

        private void ShowAssociatedProjectLoaded(string name)
        {
            MessageBoxHelper.ShowInformation("The associated project '" + name + "' was loaded.", this);
        }

        private void ShowProjectNotSaved()
        {
            MessageBoxHelper.ShowInformation("The project is not saved.", this);
        }

        private void ShowUpdateWorkSheetsProjectNotSaved()
        {
            MessageBoxHelper.ShowInformation("The project is not saved.\r\nThe import is terminated.", this);
        }

        private void ShowStoreError()
        {
            MessageBoxHelper.ShowInformation("Not all objects could be saved.", this);
        }

        private bool StoreCurrentTypeQuestion(string typeName)
        {
            // Button1 as default means the first button is preselected.
            return MessageBoxHelper.ShowQuestion("Do you want to send the modified data type " + typeName + " to the server?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool StoreAllTypeQuestion()
        {
            return MessageBoxHelper.ShowQuestion("Do you want to send the modified data to the server?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool SaveWorkSpaceQuestion()
        {
            return MessageBoxHelper.ShowQuestion("Do you want to save your changes to the workbook?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool ShowLogoutQuestion()
        {
            return MessageBoxHelper.ShowQuestion("Do you want to log out and lose the connection to Dormerio Bimplus?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool ShowDeleteImportedSheetsQuestion()
        {
            return MessageBoxHelper.ShowQuestion("Do you want to delete all imported worksheets?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool ShowChangeProjectQuestion()
        {
            // Button2 is the default here, so pressing Enter does not replace the project.
            return MessageBoxHelper.ShowQuestion("Do you want to replace the current project?", Forms.MessageBoxDefaultButton.Button2, this);
        }

        private bool ShowConnectSheetsToBimPlusQuestion(string sheetNames)
        {
            return MessageBoxHelper.ShowQuestion("Do you want to connect the worksheets (" + sheetNames + ") to Dormerio Bimplus?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool ShowConnectSheetsToBimPlusQuestion()
        {
            return MessageBoxHelper.ShowQuestion("Do you want to connect the worksheets to Dormerio Bimplus?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool ShowLoadAssociatedProjectQuestion()
        {
            return MessageBoxHelper.ShowQuestion("The workbook was created by Dormerio Bimplus.\r\nDo you want to load the associated project?", Forms.MessageBoxDefaultButton.Button1, this);
        }

        private bool ShowDeleteOldSheetsQuestion()
        {
            return MessageBoxHelper.ShowQuestion("Should the old worksheets be deleted?", Forms.MessageBoxDefaultButton.Button1, this);
        }
        #endregion

        /// <summary>
        /// True when there is nothing to check, when the project's TeamSlug equals the current one,
        /// or when a team whose Name equals that slug is found; that team then becomes current.
        /// False when no team matches, shown with a message, or when GetTeams returns null, without
        /// a message.
        /// </summary>
        private bool FindTeamFromProject(DtoShortProject currentProject)
        {
            var teamFound = true;
            if (currentProject != null && _integrationBase.CurrentTeam != null)
            {
                if (currentProject.TeamSlug != _integrationBase.TeamSlug)
                {
                    teamFound = false;
                    var teams = _integrationBase.ApiCore.GetTeams();
                    if (teams != null)
                    {
                        foreach (var team in teams)
                        {
                            if (team.Name == currentProject.TeamSlug)
                            {
                                _integrationBase.CurrentTeam = team;
                                return true;
                            }
                        }
                        ShowTeamNotFoundMessage();
                    }
                }
            }
            return teamFound;
        }

        /// <summary>
        /// Ends work on the current sheets. It offers to send edits, saves the workbook if the user
        /// wants or updateFromBimPlus is set, clears the tracking maps, and deletes the sheets only
        /// when deleteSheets survives. The accepted project is cleared at the end, even when the
        /// workbook has no add-in sheets.
        /// </summary>
        private void StoreDataAndDeleteSheets(bool deleteSheets = false, bool updateFromBimPlus = false)
        {
            if (ExistWorksheets())
            {
                // check the modified data
                // save all modified types (values, etc.)
                // leading question: do you want to save

                var workBook = Application.ActiveWorkbook;
                if (workBook != null)
                {
                    // Asks whether to send edits. Its result, whether anything was sent or
                    // offered, decides whether deleting sheets needs a question. With no edits
                    // found, sheets marked for deletion are deleted without asking.
                    bool showDeleteSheetsQuestion = CheckItemsToStoreWithProgress(false, false, false, false);

                    // check workbook save
                    if (!workBook.Saved)
                    {
                        // In update mode the workbook is saved without asking.
                        if (updateFromBimPlus || SaveWorkSpaceQuestion())
                        {
                            if (Application.ActiveWorkbook != null)
                            {
                                var fileName = Application.ActiveWorkbook.FullName;

                                var directoryExists = false;
                                // The file name counts as a real path only with a directory, a
                                // file name, an extension and no invalid characters. A never-saved
                                // "Book1" has no directory and goes to the Save As dialog.
                                if (!string.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && !string.IsNullOrEmpty(Path.GetFileName(fileName)) && !string.IsNullOrEmpty(Path.GetExtension(fileName)) && fileName.IndexOfAny(Path.GetInvalidPathChars()) < 0)
                                {
                                    directoryExists = true;
                                }

                                string workBookDirectory = null;
                                if (directoryExists)
                                {
                                    workBookDirectory = fileName;
                                }
                                else
                                {
                                    workBookDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                    // Suggests a file named after the project in the user's
                                    // documents folder.
                                    workBookDirectory = Path.Combine(workBookDirectory, _currentProject.Name);
                                    // The filter string lists description and pattern pairs.
                                    // GetSaveAsFilename returns False when cancelled, so the
                                    // as-cast gives null and nothing is saved.
                                    workBookDirectory = Application.GetSaveAsFilename(workBookDirectory, "Excel Arbeitsmappe,*.xlsx,Excel 97-2003 Arbeitsmappe,*.xls") as string;
                                }

                                if (workBookDirectory != null)
                                {
                                    // save properties
                                    bool error = false;
                                    try
                                    {
                                        bool cancel = false;
                                        // Runs the old-sheet question and writes the sheet
                                        // properties before the file is written; a cancel from
                                        // there skips writing.
                                        WorkbookBeforeSave(workBook, ref cancel);

                                        if (!cancel)
                                        {
                                            if (directoryExists)
                                            {
                                                Application.ActiveWorkbook.Save();
                                            }
                                            else
                                            {
                                                Application.ActiveWorkbook.SaveAs(workBookDirectory, AccessMode: XlSaveAsAccessMode.xlNoChange);
                                            }
                                            // A saved workbook keeps its data in the file, so no
                                            // question about deleting sheets is asked.
                                            showDeleteSheetsQuestion = false;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        error = true;
                                    }
                                    if (!error)
                                    {
                                        // Any pass through this block without an exception,
                                        // cancelled or not, keeps the sheets.
                                        deleteSheets = false;
                                    }
                                }
                            }
                        }
                    }
                    // problems when saving the file
                    if (!workBook.Saved)
                    {
                        // Update mode stops here when the workbook is still unsaved. The tracking
                        // maps and _currentProject then stay as they are.
                        if (updateFromBimPlus)
                        {
                            ShowUpdateWorkSheetsProjectNotSaved();
                            return;
                        }
                    }

                    // No deletion also means no deletion question.
                    if (!deleteSheets)
                    {
                        showDeleteSheetsQuestion = false;
                    }

                    ClearDictionariesAndSheets(workBook, deleteSheets, showDeleteSheetsQuestion);
                    UpdateConnectSheetsButtonState();
                }
            }
            // Reached also when the workbook has no add-in sheets.
            _layerTypeObjectsDictionary = null;

            if (_integrationBase != null)
            {
                // IntegrationBase's current project is cleared only while issue tracking is still
                // set at this point.
                if (_importedIssueProperties != null)
                {
                    _integrationBase.CurrentProject = null;
                }
            }
            _currentProject = null;
            _ribbonUI.Projekt.Label = "";
        }

        /// <summary>
        /// Drops the tracking of every add-in sheet in the workbook and, if confirmed, deletes
        /// those sheets. The question appears only when both deleteSheets and
        /// showDeleteSheetsQuestion are true.
        /// </summary>
        private void ClearDictionariesAndSheets(Workbook workBook, bool deleteSheets, bool showDeleteSheetsQuestion = true)
        {
            if (deleteSheets)
            {
                deleteSheets = !showDeleteSheetsQuestion || ShowDeleteImportedSheetsQuestion();
            }

            var sheetNames = new List<string>();

            foreach (var item in workBook.Sheets)
            {
                var worksheet = item as Worksheet;
                if (!string.IsNullOrEmpty(worksheet?.Name))
                {
                    sheetNames.Add(worksheet.Name);
                }
            }

            var sheetIsDeleted = false;
            foreach (var item in workBook.Sheets)
            {
                if (item is Worksheet worksheet)
                {
                    var type = WorksheetType(worksheet);
                    if (type != null)
                    {
                        // clear the saved dictionaries
                        if (_typeExcelExporterDictionary.ContainsKey(type))
                        {
                            _typeExcelExporterDictionary.Remove(type);
                        }
                        if (_typePropertieValuesDictionary.ContainsKey(type))
                        {
                            _typePropertieValuesDictionary.Remove(type);
                        }
                        // Issue tracking is dropped as soon as any add-in sheet is visited,
                        // whatever its type.
                        _importedIssueProperties = null;

                        if (deleteSheets)
                        {
                            ExcelExporter.DeleteWorksheet(worksheet);

                            sheetIsDeleted = true;
                        }
                    }
                }
            }

            // delete saved properties-sheet
            if (sheetIsDeleted)
            {
                // The internal data sheet is removed only when at least one add-in sheet was
                // deleted. It is hidden before it is deleted.
                var sheet = ExcelExporter.GetWorksheets(workBook).FirstOrDefault(s => s.Name == SavedSheetsConnector.InternalDataSheetName);
                if (sheet != null)
                {
                    sheet.Visible = XlSheetVisibility.xlSheetHidden;
                    ExcelExporter.DeleteWorksheet(sheet);
                }
            }
        }
        private void CloseProjectSelectionWindow()
        {
        }
        /// <summary>
        /// Disables every project-related ribbon control and hides the project label. The login
        /// button's label is not changed here.
        /// </summary>
        private void ShowDiconnectedUI()
        {
            CloseProjectSelectionWindow();

            if (_ribbonUI != null)
            {
                _ribbonUI.Projekt.Label = "";
                _ribbonUI.Projekt.Visible = false;
                _ribbonUI.ImportTypeButton.Enabled = false;
                _ribbonUI.ImportIssuesButton.Enabled = false;
                _ribbonUI.ConnectSheetsButton.Enabled = false;
                _ribbonUI.UpdateWorkSheetsButton.Enabled = false;
                _ribbonUI.SaveCurrentButton.Enabled = false;
                _ribbonUI.SaveAllButton.Enabled = false;
                _ribbonUI.ShowProjectSelection.Enabled = false;
                _ribbonUI.ShowViewerButton.Enabled = false;
                _ribbonUI.LoginGroup.SuspendLayout();
            }
        }

        private void SaveAddInSettings()
        {
            if (_addInSettings != null)
            {
                // The current free-attribute choice is written back before saving. Setting the
                // field to null makes a second call do nothing.
                _addInSettings.UseFreeAttributes = _useFreeAttributes;
                _addInSettings.SaveSettings();
                _addInSettings = null;
            }
        }

        private string GetReadingObjectsCaption(Type type)
        {
            // For example "Read objects Wall." on the status bar.
            return "Read objects " + type.Name + ".";
        }

        /// <summary>
        /// Writes one type sheet. If the type is already tracked, the old sheet's edits are offered
        /// for sending and the old sheet is deleted; any other sheet of that type is deleted
        /// directly. A new exporter then writes the rows and becomes the type's entry in both
        /// tracking maps. Returns the new sheet, or null when there is nothing to write or no
        /// workbook.
        /// </summary>
        private Worksheet ImportBuildingType(List<DtObject> list, Type itemType, List<string[]> buildingStructureList, List<DtoAttributeTemplate> freeAttributes,
            BuildingStructure buildingStructure, int idColumnIndex = 1, int propertyIndex = 2, int rowIndex = 2)
        {
            // An empty object list shows a message and leaves existing sheets untouched.
            if (list == null || list.Count == 0)
            {
                ShowNoDataMessage(itemType);
                return null;
            }

            var workBook = Application.ActiveWorkbook;
            if (workBook == null)
                return null;

            // Finds an existing sheet whose Type property equals the type's short name.
            var sheet = GetSheet(itemType);
            var existedSheetIsDeleted = false;
            if (_typePropertieValuesDictionary.TryGetValue(itemType, out var properties))
            {
                if (sheet != null)
                {
                    List<DtObject> changedItems = null;

                    // save already changed values and remove the saved objects
                    if (_typeExcelExporterDictionary.TryGetValue(itemType, out var excelExporter))
                    {
                        if (excelExporter is BuildingTypeExporter oldBuildingTypeExporter)
                        {
                            // Edits are read through the previous exporter before it is dropped,
                            // since it knows the old layout.
                            changedItems = oldBuildingTypeExporter.GetChangedItems(properties, sheet);
                        }
                        _typeExcelExporterDictionary.Remove(itemType);
                        excelExporter = null;
                    }

                    // store the changed values
                    StoreChangedTypeItems(list, itemType, changedItems, false);

                    // refresh layerTypeObjectsDictionary
                    if (_layerTypeObjectsDictionary != null)
                    {
                        // After the send the type's objects are reloaded, so the new exporter
                        // receives server values.
                        list = RefreshLayerTypeObjectsDictionary(itemType);
                    }
                    // Tells the check below that a reload has already happened.
                    existedSheetIsDeleted = true;
                }

                ExcelExporter.DeleteWorksheet(sheet);
            }
            else
            {
                if (sheet != null)
                {
                    // A sheet of this type without stored values is deleted without looking for
                    // edits.
                    ExcelExporter.DeleteWorksheet(sheet);
                }
            }

            // Types sent earlier are reloaded unless that already happened above; the mark is then
            // removed.
            if (_deletedOrChangedTypeColumns.FirstOrDefault(t => t == itemType) != null)
            {
                if (!existedSheetIsDeleted)
                {
                    list = RefreshLayerTypeObjectsDictionary(itemType);
                }
                _deletedOrChangedTypeColumns.Remove(itemType);
            }

            // The list passed here may have been reloaded above.
            var buildingTypeExporter = new BuildingTypeExporter(Application, _integrationBase, itemType, list, _userCanEdit, buildingStructureList, freeAttributes);

            // ReadAndImportBuildingType passes Depth+1 as propertyIndex, so attribute columns
            // follow the building-structure columns.
            buildingTypeExporter.SetIdIndices(idColumnIndex, propertyIndex, rowIndex);

            if (_typeExcelExporterDictionary.ContainsKey(itemType))
            {
                _typeExcelExporterDictionary.Remove(itemType);
            }
            // Exactly one exporter per type is kept.
            _typeExcelExporterDictionary.Add(itemType, buildingTypeExporter);

            sheet = buildingTypeExporter.GetFreeSheet(workBook);
            // The sheet name comes from the type and model names.
            buildingTypeExporter.SetWorkSheetName(workBook, sheet, itemType.Name, buildingStructure.ModelName, itemType);

            ExcelExporter.TrySelectWorkSheet(sheet);

            // The rows come from the building structure's ObjectList. The returned map of object →
            // property values is the baseline for later change detection.
            var values = buildingTypeExporter.ImportBuildingType(buildingStructure.ObjectList, this, itemType, buildingTypeExporter, sheet, buildingStructure);

            if (values.Count > 0)
            {
                // The add-in property is stored only when at least one row was written.
                buildingTypeExporter.SaveBimPLusExcelAddInProperty();
            }

            // A non-null properties value means the type had an entry, which is overwritten;
            // otherwise a new entry is added.
            if (properties != null)
            {
                _typePropertieValuesDictionary[itemType] = values;
            }
            else
            {
                _typePropertieValuesDictionary.Add(itemType, values);
            }

            CheckSaveButtons();
            UpdateConnectSheetsButtonState();
            return sheet;
        }

        /// <summary>
        /// Replaces the cached objects of a type with a fresh server load, sorted into layers by
        /// each object's discipline. Returns the list of the first layer that holds the type.
        /// Read-only users, or a missing cache, get an empty list and the cache is left alone.
        /// Objects of one type spread over two layers return only one layer's list.
        /// </summary>
        private List<DtObject> RefreshLayerTypeObjectsDictionary(Type type)
        {
            var objectList = new List<DtObject>();

            if (!_userCanEdit)
                return objectList;

            if (_layerTypeObjectsDictionary == null)
            {
                return objectList;
            }

            // delete the objects
            foreach (var layer in _layerTypeObjectsDictionary.Keys)
            {
                if (_layerTypeObjectsDictionary.ContainsKey(layer))
                {
                    var typeObjectsDictionary = _layerTypeObjectsDictionary[layer];
                    if (typeObjectsDictionary.ContainsKey(type))
                    {
                        typeObjectsDictionary.Remove(type);
                    }
                }
            }
            List<DtObject> objList = null;
            if (!_useFreeAttributes)
            {
                objList = _integrationBase.ApiCore.DtObjects.GetObjects(_integrationBase.CurrentProject.Id, type, _objectRequestProperties);
            }
            else
            {
                objList = _integrationBase.ApiCore.DtObjects.GetObjects(_integrationBase.CurrentProject.Id, type, true, false, false);
            }

            // fill the dictionary
            foreach (var obj in objList)
            {
                // Each object's layer is its discipline, which can differ from the layers the
                // skeleton created.
                var layer = obj.GetDiscipline();

                if (!_layerTypeObjectsDictionary.ContainsKey(layer))
                {
                    _layerTypeObjectsDictionary.Add(layer, new Dictionary<Type, List<DtObject>>());
                }
                if (!_layerTypeObjectsDictionary[layer].ContainsKey(type))
                {
                    _layerTypeObjectsDictionary[layer].Add(type, new List<DtObject>());
                }
                _layerTypeObjectsDictionary[layer][type].Add(obj);
            }

            // get the objects
            foreach (var layerTypeObjectDictionary in _layerTypeObjectsDictionary)
            {
                var kvp = layerTypeObjectDictionary.Value.FirstOrDefault(t => t.Key == type);
                // FirstOrDefault on a dictionary yields a default pair with a null key, so this
                // test separates a real match from no match.
                if (kvp.Key == type)
                {
                    objectList = kvp.Value;
                    break;
                }
            }
            return objectList;
        }

        /// <summary>
        /// True when edits exist, even when the user declines sending them. False for read-only
        /// users and when nothing changed. Callers use true to mark the type for reloading.
        /// </summary>
        private bool StoreChangedTypeItems(List<DtObject> list, Type itemType, List<DtObject> changedItems,
            bool changeOldItems, Dictionary<DtObject, Dictionary<string, object>> orgValues = null, bool hideQuestion = false)
        {
            if (!_userCanEdit)
                return false;

            if (changedItems != null && changedItems.Count > 0)
            {
                if (hideQuestion || StoreCurrentTypeQuestion(itemType.Name))
                {
                    StoreChangedTypeItems(list, changedItems, changeOldItems, orgValues);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends edited attribute values grouped per attribute. Each edited object's group of
        /// changed attributes is collected, turned into attribute → (object → value), and sent with
        /// one UpdateAttributeValues call per attribute. Then objects are reloaded, and the
        /// baselines in orgValues are reset to the values just sent.
        /// </summary>
        private void StoreChangedTypeItems(List<DtObject> oldItems, List<DtObject> changedItems, bool changeOldItems, Dictionary<DtObject, Dictionary<string, object>> orgValues)
        {
            // Dictionary<DtObject, object(only changed attributes Dictionary<Language, Dictionary<Guid, object>>)
            var attributesGroups = new Dictionary<Guid, DtoAttributesGroup>();

            // in the story object the attributes dictionary changed value of changed item
            foreach (var dtObject in changedItems)
            {
                if (dtObject.AttributeGroups != null)
                {
                    if (dtObject.AttributeGroups.ContainsKey(BuildingTypeExporter.ChangedAttributesName))
                    {
                        // Only objects carrying the changed-attributes group are sent.
                        attributesGroups.Add(dtObject.Id, dtObject.AttributeGroups[BuildingTypeExporter.ChangedAttributesName]);
                    }    
                }
            }

            // store the attributes to the new groups
            var newAttributesGroups = new Dictionary<Guid, Dictionary<Guid, object>>();
            foreach (KeyValuePair<Guid, DtoAttributesGroup> attributesGroup in attributesGroups)
            {
                foreach (KeyValuePair<string, object> pair in attributesGroup.Value)
                {
                    // Keys of the group that are not GUIDs are not attribute ids and are skipped.
                    if (Guid.TryParse(pair.Key, out var attributeGuid))
                    {
                        // Pivot example: O1 {A:5} and O2 {A:7, B:"x"} give A → {O1:5, O2:7} and B
                        // → {O2:"x"}, which means two requests.
                        if (!newAttributesGroups.ContainsKey(attributeGuid))
                        {
                            newAttributesGroups.Add(attributeGuid, new Dictionary<Guid, object>());
                        }
                        var idValues = newAttributesGroups[attributeGuid];
                        // Attribute definitions are unwrapped to their Value; other entries are
                        // sent as they are.
                        if (pair.Value is DtoAttributDefinition dtoAttributDefinition)
                        {
                            idValues.Add(attributesGroup.Key, dtoAttributDefinition.Value);
                        }
                        else
                        {
                            idValues.Add(attributesGroup.Key, pair.Value);
                        }
                    }
                }
            }

            // Timetracking
            var valueCount = 0;
            using (new TraceCodeTime("UpdateAttributeValues", "StoreChangedTypeItems"))
            {
                // store the new values in the objects
                foreach (var group in newAttributesGroups)
                {
                    var statusCode = _integrationBase.ApiCore.DtObjects.UpdateAttributeValues(_integrationBase.CurrentProject.Id, group.Key, group.Value);
                    if (statusCode == HttpStatusCode.OK)
                    {
                        valueCount += 1;
                    }
                }
            }

            // Shows an error when any request did not return OK, for example when 2 of 3
            // attributes were stored.
            if (valueCount != newAttributesGroups.Count)
            {
                ShowStoreError();
            }

            var reloadedChangedObjects = new List<DtObject>();
            using (new TraceCodeTime("GetObject", "StoreChangedTypeItems"))
            {
                // Reloads only when the old items are known. A single edited object is fetched
                // alone; otherwise all objects of the first old item's type are fetched.
                if (oldItems != null && oldItems.Count > 0)
                {
                    if (changedItems != null && changedItems.Count == 1)
                    {
                        var reloadedChangedObject = _integrationBase.ApiCore.DtObjects.GetObject(changedItems[0].Id, _objectRequestProperties);
                        if (reloadedChangedObject != null)
                            reloadedChangedObjects.Add(reloadedChangedObject);
                    }
                    else
                    {
                        reloadedChangedObjects = _integrationBase.ApiCore.DtObjects.GetObjects(_integrationBase.CurrentProject.Id, oldItems[0].GetType(), _objectRequestProperties);
                    }
                }
            }

            // For each edited object that came back from the server and has a baseline, its stored
            // attribute groups are replaced by a copy of its current groups. The next comparison
            // then treats the sent values as unchanged.
            if (orgValues != null)
            {
                foreach (var changedObject in changedItems)
                {
                    if (reloadedChangedObjects.FirstOrDefault(o => o.Id == changedObject.Id) != null)
                    {
                        if (orgValues.ContainsKey(changedObject))
                        {
                            var orginalDict = orgValues[changedObject];
                            if (orginalDict != null && orginalDict.ContainsKey(BuildingTypeExporter.AttributeGroupsName))
                            {
                                if (changedObject.AttributeGroups is Dictionary<string, DtoAttributesGroup> attributeGroups)
                                {
                                    var stringAttributesGroups = BuildingTypeExporter.CloneAttributeGroups(attributeGroups);
                                    orginalDict.Remove(BuildingTypeExporter.AttributeGroupsName);
                                    orginalDict.Add(BuildingTypeExporter.AttributeGroupsName, stringAttributesGroups);
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Shows a progress window while the edits are collected and sent; the finally block hides
        /// it even when an exception occurs.
        /// </summary>
        private bool CheckItemsToStoreWithProgress(bool hideQuestion, bool changeOldItems, bool changeOldValues, bool addDeletedOrChangedTypeColumns = false)
        {
            var itemsFound = false;
            var progressWindow = new ProgressWindow
            {
                Text = "Get changed items."
            };
            progressWindow.Show();

            try
            {
                itemsFound = CheckItemsToStore(hideQuestion, changeOldItems, changeOldValues, addDeletedOrChangedTypeColumns);
            }
            finally
            {
                progressWindow.Hide();
            }
            return itemsFound;
        }

        /// <summary>
        /// Collects the edits of every tracked type sheet and of the issue sheet. Issues are stored
        /// with their own question. Types are sent after one shared question, or without one when
        /// hideQuestion is true. Returns true when issue edits existed, even if declined, or when
        /// type edits were sent.
        /// </summary>
        private bool CheckItemsToStore(bool hideQuestion, bool changeOldItems, bool changeOldValues, bool addDeletedOrChangedTypeColumns = false)
        {
            var itemsFound = false;
            // type dictionary is only used for types. to check the need for conrifmation
            var types = _typePropertieValuesDictionary
                .Where(kvp => kvp.Key != typeof (DtoIssue))
                .Select(kvp => kvp.Key);
            // Keyed by the list of each type's imported objects, so every type has its own entry;
            // the value holds that type's edited objects.
            var allChangedItems = new Dictionary<List<DtObject>, List<DtObject>> ();
            var allTypeItems = new Dictionary<Type, Dictionary<DtObject, Dictionary<string, object>>>();

            foreach (var type in types)
            {
                Dictionary<DtObject, Dictionary<string, object>> properties = null;
                var sheet = GetSheet(type);
                ExcelExporter excelExporter = null;
                if (_typePropertieValuesDictionary.TryGetValue(type, out properties))
                {
                   // Types whose sheet or exporter is gone are skipped.
                   if (sheet != null && _typeExcelExporterDictionary.TryGetValue(type, out excelExporter))
                    {
                        var buildingTypeExporter = excelExporter as BuildingTypeExporter;
                        if (properties != null)
                        {
                            // A type whose baseline is empty has nothing to compare.
                            if (properties.Count > 0)
                            {
                                allTypeItems.Add(type, properties);
                                var changedItems = buildingTypeExporter.GetChangedItems(properties, sheet);
                                if (changedItems != null && changedItems.Count > 0)
                                {
                                    allChangedItems.Add(properties.Select(kvp => kvp.Key).ToList(), changedItems);
                                }
                            }
                        }
                    }
                }
            }

            // issue
            if (_importedIssueProperties != null)
            {
                var issueSheet = GetSheet(typeof(DtoIssue));
                _typeExcelExporterDictionary.TryGetValue(typeof(DtoIssue), out var excelExporter);
                if (issueSheet != null && excelExporter != null && _importedIssueProperties != null)
                {
                    var issueExporter = excelExporter as IssueExporter;
                    if (issueExporter != null)
                    {
                        var changedItemsList = new List<DtoIssue>();
                        changedItemsList.AddRange(_importedIssueProperties.Keys);
                        // Reports true whenever edits existed, even if the user declined sending
                        // them.
                        if (StoreChangedIssues(changedItemsList, issueExporter, issueSheet, _importedIssueProperties, changeOldItems, changeOldValues, hideQuestion))
                        {
                            itemsFound = true;
                        }
                    }
                }
            }

            if (allChangedItems.Count > 0)
            {
                // With hideQuestion false, one question covers all types.
                if (hideQuestion || StoreAllTypeQuestion())
                {
                    foreach (KeyValuePair<List<DtObject>, List<DtObject>> kvp in allChangedItems)
                    {
                        if (kvp.Key != null && kvp.Key.Count > 0)
                        {
                            // The type comes from the runtime type of the first imported object
                            // and is used to find that type's baseline.
                            var type = kvp.Key.FirstOrDefault()?.GetType();
                            Dictionary<DtObject, Dictionary<string, object>> origProperties = null;
                            allTypeItems.TryGetValue(type, out origProperties);
                            if (origProperties != null)
                            {
                                StoreChangedTypeItems(kvp.Key, kvp.Value, false, origProperties);
                                itemsFound = true;
                                // Marks stored types so their next import reloads objects.
                                if (addDeletedOrChangedTypeColumns)
                                {
                                    if (!_deletedOrChangedTypeColumns.Contains(type))
                                    {
                                        _deletedOrChangedTypeColumns.Add(type);
                                    }
                                }

                            }
                        }
                    }
                }
            }

            return itemsFound;
        }

        /// <summary>
        /// import the issues and property values
        /// </summary>
        private Worksheet ImportIssues(List<DtoIssue> issues, Dictionary<Guid, PropertyContainer> editablePropertiesDictionary, int idColumnIndex = 1, int propertyIndex = 2, int rowIndex = 1 )
        {
            // No issues shows a message and leaves the existing issue sheet as it is.
            if (issues == null || issues.Count == 0)
            {
                ShowNoDataMessage();
                return null;
            }

            var workBook = Application.ActiveWorkbook;
            if (workBook == null)
                return null;

            var type = typeof(DtoIssue);
            ExcelExporter excelExporter = null;
            // The previous exporter is dropped; a new one below gets the current project and
            // rights.
            if (_typeExcelExporterDictionary.TryGetValue(type, out excelExporter))
            {
                _typeExcelExporterDictionary.Remove(type);
                excelExporter = null;
            }

            var issueExporter = new IssueExporter(Application, _currentProject.Id, _integrationBase, _userName, _userCanEdit);

            // Issue sheets default to row index 1, type sheets to 2.
            issueExporter.SetIdIndices(idColumnIndex,  propertyIndex, rowIndex);

            Worksheet issueSheet = GetSheet(type);

            // save the values of the issues

            var properties = _importedIssueProperties;
            // With an issue sheet already tracked, its edits are offered for sending before it is
            // deleted. changeOldItems=true swaps reloaded issues into the freshly read list passed
            // in.
            if (properties != null)
            {
                if (issueSheet != null)
                {
                    StoreChangedIssues(issues, issueExporter, issueSheet, properties, true, true);
                }
                ExcelExporter.DeleteWorksheet(issueSheet);
            }

            issueSheet = issueExporter.GetFreeSheet(workBook);

            // The entry was removed above, so this Add does not meet an existing key.
            _typeExcelExporterDictionary.Add(type, issueExporter);

            string caption = "Import issues.";
            Application.StatusBar = caption;

            var progressWindow = new ProgressWindow
            {
                Text = caption
            };

            progressWindow.Show();
            try
            {
                issueExporter.SetWorkSheetName(workBook, issueSheet, _taskName, "", type);
                // The map the exporter returns becomes the new baseline for change detection.
                _importedIssueProperties = issueExporter.ImportIssues(issues, type, issueSheet, editablePropertiesDictionary);
                // add to dictionaries and lists
                if (_importedIssueProperties.Count > 0)
                {
                    // The add-in property is stored only when at least one issue was written.
                    issueExporter.SaveBimPLusExcelAddInProperty();
                }
            }
            finally
            {
                Application.StatusBar = "";
                progressWindow.Hide();
            }

            // The new issue sheet ends up active, and the save buttons follow.
            ExcelExporter.TrySelectWorkSheet(issueSheet);

            CheckSaveButtons();
            return issueSheet;
        }

        /// <summary>
        /// Reports users entered on the sheet who are not project members, then sends the edited
        /// issues after a question unless hideQuestion is true. True whenever edits exist, also
        /// when the user declines.
        /// </summary>
        private bool StoreChangedIssues(List<DtoIssue> issues, IssueExporter exporter, Worksheet workSheet, Dictionary<DtoIssue, Dictionary<string, object>> oldValues,
            bool changeOldItems, bool changeOldValues = true, bool hideQuestion = false)
        {
            var invalidUserUsed = false;
            var changedItems = exporter.GetChangedIssues(oldValues, workSheet, out invalidUserUsed);
            if (invalidUserUsed)
            {
                ShowInvalidUserUsed();
            }

            var type = typeof(DtoIssue);

            if (changedItems != null && changedItems.Count > 0)
            {
                if (hideQuestion || StoreCurrentTypeQuestion(type.Name))
                {
                    StoreChangedIssues(issues, exporter, changedItems, oldValues, changeOldItems, changeOldValues);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends each edited issue that still exists on the server. If any request was refused, the
        /// user gets one message. The edited issues may then be reloaded into oldItems and their
        /// baselines refreshed.
        /// </summary>
        private void StoreChangedIssues(List<DtoIssue> oldItems, IssueExporter exporter, List<DtoIssue> changedItems, Dictionary<DtoIssue, Dictionary<string, object>> oldValues,
            bool changeOldItems, bool changeOldValues)
        {
            var permissionDenied = HttpStatusCode.OK;

            // send the changed issues
            foreach (var itm in changedItems)
            {
                var oldItm = _integrationBase.ApiCore.Issues.GetDtoIssue(itm.Id);   //get manual because null leads to a wrong json
                if (oldItm != null)
                {
                    var statusCode = _integrationBase.ApiCore.Issues.PutDtoIssue(itm);
                    // Only the first refusal is recorded. With three issues of which the second is
                    // forbidden, one message appears after all have been sent.
                    if (permissionDenied == HttpStatusCode.OK && statusCode == HttpStatusCode.Forbidden)
                    {
                        permissionDenied = HttpStatusCode.Forbidden;
                    }
                }
            }

            if (permissionDenied == HttpStatusCode.Forbidden)
            {
                ShowTaskForbiddenMessage();
            }

            // With both flags false, nothing is reloaded.
            if (changeOldItems || changeOldValues)
            {
                // reload the changed items
                List<Guid> ids = changedItems.Select(e => e.Id).ToList();
                foreach (var changedIssue in _integrationBase.ApiCore.Issues.GetDtoIssuesById(ids))
                {
                    // oldItems must not be null when changeOldItems is true; each matching issue
                    // is replaced in place by the reloaded one.
                    if (changeOldItems)
                    {
                        var oldItm = oldItems.FirstOrDefault(e => e.Id == changedIssue.Id);
                        if (oldItm != null)
                        {
                            var index = oldItems.IndexOf(oldItm);
                            if (index >= 0)
                            {
                                oldItems[index] = changedIssue;
                            }
                        }
                    }
                }


                // New property values are taken from the edited issues and replace entries only
                // for issues already tracked in _importedIssueProperties. The old entry is removed
                // first because Add does not overwrite a key.
                if (exporter != null && changeOldValues)
                {
                    // find and replace the old issue
                    var newPropertiesDictionary = exporter.GetProperties(changedItems);
                    foreach (var issue in changedItems)
                    {
                        if (_importedIssueProperties.ContainsKey(issue))
                        {
                            Dictionary<string, object> properties = null;
                            if (newPropertiesDictionary.TryGetValue(issue, out properties))
                            {
                                // remove old object
                                _importedIssueProperties.Remove(issue);
                                _importedIssueProperties.Add(issue, properties);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Before a save, checks whether any old sheet copy is still in the workbook under its
        /// recorded name. If so, the user either deletes them all or the save is cancelled through
        /// Cancel. When none remains, the list is emptied.
        /// </summary>
        private void HandleOldBimPlusSheets(ref bool Cancel)
        {
            if (_oldBimPlusSheets != null && _oldBimPlusSheets.Count > 0)
            {
                bool isStillPartOfWorkbook = false;

                var sheets = ExcelExporter.GetWorksheets(Application.ActiveWorkbook);
                foreach (var sheet in _oldBimPlusSheets)
                {
                    // The COM sheet must still be present and keep its name; an old copy the user
                    // renamed counts as gone.
                    var existingSheet = sheets.FirstOrDefault(s => s == sheet);
                    if (existingSheet != null && existingSheet.Name == sheet.Name)
                    {
                        isStillPartOfWorkbook = true;
                        break;
                    }
                }

                if (isStillPartOfWorkbook)
                {
                    if (ShowDeleteOldSheetsQuestion())
                    {
                        foreach (var sheet in _oldBimPlusSheets)
                        {
                            var existingSheet = sheets.FirstOrDefault(s => s == sheet);
                            if (existingSheet != null && existingSheet.Name == sheet.Name)
                            {
                                // Excel needs at least one visible sheet, so an old copy is
                                // deleted only while visible sheets remain.
                                sheets = ExcelExporter.GetWorksheets(Application.ActiveWorkbook).Where(ws=>ws.Visible == XlSheetVisibility.xlSheetVisible).ToList();
                                if (sheets.Count > 0)
                                {
                                    ExcelExporter.DeleteWorksheet(existingSheet);
                                }
                            }
                        }
                    }
                    else
                    {
                        Cancel = true;
                    }
                }

                if (!isStillPartOfWorkbook)
                {
                    _oldBimPlusSheets.Clear();
                }
            }
        }
        #endregion


        #region helper
        /// <summary>
        /// True when any worksheet of the active workbook has a "Model" custom property, which
        /// marks an imported type sheet.
        /// </summary>
        internal bool ExistWorksheets()
        {
            var sheets = Application.ActiveWorkbook.Sheets.OfType<Worksheet>();
            foreach (var sheet in sheets)
            {
                foreach (var customProperty in sheet.CustomProperties)
                {
                    if (((CustomProperty)customProperty).Name.Equals("Model"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// The first "Type" custom property decides. The text "DtoIssue" maps to DtoIssue, and any
        /// other value is resolved through DbObjectList.GetType. Null means the sheet is not an
        /// add-in sheet.
        /// </summary>
        internal Type WorksheetType(Worksheet sheet)
        {
            foreach (CustomProperty customProperty in sheet.CustomProperties)
            {
                if (customProperty.Name.Equals("Type"))
                {
                    return customProperty.Value == "DtoIssue" ? typeof(DtoIssue) : DbObjectList.GetType(customProperty.Value as string);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first worksheet whose "Type" property equals the type's short name, such as
        /// "DtoIssue" for the issue sheet, or null.
        /// </summary>
        internal Worksheet GetSheet(Type type)
        {
            var sheets = Application.ActiveWorkbook.Sheets.OfType<Worksheet>();
            foreach (var sheet in sheets)
            {
                foreach (var customProperty in sheet.CustomProperties)
                {
                    if (((CustomProperty)customProperty).Name.Equals("Type") && ((CustomProperty)customProperty).Value.Equals(type.Name))
                    {
                        return sheet;
                    }
                }
            }
            return null;
        }

        internal string GetPortalAddress()
        {
            try
            { 
                // Reads PortalUrl from the server's configuration endpoint and trims trailing
                // slashes, so a value ending in "/" loses it. A reply without the property gives
                // null.
                var res = GenericProxies.RestGet<JObject>(_integrationBase.ClientConnection, _integrationBase.ServerName + "/v2/configurations/PortalUrl");
                return res["PortalUrl"]?.Value<string>()?.TrimEnd('/');
            }
            catch
            {
                // Any failure of the request falls back to this fixed portal address.
                return "https://portal.bimplus.net";
            }
        }
        

#endregion

        #region VSTO generated code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InternalStartup()
        {
            // FinishInitialization in the designer part calls this before OnStartup, so both
            // handlers are attached when Startup is raised.
            this.Startup += new EventHandler(ThisAddIn_Startup);
            this.Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }
        
        #endregion
    }
}
