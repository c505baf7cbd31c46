/*
 * Flags a drawing's norm elements as updated and saves them back to their entities. The norms
 * dictionary is fetched or created first. Each handle is then checked against two handle caches
 * read from it, resolved to an entity, and the entity's norms are flagged and saved. Returns
 * whether any norm changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gektor.Common;
using Gektor.Common5d.Norms;
using OdaX;
using Serilog;

namespace FenroNia.Norms;

/// <summary>
/// Класс для работы с нормами
/// </summary>
public partial class NormsCollector
{
    public static bool SetUpdatedElements(dynamic doc, IEnumerable<string> handles)
    {
        var isUpdated = false;
        if (!CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc, "5D Смета — Сметные нормы",
                out AcadDictionary normsDict)) throw new Exception("Не удалось создать словарь норм");

        try
        {
            var normsCash = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsCash");
            var newCash = CommonDictionaryInterop.GetHandlesFromDict(normsDict, "5dNormsNewlyAddedCash");

            foreach (var handle in handles)
            {
                // Only handles that are already in the norms cache and are not newly added get
                // processed.
                if (newCash.Contains(handle) || !normsCash.Contains(handle)) continue;
                if (!CommonCadInterop.TryGetObjectByHandle(doc, handle, out dynamic entity)) continue;
                // Entities without element data are still processed if they are block references.
                if (!CommonCadInterop.TryGetElement(entity, out object element))
                {
                    if (!(entity is AcadBlockReference))
                        continue;
                }

                List<Element> norms = NormsSelector.GetAllNormsElementsFromEntityDictionary(entity);
                foreach (var norm in norms)
                {
                    // Ignored norms and norms already flagged are skipped, so flagging twice saves
                    // nothing.
                    if (norm is not { IsIgnored: false, IsUpdated: false }) continue;
                    norm.IsUpdated = true;
                    if (entity is AcadBlockReference blockRef)
                    {
                        // Every '#' part after the first becomes the suffix, so "A#1#2" gives
                        // ["1", "2"].
                        var suffix = norm.Id.Split('#').Skip(1).ToArray();
                        NormsLoader.SaveNormsToBlockReference(norm, blockRef, suffix);
                    }
                    else
                    {
                        var id = GetElementId(norm.Id);
                        NormsLoader.SaveNormsToEntity(norm, entity, id);
                    }

                    isUpdated = true;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка установки флага изменения элементов");
            // The exception is rethrown after logging, so the caller receives no result.
            throw;
        }

        return isUpdated;
    }
}
