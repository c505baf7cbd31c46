/*
 * Covers the 5D norms cycle. NormsCollector turns the drawing's BIM elements, their sub-elements
 * and the contents of block references into a 5D Document. NormsLoader writes norms from such a
 * Document back into "Сметные нормы" sub-elements and deletes them again. NormsSelector reads the
 * handle sets kept in the document metadata: newly added, deleted, changed and excluded.
 * Metadata5dInterop keeps the metadata itself and the schedules chosen for export. Normed,
 * UserParameter and Doc build Documents in the form the estimating module returns them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CadStub;
using FenroNia.NanoVersionUtils;
using FenroNia.Norms;
using FenroNia.Specifications;
using Gektor.Common.Interfaces;
using Gektor.Common5d;
using Gektor.Common5d.Norms;
using Xunit;
using Element = Gektor.Common5d.Norms.Element;

namespace FenroNia.Tests
{
    public class NormsTests
    {
        /// <summary>
        /// Builds one element with one norm, one correction and one resource, so tests can check
        /// how each part is formatted once written into the drawing.
        /// </summary>
        private static Element Normed(string id, string code = "ГЭСН01-01", params Parameter[] userParameters)
        {
            return new Element
            {
                Id = id,
                Parameters = userParameters.ToList(),
                Norms = new List<Norm>
                {
                    new Norm
                    {
                        Code = code, Name = "Разработка грунта", NormType = "Основная", Formula = "V", Volume = "12", Unit = "м3",
                        Corrections = new List<Correction> { new Correction { Code = "К1", Name = "Стеснённость" } },
                        Resources = new List<Resource> { new Resource { BaseCode = "1-100", Name = "Рабочий", Unit = "чел.-ч", Norm = "2.5" } }
                    }
                }
            };
        }

        /// <summary>
        /// IsUserParameter marks a value entered in the module. LoadNorms stores it under
        /// "Дополнительные параметры", and collection returns it apart from the element's own
        /// parameters.
        /// </summary>
        private static Parameter UserParameter(string name, string value)
        {
            return new Parameter { Name = name, Value = value, Type = "Text", Unit = string.Empty, IsUserParameter = true };
        }

        private static Document Doc(params Element[] elements)
        {
            return new Document { Elements = elements.ToList() };
        }

        /// <summary>
        /// SubElements.Item throws ArgumentException when no sub-element has that name, and the
        /// tests use this to prove a sub-element is gone.
        /// </summary>
        private static mdsUnitsLib.Element Sub(Entity entity, string name)
        {
            return entity.Element.SubElements.Item(name);
        }

        [Fact]
        public void CollectNorms_ReadsElementsSubElementsAndBlocks()
        {
            var drawing = StandIn.NewDrawing();
            // SYS_DB_UID and the empty EMPTY value are set here to show, further down, that
            // neither reaches the collected parameters.
            var wall = StandIn.Wall().With("MATERIAL", "Бетон").With("SYS_DB_UID", "42").With("EMPTY", "");
            ((BimElement)wall.AddChild("Параметризация")).With("H", "2700");
            ((BimElement)wall.AddChild("Отделка")).With("COLOR", "Белый");
            var a = drawing.Model.AddEntity(wall);
            // An entity without a BIM element produces no 5D element.
            drawing.Model.AddEntity();
            var block = drawing.BlockTable.Add("BLK");
            var column = block.AddEntity(new BimElement("Колонна").With("PART_TYPE", "Колонны"));
            var reference = drawing.Model.AddBlockReference("BLK");

            // Passing null as the handle list collects the whole drawing, and "12" is written as
            // the estimate number of every element.
            var doc5d = NormsCollector.CollectNorms(drawing, null, "12");

            // The Параметризация child is folded into the wall's own parameters, while Отделка
            // becomes a separate element "handle#2", numbered by its position among the children.
            // A column inside the block is addressed as "reference handle#column handle".
            Assert.Equal(new[] { a.Handle, a.Handle + "#2", reference.Handle, reference.Handle + "#" + column.Handle },
                doc5d.Elements.Select(e => e.Id));
            var wall5d = doc5d.Elements[0];
            // The expected values are the ones StandIn.Wall puts on every wall.
            Assert.Equal(("Стены", "Стена 200", "Уровень 1"), (wall5d.CategoryName, wall5d.TypeName, wall5d.LevelId));
            Assert.Equal("12", wall5d.EstimateNo);
            var parameters = wall5d.Parameters.Where(p => !p.IsUserParameter).ToDictionary(p => p.Name);
            // The order follows the element's own parameters. MATERIAL appears under its display
            // name "Материал". Parameters of the Параметризация child follow, prefixed with the
            // child's name, and SYS_DB_UID and EMPTY are absent.
            Assert.Equal(new[] { "Наименование", "PART_TYPE", "PART_NAME", "Базовый уровень низа", "LENGTH", "Материал", "Параметризация: Наименование", "Параметризация: H" },
                parameters.Keys);
            Assert.Equal(("Length", "мм"), (parameters["LENGTH"].Type, parameters["LENGTH"].Unit));
            Assert.Equal("Уровень 1", Assert.Single(doc5d.Levels).Id);
            // A sub-element points at its entity's handle with the parent type "Group".
            Assert.Equal((a.Handle, "Group"), (doc5d.Elements[1].ParentId, doc5d.Elements[1].ParentType));
            Assert.Equal("Вхождение блока", doc5d.Elements[2].CategoryName);
            Assert.Equal(reference.Handle, doc5d.Elements[3].ParentId);

            // The element's id parameter written by the first collection is not read back as data.
            Assert.Equal(a.Handle, wall.Parameters.Item("ValbevelIfcGuid").Value);
            var again = NormsCollector.CollectNorms(drawing, new List<string> { a.Handle });
            Assert.Equal(parameters.Keys, again.Elements[0].Parameters.Select(p => p.Name));
            Assert.Null(again.Elements[0].EstimateNo);
        }

        [Fact]
        public void CollectNorms_SelectedHandles_CopiesSavedNormsBack()
        {
            var drawing = StandIn.NewDrawing();
            var a = drawing.Model.AddEntity(StandIn.Wall());
            drawing.Model.AddEntity(StandIn.Wall());
            // Saves norm N-1 and the user parameter Захватка on a only, so the collection below
            // must read them back from the drawing.
            NormsLoader.LoadNorms(drawing, Doc(Normed(a.Handle, "N-1", UserParameter("Захватка", "2"))));

            var doc5d = NormsCollector.CollectNorms(drawing, new List<string> { a.Handle });

            var element = Assert.Single(doc5d.Elements);
            Assert.Equal("N-1", Assert.Single(element.Norms).Code);
            Assert.Equal("2", element.Parameters.Single(p => p.IsUserParameter).Value);
        }

        [Fact]
        public void CollectNorms_WithoutThePlatformsParameters_WhenTheVersionIsNotInstalled()
        {
            // The version "not-installed" has no registered install, so the platform's parameter
            // file and the product folders resolve to null, yet collection still works.
            var drawing = new Drawing("model.dwg", "not-installed");
            var a = drawing.Model.AddEntity(StandIn.Wall());

            Assert.Null(ProductUtils.GetCadLibParamsFilePath(drawing));
            Assert.Null(ProductUtils.GetProductAppDataDirectory(drawing, ProductUtils.BIM_STRUCTURE_PRODUCT_NAME));
            Assert.Equal(a.Handle, Assert.Single(NormsCollector.CollectNorms(drawing).Elements).Id);
        }

        [Fact]
        public void DocumentFile_BringsTheModulesNormsIntoTheDrawing()
        {
            var drawing = StandIn.NewDrawing();
            var a = drawing.Model.AddEntity(StandIn.Wall());
            var path = Path.Combine(StandIn.Root, "exchange.xml");
            // SaveDocument returns true on success; the file carries estimate number 3 for a.
            Assert.True(Xml5dInterop.SaveDocument(path, NormsCollector.CollectNorms(drawing, new List<string> { a.Handle }, "3")));
            // The module writes the norms it assigns into the elements of the file.
            var xml = XDocument.Load(path);
            // Adds a norm to the element's Norms node of the file, as the module does before
            // handing the file back.
            xml.Descendants("Element").Single().Element("Norms").Add(new XElement("Norm", new XElement("Code", "N-7"), new XElement("Name", "Кладка")));
            xml.Save(path);

            Assert.True(NormsLoader.LoadNorms(drawing, Xml5dInterop.LoadDocument(path)));

            Assert.Equal(new[] { a.Handle }, NormsSelector.GetEntitiesWithNorms(drawing));
            Assert.NotNull(Sub(a, "Сметные нормы").SubElements.Item("N-7 Кладка"));
            Assert.Equal(new[] { "3" }, NormsSelector.GetEstimateNos(drawing));
        }

        [Fact]
        public void GetProductName_DropsTheKeysPrefix()
        {
            try
            {
                // Both "msPiping" here and "MS…" in the setup lose their two-letter prefix, and a
                // null key gives a null product name.
                StandInHost.SetProductKey("msPiping");
                Assert.Equal("Piping", ProductUtils.GetProductName());
                StandInHost.SetProductKey(null);
                Assert.Null(ProductUtils.GetProductName());
            }
            finally
            {
                // The product key is shared host state, so it is restored for the tests that
                // follow.
                StandInHost.SetProductKey("MS" + ProductUtils.BIM_STRUCTURE_PRODUCT_NAME);
            }
        }

        [Fact]
        public void LoadNorms_WritesNormsAndKeepsTheHandleSets()
        {
            var drawing = StandIn.NewDrawing();
            var wall = StandIn.Wall();
            wall.AddChild("Отделка");
            var a = drawing.Model.AddEntity(wall);
            var b = drawing.Model.AddEntity(StandIn.Wall());
            var c = drawing.Model.AddEntity(StandIn.Wall());
            // Setup: b and c get norms, a is marked newly added, and b's norms are deleted, which
            // puts b into the deleted set.
            NormsLoader.LoadNorms(drawing, Doc(Normed(b.Handle), Normed(c.Handle)));
            NormsCollector.UpdateNewlyAddedElements(drawing, new[] { a.Handle });
            NormsLoader.DeleteNorms(drawing, new HashSet<string> { b.Handle });
            Assert.Equal(new[] { a.Handle }, NormsSelector.GetNewlyAddedElements(drawing));
            Assert.Equal(b.Handle, Assert.Single(NormsSelector.GetDeletedNormsElements(drawing)).Id);

            // "a#1" addresses Отделка, the wall's only child here. FFFFF matches no entity, yet
            // the load still returns true.
            var result = NormsLoader.LoadNorms(drawing, Doc(
                Normed(a.Handle, "N-1", UserParameter(Element.ESTIMATE_NO_PARAMETER_NAME, "5")),
                Normed(a.Handle + "#1", "N-2"),
                Normed(b.Handle),
                Normed("FFFFF")));

            Assert.True(result);
            // Each norm becomes a sub-element named "Code Name" under "Сметные нормы".
            var norm = Sub(a, "Сметные нормы").SubElements.Item("N-1 Разработка грунта").Parameters;
            // The value joins Volume and Unit with a space ("12" and "м3" give "12 м3").
            // Corrections are written as "Code Name". Resources are numbered from 1, with Norm
            // plus Unit as the value and BaseCode plus Name as the comment.
            Assert.Equal("12 м3", norm.Item("5D_NORM_VALUE").Value);
            Assert.Equal("К1 Стеснённость", norm.Item("5D_NORM_CORRECTIONS").Value);
            Assert.Equal(("2.5 чел.-ч", "1-100 Рабочий"), (norm.Item("5D_NORM_RESOURCE_1").Value, norm.Item("5D_NORM_RESOURCE_1").Comment));
            // User parameters are numbered 5D_NORM_PARAM_n, and each parameter's name is kept in
            // its Comment.
            Assert.Equal(Element.ESTIMATE_NO_PARAMETER_NAME, Sub(a, "Сметные нормы").SubElements.Item("Дополнительные параметры").Parameters.Item("5D_NORM_PARAM_1").Comment);
            Assert.NotNull(Sub(a, "Отделка").SubElements.Item("Сметные нормы").SubElements.Item("N-2 Разработка грунта"));
            // The estimate number is taken from the user parameter named
            // Element.ESTIMATE_NO_PARAMETER_NAME.
            Assert.Equal(new[] { "5" }, NormsSelector.GetEstimateNos(drawing));
            Assert.Equal(new[] { a.Handle, b.Handle, c.Handle }, NormsSelector.GetEntitiesWithNorms(drawing).OrderBy(h => h));
            // A successful load empties both the newly added set and the deleted set.
            Assert.Empty(NormsSelector.GetNewlyAddedElements(drawing));
            Assert.Empty(NormsSelector.GetDeletedNormsElements(drawing));

            // An element that comes back without norms loses them.
            NormsLoader.LoadNorms(drawing, Doc(new Element { Id = a.Handle }, new Element { Id = a.Handle + "#1" }));

            Assert.Throws<System.ArgumentException>(() => Sub(a, "Сметные нормы"));
            Assert.Equal(new[] { b.Handle, c.Handle }, NormsSelector.GetEntitiesWithNorms(drawing).OrderBy(h => h));
        }

        [Fact]
        public void DeleteNorms_RemovesTheSelectedThenAll()
        {
            var drawing = StandIn.NewDrawing();
            var a = drawing.Model.AddEntity(StandIn.Wall());
            var b = drawing.Model.AddEntity(StandIn.Wall());
            // DeleteNorms returns false while nothing in the drawing has norms.
            Assert.False(NormsLoader.DeleteNorms(drawing));
            NormsLoader.LoadNorms(drawing, Doc(Normed(a.Handle), Normed(b.Handle)));

            Assert.True(NormsLoader.DeleteNorms(drawing, new HashSet<string> { a.Handle }));
            Assert.Equal(new[] { b.Handle }, NormsSelector.GetEntitiesWithNorms(drawing));
            Assert.Throws<System.ArgumentException>(() => Sub(a, "Сметные нормы"));
            // Deleting norms records the element in the deleted set, which the next load clears.
            Assert.Equal(a.Handle, Assert.Single(NormsSelector.GetDeletedNormsElements(drawing)).Id);

            Assert.True(NormsLoader.DeleteNorms(drawing));
            // The third argument also counts excluded elements, and after deleting everything even
            // that gives nothing.
            Assert.Empty(NormsSelector.GetEntitiesWithNorms(drawing, null, true));
            Assert.Throws<System.ArgumentException>(() => Sub(b, "Сметные нормы"));
        }

        [Fact]
        public void SetExcludedElements_MarksElementsAndBlockReferencesIgnored()
        {
            var drawing = StandIn.NewDrawing();
            var a = drawing.Model.AddEntity(StandIn.Wall());
            drawing.BlockTable.Add("BLK");
            var reference = drawing.Model.AddBlockReference("BLK");
            var plain = drawing.Model.AddEntity();
            // The document metadata is created before any handle set is written into it.
            Metadata5dInterop.GetOrCreateDocumentMetadata(drawing);
            NormsCollector.UpdateNewlyAddedElements(drawing, new[] { a.Handle });
            Assert.Equal(new[] { a.Handle }, NormsSelector.GetNewlyAddedElements(drawing));

            // The plain entity has no BIM element and is not excluded; the call still returns
            // true.
            Assert.True(NormsCollector.SetExcludedElements(drawing, new[] { a.Handle, reference.Handle, plain.Handle }));

            Assert.Equal(new[] { a.Handle, reference.Handle }, NormsSelector.GetExcludedElements(drawing));
            Assert.Empty(NormsSelector.GetEntitiesWithNorms(drawing));
            // Excluded elements drop out of the default query and reappear only when the third
            // argument is true; here those are a and the block reference.
            Assert.Equal(2, NormsSelector.GetEntitiesWithNorms(drawing, null, true).Count());
            // Excluding a also removes it from the newly added set.
            Assert.Empty(NormsSelector.GetNewlyAddedElements(drawing));
        }

        [Fact]
        public void SaveClassifierParameter_IsReadBackAndCollected()
        {
            var drawing = StandIn.NewDrawing();
            var wall = StandIn.Wall();
            var a = drawing.Model.AddEntity(wall);
            var plain = drawing.Model.AddEntity();

            // The plain entity is stored too, while an unknown handle reads back as an empty
            // string in the same position.
            Assert.True(NormsLoader.SaveClassifierParameter(drawing, new List<string> { a.Handle, plain.Handle }, "Набор норм", "NS-1"));

            Assert.Equal(new[] { "NS-1", "NS-1", "" },
                NormsSelector.GetClassifierParameterValues(drawing, new List<string> { a.Handle, plain.Handle, "FFFFF" }));
            // The value lives in a sub-element named "5D: " plus the classifier name, under the
            // parameter 5D_CLASSIFICATION.
            Assert.Equal("NS-1", Sub(a, "5D: Набор норм").Parameters.Item("5D_CLASSIFICATION").Value);
            var element = NormsCollector.CollectNorms(drawing, new List<string> { a.Handle }).Elements.Single();
            // Collection returns the value as a parameter named after the classifier.
            Assert.Equal("NS-1", element.Parameters.Single(p => p.Name == "Набор норм").Value);
        }

        [Fact]
        public void DatabaseEvents_TrackCopiedAndChangedElements()
        {
            var drawing = StandIn.NewDrawing();
            var a = drawing.Model.AddEntity(StandIn.Wall());
            NormsLoader.LoadNorms(drawing, Doc(Normed(a.Handle)));
            // A copy of the object carries its extension dictionary with the norms record.
            var copy = drawing.Model.AddEntity(StandIn.Wall());
            // A copied entity's extension dictionary is reproduced here: its first record, which
            // holds a's norms, is written onto the new wall.
            var record = (XRecord)a.GetExtensionDictionary().Item(0);
            record.GetXRecordData(out var types, out var values);
            copy.GetExtensionDictionary().AddXRecord(record.Name).SetXRecordData(types, values);

            // The first call adds the copy and returns true; the second finds it already recorded
            // and returns false.
            Assert.True(NormsCollector.UpdateNewlyAddedElements(drawing, new[] { copy.Handle }));
            Assert.False(NormsCollector.UpdateNewlyAddedElements(drawing, new[] { copy.Handle }));

            Assert.Equal(new[] { copy.Handle }, NormsSelector.GetNewlyAddedElements(drawing));
            // Because the copy carries a norms record, it is listed among newly added elements
            // with norms and collected with its own handle.
            Assert.Equal(copy.Handle, Assert.Single(NormsSelector.GetNewlyAddedNormsElements(drawing)).Id);
            Assert.Contains(copy.Handle, NormsSelector.GetEntitiesWithNorms(drawing));
            Assert.Equal(copy.Handle, NormsCollector.CollectNorms(drawing, new List<string> { copy.Handle }).Elements.Single().Id);

            // The copy is already in the newly added set, so marking it as changed returns false
            // and adds nothing.
            Assert.False(NormsCollector.SetUpdatedElements(drawing, new[] { copy.Handle }));
            Assert.Empty(NormsSelector.GetChangedNormsElements(drawing));
            Assert.True(NormsCollector.SetUpdatedElements(drawing, new[] { a.Handle }));
            Assert.Equal(new[] { a.Handle }, NormsSelector.GetChangedElements(drawing));
            Assert.Equal(a.Handle, Assert.Single(NormsSelector.GetChangedNormsElements(drawing)).Id);
            // A handle that is already marked as changed returns false.
            Assert.False(NormsCollector.SetUpdatedElements(drawing, new[] { a.Handle }));

            // Reporting the copy as removed takes it out of the newly added set.
            Assert.True(NormsCollector.UpdateRemovedElements(drawing, new[] { copy.Handle }, true));
            Assert.Empty(NormsSelector.GetNewlyAddedElements(drawing));
        }

        [Fact]
        public void GetAllData5d_DescribesElementsForTheFilters()
        {
            var drawing = StandIn.NewDrawing();
            var a = drawing.Model.AddEntity(StandIn.Wall());
            // AEC_ELEMENT_RELELEV_UP gives the beam's level, and with no PART_TYPE or PART_NAME
            // both category and type come back as "Балка".
            var b = drawing.Model.AddEntity(new BimElement("Балка").With("AEC_ELEMENT_RELELEV_UP", "Уровень 2"));
            var plain = drawing.Model.AddEntity();
            drawing.BlockTable.Add("BLK");
            var reference = drawing.Model.AddBlockReference("BLK");
            NormsLoader.LoadNorms(drawing, Doc(Normed(a.Handle, "N-1", UserParameter(Element.ESTIMATE_NO_PARAMETER_NAME, "7"))));
            NormsLoader.SaveClassifierParameter(drawing, new List<string> { b.Handle }, "Набор норм", "NS-2");

            var data = NormsSelector.GetAllData5d(drawing).ToDictionary(d => d.Handle);

            // The plain entity is left out of the filter data, while the block reference is
            // described as "Вхождение блока".
            Assert.Equal(new[] { a.Handle, b.Handle, reference.Handle }, data.Keys);
            // For a, which has norms, the estimate number comes from its user parameter, and
            // category and level come back empty.
            Assert.Equal(("7", "", ""), (data[a.Handle].EstimateNo, data[a.Handle].Category, data[a.Handle].Level));
            Assert.Equal(("Балка", "Балка", "Уровень 2", "NS-2"), (data[b.Handle].Category, data[b.Handle].TypeName, data[b.Handle].Level, data[b.Handle].ClassificatorParameter));
            Assert.Equal("Вхождение блока", data[reference.Handle].Category);
            // The plain entity does appear among elements without norms.
            Assert.Equal(new[] { b.Handle, plain.Handle, reference.Handle }, NormsSelector.GetEntitiesWithoutNorms(drawing));
            // A cancel in the progress window ends the walk, block references included.
            Assert.Throws<OperationCanceledException>(() => NormsSelector.GetAllData5d(drawing, new CancelledProgress()));
        }

        /// <summary>
        /// Every UpdateProgress call throws, so any walk that reports progress stops at its first
        /// step.
        /// </summary>
        private class CancelledProgress : IProgressIndicator
        {
            public int MaxValue { get; set; }
            public string CurrentProcess { get; set; }
            public bool IsCancelled => true;
            public void UpdateProgress() => throw new OperationCanceledException();
            public void UpdateProgress(string currentProcess) => throw new OperationCanceledException();
            public void UpdateCurrentValue() { }
            public void ReportProgress(int value, object state) { }
            public void Finish() { }
        }

        [Fact]
        public void Metadata5dInterop_KeepsMetadataAndSchedules()
        {
            var drawing = StandIn.NewDrawing();
            var metadata = Metadata5dInterop.GetOrCreateDocumentMetadata(drawing);
            metadata.NormBase = "ФСНБ-2022";
            // SaveMetadata and SetSpecsForExport both return true once written; a fresh read
            // returns the same DocumentId and NormBase.
            Assert.True(Metadata5dInterop.SaveMetadata(drawing, metadata));
            Assert.True(Metadata5dInterop.SetSpecsForExport(drawing, new List<SpecificationInfo> { new SpecificationInfo { DisplayName = "Стены" } }));

            var read = Metadata5dInterop.GetOrCreateDocumentMetadata(drawing);

            Assert.Equal((metadata.DocumentId, "ФСНБ-2022"), (read.DocumentId, read.NormBase));
            Assert.Equal("Стены", Assert.Single(Metadata5dInterop.GetSpecsForExport(drawing)).DisplayName);
            // A drawing with no saved schedules gives an empty list, not null.
            Assert.Empty(Metadata5dInterop.GetSpecsForExport(StandIn.NewDrawing()));
        }
    }
}
