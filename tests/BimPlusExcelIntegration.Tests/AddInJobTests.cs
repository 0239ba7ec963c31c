using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using BimPlus.Client.WebControls.WPF;
using BimPlusExcelIntegration.Classes;
using BimPlusExcelIntegration.WinForms;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json.Linq;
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

                // Imported again: the sheet's edits are offered for sending, then the old sheet goes.
                AddInSession.Cell(sheet, "Status", AddInSession.Issue1).Value = "Closed";
                using (Dialogs.Answer(Dialogs.Yes))
                {
                    session.Click("ImportIssuesButton");
                }
                Assert.Equal("Closed", (string)IssueProperty(session, AddInSession.Issue1, "Status"));
                Assert.Single(session.Workbook.Sheets.Cast<Excel.Worksheet>(), s => s.Name.StartsWith("Issue"));
            }
        }
    
        private static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BimPlusExcelIntegration", "settings.json");

        private static JToken WallAttribute(AddInSession session, Guid wall, string name) =>
            session.Data["Objects"].First(o => (Guid)o["Id"] == wall)["AttributeGroups"]["Element"][name]["Value"];

        private static JToken IssueProperty(AddInSession session, Guid issue, string name) =>
            session.Data["Issues"].First(i => (Guid)i["Id"] == issue)[name];

        [Fact]
        public void StartupAndShutdown_CheckWebView2_LoadAndSaveTheSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, "{\"UseFreeAttributes\":true}");
            using (var session = new AddInSession())
            {
                Assert.True(session.Field<bool>("_useFreeAttributes"));
                Assert.Contains(session.Integration.ExceptionList, e => e.Source == "Webview2RuntimeNotInstalled");
                File.Delete(SettingsFile);

                Assert.True(session.Loader.Close());

                Assert.Contains("\"UseFreeAttributes\":true", File.ReadAllText(SettingsFile));
            }
            File.Delete(SettingsFile);
        }

        private sealed class Agree : IStartDownload
        {
            public int Asked;
            public bool StartDownload() => ++Asked > 0;
        }

        [Fact]
        public void UpdateCheck_DownloadsANewerVersionWhenTheUserAgrees()
        {
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                var serving = new Thread(() =>
                {
                    while (server.IsListening)
                    {
                        try
                        {
                            var context = server.GetContext();
                            var body = Encoding.ASCII.GetBytes(context.Request.Url.AbsolutePath.EndsWith(".info") ? (context.Request.Url.AbsolutePath.Contains("new") ? "99.0.0.0\n" : "0.9.0.0\n") : "installer");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                        catch (HttpListenerException) { }
                    }
                }) { IsBackground = true };
                serving.Start();

                var agree = new Agree();
                string downloaded = null;
                var update = new AutoUpdate(prefix + "new.info", prefix + "setup.exe", "\\dormerio-update-test.exe", agree, null);
                update.DownloadUpdateCompleted += (sender, e) => downloaded = e.DownloadFileName;
                update.StartDownload().Wait();
                Assert.Equal("installer", File.ReadAllText(downloaded));
                File.Delete(downloaded);

                var older = new AutoUpdate(prefix + "old.info", prefix + "setup.exe", "\\dormerio-update-test.exe", agree, null);
                older.DownloadUpdateCompleted += (sender, e) => downloaded = null;
                older.StartDownload().Wait();
                Assert.Equal(1, agree.Asked);
                Assert.NotNull(downloaded);
                server.Stop();
            }
        }

        [Fact]
        public void Logout_AsksAndDeletesTheImportedSheets()
        {
            using (var session = new AddInSession())
            {
                session.LogIn();
                session.SelectProject();
                session.Click("ImportIssuesButton");

                // Log out? Yes. Save the workbook? No. Nothing was changed, so the sheets go unasked.
                using (var dialogs = Dialogs.Answer(Dialogs.Yes, Dialogs.No))
                {
                    session.Click("LogoutButton");
                    Assert.Equal(2, dialogs.Shown.Count);
                }

                Assert.False(session.Integration.IsLoggedIn);
                Assert.Null(session.Sheet("Issue"));
                Assert.False(session.Ribbon("ImportIssuesButton").Enabled);
            }
        }

        [Fact]
        public void ImportObjects_WritesOneProtectedSheetPerTypeWithItsStructureAndFilter()
        {
            using (var session = new AddInSession())
            {
                session.LogIn();
                session.SelectProject();

                var sheet = session.ImportWalls();

                Assert.Equal("Storey 1", AddInSession.Cell(sheet, "Level 2", AddInSession.Wall1).Value);
                Assert.Equal(3.0, AddInSession.Cell(sheet, "Height", AddInSession.Wall1).Value);
                Assert.False((bool)AddInSession.Cell(sheet, "Height", AddInSession.Wall1).Locked);
                Assert.True((bool)AddInSession.Cell(sheet, "GlobalId", AddInSession.Wall1).Locked);
                Assert.True(sheet.ProtectContents);
                Assert.IsType<CheckedComboBox>(session.Loader.Factory.GetVstoObject(sheet).Controls["pSets"]);
                Assert.Contains(((Microsoft.Office.Core.DocumentProperties)session.Workbook.CustomDocumentProperties).Cast<Microsoft.Office.Core.DocumentProperty>(), p => p.Name == "bimPlusExcelAddIn");

                // A sheet of the user's own keeps the type's name; the imported sheet is numbered.
                sheet.Name = "Walls";
                var own = (Excel.Worksheet)session.Workbook.Sheets.Add();
                own.Name = "Wall";
                AddInSession.Cell(own, 1, 1).Value = "mine";
                session.ImportWalls();
                Assert.Equal("Wall1", ((Excel.Worksheet)session.Call("GetSheet", typeof(BimPlus.Sdk.Data.IfcData.Wall))).Name);
                Assert.Equal("mine", AddInSession.Cell(own, 1, 1).Value);
            }
        }

        [Fact]
        public void SaveCurrentWorksheet_SendsTheEditedAttributes()
        {
            using (var session = AddInSession.Imported())
            {
                var sheet = session.Sheet("Wall");
                AddInSession.Cell(sheet, "Height", AddInSession.Wall1).Value = 3.5;

                session.Click("SaveCurrentButton");

                Assert.Equal(3.5, (double)WallAttribute(session, AddInSession.Wall1, "Height"));
            }
        }

        [Fact]
        public void SaveAllWorksheets_SendsTheEditedTypesAndIssues()
        {
            using (var session = AddInSession.Imported(issues: true))
            {
                AddInSession.Cell(session.Sheet("Wall"), "Name", AddInSession.Wall1).Value = "Outer wall";
                AddInSession.Cell(session.Sheet("Issue"), "Status", AddInSession.Issue1).Value = "Closed";

                session.Click("SaveAllButton");

                Assert.Equal("Outer wall", (string)WallAttribute(session, AddInSession.Wall1, "Name"));
                Assert.Equal("Closed", (string)IssueProperty(session, AddInSession.Issue1, "Status"));

                // A second save of the same issue: the server stamped ModifiedAt, the sheet did not.
                AddInSession.Cell(session.Sheet("Issue"), "Description", AddInSession.Issue1).Value = "Raised by 10 cm";
                using (var dialogs = Dialogs.Answer(Dialogs.Ok))
                {
                    session.Click("SaveAllButton");
                    Assert.Empty(dialogs.Shown);
                }
                Assert.Equal("Raised by 10 cm", (string)IssueProperty(session, AddInSession.Issue1, "Description"));
            }
        }

        [Fact]
        public void SheetSelection_HighlightsTheSelectedObjectsInTheViewer()
        {
            using (var session = new AddInSession())
            {
                session.LogIn();
                session.SelectProject();
                var viewer = new WebViewer(session.Integration);
                typeof(ThisAddIn).GetField("_webViewer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session.AddIn, viewer);
                var sheet = session.ImportWalls();

                session.Application.RaiseSheetSelectionChange(sheet, sheet.Range[sheet.Cells[3, 1], sheet.Cells[4, 1]]);

                Assert.Contains(AddInSession.Wall1, viewer.HighlightedObjects);
                Assert.Equal(2, viewer.ZoomedObjects.Count);

                session.Click("ImportIssuesButton");
                var issues = session.Sheet("Issue");
                var id = AddInSession.Cell(issues, "Id", AddInSession.Issue1);
                session.Application.RaiseSheetSelectionChange(issues, id);
                Assert.Single(viewer.SelectedPins);
                Assert.Equal(new[] { AddInSession.Wall1 }, viewer.ZoomedObjects);
            }
        }

        [Fact]
        public void PortalLink_AsksTheServerForThePortalAddress()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            using (var http = new HttpListener())
            using (var session = new AddInSession(data => data["ServerName"] = server))
            {
                http.Prefixes.Add(server + "/");
                http.Start();
                var answer = http.GetContextAsync().ContinueWith(t =>
                {
                    var body = Encoding.UTF8.GetBytes("{\"PortalUrl\":\"https://portal.example.test/\"}");
                    t.Result.Response.OutputStream.Write(body, 0, body.Length);
                    t.Result.Response.Close();
                    return t.Result.Request.Url.AbsolutePath;
                });

                Assert.Equal("https://portal.example.test", session.Call("GetPortalAddress"));
                Assert.Equal("/v2/configurations/PortalUrl", answer.Result);
            }
        }

        [Fact]
        public void BeforeDelete_OffersToSendTheChangesOfTheSheet()
        {
            using (var session = AddInSession.Imported())
            {
                var sheet = session.Sheet("Wall");
                AddInSession.Cell(sheet, "Height", AddInSession.Wall1).Value = 4.25;

                using (var dialogs = Dialogs.Answer(Dialogs.Yes))
                {
                    session.Application.RaiseSheetBeforeDelete(sheet);
                    Assert.StartsWith("Question: Do you want to send the modified data type Wall", dialogs.Shown.Single());
                }

                Assert.Equal(4.25, (double)WallAttribute(session, AddInSession.Wall1, "Height"));
            }
        }

        [Fact]
        public void BeforeClose_OffersToSendTheChanges()
        {
            using (var session = AddInSession.Imported())
            {
                var sheet = session.Sheet("Wall");
                AddInSession.Cell(sheet, "LoadBearing", AddInSession.Wall2).Value = "TRUE";

                using (Dialogs.Answer(Dialogs.Yes))
                {
                    Assert.True(session.Loader.Close());
                }

                Assert.True((bool)WallAttribute(session, AddInSession.Wall2, "LoadBearing"));
            }
        }

        [Fact]
        public void TeamAndProjectChanges_FollowTheUsersRights()
        {
            using (var session = new AddInSession())
            {
                session.LogIn("ben@example.test", "ben-password");
                session.Integration.CurrentTeam = null;
                session.Integration.CurrentTeam = session.Integration.ApiCore.GetTeams().Single();

                session.SelectProject();

                Assert.Equal("demo-team", session.Integration.TeamSlug);
                Assert.Equal("Demo project (READONLY)", session.Ribbon("Projekt").Label);
                Assert.Single(session.Field<List<BimPlus.Sdk.Data.TenantDto.DtoDivision>>("Models"));
            }
        }
    }
}
