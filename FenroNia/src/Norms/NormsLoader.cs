using Gektor.Common;
using Gektor.Common.Interfaces;
using Gektor.Common5d.Norms;
using mdsUnitsLib;
using OdaX;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Element = Gektor.Common5d.Norms.Element;

namespace FenroNia.Norms
{
    /// <summary>
    /// Writes cost-estimate norms from a 5D document into CAD objects and keeps three handle sets
    /// in the norms dictionary: objects with norms, objects given norms anew, and objects whose
    /// norms were deleted.
    /// </summary>
    public class NormsLoader
    {
        /// <summary>
        /// Выполняет загрузку сметных норм из Document в объекты документа CAD
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="doc5d"></param>
        /// <param name="progressIndicator"></param>
        /// <returns></returns>
        public static bool? LoadNorms(object doc, Document doc5d, IProgressIndicator progressIndicator = null)
        {
            // Stays true when the loop finishes, including when doc5d has no elements; becomes
            // null only when an exception is caught, so callers can tell a failure from success.
            bool? result = true;

            try
            {
                // получение/создание словаря для сметных норм
                if (!CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc,
                    "5D Смета — Сметные нормы", out AcadDictionary gektorDict))
                {
                    // Without the dictionary none of the handle sets can be read or written back,
                    // so loading stops before any object is touched.
                    throw new Exception("Не удалось создать словарь норм");
                }
                // сохранение в документ мета-информации
                SaveMetaData(doc, doc5d);
                // получение из словаря хендлов всех объектов документа, имеющих сметные нормы
                var handlesWithNorms = CommonDictionaryInterop.GetHandlesFromDict(gektorDict, "5dNormsCash");
                // получение из словаря хендлов объектов, которым сметные нормы назначены заново
                var handlesWithNewNorms = CommonDictionaryInterop.GetHandlesFromDict(gektorDict, "5dNormsNewlyAddedCash");
                // получение из словаря хендлов объектов, у которых сметные нормы были удалены
                var handlesDeletedNormsList = CommonDictionaryInterop.GetHandlesFromDict(gektorDict, "5dNormsDeletedCash");

                // Holds handles given norms in this call, so a later element that shares the same
                // object handle without norms does not drop that handle from the norms set.
                HashSet<string> oneModeSelectedHandles = new HashSet<string>(); // хеш с хендлами объектов документа, к которым 5D возвращает сметные нормы именно в текущем сеансе
                // цикл по всем элементам сборки
                foreach (var element5d in doc5d.Elements)
                {
                    // Progress advances once per element, including elements skipped below.
                    progressIndicator?.UpdateProgress();
                    // если у элемента пустой ID
                    if (string.IsNullOrEmpty(element5d.Id))
                    {
                        Log.Error("Элемент с пустым ID");
                        continue;
                    }
                    // разбивка ID на составляющие части
                    // ID CAD элемента - это его handle(шестнадцатеричный номер элемента в документе формата DWG)
                    // остальные части ID, разделённые '#', - хендлы вложенных объектов блока или номер элемента
                    string[] splitId = element5d.Id.Split('#');
                    // Only the first part addresses a drawing object; for an ID such as "1A2F#3",
                    // "1A2F" is the handle and "3" is the element number.
                    var hndl = splitId.First();
                    // если в документе нет элемента под таким id
                    if (!CommonCadInterop.TryGetObjectByHandle(doc, hndl, out dynamic objByHandle))
                    {
                        Log.Error($"В документе отсутствует элемент с ID {element5d.Id}");
                        continue;
                    }
                    // есть в однорежимном кеше - убрать из однорежимного кеша
                    if (handlesWithNewNorms.Contains(hndl))
                    {
                        // An object that received a fresh answer from 5D no longer counts as newly
                        // added or deleted, whether norms were saved or removed for it.
                        handlesWithNewNorms.Remove(hndl);
                    }
                    // есть в однорежимном исключающем кеше - убрать из однорежимного исключающего кеша
                    if (handlesDeletedNormsList.Contains(hndl))
                    {
                        handlesDeletedNormsList.Remove(hndl);
                    }
                        // A block reference keeps every ID part after the handle as its record
                        // key, while any other object uses only a numeric element index.
                        bool isBlkRef = objByHandle is AcadBlockReference;

                    // Stays 0 for an ID with no '#' part or with an unparsable last part, so the
                    // object's default element is used.
                    int elementId = 0;
                    if (splitId.Length > 1)
                    {
                        // Если это не блок, то индекс референс
                        if (isBlkRef == false)
                        {
                            // For "1A2F#x" the parse fails, elementId is left at 0 and only a
                            // warning is logged.
                            if (isBlkRef == false && !int.TryParse(splitId.Last(), out elementId))
                            {
                                Log.Warning("Invalid ElementId");
                            }
                        }
                        
                    }

                    // Norms, user parameters or colors are each enough to store the element; only
                    // an element with none of them has its stored norms removed.
                    if (element5d.HasNorms || element5d.HasUserParams || element5d.HasColors)
                    {
                        // The flag is cleared before serialization, so the saved copy records it
                        // as false.
                        element5d.IsUpdated = false;
                        if (isBlkRef)
                        {
                            SaveNormsToBlockReference(element5d, objByHandle as AcadBlockReference, splitId.Skip(1).ToArray());
                        }
                        else
                        {
                            SaveNormsToEntity(element5d, objByHandle, elementId);
                        }
                            // как обработанный объект добавляем хендел
                        handlesWithNorms.Add(hndl);
                        // и как обработанный на текущем сеансе
                        oneModeSelectedHandles.Add(hndl);
                    }
                    else
                    {
                        if (isBlkRef)
                        {
                            RemoveNormsFromBlockRef(objByHandle, splitId.Skip(1).ToArray());
                        }
                        else
                        {
                            RemoveNormsFromEntity(objByHandle, elementId);
                        }

                        // если в этом сеансе не обработан, то удаляем из кеша сохранения норм
                        if (!oneModeSelectedHandles.Contains(hndl))
                        {
                            // Clearing a handle already filled in this call would drop the record
                            // of an object that still holds norms from another element.
                            handlesWithNorms.Remove(hndl);
                        }
                    }
                }
                // обновление записей в БД документа
                CommonDictionaryInterop.WriteHandlesInDict(gektorDict, "5dNormsCash", handlesWithNorms);
                // The sets are written back only after the whole loop; an exception inside the
                // loop leaves all three stored sets as they were.
                CommonDictionaryInterop.WriteHandlesInDict(gektorDict, "5dNormsNewlyAddedCash", handlesWithNewNorms);
                CommonDictionaryInterop.WriteHandlesInDict(gektorDict, "5dNormsDeletedCash", handlesDeletedNormsList);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при загрузке сметных норм");
                result = null;
            }

            return result;
        }

        #region Classifier Parameters
        /// <summary>
        /// Writes the value to the "5d_Classify" record and to the "5D: Набор норм" sub-element of
        /// every found object; handles not in the drawing are skipped.
        /// </summary>
        public static bool SaveClassifierParameter(object doc, List<string> objectHandles,  string classificationParameterName,
            string classificationParameterValue, IProgressIndicator progressIndicator = null)
        {
            // Reflects only the record write for the last object that reached it; false when the
            // list is empty or no record could be written.
            bool result = false;

            try
            {
                foreach (string hndl in objectHandles)
                {
                    if (CommonCadInterop.TryGetObjectByHandle(doc, hndl, out dynamic acadObject))
                    {
                        if (CommonDictionaryInterop.TryGetOrCreateObjectDictionary((AcadObject)acadObject, out AcadDictionary dict) &&
                            CommonDictionaryInterop.TryGetOrCreateXRecord(dict, "5d_Classify", out AcadXRecord xRecord))
                        {
                            // A null from SetXRecordData is compared to true and counts as false.
                            result = CommonDictionaryInterop.SetXRecordData(xRecord, RecType.String, classificationParameterValue) == true;
                        }
                        if (CommonCadInterop.TryGetElement(acadObject, out dynamic element) )
                        {
                            mdsUnitsLib.Element normsElement = GetOrCreateSubElement(element, "5D: Набор норм");
                            if (normsElement != null)
                            {
                                normsElement.Parameters.SetParameter("5D_CLASSIFICATION", classificationParameterValue, 
                                    classificationParameterName);
                            }
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка установки набора норм");
                // Logs the error and rethrows it, so the caller still sees the failure.
                throw;
            }
        }
        #endregion // of Classifier Parameters

        #region Delete Norm
        /// <summary>
        /// With selectedHandles null every object in the norms set is cleared and the whole norms
        /// dictionary is deleted; otherwise only the listed handles are cleared and the handle sets
        /// are kept up to date.
        /// </summary>
        public static bool DeleteNorms(object doc, HashSet<string> selectedHandles = null, IProgressIndicator progressIndicator = null)
        {
            if (!CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out AcadDictionary gektorDict))
            {
                // A drawing without the norms dictionary has nothing to delete and reports false.
                return false;
            }
            try
            {
                // Получение записей из словаря для сметных норм и для исключающего кеша сохранения норм
                HashSet<string> handlesWithNorms = CommonDictionaryInterop.GetHandlesFromDict(gektorDict, "5dNormsCash");
                // Starts empty, so the loop can add to it even when no deleted-handles set is read
                // below.
                HashSet<string> handlesDeletedNorms = new HashSet<string>();
                if (CommonDictionaryInterop.TryGetXRecord(gektorDict, "5dNormsDeletedCash", 
                    out _))
                {
                    handlesDeletedNorms = CommonDictionaryInterop.GetHandlesFromDict(gektorDict, "5dNormsDeletedCash");
                }

                if (progressIndicator != null)
                {
                    // Adds to the existing maximum instead of replacing it, so the step fits into
                    // a larger running total.
                    progressIndicator.MaxValue += handlesWithNorms.Count();
                    progressIndicator.CurrentProcess = "Удаление существующих сметных норм";
                }

                foreach (string hndl in handlesWithNorms)
                {
                    // если заданы входные особенные хендлы и в нем же есть хендл из списка сметных норм или если входящий хендл не задан
                    // и если найдется в БД CAD этот объект по хендлу
                    if ((selectedHandles?.Contains(hndl) != false) && CommonCadInterop.TryGetObjectByHandle(doc, hndl, out dynamic acadObject))
                    {
                        if (RemoveNormsFromEntity(acadObject))
                        {
                            // Only objects that actually lost a record are recorded as deleted.
                            handlesDeletedNorms.Add(hndl);
                        }
                    }

                    progressIndicator?.UpdateProgress();
                }
                // Если входящий хендл задан (то есть, что только это удалили) то записываем его в исключающий кеш
                if (selectedHandles != null)
                {
                    // запись хендла удаленного объекта в список удаленных сметных норм
                    CommonDictionaryInterop.WriteHandlesInDict(gektorDict, "5dNormsDeletedCash", handlesDeletedNorms);
                    // удаление хендла удаленного объекта из списка сметных норм
                    handlesWithNorms.RemoveWhere(hndl => selectedHandles.Contains(hndl));
                    // если после удаления устранения норм из хешкеша все еще есть сметные нормы, то их сохраняем в хешкеш
                    if (handlesWithNorms.Any())
                    {
                        // The result of this write becomes the method's result.
                        return CommonDictionaryInterop.WriteHandlesInDict(gektorDict, "5dNormsCash", handlesWithNorms);
                    }
                    // если же никаких позиций сметы в рамках сметного документа нет, то удаляем хешкеш сметы из БД
                    else
                    {
                        // Once no object keeps norms, the whole norms dictionary is removed,
                        // including the deleted-handles set written just above.
                        return CommonDictionaryInterop.TryDeleteDictionary(gektorDict);
                    }
                }
                // иначе - если входной хендл не задан, то все записи словаря по сметным нормам удаляются
                else
                {
                    return CommonDictionaryInterop.TryDeleteDictionary(gektorDict);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка удаления сметных норм");
                // Logs the error and rethrows it, so the caller still sees the failure.
                throw;
            }
        }
        #endregion //Delete Norm




        #region private
        /// <summary>
        /// Сохранение в документ мета-информации
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="doc5d"></param>
        private static bool SaveMetaData(dynamic doc, Document doc5d)
        {
            // создаем ссылку на нужный объект документа
            NormsMetaData normsInfo = Metadata5dInterop.GetOrCreateDocumentMetadata(doc);

            // Empty strings are stored as null, so blank source values are kept as absent.
            normsInfo.NormBase = string.IsNullOrEmpty(doc5d.NormBase) ? null : doc5d.NormBase;
            normsInfo.BaseDate = string.IsNullOrEmpty(doc5d.BaseDate) ? null : doc5d.BaseDate;
            normsInfo.PriceDate = string.IsNullOrEmpty(doc5d.PriceDate) ? null : doc5d.PriceDate;
            // Sections are taken as they are, without the empty check used for the other fields.
            normsInfo.Sections = doc5d.Sections;
                
            return Metadata5dInterop.SaveMetadata(doc, normsInfo);
        }
        /// <summary>
        /// Сохранение сметы в блоке
        /// </summary>
        /// <param name="element5d"></param>
        /// <param name="blkRef"></param>
        /// <param name="splitId"></param>
        /// <returns></returns>
        public static bool SaveNormsToBlockReference(Element element5d, AcadBlockReference blkRef, string[] splitId)
        {
            // A null from a failed serialization is still passed on to be stored.
            string element5dStr = Element5dToString(element5d);
            return SaveToBlockRefDictionary(blkRef, element5dStr, splitId);

        }
        /// <summary>
        /// Сохранение в объекте
        /// </summary>
        /// <param name="element5d"></param>
        /// <param name="ent"></param>
        /// <param name="elementId"></param>
        /// <returns></returns>
        public static bool SaveNormsToEntity(Element element5d, AcadObject ent, int elementId)
        {
            // elementId 0 comes from IDs with no numeric part.
            if (!CommonCadInterop.TryGetElement(ent, elementId, out dynamic element))    
            {
                Log.Error($"Не удалось получить элемент с ID {elementId} ({element5d.Id})");
                return false;
            }

            // Old norms are removed before the sub-element is fetched again, so the object keeps
            // only this call's norms and none left from earlier loads.
            mdsUnitsLib.Element rootElement = element as mdsUnitsLib.Element;
            // удаление прежних сметных норм элемента
            RemoveSubElement(rootElement, "Сметные нормы");
            // получение/создание элемента нормы
            mdsUnitsLib.Element normsElement = GetOrCreateSubElement(rootElement, "Сметные нормы");
            if (normsElement == null)
            {
                return false;
            }

            foreach (var norm in element5d.Norms)
            {
                // получение/создание элемента, отвечающего за норму
                mdsUnitsLib.Element normsElementInfo = GetOrCreateSubElement(normsElement, norm.Code + " " + norm.Name);

                // Norms of an ignored element still get their named sub-elements, but with no
                // parameters.
                if (element5d.IsIgnored == false)
                {
                    normsElementInfo.Parameters.SetParameter("5D_NORM_TYPE", norm.NormType, "Часть");
                    normsElementInfo.Parameters.SetParameter("5D_NORM_FORMULA", norm.Formula, "Формула");
                    normsElementInfo.Parameters.SetParameter("5D_NORM_VALUE", norm.Volume + " " + norm.Unit, "Объём работ");

                    if (norm.HasCorrection == true)
                    {
                        normsElementInfo.Parameters.SetParameter("5D_NORM_CORRECTIONS", norm.GetCorrectionString(), "Поправка");
                    }
                    if (norm.HasResources == true)
                    {
                        int resourceIndex = 0;
                        foreach (var res in norm.Resources)
                        {
                            // Falls back to the base code when the code is blank.
                            string resourceCode = string.IsNullOrWhiteSpace(res.Code) ? res.BaseCode : res.Code;
                            // Elements that need a calculated value show Fnorm instead of Norm.
                            string resourceColumn = res.MustHaveCalculatedValue ? res.Fnorm : res.Norm;
                            // Numbering starts at 1 and follows the order of the resources, so the
                            // first is "5D_NORM_RESOURCE_1".
                            normsElementInfo.Parameters.SetParameter(string.Format("5D_NORM_RESOURCE_{0}", ++resourceIndex),
                                resourceColumn + " " + res.Unit, resourceCode + " " + res.Name);
                        }
                    }
                }
            }
            // параметры ручного добавления
            if (element5d.HasUserParams || element5d.HasEstimateNo)
            {
                // получение элемента блока параметров элемента 
                mdsUnitsLib.Element subElements = GetSubElement(normsElement, "Дополнительные параметры");
                // The block is dropped and built again, so parameters from an earlier load do not
                // stay next to the new ones.
                if (subElements != null)
                {
                    // Удаление элемента внутри точного блока нормы 
                    normsElement.SubElements.Remove("Дополнительные параметры");
                }
                // создание элемента блока параметров нормы
                subElements = normsElement.AddChild("Дополнительные параметры");
                // запись параметров в словарь параметров нормы
                var userParameters = element5d.Parameters.Where(par => par.IsUserParameter);
                // Parameters are numbered from 1 in the order of the user parameters only;
                // parameters that are not user parameters take no number.
                int index = 0;
                foreach (var par in userParameters)
                {
                    subElements.Parameters.SetParameter(string.Format("5D_NORM_PARAM_{0}", ++index),
                        par.Value + " " + par.Unit, par.Name, par.Type);
                }
            }

            // The complete element is stored as XML next to the sub-elements.
            string elementData = Element5dToString(element5d);

            return SaveToEntityDictionary(ent, elementData, elementId);

        }
        /// <summary>
        /// Получение подэлемента
        /// </summary>
        /// <param name="rootElement"></param>
        /// <param name="subElementName"></param>
        /// <returns></returns>
        private static mdsUnitsLib.Element GetSubElement(mdsUnitsLib.Element rootElement, string subElementName)
        {
            try
            {
                // A missing name makes Item throw, which is turned into null below.
                return rootElement.SubElements.Item(subElementName);
            }
            catch
            {
                // иначе считаем, что его нет и закончили
                return null;
            }
        }
        /// <summary>
        /// Получение/создание подэлемента
        /// </summary>
        /// <param name="rootElement">Корневой элемент(которой может быть как объект, так и вставка блока)</param>
        /// <param name="subElementName">Имя подэлемента</param>
        /// <returns></returns>
        private static mdsUnitsLib.Element GetOrCreateSubElement(mdsUnitsLib.Element rootElement, string subElementName)
        {
            // Пытаемся достать подэлемент - если он есть, то возвращаем его
            var element = GetSubElement(rootElement, subElementName);
            // если его нет - создаем его
            if (element == null)
            {
                // Returns the new child, so callers can fill it at once.
                return rootElement.AddChild(subElementName);
            }
            // если есть - вернули его 
            return element;
        }
        /// <summary>
        /// Удаление подэлемента
        /// </summary>
        /// <param name="rootElement"></param>
        /// <param name="subElementName"></param>
        /// <returns></returns>
        private static bool RemoveSubElement(mdsUnitsLib.Element rootElement, string subElementName)
        {
            // Removing a name that does not exist counts as a failure, not an error.
            try
            { 
                rootElement.SubElements.Remove(subElementName);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Сохранение информации норм в словарь Объекта CAD 
        /// </summary>
        /// <param name="ent"></param>
        /// <param name="elementData"></param>
        /// <param name="elementId"></param>
        /// <returns></returns>
        private static bool SaveToEntityDictionary(AcadObject ent, string elementData, int elementId)
        {
            bool? success = null;
            string recordName;
            if (CommonDictionaryInterop.TryGetOrCreateObjectDictionary(ent, out AcadDictionary dict))
            {
                // производим запись в СAD-словарь параметров материала и сметы
                // формируем имя имя словарной записи в cad словаре объекта
                recordName = CommonDictionaryInterop.GetNormsRecordName(elementId);
                if (CommonDictionaryInterop.TryGetOrCreateXRecord(dict, recordName, out AcadXRecord xRecord))
                {
                    success = CommonDictionaryInterop.SetXRecordData(xRecord, RecType.String, elementData);
                }
            }

            // False unless the write ran and returned true.
            return success.GetValueOrDefault();
        }
        /// <summary>
        /// Сохранение информации норм в словарь Объекта CAD
        /// </summary>
        /// <param name="blkRef"></param>
        /// <param name="elementData"></param>
        /// <param name="splitId"></param>
        /// <returns></returns>
        private static bool SaveToBlockRefDictionary(AcadBlockReference blkRef, string elementData, string[] splitId)
        {
            bool? success = null;
            string recordName;
            if (CommonDictionaryInterop.TryGetOrCreateObjectDictionary(blkRef, out AcadDictionary dict))
            {
                // производим запись в СAD-словарь параметров материала и сметы
                // формируем имя имя словарной записи в cad словаре объекта
                recordName = CommonDictionaryInterop.GetNormsRecordName(splitId);
                if (CommonDictionaryInterop.TryGetOrCreateXRecord(dict, recordName, out AcadXRecord xRecord))
                {
                    success = CommonDictionaryInterop.SetXRecordData(xRecord, RecType.String, elementData);
                }
            }

            // False unless the write ran and returned true.
            return success.GetValueOrDefault();
        }

        /// <summary>
        /// Returns null when serialization fails, after the error is logged.
        /// </summary>
        private static string Element5dToString(Element element5d)
        {
            // сериализуем объект
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Element));
                using (StringWriter sw = new StringWriter())
                {
                    serializer.Serialize(sw, element5d);
                    return sw.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при сериализации элемента");
                return null;
            }
        }

        /// <summary>
        /// Clears every norms record and the classifier record from the object dictionary, and the
        /// "Сметные нормы" sub-element of each element found; true only when at least one record
        /// was deleted.
        /// </summary>
        private static bool RemoveNormsFromEntity(AcadObject ent)
        {
            bool removed = false;

            // обьявление списка индексов сметных норм объекта
            var elementIds = new List<int>();
            // если словарь определяем
            if (CommonDictionaryInterop.TryGetObjectDictionary(ent, out AcadDictionary dict))
            {
                // создание списка имен записей объекта в словаре
                var recNames = new List<string>();

                // Names are collected first and deleted after the loop, so the indexes stay valid
                // while they are read.
                var count = dict.Count;
                // в этом цикле мы получили имена записей сметных норм в списке recNames 
                // и индексы (присоединяемых описаний сметных норм) для удаления записей 
                // в параллельно существующих записях объекта в видоизменяемом списке elementIds
                for (int i = 0; i < count; i++)
                {
                    if (CommonDictionaryInterop.TryGetXRecord(dict, i, out AcadXRecord xRecord))
                    {
                        if (xRecord.Name.Contains("Gektor_Norms5d"))
                        {
                            // A name whose last '_' part is not a number gives id 0, the default
                            // element.
                            _ = int.TryParse(xRecord.Name.Split('_').Last(), out int id);
                            elementIds.Add(id);
                            recNames.Add(xRecord.Name);
                        }
                        else if (xRecord.Name.Contains("5d_Classify"))
                        {
                            recNames.Add(xRecord.Name);
                            // найдем элемент
                            if (CommonCadInterop.TryGetElement(ent, out dynamic element5dParameter))
                            {
                                mdsUnitsLib.Element normsElement = CommonCadInterop.FindSubElement(element5dParameter, "5D: Набор норм");
                                if (normsElement != null)
                                {
                                    // The classifier set's own element gets its norms removed too.
                                    elementIds.Add(normsElement.ElementId);
                                }
                            }
                        }
                    }
                }
                // в этом цикле мы удаляем записи нормы из записей объекта в словаре CAD объекта
                foreach (string recName in recNames)
                {
                    if (CommonDictionaryInterop.TryDeleteXRecord(dict, recName))
                    {
                        removed = true;
                    }
                }
            }
            // в этом цикле мы удаляем наборы норм у объекта, если они были, из BIM`овских элементов конструктива
            foreach (int id in elementIds)
            {
                if (CommonCadInterop.TryGetElement(ent, id, out dynamic element))
                {
                    // Failed sub-element removals are ignored and do not change the result.
                    RemoveSubElement(element, "Сметные нормы");
                }
            }
            
            return removed;
        }

        /// <summary>
        /// Removes the sub-element and the record for one element index; either is skipped when it
        /// cannot be found.
        /// </summary>
        private static void RemoveNormsFromEntity(AcadObject ent, int elementId)
        {
            if (CommonCadInterop.TryGetElement(ent, elementId, out dynamic element))
            {
                RemoveSubElement(element, "Сметные нормы");
            }
            if (CommonDictionaryInterop.TryGetObjectDictionary(ent, out AcadDictionary dict))
            {
                string recordName = CommonDictionaryInterop.GetNormsRecordName(elementId);
                CommonDictionaryInterop.TryDeleteXRecord(dict, recordName);
            }
        }
        /// <summary>
        /// Only the dictionary record is removed here; the block reference gets no sub-element
        /// change.
        /// </summary>
        private static void RemoveNormsFromBlockRef(AcadBlockReference blkRef, string[] splitId)
        {
            if (CommonDictionaryInterop.TryGetObjectDictionary(blkRef, out AcadDictionary dict))
            {
                string recordName = CommonDictionaryInterop.GetNormsRecordName(splitId);
                CommonDictionaryInterop.TryDeleteXRecord(dict, recordName);
            }
        }

        #endregion
    }
}
