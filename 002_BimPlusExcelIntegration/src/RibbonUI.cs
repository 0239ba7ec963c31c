using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BimPlus.Client.Integration;
using BimPlus.Client.Integration.Login;

namespace BimPlusExcelIntegration
{
    public partial class RibbonUI : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        /// <summary>
        /// Application id passed both to the LoginSettings constructor and to LoadSettings in
        /// RibbonUI_Load, so both calls use the same value.
        /// </summary>
        private static readonly Guid _excelApplicationId = new Guid("c25706f5-e296-fa1b-9459-a9a25d1d01ac");

        public RibbonUI()
            : base(Globals.Factory.GetRibbonFactory())
        {
            // Creates the tab, groups and controls and attaches the handlers below; no handler can
            // fire before this runs.
            InitializeComponent();
        }

        private void loginButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // Only the login handler passes this ribbon instance to the add-in; the others pass
            // nothing or a flag.
            Globals.ThisAddIn.OnLoginButton(this);
        }

        private void importButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.OnImportTypeButton_Click();
        }

        private void importIssuesButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.OnImportIssuesButton_Click();
        }

        private void showViewer_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // Passes the toggle's Checked state as read when the click is handled, so the viewer
            // follows what the button shows.
            Globals.ThisAddIn.ShowBimPlusViewer(ShowViewerButton.Checked);
        }

        private void ShowProjectSelection_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.StartProjectSelection = true;
            // ShowProjectSelection runs again and again while the flag is true, so the add-in must
            // clear StartProjectSelection for this loop to end.
            while (Globals.ThisAddIn.StartProjectSelection)
            {
                Globals.ThisAddIn.ShowProjectSelection();
            }
        }

        private void SaveAllButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.SaveAllWorkSheets();
        }

        private void SaveCurrentButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.SaveCurrentWorkSheet();
        }

        private void LogoutButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.OnLogoutButton(true);
        }

        private void ConnectSheetsButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.OnConnectSheetsButton_Click();
        }

        private void UpdateWorkSheetsButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.OnUpdateWorkSheetsButton_Click();
        }

        private void RibbonUI_Load(object sender, Microsoft.Office.Tools.Ribbon.RibbonUIEventArgs e)
        {
            // Uses the event sender rather than this, so nothing is changed unless the sender is
            // an OfficeRibbon.
            if (sender is not Microsoft.Office.Tools.Ribbon.OfficeRibbon ribbon)
                return;

            var tab = ribbon.Tabs.FirstOrDefault();
            // Compares the designer field's Name, which InitializeComponent sets to "bimPlusTab",
            // not the tab just fetched; tab may still be null, hence the null-conditional lookups
            // below.
            if (bimPlusTab.Name != "bimPlusTab")
                return;

            // informationGroup: set version and copyright
            var informationGroup = tab?.Groups.FirstOrDefault(g => g.Name == "informationGroup");
            if (informationGroup != null)
            {
                var versionLabel = informationGroup.Items.FirstOrDefault(i => i.Name == "versionInfo") as Microsoft.Office.Tools.Ribbon.RibbonLabel;
                if (versionLabel != null)
                {
                    var version = ThisAddIn.AssemblyInfoHelper.AssemblyVersion;
                    versionLabel.Label = "Version: " + version;
                }
                versionLabel = informationGroup.Items.FirstOrDefault(i => i.Name == "copyrightInfo") as Microsoft.Office.Tools.Ribbon.RibbonLabel;
                if (versionLabel != null)
                {
                    var copyright = ThisAddIn.AssemblyInfoHelper.Copyright;
                    versionLabel.Label = copyright;
                }
            }

            // LoginGroup: set login and logout button tooltips
            var loginGroup = tab?.Groups.FirstOrDefault(g => g.Name == "LoginGroup");
            if (loginGroup != null)
            {
                var loginButton = loginGroup.Items.FirstOrDefault(i => i.Name == "LoginButton") as Microsoft.Office.Tools.Ribbon.RibbonButton;
                if (loginButton != null)
                {
                    // Overwrites the tooltip text set in the designer with the assembly title.
                    loginButton.SuperTip = "Log in to " + ThisAddIn.AssemblyInfoHelper.AssemblyTitle;
                }

                var logoutButton = loginGroup.Items.FirstOrDefault(i => i.Name == "LogoutButton") as Microsoft.Office.Tools.Ribbon.RibbonButton;
                if (logoutButton != null)
                {
                    logoutButton.SuperTip = "Log out from " + ThisAddIn.AssemblyInfoHelper.AssemblyTitle;
                }
            }
            // No TextWriter is given, and the same application id is passed again to LoadSettings.
            var cloudSettings = new LoginSettings((TextWriter)null, _excelApplicationId);

            cloudSettings.LoadSettings(_excelApplicationId);
        }

        private void linkButton_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            using var myProcess = new System.Diagnostics.Process();
            myProcess.StartInfo.FileName = Globals.ThisAddIn.GetPortalAddress();
            // Shell execution lets the operating system open the address with its default handler
            // instead of running it as an executable.
            myProcess.StartInfo.UseShellExecute = true;
            myProcess.StartInfo.CreateNoWindow = true;
            // The using statement disposes only the Process object after Start returns.
            myProcess.Start();
        }
    }
}
