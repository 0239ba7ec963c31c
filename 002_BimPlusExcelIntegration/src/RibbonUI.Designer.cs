namespace BimPlusExcelIntegration
{
    partial class RibbonUI
    {
        private System.ComponentModel.IContainer components = null;

        internal Microsoft.Office.Tools.Ribbon.RibbonTab bimPlusTab;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup LoginGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup importGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup utilitiesGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup saveGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup informationGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel versionInfo;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel copyrightInfo;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel Username;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel Projekt;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton LoginButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton LogoutButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton ImportTypeButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton ImportIssuesButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton ConnectSheetsButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton UpdateWorkSheetsButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton SaveCurrentButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton SaveAllButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton ShowProjectSelection;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton ShowViewerButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton linkButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RibbonUI));
            this.bimPlusTab = this.Factory.CreateRibbonTab();
            this.LoginGroup = this.Factory.CreateRibbonGroup();
            this.LoginButton = this.Factory.CreateRibbonButton();
            this.LogoutButton = this.Factory.CreateRibbonButton();
            this.Username = this.Factory.CreateRibbonLabel();
            this.Projekt = this.Factory.CreateRibbonLabel();
            this.importGroup = this.Factory.CreateRibbonGroup();
            this.ImportTypeButton = this.Factory.CreateRibbonButton();
            this.ImportIssuesButton = this.Factory.CreateRibbonButton();
            this.ConnectSheetsButton = this.Factory.CreateRibbonButton();
            this.UpdateWorkSheetsButton = this.Factory.CreateRibbonButton();
            this.saveGroup = this.Factory.CreateRibbonGroup();
            this.SaveCurrentButton = this.Factory.CreateRibbonButton();
            this.SaveAllButton = this.Factory.CreateRibbonButton();
            this.utilitiesGroup = this.Factory.CreateRibbonGroup();
            this.ShowProjectSelection = this.Factory.CreateRibbonButton();
            this.ShowViewerButton = this.Factory.CreateRibbonToggleButton();
            this.informationGroup = this.Factory.CreateRibbonGroup();
            this.versionInfo = this.Factory.CreateRibbonLabel();
            this.copyrightInfo = this.Factory.CreateRibbonLabel();
            this.linkButton = this.Factory.CreateRibbonButton();
            this.bimPlusTab.SuspendLayout();
            this.LoginGroup.SuspendLayout();
            this.importGroup.SuspendLayout();
            this.saveGroup.SuspendLayout();
            this.utilitiesGroup.SuspendLayout();
            this.informationGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // bimPlusTab
            // 
            this.bimPlusTab.Groups.Add(this.LoginGroup);
            this.bimPlusTab.Groups.Add(this.importGroup);
            this.bimPlusTab.Groups.Add(this.saveGroup);
            this.bimPlusTab.Groups.Add(this.utilitiesGroup);
            this.bimPlusTab.Groups.Add(this.informationGroup);
            this.bimPlusTab.Label = "Bimplus";
            this.bimPlusTab.Name = "bimPlusTab";
            // 
            // LoginGroup
            // 
            this.LoginGroup.Items.Add(this.LoginButton);
            this.LoginGroup.Items.Add(this.LogoutButton);
            this.LoginGroup.Items.Add(this.Username);
            this.LoginGroup.Items.Add(this.Projekt);
            this.LoginGroup.Label = "Login/Logout";
            this.LoginGroup.Name = "LoginGroup";
            // 
            // LoginButton
            // 
            this.LoginButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.LoginButton.Label = "Login";
            this.LoginButton.Name = "LoginButton";
            this.LoginButton.OfficeImageId = "FileDocumentEncrypt";
            this.LoginButton.ScreenTip = "Login";
            this.LoginButton.ShowImage = true;
            this.LoginButton.SuperTip = "Log in to Dormerio Bimplus.";
            this.LoginButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.loginButton_Click);
            // 
            // LogoutButton
            // 
            this.LogoutButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.LogoutButton.Label = "Logout";
            this.LogoutButton.Name = "LogoutButton";
            this.LogoutButton.OfficeImageId = "FileDocumentEncrypt";
            this.LogoutButton.ScreenTip = "Logout";
            this.LogoutButton.ShowImage = true;
            this.LogoutButton.SuperTip = "Log out from Dormerio Bimplus.";
            this.LogoutButton.Visible = false;
            this.LogoutButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.LogoutButton_Click);
            // 
            // Username
            // 
            this.Username.Label = " ";
            this.Username.Name = "Username";
            // 
            // Projekt
            // 
            this.Projekt.Label = " ";
            this.Projekt.Name = "Projekt";
            // 
            // importGroup
            // 
            this.importGroup.Items.Add(this.ImportTypeButton);
            this.importGroup.Items.Add(this.ImportIssuesButton);
            this.importGroup.Items.Add(this.ConnectSheetsButton);
            this.importGroup.Items.Add(this.UpdateWorkSheetsButton);
            this.importGroup.Label = "Import";
            this.importGroup.Name = "importGroup";
            // 
            // ImportTypeButton
            // 
            this.ImportTypeButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.ImportTypeButton.Enabled = false;
            this.ImportTypeButton.Label = "Import objects";
            this.ImportTypeButton.Name = "ImportTypeButton";
            this.ImportTypeButton.OfficeImageId = "GetExternalDataFromText";
            this.ImportTypeButton.ScreenTip = "Import objects";
            this.ImportTypeButton.ShowImage = true;
            this.ImportTypeButton.SuperTip = "Import objects.";
            this.ImportTypeButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.importButton_Click);
            // 
            // ImportIssuesButton
            // 
            this.ImportIssuesButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.ImportIssuesButton.Enabled = false;
            this.ImportIssuesButton.Label = "Import issues";
            this.ImportIssuesButton.Name = "ImportIssuesButton";
            this.ImportIssuesButton.OfficeImageId = "GetExternalDataFromOtherSources";
            this.ImportIssuesButton.ScreenTip = "Import issues";
            this.ImportIssuesButton.ShowImage = true;
            this.ImportIssuesButton.SuperTip = "Import issues";
            this.ImportIssuesButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.importIssuesButton_Click);
            // 
            // ConnectSheetsButton
            // 
            this.ConnectSheetsButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.ConnectSheetsButton.Enabled = false;
            this.ConnectSheetsButton.Label = "Connect worksheets to Bimplus";
            this.ConnectSheetsButton.Name = "ConnectSheetsButton";
            this.ConnectSheetsButton.OfficeImageId = "CopyToPersonalCalendar";
            this.ConnectSheetsButton.ScreenTip = "Connect worksheets to Dormerio Bimplus";
            this.ConnectSheetsButton.ShowImage = true;
            this.ConnectSheetsButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ConnectSheetsButton_Click);
            // 
            // UpdateWorkSheetsButton
            // 
            this.UpdateWorkSheetsButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.UpdateWorkSheetsButton.Enabled = false;
            this.UpdateWorkSheetsButton.Label = "Update worksheets from Bimplus";
            this.UpdateWorkSheetsButton.Name = "UpdateWorkSheetsButton";
            this.UpdateWorkSheetsButton.OfficeImageId = "ExportExcel";
            this.UpdateWorkSheetsButton.ScreenTip = "Update worksheets from Dormerio Bimplus";
            this.UpdateWorkSheetsButton.ShowImage = true;
            this.UpdateWorkSheetsButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.UpdateWorkSheetsButton_Click);
            // 
            // saveGroup
            // 
            this.saveGroup.Items.Add(this.SaveCurrentButton);
            this.saveGroup.Items.Add(this.SaveAllButton);
            this.saveGroup.Label = "Save to Bimplus";
            this.saveGroup.Name = "saveGroup";
            // 
            // SaveCurrentButton
            // 
            this.SaveCurrentButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.SaveCurrentButton.Enabled = false;
            this.SaveCurrentButton.Label = "Save current worksheet";
            this.SaveCurrentButton.Name = "SaveCurrentButton";
            this.SaveCurrentButton.OfficeImageId = "FileSave";
            this.SaveCurrentButton.ScreenTip = "Save current worksheet";
            this.SaveCurrentButton.ShowImage = true;
            this.SaveCurrentButton.SuperTip = "Save the current worksheet.";
            this.SaveCurrentButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.SaveCurrentButton_Click);
            // 
            // SaveAllButton
            // 
            this.SaveAllButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.SaveAllButton.Enabled = false;
            this.SaveAllButton.Label = "Save all worksheets";
            this.SaveAllButton.Name = "SaveAllButton";
            this.SaveAllButton.OfficeImageId = "SaveAll";
            this.SaveAllButton.ScreenTip = "Save all worksheets";
            this.SaveAllButton.ShowImage = true;
            this.SaveAllButton.SuperTip = "Save all worksheets.";
            this.SaveAllButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.SaveAllButton_Click);
            // 
            // utilitiesGroup
            // 
            this.utilitiesGroup.Items.Add(this.ShowProjectSelection);
            this.utilitiesGroup.Items.Add(this.ShowViewerButton);
            this.utilitiesGroup.Label = "Utilities";
            this.utilitiesGroup.Name = "utilitiesGroup";
            // 
            // ShowProjectSelection
            // 
            this.ShowProjectSelection.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.ShowProjectSelection.Enabled = false;
            this.ShowProjectSelection.Label = "Project selection";
            this.ShowProjectSelection.Name = "ShowProjectSelection";
            this.ShowProjectSelection.OfficeImageId = "FileOpenDatabase";
            this.ShowProjectSelection.ScreenTip = "Project selection";
            this.ShowProjectSelection.ShowImage = true;
            this.ShowProjectSelection.SuperTip = "Show the project selection.";
            this.ShowProjectSelection.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ShowProjectSelection_Click);
            // 
            // ShowViewerButton
            // 
            this.ShowViewerButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.ShowViewerButton.Enabled = false;
            this.ShowViewerButton.Label = "BIM Explorer";
            this.ShowViewerButton.Name = "ShowViewerButton";
            this.ShowViewerButton.OfficeImageId = "AutoSigInsertPictureFromFile";
            this.ShowViewerButton.ScreenTip = "BIM Explorer";
            this.ShowViewerButton.ShowImage = true;
            this.ShowViewerButton.SuperTip = "Show the BIM Explorer.";
            this.ShowViewerButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.showViewer_Click);
            // 
            // informationGroup
            // 
            this.informationGroup.Items.Add(this.versionInfo);
            this.informationGroup.Items.Add(this.copyrightInfo);
            this.informationGroup.Items.Add(this.linkButton);
            this.informationGroup.Label = "Information";
            this.informationGroup.Name = "informationGroup";
            // 
            // versionInfo
            // 
            this.versionInfo.Label = "   ";
            this.versionInfo.Name = "versionInfo";
            // 
            // copyrightInfo
            // 
            this.copyrightInfo.Label = "   ";
            this.copyrightInfo.Name = "copyrightInfo";
            // 
            // linkButton
            // 
            this.linkButton.Image = ((System.Drawing.Image)(resources.GetObject("linkButton.Image")));
            this.linkButton.Label = "Bimplus";
            this.linkButton.Name = "linkButton";
            this.linkButton.ScreenTip = "Go to Bimplus portal";
            this.linkButton.ShowImage = true;
            this.linkButton.SuperTip = "Go to Bimplus Portal";
            this.linkButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.linkButton_Click);
            // 
            // RibbonUI
            // 
            this.Name = "RibbonUI";
            this.RibbonType = "Microsoft.Excel.Workbook";
            this.Tabs.Add(this.bimPlusTab);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.RibbonUI_Load);
            this.bimPlusTab.ResumeLayout(false);
            this.bimPlusTab.PerformLayout();
            this.LoginGroup.ResumeLayout(false);
            this.LoginGroup.PerformLayout();
            this.importGroup.ResumeLayout(false);
            this.importGroup.PerformLayout();
            this.saveGroup.ResumeLayout(false);
            this.saveGroup.PerformLayout();
            this.utilitiesGroup.ResumeLayout(false);
            this.utilitiesGroup.PerformLayout();
            this.informationGroup.ResumeLayout(false);
            this.informationGroup.PerformLayout();
            this.ResumeLayout(false);
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory)
            : base(factory)
        {
        }

        internal RibbonUI Ribbon1
        {
            get { return this.GetRibbon<RibbonUI>(); }
        }
    }
}
