using System;
using System.Linq;
using BimPlus.Sdk.Data.TenantDto;
using Microsoft.Office.Tools.Ribbon;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BimPlusExcelIntegration.Tests
{
    /// <summary>One test a job of the add-in, through ThisAddIn and its ribbon as the host joins them.</summary>
    public class AddInJobTests
    {
        [Fact]
        public void RibbonLoad_ShowsVersionCopyrightAndTips()
        {
            using (var session = new AddInSession())
            {
                Assert.Equal("Version: 1.0.0.0", session.Ribbon("versionInfo").Label);
                Assert.Equal("Copyright © Dormerio", session.Ribbon("copyrightInfo").Label);
                Assert.Equal("Log in to Bimplus Excel Add-In", ((RibbonButton)session.Ribbon("LoginButton")).SuperTip);
            }
        }

        [Fact]
        public void Login_WithoutSubscription_EndsAtTheLicenceMessage()
        {
            using (var session = new AddInSession())
            using (var dialogs = Dialogs.Answer(Dialogs.Login("anna@example.test", "anna-password"), Dialogs.Ok,
                       Dialogs.Login("anna@example.test", "anna-password"), Dialogs.Ok))
            {
                session.Click("LoginButton");

                Assert.False(session.Integration.IsLoggedIn);
                Assert.Equal(4, dialogs.Shown.Count);
                Assert.StartsWith("Licence: There is no valid licence (YOUR_TRIAL_EXCEL_SUBSCRIPTION_ID)", dialogs.Shown[3]);
                Assert.Equal("Login", session.Ribbon("LoginButton").Label);
            }
        }

        [Fact]
        public void Login_AndProjectChange_EnableTheProjectsCommands()
        {
            using (var session = new AddInSession())
            {
                session.LogIn();
                Assert.Equal("Logout", session.Ribbon("LoginButton").Label);
                Assert.Equal("anna@example.test", session.Ribbon("Username").Label);

                session.SelectProject();

                Assert.Equal("Demo project", session.Ribbon("Projekt").Label);
                Assert.True(session.Ribbon("ImportTypeButton").Enabled && session.Ribbon("ImportIssuesButton").Enabled);
            }
        }

        [Fact]
        public void ImportIssues_WritesTheIssueSheet()
        {
            using (var session = new AddInSession())
            {
                session.LogIn();
                session.SelectProject();

                session.Click("ImportIssuesButton");

                var sheet = session.Sheet("Issue");
                Assert.Equal("Check wall height", AddInSession.Cell(sheet, "Name", AddInSession.Issue1).Value);
                Assert.False((bool)AddInSession.Cell(sheet, "Status", AddInSession.Issue1).Locked);
                Assert.True((bool)AddInSession.Cell(sheet, "Status", AddInSession.Issue2).Locked);
                Assert.True(session.Ribbon("SaveCurrentButton").Enabled);
            }
        }
    }
}
