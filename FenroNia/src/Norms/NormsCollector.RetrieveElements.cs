using Gektor.Common;
using Gektor.Common.Interfaces;
using Gektor.Common5d.Norms;
using Gektor.Common5d.Norms.Specifications;
using FenroNia.NanoVersionUtils;
using FenroNia.Specifications;
using OdaX;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FenroNia.Norms
{
    public partial class NormsCollector
    {
        /// <summary>
        /// Сбор информации из модели
        /// </summary>
        /// <param name="doc">Текущий документ</param>
        /// <param name="progressIndicator">Индикатор загрузки</param>
        /// <returns>Документ с собранными из модели элементами и нормативом</returns>
        private static Document RetrieveAllElements(dynamic doc, IProgressIndicator progressIndicator)
        {
            try
            {
                AcadModelSpace modelSpace = doc.ModelSpace;
                // The model space is passed in full, and its Count sets the progress range.
                Document document = FenroNia.Norms.NormsCollector.RetrieveElements(doc, Enumerable.Cast<dynamic>((IEnumerable)modelSpace), modelSpace.Count, progressIndicator);
                return document;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при сборе информации из модели");
                // The exception is rethrown after logging, so callers still see the failure with
                // its original stack.
                throw;
            }
        }

        private static List<Specification> CreateSpecifications(
          List<SpecificationInfo> exportSpecs,
          IProgressIndicator progressIndicator)
        {
            // One progress message is shown per report, using its display name.
            List<SpecificationReport> reports = SpecificationsManager.CreateSpecificationReportsFor5d(exportSpecs);
            List<Specification> res = new List<Specification>();
            foreach (SpecificationReport specificationReport in reports)
            {
                if (progressIndicator != null)
                    progressIndicator.UpdateProgress("Выгрузка документа -- " + specificationReport.DisplayName);
                // Reports are converted against the ids in _parametricElementIds; a null result
                // adds nothing to the list.
                List<Specification> collection = SpecificationReportConverter.SpecificationReportToSpecifications5d(specificationReport, FenroNia.Norms.NormsCollector._parametricElementIds);
                if (collection != null)
                    res.AddRange((IEnumerable<Specification>)collection);
            }
            return res;
        }

        /// <summary>
        /// Сбор информации о выделенных элементах из модели
        /// </summary>
        /// <param name="doc">Текущий документ</param>
        /// <param name="selecteObjectHandles">Список хэндлов выделенных объектов</param>
        /// <param name="progressIndicator">Индикатор загрузки</param>
        /// <returns>Документ с собранными из модели выделенными элементами и нормативом</returns>
        private static Document RetrieveSelectedElements(
          dynamic doc,
          List<string> selecteObjectHandles,
          IProgressIndicator progressIndicator)
        {
            try
            {
                IEnumerable<object> entities = FenroNia.Norms.NormsCollector.GetNormsFromAutocadModel(selecteObjectHandles, doc);
                // The progress range comes from the handle count, not from how many entities the
                // handles resolve to.
                Document document = FenroNia.Norms.NormsCollector.RetrieveElements(doc, entities, selecteObjectHandles.Count, progressIndicator);
                return document;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при сборе информации из модели");
                throw;
            }
        }

        private static Document RetrieveElements(
          dynamic doc,
          IEnumerable<dynamic> entities,
          int count,
          IProgressIndicator progressIndicator)
        {
            try
            {
                Document document1 = FenroNia.Norms.NormsCollector.CreateDocument5d(doc);
                List<SpecificationInfo> exportSpecs = Metadata5dInterop.GetSpecsForExport(doc);
                bool specsEnabled = exportSpecs.Any<SpecificationInfo>();
                List<Element> normsElems = new List<Element>();
                if (progressIndicator != null)
                {
                    progressIndicator.ReportProgress(0, (object)"Экспорт элементов...");
                    // Each entity takes one progress step and each exported specification is
                    // budgeted ten more, e.g. 200 entities and 3 specifications give a maximum of
                    // 230.
                    progressIndicator.MaxValue = count;
                    if (specsEnabled)
                        progressIndicator.MaxValue += exportSpecs.Count * 10;
                }
                foreach (dynamic entity in entities)
                {
                    // Progress advances once per entity before conversion, so a failing entity has
                    // still counted.
                    if (progressIndicator != null)
                        progressIndicator.UpdateProgress((string)null);

                    // A single entity may yield several elements or none; a null result is
                    // skipped.
                    dynamic element = FenroNia.Norms.NormsCollector.EntityToElements5d(entity);
                    if (element != null)
                        normsElems.AddRange(element);
                }
                // Levels are assigned only when at least one was collected, so an empty level set
                // leaves the document's Levels as the Document type initialises it rather than an
                // empty list.
                if (Enumerable.Any<KeyValuePair<string, Level>>((IEnumerable<KeyValuePair<string, Level>>)FenroNia.Norms.NormsCollector._levels))
                    document1.Levels = Enumerable.ToList<Level>((IEnumerable<Level>)FenroNia.Norms.NormsCollector._levels.Values);
                document1.Elements = normsElems;
                // Specifications are built only after all entities are converted, because each
                // report is matched against _parametricElementIds, which entity conversion is
                // expected to fill.
                if (specsEnabled)
                    document1.Specifications = FenroNia.Norms.NormsCollector.CreateSpecifications(exportSpecs, progressIndicator);
                return document1;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при сборе информации из модели");
                throw;
            }
        }

        /// <summary>
        /// Создание документа 5D для сбора в него элементов
        /// </summary>
        /// <param name="doc">Текущий документ</param>
        /// <returns>Документ 5D с заполненной информацией о текущем нанокаде и проекте</returns>
        private static Document CreateDocument5d(dynamic doc)
        {
            NormsMetaData documentMetadata = Metadata5dInterop.GetOrCreateDocumentMetadata(doc);
            string creatingApplication = "nanoCAD " + ProductUtils.GetProductName();
            Document document1 = new Document();
            document1.Status = DocumentStatus.Normal;
            // The timestamp uses dots as time separators and the local clock, e.g. 05.03.2024
            // 14.07.09.
            document1.DateTime = DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss");
            document1.CreatingApplication = creatingApplication;
            document1.FileName = (string)doc.FullName;
            document1.Id = documentMetadata.DocumentId;
            // Empty metadata strings become null so the document never carries an empty norm base,
            // base date or price date.
            document1.NormBase = string.IsNullOrEmpty(documentMetadata.NormBase) ? null : documentMetadata.NormBase;
            document1.BaseDate = string.IsNullOrEmpty(documentMetadata.BaseDate) ? null : documentMetadata.BaseDate;
            document1.PriceDate = string.IsNullOrEmpty(documentMetadata.PriceDate) ? null : documentMetadata.PriceDate;
            document1.Sections = documentMetadata.Sections;

            return document1;
        }
    }
}
