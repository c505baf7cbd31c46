/*
 * Builds a 5D Document from the entities of a CAD model, taking either the whole model space or
 * only the objects picked by handle, and optionally adds exported specifications. Both entry
 * points hand an entity sequence and a progress count to RetrieveElements. RetrieveElements fills
 * the header through CreateDocument5d, converts each entity with EntityToElements5d, and only
 * after that loop reads the shared static _levels. It then builds specifications, which use the
 * shared static _parametricElementIds. Each method logs a failure and rethrows it, so the caller
 * still sees the original exception.
 */
using Gektor.Common;
using Gektor.Common.Interfaces;
using Gektor.Common5d.Norms;
using Gektor.Common5d.Norms.Specifications;
using FenroNia.NanoVersionUtils;
using FenroNia.Specifications;
using OdaX;
using Serilog;
using System;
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
                // The model space's own Count becomes the progress total, so the bar matches the
                // number of entities iterated.
                return RetrieveElements(doc, modelSpace.Cast<dynamic>(), modelSpace.Count, progressIndicator);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при сборе информации из модели");
                throw;
            }
        }

        /// <summary>
        /// Each report is converted in turn, and a null result is skipped rather than added. The
        /// progress text is updated once per report, when the indicator is present.
        /// </summary>
        private static List<Specification> CreateSpecifications(
          List<SpecificationInfo> exportSpecs,
          IProgressIndicator progressIndicator)
        {
            List<SpecificationReport> reports = SpecificationsManager.CreateSpecificationReportsFor5d(exportSpecs);
            List<Specification> res = new List<Specification>();
            foreach (SpecificationReport specificationReport in reports)
            {
                if (progressIndicator != null)
                    progressIndicator.UpdateProgress("Выгрузка документа -- " + specificationReport.DisplayName);
                // The converter also receives the class-wide _parametricElementIds collection, so
                // the results depend on what that state holds when this runs.
                List<Specification> collection = SpecificationReportConverter.SpecificationReportToSpecifications5d(specificationReport, _parametricElementIds);
                if (collection != null)
                    res.AddRange(collection);
            }
            return res;
        }

        /// <summary>
        /// Сбор информации о выделенных элементах из модели
        /// </summary>
        /// <param name="doc">Текущий документ</param>
        /// <param name="selectedObjectHandles">Список хэндлов выделенных объектов</param>
        /// <param name="progressIndicator">Индикатор загрузки</param>
        /// <returns>Документ с собранными из модели выделенными элементами и нормативом</returns>
        private static Document RetrieveSelectedElements(
          dynamic doc,
          List<string> selectedObjectHandles,
          IProgressIndicator progressIndicator)
        {
            try
            {
                // Handles are resolved to entities against the given document before anything is
                // collected.
                IEnumerable<object> entities = GetNormsFromAutocadModel(selectedObjectHandles, doc);
                // The progress total here is the number of handles passed in, not the number of
                // entities the lookup returned.
                return RetrieveElements(doc, entities, selectedObjectHandles.Count, progressIndicator);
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
                Document document = CreateDocument5d(doc);
                List<SpecificationInfo> exportSpecs = Metadata5dInterop.GetSpecsForExport(doc);
                // Specification export is switched on only when the document lists at least one
                // specification for export.
                bool specsEnabled = exportSpecs.Any();
                List<Element> normsElems = new List<Element>();
                if (progressIndicator != null)
                {
                    progressIndicator.ReportProgress(0, "Экспорт элементов...");
                    // Each specification adds 10 steps to the total. For example, 200 entities and
                    // 3 specifications give MaxValue = 200 + 3 * 10 = 230.
                    progressIndicator.MaxValue = count;
                    if (specsEnabled)
                        progressIndicator.MaxValue += exportSpecs.Count * 10;
                }
                foreach (dynamic entity in entities)
                {
                    if (progressIndicator != null)
                        progressIndicator.UpdateProgress(null);

                    // The conversion result is dynamic and is added with AddRange, so one entity
                    // can yield several elements; a null result contributes nothing.
                    dynamic element = EntityToElements5d(entity);
                    if (element != null)
                        normsElems.AddRange(element);
                }
                // Levels are assigned only when the shared dictionary has entries; otherwise the
                // document's Levels property is left untouched.
                if (_levels.Any())
                    document.Levels = _levels.Values.ToList();
                document.Elements = normsElems;
                // Specifications are built after the elements are assigned, which keeps that
                // ordering relative to the entity conversion above.
                if (specsEnabled)
                    document.Specifications = CreateSpecifications(exportSpecs, progressIndicator);
                return document;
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
            // The call fetches the document's stored norms metadata, creating it if it does not
            // yet exist; its identifier and dates become the header fields below.
            NormsMetaData documentMetadata = Metadata5dInterop.GetOrCreateDocumentMetadata(doc);
            string creatingApplication = "nanoCAD " + ProductUtils.GetProductName();
            Document document = new Document();
            document.Status = DocumentStatus.Normal;
            // The timestamp uses dots in both the date and the time parts, in the form
            // day.month.year hour.minute.second, and uses local time.
            document.DateTime = DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss");
            document.CreatingApplication = creatingApplication;
            document.FileName = doc.FullName;
            document.Id = documentMetadata.DocumentId;
            // Empty or null metadata strings for the norm base and the two dates are stored as
            // null, so unset and blank values look the same.
            document.NormBase = string.IsNullOrEmpty(documentMetadata.NormBase) ? null : documentMetadata.NormBase;
            document.BaseDate = string.IsNullOrEmpty(documentMetadata.BaseDate) ? null : documentMetadata.BaseDate;
            document.PriceDate = string.IsNullOrEmpty(documentMetadata.PriceDate) ? null : documentMetadata.PriceDate;
            document.Sections = documentMetadata.Sections;

            return document;
        }
    }
}
