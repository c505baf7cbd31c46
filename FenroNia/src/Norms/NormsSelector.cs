/*
 * Reads norms data kept in the CAD document's norms dictionary and in each entity's extension
 * dictionary, and answers selection queries over it. Most queries open the document-level
 * dictionary and read a stored list of entity handles. They resolve each handle to a database
 * object, deserialize every matching XRecord on that object into an Element through XmlSerializer,
 * and filter on flags such as IsIgnored or IsUpdated. The newly added and deleted sets come from
 * separate handle lists and build their Elements from the live element through NormsCollector
 * instead. GetAllData5d walks model space directly and produces at most one Data5D row per entity
 * that has an element or is a block reference. Every query except GetAllData5d is a lazy iterator,
 * so nothing is read until the caller enumerates it.
 */
using Gektor.Common;
using Gektor.Common5d.Norms;

using OdaX;

using Serilog;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using ElementId = System.String;
using Gektor.Common.Interfaces;

namespace FenroNia.Norms
{
    /// <summary>
    /// Stateless helpers; every call re-reads the document, so results reflect the dictionaries at
    /// enumeration time, not at call time.
    /// </summary>
    public static class NormsSelector
    {
        /// <summary>
        /// Yields stored handles whose object resolves and carries at least one norms element that
        /// counts: any element when includeIgnored is true, otherwise only a non-ignored one. A
        /// null inHandles means no filter, while an empty inHandles yields nothing. A missing norms
        /// dictionary yields nothing.
        /// </summary>
        public static IEnumerable<string> GetEntitiesWithNorms(object doc, IEnumerable<string> inHandles = null, bool includeIgnored = false)
        {
            var hndlSelection = inHandles?.ToHashSet();

            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var storedHandles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");

                foreach (var hndl in storedHandles)
                {
                    // With no selection, the null-conditional gives null, and null == false is
                    // false, so nothing is skipped; only a real selection that lacks the handle
                    // skips it.
                    if (hndlSelection?.Contains(hndl) == false)
                    { continue; }

                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var dbObject))
                    {
                        List<Element> elements = GetAllNormsElementsFromEntityDictionary(dbObject);
                        // Any on an empty list is false, so an entity listed in the cache but
                        // holding no readable norms records is not yielded. With two ignored
                        // elements, the entity appears only when includeIgnored is true.
                        if (elements.Any(e => includeIgnored || !e.IsIgnored))
                        {
                            yield return hndl;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields the estimate number of every stored element that has one, ignored elements
        /// included, with no de-duplication. Two entities sharing one number yield it twice.
        /// </summary>
        public static IEnumerable<string> GetEstimateNos(object doc, IEnumerable<string> inHandles = null)
        {
            var hndlSelection = inHandles?.ToHashSet();
            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var storedHandles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");

                foreach (var hndl in storedHandles)
                {
                    if (hndlSelection?.Contains(hndl) == false)
                    { continue; }

                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var dbObject))
                    {
                        List<Element> normsElements = GetAllNormsElementsFromEntityDictionary(dbObject);
                        foreach (var element in normsElements)
                        {
                            if (element.HasEstimateNo)
                            {
                                yield return element.EstimateNo;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the get-or-create call, so enumerating this can add the norms dictionary to the
        /// document. The hard cast throws InvalidCastException if doc is not an AcadDatabase.
        /// </summary>
        public static IEnumerable<string> GetEntitiesWithoutNorms(object doc)
        {
            if (CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var handles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");
                var model = ((AcadDatabase)doc).ModelSpace;

                foreach (AcadEntity entity in model)
                {
                    string hndl = entity.Handle;
                    // Being listed in the handle cache counts as having norms here, even if the
                    // entity's own dictionary holds no readable records.
                    if (!handles.Contains(hndl))
                    { yield return hndl; }
                }
            }
        }

        /// <summary>
        /// Yields handles whose elements are all ignored. All is true for an empty list, so a
        /// resolved object with no readable norms records is also yielded.
        /// </summary>
        public static IEnumerable<string> GetExcludedElements(object doc)
        {
            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var storedHandles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");

                foreach (var hndl in storedHandles)
                {
                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var dbObject))
                    {
                        List<Element> elements = GetAllNormsElementsFromEntityDictionary(dbObject);
                        if (elements.All(e => e.IsIgnored))
                        {
                            yield return hndl;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// An entity is yielded only when every one of its elements is updated. One updated element
        /// out of three is not enough here, and the empty-list rule from All applies as in
        /// GetExcludedElements.
        /// </summary>
        public static IEnumerable<string> GetChangedElements(object doc)
        {
            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var storedHandles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");

                foreach (var hndl in storedHandles)
                {
                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var dbObject))
                    {
                        List<Element> elements = GetAllNormsElementsFromEntityDictionary(dbObject);

                        if (elements.All(e => e.IsUpdated))
                        { yield return hndl; }
                    }
                }
            }
        }

        /// <summary>
        /// Per-element counterpart of GetChangedElements: in the one-of-three case it yields that
        /// single updated element, with no link back to the handle beyond what Element carries.
        /// </summary>
        public static IEnumerable<Element> GetChangedNormsElements(object doc)
        {
            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var storedHandles = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");

                foreach (var hndl in storedHandles)
                {
                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var dbObject))
                    {
                        List<Element> elements = GetAllNormsElementsFromEntityDictionary(dbObject);
                        foreach (var element in elements)
                        {
                            if (element.IsUpdated)
                            { yield return element; }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the separate newly-added handle list. Handles that no longer resolve are dropped,
        /// so an entity added and then erased does not appear.
        /// </summary>
        public static IEnumerable<string> GetNewlyAddedElements(object doc)
        {
            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var addedStored = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsNewlyAddedCash");

                foreach (var hndl in addedStored)
                {
                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var dbObject))
                    {
                        yield return hndl;
                    }
                }
            }
        }

        /// <summary>
        /// Builds each Element fresh from the live element through NormsCollector rather than from
        /// stored XML. Objects that resolve but expose no element are skipped.
        /// </summary>
        public static IEnumerable<Element> GetNewlyAddedNormsElements(object doc)
        {
            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var addedStored = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsNewlyAddedCash");

                foreach (var hndl in addedStored)
                {
                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var addedObj))
                    {
                        if (CommonCadInterop.TryGetElement(addedObj, out dynamic addedElement))
                        {
                            yield return NormsCollector.CreateNormsElement(addedElement, hndl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same path as the newly-added query over the deleted handle list. Only handles that still
        /// resolve in the document produce an Element.
        /// </summary>
        public static IEnumerable<Element> GetDeletedNormsElements(object doc)
        {
            if (CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out var normsDict))
            {
                var deletedStored = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsDeletedCash");

                foreach (var hndl in deletedStored)
                {
                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out var delObj))
                    {
                        if (CommonCadInterop.TryGetElement(delObj, out dynamic delElement))
                        {
                            yield return NormsCollector.CreateNormsElement(delElement, hndl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields exactly one value per input handle, in input order, with an empty string for
        /// unresolved handles or missing classifiers, so positions line up with objectHandles. A
        /// null list throws when enumeration starts.
        /// </summary>
        public static IEnumerable<string> GetClassifierParameterValues(object doc, List<ElementId> objectHandles)
        {
            foreach (var hndl in objectHandles)
            {
                yield return GetClassifierParameterValue(doc, hndl);
            }
        }

        /// <summary>
        /// Maps element parameters by case-insensitive name; within a group the last matching
        /// parameter in iteration order wins. For example, with both PART_TYPE and PART_PIPE_CLASS,
        /// Category ends as whichever comes later.
        /// </summary>
        internal static Data5D GetData5dFromElement(mdsUnitsLib.Element element)
        {
            Data5D data = new Data5D();

            foreach (mdsUnitsLib.parameter p in element.Parameters)
            {
                var paramName = p.Name;
                if (string.Equals(paramName, "LINE_SYSTEM_CLASS", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(paramName, "PART_TYPE", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(paramName, "PART_PIPE_CLASS", StringComparison.InvariantCultureIgnoreCase))
                {
                    data.Category = p.Value;
                }
                else if (string.Equals(paramName, "PART_NAME", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(paramName, "LINE_SYSTEM_TYPE", StringComparison.InvariantCultureIgnoreCase))
                {
                    data.TypeName = p.Value;
                }
                else if (string.Equals(paramName, ParameterExtensions.LEVEL_BASE_PARAM_NAME, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The base level always overwrites. The upper level below only fills Level
                    // while it is still empty, so the base level takes precedence whichever order
                    // the two appear in.
                    data.Level = p.Value;
                }
                else if (string.Equals(paramName, ParameterExtensions.LEVEL_UP_PARAM_NAME, StringComparison.InvariantCultureIgnoreCase)
                    && string.IsNullOrEmpty(data.Level))
                {
                    data.Level = p.Value;
                }
            }

            // Only the first matching parameter in the sub-element is used; the loop breaks after
            // it.
            if (CommonCadInterop.TryGetSubElement(element, "Дополнительные параметры", out var additionalParameters))
            {
                foreach (mdsUnitsLib.parameter p in additionalParameters.Parameters)
                {
                    if (string.Equals(p.Name, "Смета №", StringComparison.InvariantCultureIgnoreCase))
                    {
                        data.EstimateNo = p.Value;
                        break;
                    }
                }
            }

            // The fallbacks run in this order on purpose: with neither type nor category found,
            // TypeName becomes the element name and Category then copies that same name.
            if (string.IsNullOrEmpty(data.TypeName))
                data.TypeName = element.Name;

            if (string.IsNullOrEmpty(data.Category))
                data.Category = data.TypeName;

            return data;
        }

        /// <summary>
        /// Unlike the other queries this is eager and reads model space rather than the handle
        /// cache.
        /// </summary>
        public static List<Data5D> GetAllData5d(object doc, IProgressIndicator progressIndicator = null)
        {
            try
            {
                var result = new List<Data5D>();
                // If doc is not an IAcadDatabase, the as-cast gives null and ModelSpace throws.
                // The outer catch logs it and rethrows.
                var model = (doc as IAcadDatabase).ModelSpace;

                progressIndicator?.ReportProgress(0, "Получение элементов...");
                // MaxValue counts every model-space entity, but progress advances only for
                // entities that pass the filter below, so the bar may stop short of its maximum.
                if (progressIndicator != null)
                    progressIndicator.MaxValue = model.Count;

                foreach (AcadEntity entity in model)
                {
                    // Keeps entities that expose an element or are block references. The element
                    // found here, possibly null, decides the fallback branch below.
                    if (!(CommonCadInterop.TryGetElement(entity, out var ent)
                        || entity is AcadBlockReference)
                        ) continue;

                    try
                    {
                        // A cancellation raised from progress reporting passes the inner filter,
                        // reaches the outer catch, is logged there and rethrown.
                        progressIndicator?.UpdateProgress(null);
                        string classifierParam = GetClassifierParameterValue(entity);
                        // Stored norms data at index 0 takes priority over live parameters, and
                        // nulls become empty strings so every row has non-null text fields.
                        Element element = NormsCollector.GetNormsElementFromEntityDictionary(entity, 0);
                        if (element != null)
                        {

                            result.Add(new Data5D
                            {
                                Handle = entity.Handle,
                                ClassificatorParameter = classifierParam,
                                Category = element.CategoryName ?? string.Empty,
                                TypeName = element.TypeName ?? string.Empty,
                                Level = element.LevelId ?? string.Empty,
                                EstimateNo = element.EstimateNo ?? string.Empty
                            });
                        }
                        else if (ent != null)
                        {
                            // Used only when no stored norms element exists; the classifier and
                            // handle are set afterwards because GetData5dFromElement fills
                            // neither.
                            Data5D data = GetData5dFromElement(ent);
                            data.Handle = entity.Handle;
                            data.ClassificatorParameter = classifierParam;
                            result.Add(data);
                        }
                        else if (entity is AcadBlockReference)
                        {
                            // A block reference with neither stored norms nor an element gets a
                            // fixed label as both category and type, with empty level and
                            // estimate.
                            var noNormData = "Вхождение блока";
                            result.Add(new Data5D
                            {
                                Handle = entity.Handle,
                                ClassificatorParameter = classifierParam,
                                Category = noNormData,
                                TypeName = noNormData,
                                Level = string.Empty,
                                EstimateNo = string.Empty
                            });
                        }
                    }
                    catch(Exception e) when (!(e is OperationCanceledException))
                    {
                        // A failure on one entity is logged and the loop moves on, so the result
                        // may have fewer rows than entities; a cancel ends the whole walk. When
                        // the entity is a block reference with no element, ent is null here and
                        // the handle names it.
                        Log.Error(e, $"Failed to retrieve Data5d for {ent?.Name ?? entity.Handle}");
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка получения данных");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        #region private методы

        /// <summary>
        /// Resolves the handle first; an unresolved handle returns an empty string rather than
        /// throwing.
        /// </summary>
        internal static string GetClassifierParameterValue(dynamic doc, ElementId hndl)
        {
            if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out dynamic ent))
            {
                return GetClassifierParameterValue(ent);
            }
            return string.Empty;
        }

        internal static string GetClassifierParameterValue(AcadObject ent)
        {
            // Each step short-circuits, so a missing dictionary, a missing classifier XRecord or
            // non-string data all give an empty string.
            if (CommonDictionaryInterop.TryGetObjectDictionary(ent, out var dict) 
                && CommonDictionaryInterop.TryGetXRecord(dict, "5d_Classify", out var xrec)
                && CommonDictionaryInterop.TryGetXRecordData(xrec, RecType.String, out var xData) == true
                && xData is string data)
            {
                return data;
            }
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Walks the extension dictionary by index and keeps records whose name contains the norms
        /// marker as a substring, so an entity can hold several. It never returns null: with no
        /// dictionary the list is empty. Records that fail to deserialize are skipped, so the list
        /// can be shorter than the records.
        /// </summary>
        internal static List<Element> GetAllNormsElementsFromEntityDictionary(AcadObject ent)
        {
            List<Element> elements = new List<Element>();
            if (CommonDictionaryInterop.TryGetObjectDictionary(ent, out var dict))
            {
                var count = dict.Count;
                for (int i = 0; i < count; i++)
                {
                    if (CommonDictionaryInterop.TryGetXRecord(dict, i, out var xrec)
                        && xrec.Name.Contains("Gektor_Norms5d")
                        && CommonDictionaryInterop.TryGetXRecordData(xrec, RecType.String, out var xData) == true
                        && xData is string data)
                    {
                        var element = StringToElement5d(data);
                        if (element != null)
                        {
                            elements.Add(element);
                        }
                    }
                }
            }
            return elements;
        }

        /// <summary>
        /// Returns null instead of throwing on any parse failure, null input included, because
        /// StringReader's exception is caught here too. Callers must null-check.
        /// </summary>
        internal static Element StringToElement5d(string elementData)
        {
            try
            {
                // A new serializer is built on every call, once per record read.
                var ser = new XmlSerializer(typeof(Element));

                using (TextReader tr = new StringReader(elementData))
                {
                    return ser.Deserialize(tr) as Element;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка при сериализации элемента");
                return null;
            }
        }
    }
}
