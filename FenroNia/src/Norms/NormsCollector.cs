/*
 * Gathers element data from a CAD document into a norms Document for the norm-matching service,
 * and marks chosen elements as excluded from estimate calculations. CollectNorms clears shared
 * static caches and stores the estimate number and classification parameter name in static fields.
 * It then reloads the CAD-library and product parameter dictionaries from the project's files and
 * passes control to either selected-element or whole-model retrieval. SetExcludedElements writes
 * an ignored flag into each element's stored norms data and keeps two handle lists in a document
 * dictionary in step. Because this state lives in static fields, overlapping calls would share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Gektor.Common;
using Gektor.Common.Interfaces;
using Gektor.Common5d;
using Gektor.Common5d.Norms;
using FenroNia.NanoVersionUtils;
using OdaX;
using Serilog;
using Document = Gektor.Common5d.Norms.Document;

namespace FenroNia.Norms
{
    public partial class NormsCollector
    {
        #region Fields

        /// <summary>
        /// Estimate number for the current CollectNorms call; it is set on entry and reset to null
        /// in finally, so it only holds a value while collection runs.
        /// </summary>
        private static string _estimateNo;

        /// <summary>
        /// Read from settings at the start of every CollectNorms call.
        /// </summary>
        private static string _classificationParameterName;

        #endregion


        #region Methods

        #region Public

        /// <summary>
        /// Собрать инфоромацию из информационной модели в формате, необходимом для передачи
        /// в сервис подбора норм.
        /// </summary>
        /// <param name="doc">Документ/проект в котором ищутся объекты для сбора норм.</param>
        /// <param name="selectedObjectHandles">Необязательный параметр. Если указан - информация собирается только для выделенных объектов.</param>
        /// <param name="progressIndicator">Объект, копонент которго используется для прогрессбара операции</param>
        /// <returns>Структура в формата норм.</returns>
        public static Document CollectNorms(object doc, List<string> selectedObjectHandles = null,
                                            string estimateNo = null, IProgressIndicator progressIndicator = null)
        {
            // Any exception during loading or retrieval is logged and becomes a null result, so
            // callers must check for null.
            try
            {
                // Caches from an earlier call are emptied first, so parameter types, levels and
                // parametric ids from another run do not carry over.
                _knownParameterTypesAndUnits.Clear();
                _levels.Clear();
                _parametricElementIds.Clear();

                _estimateNo = estimateNo;
                _classificationParameterName = SettingsInterop.GetClassificationParameterName();

                #region Загрузки параметров нано продукта из 5d_productParams.json для данного прокета

                // Необходимо загрузить все параметры для блоков. Почему загружаем для проекта, а не всей инсталляции -
                // потому что может быть несколько версий нано, которые имеют различные наборы параметров.
                ParameterExtensions.ParamCadLib.Clear();
                // Both dictionaries are emptied before loading; if a file is absent, its
                // dictionary stays empty instead of keeping another project's parameters.
                ParameterExtensions.ParamProduct.Clear();

                var cadLibParamsPath = ProductUtils.GetCadLibParamsFilePath(doc);
                if (File.Exists(cadLibParamsPath))
                {
                    // ToDictionary throws if two parameters share a Name; the exception reaches
                    // the catch, and the whole call returns null.
                    ParameterExtensions.ParamCadLib = ParamsFromFile(cadLibParamsPath).ToDictionary(p => p.Name) ??
                                                      new Dictionary<string, ParameterNanoDto>();
                }

                var paramsPath = ProductUtils.GetProductParamsFilePath(doc, ProductUtils.GetProductName());
                if (File.Exists(paramsPath))
                {
                    ParameterExtensions.ParamProduct = ParamsFromFile(paramsPath).ToDictionary(p => p.Name) ??
                                                       new Dictionary<string, ParameterNanoDto>();
                }

                #endregion

                // Если задан список хэндлов элементов - только их и возвращаем в первую очередь
                if (selectedObjectHandles != null)
                {
                    // A non-null but empty list still takes this path and does not fall back to
                    // collecting the whole model.
                    return RetrieveSelectedElements(doc, selectedObjectHandles, progressIndicator);
                }

                return RetrieveAllElements(doc, progressIndicator);
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка при сборе информации из модели");
                return null;
            }
            finally
            {
                // Runs whether retrieval returned or threw, so the next call does not see this
                // call's parameter cache or estimate number.
                _knownParameterTypesAndUnits.Clear();
                _estimateNo = null;
            }
        }

        /// <summary>
        /// Исключить элементы из сметных расчётов
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="handles"></param>
        /// <returns></returns>
        public static bool SetExcludedElements(dynamic doc, IEnumerable<string> handles)
        {
            // Becomes true once any element is marked, even if its handle was already in the
            // excluded list.
            bool isSaved = false;

            if (!CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(
                    doc,
                    "5D Смета — Сметные нормы",
                    out AcadDictionary normsDict))
            {
                // Thrown before the try block, so this failure is not logged by this method.
                throw new Exception("Не удалось создать словарь норм");
            }
            
            HashSet<string> excludedHandles;
            int startExcludedCount;
            HashSet<string> newlyAddedHandles;
            int startAddedCount;

            try
            {
                // Handles of excluded elements, and handles of elements listed as newly added; an
                // excluded handle is removed from the second set.
                excludedHandles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");
                startExcludedCount = excludedHandles.Count;
                newlyAddedHandles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsNewlyAddedCash");
                startAddedCount = newlyAddedHandles.Count;


                foreach (var handle in handles)
                {
                    // Handles that do not resolve, or that resolve to something other than an
                    // element or block reference, are skipped silently.
                    if (CommonCadInterop.TryGetObjectByHandle(doc, handle, out dynamic entity))
                    {
                        if (CommonCadInterop.TryGetElement(entity, out dynamic cadElement) || entity is OdaX.AcadBlockReference)
                        {
                            // Norms data already stored on the entity is reused so its other
                            // content is kept; only when none exists is a new element built from
                            // the block reference or the CAD element.
                            Element normsElement = NormsCollector.GetNormsElementFromEntityDictionary(entity, 0)
                                                    ?? (entity is OdaX.AcadBlockReference blockRef
                                                        ? CreateBlockReferenceElement(blockRef)
                                                        : CreateNormsElement(cadElement, handle));

                            if (normsElement is not null)
                            {
                                normsElement.SetAsIgnoredElement();

                                // Block references and other entities are saved back through
                                // different loader methods.
                                if (entity is OdaX.AcadBlockReference bref)
                                {
                                    NormsLoader.SaveNormsToBlockReference(normsElement, bref, Array.Empty<string>());
                                }
                                else
                                {
                                    NormsLoader.SaveNormsToEntity(normsElement, entity, 0);
                                }

                                if (!excludedHandles.Contains(handle))
                                {
                                    excludedHandles.Add(handle);
                                }
                                if (newlyAddedHandles.Contains(handle))
                                {
                                    newlyAddedHandles.Remove(handle);
                                }
                                isSaved = true;
                            }
                        }
                    }
                }
                // Within the loop the excluded set only grows and the newly added set only
                // shrinks, so a changed count means the contents changed; an unchanged set is not
                // rewritten.
                if (excludedHandles.Count != startExcludedCount)
                {
                    CommonDictionaryInterop.WriteHandlesInDict(normsDict, "5dNormsCash", excludedHandles);
                }
                if (newlyAddedHandles.Count != startAddedCount)
                {
                    CommonDictionaryInterop.WriteHandlesInDict(normsDict, "5dNormsNewlyAddedCash", newlyAddedHandles);
                }

            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка исключения элементов из сметных расчётов");
                // The error is logged and then rethrown, whereas CollectNorms swallows errors and
                // returns null.
                throw;
            }

            return isSaved;
        }
        #endregion

        #endregion
    }
}
