/*
 * Keeps two handle lists in the drawing's "5D Смета — Сметные нормы" dictionary in step with
 * object add and erase events. For each new handle it reads the norms elements stored on the
 * entity and rebases their Id and ParentId onto that handle; the part before the first '#' is
 * replaced. It then saves the elements back to the block reference or entity. Every handle it
 * processes goes into the "newly added" list, and handles that carried elements also go into the
 * main list. On erase, handles are only removed from the "newly added" list.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Gektor.Common5d.Norms;
using OdaX;

namespace FenroNia.Norms;

public partial class NormsCollector
{
    /// <summary>
    /// Собирает новые элементы сметных нормативов 5D на чертеже — при события добавления новых объектов
    /// </summary>
    /// <param name="doc">Документ AutoCAD.</param>
    /// <param name="handles">Добавленные хендлы целевых объектов AutoCAD.</param>
    /// <returns>Выполнена ли запись новой информации в чертеж.</returns>
    public static bool UpdateNewlyAddedElements(dynamic doc, IEnumerable<string> handles)
    {
        var dirty = false;
        if (!CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out AcadDictionary? normsDict))
            return dirty;

        // The starting count lets the method return without writing when no handle in this call
        // was new.
        var normNewCash = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsNewlyAddedCash");
        var startCount = normNewCash.Count;

        var normCash = new List<string>();
        try
        {
            foreach (var handle in handles)
            {
                // Handles already in the newly-added list are skipped, so a repeated event does
                // not save the same norms twice.
                if (normNewCash.Contains(handle)) continue;
                if (!CommonCadInterop.TryGetObjectByHandle(doc, handle, out dynamic ent)) continue;
                // Only objects that resolve as an element or are block references are processed;
                // anything else is skipped and not recorded.
                if (!CommonCadInterop.TryGetElement(ent, out dynamic _) && !(ent is AcadBlockReference)) continue;

                List<Element> elements = NormsSelector.GetAllNormsElementsFromEntityDictionary(ent);
                if (elements.Any())
                {
                    foreach (var element in elements)
                    {
                        SyncEntityAndElement5d(element, handle);
                        if (ent is AcadBlockReference blockReference)
                        {
                            // After rebasing, an Id such as "2B#3#7" is passed as the segments
                            // ["3", "7"] after the handle.
                            NormsLoader.SaveNormsToBlockReference(element, blockReference,
                                element.Id.Split('#').Skip(1).ToArray());
                        }
                        else
                        {
                            // For "2B#3" this gives element id 3; for "2B#3#7" the tail "3#7" does
                            // not parse, and an Id with no '#' has an empty tail, so both give 0.
                            var elementId = GetElementId(element.Id);
                            NormsLoader.SaveNormsToEntity(element, ent, elementId);
                        }
                    }

                    normCash.Add(handle);
                }

                // The handle is recorded even when it holds no elements, so later events skip it
                // too.
                normNewCash.Add(handle);
            }

            if (normNewCash.Count == startCount) return dirty;
            if (normCash.Any())
            {
                var normCashHand = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");
                var numberBefore = normCashHand.Count;
                foreach (var hand in normCash)
                    normCashHand.Add(hand);

                // The main list is rewritten only when its count changed after the additions.
                if (normCashHand.Count != numberBefore)
                    CommonDictionaryInterop.WriteHandlesInDict(normsDict, "5dNormsCash", normCashHand);
            }

            // The result reflects only the write of the newly-added list, not the main list.
            dirty = CommonDictionaryInterop.WriteHandlesInDict(normsDict, "5dNormsNewlyAddedCash", normNewCash);
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown, so callers still receive the exception.
            Log.Error(ex, "Ошибка установка обработки добавленных элементов");
            throw;
        }

        return dirty;
    }

    private static void SyncEntityAndElement5d(Element element5d, string entHandle)
    {
        element5d.Id = UpdateIdWithNewHandle(element5d.Id, entHandle);
        element5d.ParentId = UpdateIdWithNewHandle(element5d.ParentId, entHandle);
    }

    private static string UpdateIdWithNewHandle(string oldId, string newHandle)
    {
        // Null or blank ids are returned unchanged, so an empty ParentId stays empty.
        if (string.IsNullOrWhiteSpace(oldId)) return oldId;
        var (oldHandle, tail) = GetSplitId(oldId);
        // With the new handle "2B", the Id "1F" becomes "2B" and "1F#3#7" becomes "2B#3#7".
        return string.IsNullOrEmpty(tail) ? newHandle : newHandle + '#' + tail;
    }

    private static int GetElementId(string fullId)
    {
        return int.TryParse(GetSplitId(fullId).Item2, out var elementId) ? elementId : 0;
    }

    private static string GetHandle(string fullId)
    {
        // Returns the text before the first '#', or the whole id when it has no '#'.
        var (head, _) = GetSplitId(fullId);
        return head;
    }

    private static (string, string) GetSplitId(string id)
    {
        // A blank id yields itself as both head and tail.
        if (string.IsNullOrWhiteSpace(id)) return (id, id);
        var parts = id.Split('#');
        var head = parts.First();
        // Rejoining with '#' keeps nested segments together, so "1F#3#7" splits into "1F" and
        // "3#7".
        var tail = string.Join("#", parts.Skip(1));
        return (head, tail);
    }

    /// <summary>
    /// Обновление новых данных по сметным нормативам 5D — при событии удаления объектов
    /// </summary>
    /// <param name="doc">Документ AutoCAD.</param>
    /// <param name="handles">Хендлы целевых объектов AutoCAD.</param>
    /// <param name="isErased">Удалены ли объекты.</param>
    /// <returns>Выполнена ли запись данных в чертеж.</returns>
    public static bool UpdateRemovedElements(dynamic doc, IEnumerable<string> handles, bool isErased)
    {
        var dirty = false;
        if (!CommonDictionaryInterop.TryGetDocumentDictionary(doc, "5D Смета — Сметные нормы", out AcadDictionary? normsDict))
            return dirty;

        try
        {
            var normsNewCache = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsNewlyAddedCash");
            var normsCache = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");
            var count = normsNewCache.Count;

            foreach (var handle in handles)
            {
                // When isErased is false, the loop removes nothing and nothing is written.
                if (isErased)
                {
                    if (normsNewCache.Contains(handle)) normsNewCache.Remove(handle);
                }
            }

            // The list is written back only when at least one handle was removed from it.
            if (normsNewCache.Count != count)
                dirty = CommonDictionaryInterop.WriteHandlesInDict(normsDict, "5dNormsNewlyAddedCash", normsNewCache);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка установка обработки добавленных элементов");
            throw;
        }

        return dirty;
    }
}
