/*
 * Checks cost import end to end: CostsFile writes a costs XML in the estimating program's export
 * form and loads it through Xml5dInterop.LoadCosts, CostsImporter.ImportCosts applies it to the
 * drawing in Replace, Union or Clean mode, and StoredCosts, GetCosts and GetAllCosts read back
 * what the drawing keeps. The handle "FFFFF" is used for a construction that matches no entity in
 * the drawing. Each test writes its input to the same path under StandIn.Root.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadStub;
using FenroNia.Costs;
using Gektor.Common5d;
using Gektor.Common5d.Costs;
using Xunit;

namespace FenroNia.Tests
{
    public class CostsTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every [Fact], so each test starts from its
        /// own empty drawing.
        /// </summary>
        private readonly Drawing _drawing = StandIn.NewDrawing();

        /// <summary>
        /// Writes a costs file as the estimating program exports it and reads it as the import
        /// command does; each construction is "handle:name=value;…", with a text value quoted.
        /// </summary>
        private static Constructions CostsFile(params string[] constructions)
        {
            // Example: "1A:P1=10,5;M='Бетон'" splits on ':' into the id "1A" and the cost list. P1
            // becomes a Number cost with value "10,5", and M becomes a Text cost with value
            // "Бетон". An entry such as "1B:" has an empty list; RemoveEmptyEntries then yields no
            // costs, so the output is an empty Construction element.
            var xml = "<Constructions>" + string.Concat(constructions.Select(c =>
            {
                var parts = c.Split(':');
                var costs = parts[1].Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).Select(cost =>
                {
                    // The name is the text before the first '=' and the value is the text after
                    // it; a leading quote marks the value as Text and is trimmed off below.
                    var (name, value) = (cost.Split('=')[0], cost.Split('=')[1]);
                    var type = value.StartsWith("'") ? "Text" : "Number";
                    return $"<Cost Name=\"{name}\" DisplayName=\"{name} показатель\" Value=\"{value.Trim('\'')}\" Type=\"{type}\" />";
                });
                return $"<Construction Id=\"{parts[0]}\">{string.Concat(costs)}</Construction>";
            })) + "</Constructions>";
            // Every call overwrites the same file, which is safe because LoadCosts has read it
            // before CostsFile is called again.
            var path = Path.Combine(StandIn.Root, "costs.xml");
            File.WriteAllText(path, xml);
            return Xml5dInterop.LoadCosts(path);
        }

        /// <summary>
        /// Gives name to value for one entity, adding a trailing quote to Text values so they can
        /// be told apart from numbers; the stored text "Бетон" reads back as "Бетон'".
        /// </summary>
        private Dictionary<string, string> StoredCosts(Entity entity)
        {
            return CostsImporter.GetCosts(_drawing, new List<string> { entity.Handle })
                .SelectMany(c => c.Costs).ToDictionary(c => c.Name, c => c.Value + (c.Type == CostType.Text ? "'" : ""));
        }

        [Fact]
        public void ImportCosts_ReplacesJoinsAndCleans()
        {
            var a = _drawing.Model.AddEntity(StandIn.Wall());
            var b = _drawing.Model.AddEntity(StandIn.Wall());
            var c = _drawing.Model.AddEntity(StandIn.Wall());
            Assert.False(CostsImporter.HasCosts(_drawing));

            // Replace writes P1 and M for a and P1 for b; c is not in the file and gets nothing.
            var replaced = CostsImporter.ImportCosts(_drawing, CostsFile($"{a.Handle}:P1=10,5;M='Бетон'", $"{b.Handle}:P1=5"), CostsUpdateMode.Replace);

            Assert.False(replaced.HasErrors || replaced.NoCostsApplied);
            Assert.True(CostsImporter.HasCosts(_drawing));
            Assert.Equal(new Dictionary<string, string> { ["P1"] = "10,5", ["M"] = "Бетон'" }, StoredCosts(a));

            // Union overwrites P1 with 7, keeps M, and adds P2. The construction for b has no
            // costs, so b keeps P1=5 and is not listed as an element without costs. FFFFF goes
            // only into NotFoundElements.
            var joined = CostsImporter.ImportCosts(_drawing, CostsFile($"{a.Handle}:P1=7;P2=3", $"{b.Handle}:", "FFFFF:P1=1"), CostsUpdateMode.Union);

            Assert.Equal(new Dictionary<string, string> { ["P1"] = "7", ["M"] = "Бетон'", ["P2"] = "3" }, StoredCosts(a));
            Assert.Equal("5", StoredCosts(b)["P1"]);
            Assert.Equal("FFFFF", Assert.Single(joined.NotFoundElements).ID);
            Assert.Empty(joined.ElementsWithoutCosts);

            // Replace leaves a with P2 alone and clears b because its construction is empty. It
            // lists b as an element without costs, so together with the unknown FFFFF it sets
            // HasErrors, and both handles appear in the error report.
            var again = CostsImporter.ImportCosts(_drawing, CostsFile($"{a.Handle}:P2=4", $"{b.Handle}:", "FFFFF:P1=1"), CostsUpdateMode.Replace);

            Assert.Equal(new Dictionary<string, string> { ["P2"] = "4" }, StoredCosts(a));
            Assert.Empty(StoredCosts(b));
            Assert.Equal(b.Handle, Assert.Single(again.ElementsWithoutCosts).ID);
            Assert.True(again.HasErrors);
            var report = again.ErrorReport();
            Assert.Contains(b.Handle, report);
            Assert.Contains("FFFFF", report);

            // Clean also clears the costs of elements missing from the file, so afterwards only
            // c's P1=1 remains in the whole drawing.
            CostsImporter.ImportCosts(_drawing, CostsFile($"{c.Handle}:P1=1"), CostsUpdateMode.Clean);

            Assert.Equal(new[] { "1" }, CostsImporter.GetAllCosts(_drawing).SelectMany(x => x.Costs).Select(x => x.Value));
            Assert.Empty(StoredCosts(a));
        }

        [Fact]
        public void ImportCosts_ReportsWhenNoElementMatches()
        {
            _drawing.Model.AddEntity(StandIn.Wall());

            // The only construction matches nothing, so the import reports NoCostsApplied and
            // stores nothing.
            var result = CostsImporter.ImportCosts(_drawing, CostsFile("FFFFF:P1=1"), CostsUpdateMode.Replace);

            Assert.True(result.NoCostsApplied);
            Assert.Empty(CostsImporter.GetAllCosts(_drawing));
        }

        [Fact]
        public void DeleteCosts_RemovesTheSelectedThenAll()
        {
            var a = _drawing.Model.AddEntity(StandIn.Wall());
            var b = _drawing.Model.AddEntity(StandIn.Wall());
            CostsImporter.ImportCosts(_drawing, CostsFile($"{a.Handle}:P1=2,5", $"{b.Handle}:P1=1 000"), CostsUpdateMode.Replace);
            // GetDoubleValue reads "2,5" as 2.5 and "1 000" as 1000, accepting a comma decimal
            // separator and a space group separator; 2.5 + 1000 = 1002.5.
            Assert.Equal(1002.5, CostsImporter.GetAllCosts(_drawing).SelectMany(c => c.Costs).Sum(c => c.GetDoubleValue()));

            // Only a's costs go, so b's single construction still remains.
            Assert.True(CostsImporter.DeleteCosts(_drawing, new List<string> { a.Handle }));

            Assert.Empty(StoredCosts(a));
            Assert.Single(CostsImporter.GetAllCosts(_drawing));
            Assert.True(CostsImporter.DeleteAllCosts(_drawing));
            Assert.False(CostsImporter.HasCosts(_drawing));
            Assert.Empty(StoredCosts(b));
            // DeleteAllCosts returns true only when it removed something; on a drawing with no
            // costs it returns false.
            Assert.False(CostsImporter.DeleteAllCosts(_drawing));
        }

        [Fact]
        public void LoadCosts_GivesNullForAFileThatIsNotACostsFile()
        {
            var path = Path.Combine(StandIn.Root, "other.xml");
            File.WriteAllText(path, "<Document><Elements /></Document>");

            // A file whose root is not Constructions gives null, and so does a path with no file
            // behind it.
            Assert.Null(Xml5dInterop.LoadCosts(path));
            Assert.Null(Xml5dInterop.LoadCosts(Path.Combine(StandIn.Root, "missing.xml")));
        }
    }
}
