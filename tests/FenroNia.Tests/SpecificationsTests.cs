/*
 * Checks schedules built from specification profiles. Each profile maps a display name to an
 * export profile, and both are written under the product folders resolved for the drawing.
 * ReportService must be running for reports to be built. The constructor writes the "Стены"
 * profile pair, makes the test's drawing active and starts the service before each test, and
 * Dispose stops the service afterwards. Reports are then checked as CSV, and as the schedules
 * NormsCollector puts into the 5D Document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadStub;
using FenroNia.NanoVersionUtils;
using FenroNia.Norms;
using FenroNia.Specifications;
using Xunit;

namespace FenroNia.Tests
{
    public class SpecificationsTests : IDisposable
    {
        /// <summary>
        /// The table aggregates by the type field (field 0, also the group field) and sums the
        /// length field, so rows of the same type are grouped together.
        /// </summary>
        private const string WallsProfile = @"<Report name=""Walls""><ReportFormat /><DatasetProfile><Dataset>
            <Table caption=""Стены"" aggregated=""1""><Fields>
              <Field caption=""Тип"" data=""PART_NAME"" aggregate=""0"" />
              <Field caption=""Длина, мм"" data=""LENGTH"" aggregate=""1"" />
            </Fields></Table>
            <View><GroupFields><GroupField id=""0"" idsort=""0"" /></GroupFields></View>
          </Dataset></DatasetProfile></Report>";

        private readonly Drawing _drawing = StandIn.NewDrawing();
        private readonly ReportService _service = new ReportService();

        public SpecificationsTests()
        {
            var product = ProductUtils.GetProductName();
            Write(ProductUtils.GetProductMainSpecificationsDirectory(_drawing, product), "Стены", @"<SpecificationProfile profile=""Walls"" />");
            Write(ProductUtils.GetProductMainExportProfilesDirectory(_drawing, product), "Walls", WallsProfile);
            // Sets the host's active drawing to this test's drawing before the service starts.
            StandInHost.ActiveDrawing = _drawing;
            _service.Start();
        }

        public void Dispose()
        {
            _service.Stop();
        }

        private static void Write(string folder, string name, string xml)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".xml"), xml);
        }

        private Entity AddWall(string type, string length)
        {
            var wall = new BimElement("Стена").With("PART_NAME", type).With("LENGTH", length);
            return _drawing.Model.AddEntity(wall);
        }

        [Fact]
        public void GetAllSpecificationProfiles_ReadsMainAndUserProfiles()
        {
            var product = ProductUtils.GetProductName();
            var mainSpecs = ProductUtils.GetProductMainSpecificationsDirectory(_drawing, product);
            // The output.profile attribute marks "Старые" as a legacy profile that points at
            // Legacy.
            Write(mainSpecs, "Старые", @"<SpecificationProfile profile=""Old"" output.profile=""Legacy"" />");
            // This profile's export profile does not exist, so it is dropped from the list.
            Write(mainSpecs, "Без профиля", @"<SpecificationProfile profile=""Missing"" />");
            Write(ProductUtils.GetProductMainExportProfilesDirectory(_drawing, product), "Legacy", "<Profile />");
            // A user profile with the same display name replaces the main one, and its export
            // profile is looked up in the user folder.
            Write(ProductUtils.GetProductUserSpecificationsDirectory(_drawing, product), "Стены", @"<SpecificationProfile profile=""WallsUser"" />");
            var userExport = ProductUtils.GetProductUserExportProfilesDirectory(_drawing, product);
            Write(userExport, "WallsUser", WallsProfile);

            try
            {
                var profiles = SpecificationsManager.GetAllSpecificationProfiles(_drawing).ToDictionary(p => p.DisplayName);

                Assert.Equal(new[] { "Старые", "Стены" }, profiles.Keys.OrderBy(k => k));
                Assert.Equal(Path.Combine(userExport, "WallsUser.xml"), profiles["Стены"].ExportProfilePath);
                Assert.False(profiles["Стены"].IsLegacyProfile);
                Assert.True(profiles["Старые"].IsLegacyProfile);
            }
            finally
            {
                File.Delete(Path.Combine(mainSpecs, "Старые.xml"));
                File.Delete(Path.Combine(mainSpecs, "Без профиля.xml"));
                // Removes the product's app data folder, which holds the user profiles written
                // above, so later tests see only the main ones.
                Directory.Delete(ProductUtils.GetProductAppDataDirectory(_drawing, product), true);
            }
        }

        [Fact]
        public void CreateSpecificationReports_GivesTheScheduleAsCsv()
        {
            AddWall("Стена 300", "4000");
            AddWall("Стена 200", "3000");
            AddWall("Стена 300", "4500");
            _drawing.Model.AddEntity();

            // The "Стены" profile is the only one, so exactly one report is built.
            var report = Assert.Single(SpecificationsManager.CreateSpecificationReports(SpecificationsManager.GetAllSpecificationProfiles(_drawing)));

            Assert.Equal("Стены", report.DisplayName);
            Assert.True(SpecificationReportConverter.IsValidSpecificationReport(report));
            // Fields are quoted and separated by ';', and the output ends with a newline. Both
            // "Стена 300" rows come first because that type appeared first, and the entity without
            // a BIM element yields no row.
            Assert.Equal(string.Join(Environment.NewLine, "\"Тип\";\"Длина, мм\"", "\"Стена 300\";\"4000\"", "\"Стена 300\";\"4500\"", "\"Стена 200\";\"3000\"", ""),
                SpecificationReportConverter.SpecificationReportToCsv(report));

            // With the service stopped, building a report throws an Exception whose message says
            // "not found". The service is started again so that Dispose's Stop has something to
            // stop.
            _service.Stop();
            var error = Assert.Throws<Exception>(() => SpecificationsManager.CreateSpecificationReports(SpecificationsManager.GetAllSpecificationProfiles(_drawing)));
            Assert.Contains("not found", error.Message);
            _service.Start();
        }

        [Fact]
        public void CollectNorms_CarriesTheSchedulesKeptForExport()
        {
            var wall = AddWall("Стена 200", "3000");
            var parametric = StandIn.Wall();
            ((BimElement)parametric.AddChild("Параметризация")).With("LENGTH", "2500");
            var withParametric = _drawing.Model.AddEntity(parametric);
            // All profiles are saved as the schedules to export, and CollectNorms then adds them
            // to the Document.
            Metadata5dInterop.SetSpecsForExport(_drawing, SpecificationsManager.GetAllSpecificationProfiles(_drawing));

            var schedule = Assert.Single(NormsCollector.CollectNorms(_drawing).Specifications);

            // The name is the display name followed by the table caption in parentheses.
            Assert.Equal("Стены (Стены)", schedule.Name);
            Assert.Equal(new[] { "Тип", "Тип", "Длина, мм", "Guid" }, schedule.Columns.Select(c => c.Name));
            // The group column comes first: a hidden copy of "Тип" with Group "1" and Header "1";
            // the visible "Тип" follows with Group "2" and no Sum.
            Assert.Equal(("1", "1", "1"), (schedule.Columns[0].Group, schedule.Columns[0].Hidden, schedule.Columns[0].Header));
            Assert.Equal(("2", null), (schedule.Columns[1].Group, schedule.Columns[1].Sum));
            Assert.Equal(("1", "Length", "мм"), (schedule.Columns[2].Sum, schedule.Columns[2].Type, schedule.Columns[2].Unit));
            // Cells are joined by '¦', and the last cell is the entity's handle. The parametric
            // wall yields one row for itself and one for its Параметризация child, which has no
            // type and its own LENGTH of 2500.
            Assert.Equal(new[]
            {
                $"Стена 200¦Стена 200¦3000¦{wall.Handle}",
                $"Стена 200¦Стена 200¦3000¦{withParametric.Handle}",
                $"¦¦2500¦{withParametric.Handle}"
            }, schedule.Rows.Select(r => r.Value));

            // The unit is read from the caption after the comma, so renaming the caption to
            // "Длина, см" changes the column unit to "см".
            Write(ProductUtils.GetProductMainExportProfilesDirectory(_drawing, ProductUtils.GetProductName()), "Walls", WallsProfile.Replace("Длина, мм", "Длина, см"));
            var column = NormsCollector.CollectNorms(_drawing).Specifications.Single().Columns[2];
            Assert.Equal(("Length", "см"), (column.Type, column.Unit));
        }
    }
}
