/*
 * Saves an imported workbook with a hand-made note and formula, then opens it in a new session.
 * The tests check that connecting or updating brings the imported sheets back and keeps those user
 * cells. Saving runs the add-in's BeforeSave handling before the file is written, so the hidden
 * record of saved sheets goes into the file. Each test deletes its temporary workbook at the end.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BimPlusExcelIntegration.Tests
{
    /// <summary>Saving a Bimplus workbook and connecting it again, in a later Excel session.</summary>
    public class ReconnectTests
    {
        /// <summary>
        /// Imports the walls, puts a note beside the data and a formula under it, and saves the
        /// workbook as Excel does (BeforeSave, then the file).
        /// </summary>
        private static string SaveWorkbookWithWalls(bool issues = false)
        {
            // The workbook file outlives the session, whose own data file is deleted on disposal.
            var file = Path.Combine(Path.GetTempPath(), "bimplus-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var session = AddInSession.Imported(issues))
            {
                var sheet = session.Sheet("Wall");
                // K3 lies beside the wall data and E6 below it; both must survive reconnection.
                AddInSession.Cell(sheet, 3, 11).Value = "my note";
                AddInSession.Cell(sheet, 6, 5).Formula = "=SUM(E3:E4)";

                // BeforeSave first, so the add-in writes its record, then the file itself.
                Assert.False(session.Application.RaiseWorkbookBeforeSave(false));
                session.Workbook.SaveAs(file);
            }
            return file;
        }

        private static AddInSession Reconnect(string file, Dialogs dialogs)
        {
            // Opening the file in the constructor means the add-in loads with the saved workbook
            // already open.
            var session = new AddInSession(workbookFile: file);
            // Granted directly rather than through LogIn, whose own answers would cover only the
            // login form; here the caller's dialogs must answer login and the questions that
            // follow.
            BimPlus.Sdk.Data.Analysis.Subscriptions.Grant(AddInSession.TeamId, new BimPlus.Sdk.Data.Analysis.DtoSubscription { Value = "Bimplus ExplorerExcel", Status = "valid" });
            // Disposing stops the answers once login is done, and the caller still reads Shown.
            using (dialogs)
            {
                session.Click("LoginButton");
            }
            return session;
        }

        [Fact]
        public void ConnectWorksheets_ReimportsTheSavedSheetsAndCarriesTheUsersCellsOver()
        {
            var file = SaveWorkbookWithWalls();
            // Login, load the associated project? Yes, connect the worksheets? Yes, then the message that the project was loaded.
            var dialogs = Dialogs.Answer(Dialogs.Login("anna@example.test", "anna-password"), Dialogs.Yes, Dialogs.Yes, Dialogs.Ok);
            using (var session = Reconnect(file, dialogs))
            {
                // Compared by prefix, since the question goes on after its first sentence.
                Assert.Contains(dialogs.Shown, d => d.StartsWith("Question: The workbook was created by Dormerio Bimplus."));
                Assert.Contains(dialogs.Shown, d => d == "Information: The associated project 'Demo project' was loaded.");
                var sheet = session.Sheet("Wall");
                // The earlier sheet is kept under an _old name beside the new import.
                Assert.NotNull(session.Sheet("Wall_old"));
                Assert.Equal(3.0, AddInSession.Cell(sheet, "Height", AddInSession.Wall1).Value);
                // The hand-made note and formula reappear in the new sheet at the same cells.
                Assert.Equal("my note", AddInSession.Cell(sheet, 3, 11).Value);
                Assert.Equal("=SUM(E3:E4)", AddInSession.Cell(sheet, 6, 5).Formula);
            }
            File.Delete(file);
        }

        [Fact]
        public void ConnectWorksheets_ReadsAWorkbookSavedAgainUnconnected()
        {
            var file = SaveWorkbookWithWalls(issues: true);
            using (var session = new AddInSession(workbookFile: file))
            {
                // LogIn answers only the login form, so any other box during login gets Cancel.
                session.LogIn();
                using (Dialogs.Answer(Dialogs.No))
                {
                    session.SelectProject();
                }
                // The workbook is saved again while unconnected, and its record must still be
                // readable afterwards.
                Assert.False(session.Application.RaiseWorkbookBeforeSave(false));

                using (Dialogs.Answer(Dialogs.Yes))
                {
                    // Connecting on request, with Yes as the only answer, brings the issue sheet
                    // back beside its _old copy.
                    session.Click("ConnectSheetsButton");
                }

                Assert.NotNull(session.Sheet("Issue_old"));
            }
            File.Delete(file);
        }

        [Fact]
        public void BeforeSave_AsksToDeleteTheOldSheetsAndCancelsWhenKept()
        {
            var file = SaveWorkbookWithWalls();
            var dialogs = Dialogs.Answer(Dialogs.Login("anna@example.test", "anna-password"), Dialogs.Yes, Dialogs.Yes, Dialogs.Ok);
            using (var session = Reconnect(file, dialogs))
            {
                // No keeps the old sheets, which cancels the save, and Ok closes the second box.
                using (var answers = Dialogs.Answer(Dialogs.No, Dialogs.Ok))
                {
                    // True here means the save is cancelled.
                    Assert.True(session.Application.RaiseWorkbookBeforeSave(false));
                    Assert.Equal("Information: The project is not saved.", answers.Shown[1]);
                }
                using (Dialogs.Answer(Dialogs.Yes))
                {
                    // Yes deletes the _old sheets and the save goes ahead, with the record still
                    // very hidden.
                    Assert.False(session.Application.RaiseWorkbookBeforeSave(false));
                }
                Assert.Null(session.Sheet("Wall_old"));
                Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, session.Sheet("InternalData").Visible);
            }
            File.Delete(file);
        }

        [Fact]
        public void UpdateWorksheets_ReimportsTheSavedSheetsFromTheServer()
        {
            var file = SaveWorkbookWithWalls();
            using (var session = new AddInSession(workbookFile: file))
            {
                session.LogIn();
                using (Dialogs.Answer(Dialogs.No))
                {
                    session.SelectProject();
                }
                // Sets the first wall's height to 2.5 in the data file after the workbook was
                // saved.
                var objects = session.Data;
                objects["Objects"].First(o => (Guid)o["Id"] == AddInSession.Wall1)["AttributeGroups"]["Element"]["Height"]["Value"] = 2.5;
                File.WriteAllText(session.DataFile, objects.ToString());

                // No answers are queued, so every box that opens gets Cancel.
                using (Dialogs.Answer())
                {
                    session.Click("UpdateWorkSheetsButton");
                }

                var sheet = session.Sheet("Wall");
                Assert.NotNull(sheet);
                // The new value arrives, while the note beside the data is kept.
                Assert.Equal(2.5, AddInSession.Cell(sheet, "Height", AddInSession.Wall1).Value);
                Assert.Equal("my note", AddInSession.Cell(sheet, 3, 11).Value);
            }
            File.Delete(file);
        }
    }
}
