/*
 * Exercises the add-in's save, issue, workbook-save and column-filter jobs through an
 * AddInSession. Each test imports data into Excel, edits cells or clicks ribbon buttons, then
 * reads the session's data file back to see what the save wrote. Dialogs answers the message boxes
 * a job opens and records each as "Caption: text", which the tests compare. CellLocation is tested
 * directly. The private formula conversion and the saved-sheet lookup are reached through
 * reflection on non-public members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BimPlusExcelIntegration.Classes;
using BimPlusExcelIntegration.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BimPlusExcelIntegration.Tests
{
    /// <summary>The rules and branches that the add-in's jobs rest on.</summary>
    public class AddInRuleTests
    {
        /// <summary>
        /// Reads the data file afresh through session.Data, so the result shows what the last save
        /// wrote; First throws when no object carries this id.
        /// </summary>
        private static JToken Wall(AddInSession session, Guid id) =>
            session.Data["Objects"].First(o => (Guid)o["Id"] == id)["AttributeGroups"]["Element"];

        /// <summary>
        /// The same lookup for issues, whose entries hold Name, Status and Responsible directly
        /// with no attribute group in between.
        /// </summary>
        private static JToken Issue(AddInSession session, Guid id) => session.Data["Issues"].First(i => (Guid)i["Id"] == id);

        [Fact]
        public void TypeChanges_AreDetectedForEveryAttributeType()
        {
            // A trade attribute without a drop-down list, beside the others.
            using (var session = AddInSession.Imported(changeData: data =>
            {
                // Every object's Element group gets the same Trade attribute with a fixed id, so
                // each wall row has a Trade column beside the other attribute types.
                foreach (var group in data["Objects"].Select(o => (JObject)o["AttributeGroups"]["Element"]))
                    group["Trade"] = new JObject { ["Id"] = "8a5b0000-0000-4000-8000-0000000000ff", ["Name"] = "Trade", ["Group"] = "Element", ["Type"] = "string", ["Value"] = "Masonry", ["IsChangeable"] = true };
            }))
            {
                var sheet = session.Sheet("Wall");
                // One edited cell per attribute type, all on the second wall: text, a number, a
                // boolean typed as the text TRUE, and a date.
                AddInSession.Cell(sheet, "Trade", AddInSession.Wall2).Value = "Concrete";
                AddInSession.Cell(sheet, "Name", AddInSession.Wall2).Value = "Inner wall";
                AddInSession.Cell(sheet, "Height", AddInSession.Wall2).Value = 2.5;
                AddInSession.Cell(sheet, "LoadBearing", AddInSession.Wall2).Value = "TRUE";
                AddInSession.Cell(sheet, "FireRating", AddInSession.Wall2).Value = "F90";
                AddInSession.Cell(sheet, "Installed", AddInSession.Wall2).Value = new DateTime(2026, 3, 1);

                // The save should send only the objects whose cells changed.
                session.Click("SaveCurrentButton");

                var wall = Wall(session, AddInSession.Wall2);
                Assert.Equal("Inner wall", (string)wall["Name"]["Value"]);
                Assert.Equal(2.5, (double)wall["Height"]["Value"]);
                // The text TRUE typed into the cell comes back as a JSON boolean.
                Assert.True((bool)wall["LoadBearing"]["Value"]);
                Assert.Equal("F90", (string)wall["FireRating"]["Value"]);
                // Only the date part is compared, so a time of day added on the way through does
                // not fail the test.
                Assert.Equal(new DateTime(2026, 3, 1), ((DateTime)wall["Installed"]["Value"]).Date);
                Assert.Equal("Concrete", (string)wall["Trade"]["Value"]);
                // Unchanged objects are not sent.
                Assert.Equal(3.0, (double)Wall(session, AddInSession.Wall1)["Height"]["Value"]);
            }
        }

        [Fact]
        public void TypeChanges_WithoutChangesSayThereAreNone()
        {
            // No cell is edited, so the save has nothing to send; the single Ok answers the one
            // information box.
            using (var session = AddInSession.Imported())
            using (var dialogs = Dialogs.Answer(Dialogs.Ok))
            {
                session.Click("SaveCurrentButton");
                // Single also proves that no second dialog opened.
                Assert.Equal("Information: No modified data available.", dialogs.Shown.Single());
            }
        }

        [Fact]
        public void IssueChanges_AreSentWhereTheRightsAllowIt()
        {
            // issues: true adds the issue import after the walls, which gives an Issue sheet.
            using (var session = AddInSession.Imported(issues: true))
            {
                var sheet = session.Sheet("Issue");
                AddInSession.Cell(sheet, "Status", AddInSession.Issue1).Value = "Closed";
                AddInSession.Cell(sheet, "Responsible", AddInSession.Issue1).Value = "ben@example.test";
                // Issue 2 lets only its description be changed.
                AddInSession.Cell(sheet, "Name", AddInSession.Issue2).Value = "Renamed";

                using (var dialogs = Dialogs.Answer(Dialogs.Ok))
                {
                    // One information box is expected for a save that is partly refused; the
                    // allowed changes still go through, as the asserts below show.
                    session.Click("SaveCurrentButton");
                    Assert.Equal("Information: You do not own the rights to change all issues.", dialogs.Shown.Single());
                }

                Assert.Equal("Closed", (string)Issue(session, AddInSession.Issue1)["Status"]);
                Assert.Equal("ben@example.test", (string)Issue(session, AddInSession.Issue1)["Responsible"]["Email"]);
                // The rename of the second issue was not sent, so its stored name is unchanged.
                Assert.Equal("Slab opening", (string)Issue(session, AddInSession.Issue2)["Name"]);
            }
        }

        [Fact]
        public void IssueChanges_NameOnlyProjectMembersAsResponsible()
        {
            using (var session = AddInSession.Imported(issues: true))
            {
                // An address that the project does not list as a member.
                AddInSession.Cell(session.Sheet("Issue"), "Responsible", AddInSession.Issue1).Value = "nobody@example.test";

                // Two Ok answers are queued so that one more box after the member message is also
                // answered; only the first text is checked.
                using (var dialogs = Dialogs.Answer(Dialogs.Ok, Dialogs.Ok))
                {
                    session.Click("SaveCurrentButton");
                    Assert.Equal("Information: Some entered users are not members of this project.", dialogs.Shown.First());
                }

                // The responsible stays the earlier member, so the unknown address was not
                // written.
                Assert.Equal("anna@example.test", (string)Issue(session, AddInSession.Issue1)["Responsible"]["Email"]);
            }
        }

        [Fact]
        public void SavedSheets_AreRecordedInTheVeryHiddenInternalDataSheet()
        {
            using (var session = AddInSession.Imported(issues: true))
            {
                // A false result goes with a save that goes ahead; the reconnect tests get true
                // when the old sheets are kept and the save is cancelled.
                Assert.False(session.Application.RaiseWorkbookBeforeSave(false));

                var info = session.Sheet("InternalData");
                // VeryHidden, unlike Hidden, keeps the sheet out of Excel's Unhide list, so only
                // code can show it again.
                Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, info.Visible);
                // Cell A1 of the record holds the project id as a GUID string.
                Assert.Equal(AddInSession.ProjectId.ToString(), AddInSession.Cell(info, 1, 1).Value);
                // A connector over the add-in's own exporter dictionary, which maps each imported
                // type to its exporter; the second argument is passed as null.
                var connector = new SavedSheetsConnector(session.Application, null, session.Field<Dictionary<Type, ExcelExporter>>("_typeExcelExporterDictionary"), AddInSession.ProjectId);
                // GetSavedProperties is private; it reads the record back from the workbook into a
                // dictionary keyed by full type name.
                var saved = (IDictionary)typeof(SavedSheetsConnector).GetMethod("GetSavedProperties", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connector, new object[] { session.Workbook });
                // Sorting by length fixes the order, since the wall type name is shorter than the
                // issue type name.
                Assert.Equal(new[] { "BimPlus.Sdk.Data.IfcData.Wall", "BimPlus.Sdk.Data.TenantDto.DtoIssue" }, saved.Keys.Cast<string>().OrderBy(k => k.Length));
            }

            // Objects without attributes: the sheet is recorded without any attribute group.
            using (var session = AddInSession.Imported(changeData: data => { foreach (var o in data["Objects"]) o["AttributeGroups"] = new JObject(); }))
            {
                // With empty attribute groups the save must still go ahead and write the project
                // id.
                Assert.False(session.Application.RaiseWorkbookBeforeSave(false));
                Assert.Equal(AddInSession.ProjectId.ToString(), AddInSession.Cell(session.Sheet("InternalData"), 1, 1).Value);
            }
        }

        [Fact]
        public void ColumnGroupFilter_HidesAndShowsTheGroupsColumns()
        {
            using (var session = AddInSession.Imported())
            {
                var sheet = session.Sheet("Wall");
                // The filter is the VSTO control named pSets on the Wall sheet; its text lists the
                // checked groups, separated by commas.
                var filter = (CheckedComboBox)session.Loader.Factory.GetVstoObject(sheet).Controls["pSets"];
                Assert.Equal("Topology, Element", filter.Text);
                filter.ShowDropdown();
                // The drop-down opens as its own form, found among the open forms by its type
                // name; its one CheckedListBox holds Topology at 0 and Element at 1.
                var list = System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "Dropdown").Controls.OfType<CheckedListBox>().Single();

                // The item is selected before its check changes, as a click would do.
                list.SelectedIndex = 1;
                list.SetItemChecked(1, false);
                // Closing with true applies the change: the Element columns, here 4 and 9, are
                // hidden while column 3 stays shown.
                filter.CloseDropdown(true);

                Assert.True((bool)AddInSession.Cell(sheet, 1, 4).EntireColumn.Hidden);
                Assert.True((bool)AddInSession.Cell(sheet, 1, 9).EntireColumn.Hidden);
                Assert.False((bool)AddInSession.Cell(sheet, 1, 3).EntireColumn.Hidden);
                Assert.Equal("Topology", filter.Text);

                filter.ShowDropdown();
                list.SelectedIndex = 0;
                list.SetItemChecked(0, false);
                // Closing with false does not apply the unchecked Topology, so column 2 stays
                // visible.
                filter.CloseDropdown(false);
                Assert.False((bool)AddInSession.Cell(sheet, 1, 2).EntireColumn.Hidden);
                list.SelectedIndex = 1;
                // Re-checking Element after that close is expected to show column 4 again without
                // a further close.
                list.SetItemChecked(1, true);
                Assert.False((bool)AddInSession.Cell(sheet, 1, 4).EntireColumn.Hidden);
            }
        }

        [Fact]
        public void CellLocation_ParsesWritesAndOrdersAddresses()
        {
            // The $ signs are dropped and AB converts as 26 + 2 = 28 for the column; the round
            // trip writes AB12 without them.
            var location = CellLocation.ConvertFromString("$AB$12");
            Assert.Equal((28, 12), (location.Column, location.Row));
            Assert.Equal("AB12", CellLocation.ConvertFromCellLocation(location));
            // An address with no cell part gives row 0.
            Assert.Equal(0, CellLocation.ConvertFromString("Sheet1!").Row);

            var cells = new ArrayList { CellLocation.ConvertFromString("C3"), CellLocation.ConvertFromString("B7"), CellLocation.ConvertFromString("A3") };
            // A new CellLocation serves as the comparer: rows first, then columns, so A3 and C3 in
            // row 3 come before B7.
            cells.Sort(new CellLocation());
            Assert.Equal(new[] { "A3", "C3", "B7" }, cells.Cast<CellLocation>().Select(CellLocation.ConvertFromCellLocation));
        }

        [Theory]
        [InlineData("=SUM(B2:B10)", "=SUM(X2:X15)")]
        [InlineData("=ROUND(SUM(B10:B2),2)", "=ROUND(SUM(X2:X15),2)")]
        [InlineData("=SUM(B3:B6)", "=SUM(X3:X11)")]
        [InlineData("=SUM(B1:B12)", "=SUM(X1:X17)")]
        [InlineData("=MAX(B2,B10)", "=MAX(X2,X15)")]
        [InlineData("=B2*2", "=B2*2")]
        public void FormulaConversion_FollowsTheNewIdRows(string formula, string expected)
        {
            // Builds a ConnectorData with only its private first and last id rows set.
            ConnectorData Ids(int first, int last)
            {
                var data = new ConnectorData();
                typeof(ConnectorData).GetField("FirstIdRow", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(data, first);
                typeof(ConnectorData).GetField("LastIdRow", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(data, last);
                return data;
            }
            // The old ids filled rows 2 to 10 and the new ones fill 2 to 15; 24 is the target
            // column, X in the expected strings, and the trailing false is the flag the conversion
            // sets.
            var arguments = new object[] { formula, 24, Ids(2, 10), Ids(2, 15), false };

            // Invoke writes a ref or out argument back into the array, which is how arguments[4]
            // receives the flag.
            var result = typeof(ExcelExporter).GetMethod("ConvertFormula", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

            // Worked example: in =SUM(B3:B6) the range end moves down five rows to 11, as the ids
            // grew by five, and B becomes X. A reversed range such as B10:B2 comes back in order
            // as X2:X15, and =B2*2 comes back unchanged.
            Assert.Equal(expected, result);
            // The flag is expected true exactly when the text changed.
            Assert.Equal(expected != formula, arguments[4]);
        }
    }
}
