/*
 * Writes, reads and removes cost parameters on drawing objects, keeping a document dictionary that
 * lists the handles of every object carrying them. ImportCosts resolves each incoming construction
 * to an object, writes its costs into a named sub-element, and records the object's handle. The
 * delete and read methods start from that handle list rather than scanning the drawing. Every path
 * first looks up the dictionary and treats its absence as "no costs in the document". A handle
 * list that drifts from the objects' real sub-elements makes later reads and deletes miss or skip
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OdaX;
using Gektor.Common.Interfaces;
using Gektor.Common5d.Costs;
using Gektor.Common5d.Costs.ErrorHandling;
using Serilog;
using mdsUnitsLib;

namespace FenroNia.Costs
{
  public class CostsImporter
  {
    /// <summary>
    /// Name of the document dictionary; HasCosts treats its mere presence as the document having
    /// costs.
    /// </summary>
    const string COSTS_DICTIONARY_NAME = @"5D Смета — Сметные показатели";
    /// <summary>
    /// Used both as the sub-element name under each object's root element and as the key under
    /// which the handle list is stored in the dictionary.
    /// </summary>
    const string COSTS_ELEMENT_NAME = "Сметные показатели";

    /// <summary>
    /// Импорт сметных показателей
    /// </summary>
    public static CostErrorDetails ImportCosts(object doc, Constructions constructions, CostsUpdateMode updateMode, IProgressIndicator progressIndicator = null)
    {
      // Collects per-object problems instead of aborting, so one bad object does not stop the rest
      // of the import.
      var result = new CostErrorDetails();
      var costsApplied = false;

      try
      {
        if (progressIndicator != null)
        {
          // One step per construction plus one; with 10 constructions MaxValue is 11, and a Clean
          // run then adds the number of previously placed handles on top.
          progressIndicator.MaxValue = constructions.ConstructionsList.Count + 1;
          progressIndicator.CurrentProcess = "Импорт сметных показателей...";
        }

        Log.Information("Старт импорта сметных показателей");

        // Clean wipes every recorded object and deletes the dictionary, so the lookup below then
        // creates a fresh, empty one.
        if (updateMode == CostsUpdateMode.Clean)
          DeleteAllCostsInternal(doc, progressIndicator);

        if (!CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc, COSTS_DICTIONARY_NAME, out var estimateDict))
          throw new Exception("Не удалось создать словарь сметных показателей");

        // Existing handles are loaded so that objects untouched by this import stay recorded when
        // the list is written back.
        var placedHandles = CommonDictionaryInterop.GetHandlesFromDict(estimateDict, COSTS_ELEMENT_NAME);

        foreach (Construction construction in constructions.ConstructionsList)
        {
          progressIndicator?.UpdateProgress();

          // Constructions whose Id does not resolve to an object in this document are reported and
          // skipped.
          if (!CommonCadInterop.TryGetObjectByHandle(doc,construction.Id, out dynamic entity))
          {
            result.NotFoundElements.Add(new CostErrorInfo() { ID = construction.Id });
            continue;
          }

          try
          {
            // Получаем элемент
            var element = entity.Element as mdsUnitsLib.Element;

            // Only constructions with at least one cost mark the import as applied.
            if (construction.Costs.Any())
            {
              // Определяем новые сметные показатели
              var newCostsConstruction = new Construction()
              {
                Costs = construction.Costs
              };

              var costsElement = GetOrCreateCostsElement(element);

              if (updateMode == CostsUpdateMode.Union)
              {
                // Объединяем
                var currentCosts = GetConstructionFromElement(costsElement);
                // Union merges the stored costs into the new set through Construction's +=
                // operator; other modes clear the sub-element first so no stale parameters
                // survive.
                newCostsConstruction += currentCosts;
              }
              // Иначе очищаем сметные показатели
              else
                costsElement.Parameters.DeleteAll();

              // Устанавливаем новые показатели
              foreach (var cost in newCostsConstruction.Costs)
                costsElement.Parameters.SetParameter(cost.Name, cost.Value, cost.DisplayName, cost.Type.ToString());

              // One successful construction is enough for the import to count as applied.
              if (!costsApplied)
                costsApplied = true;

              // Recorded so that later reads and deletes can find this object through the
              // dictionary.
              placedHandles.Add(entity.Handle);
            }
            else
            {
              // Нет новых сметных показателей для объекта

              if (updateMode != CostsUpdateMode.Union && GetCostsElement(element) is not null)
              {
                // Заносим в список навороченных на объекты сметных показателей
                result.ElementsWithoutCosts.Add(new CostErrorInfo() { ID = construction.Id });
                // Удаляем у объекта сметные показатели
                element.SubElements.Remove(COSTS_ELEMENT_NAME);
                // An empty cost list outside Union removes any existing costs, and the handle is
                // dropped so the dictionary matches the drawing; in Union an empty list leaves
                // existing costs untouched.
                placedHandles.Remove(entity.Handle);
              }
            }
          }
          catch (Exception e)
          {
            // Per-object failures are recorded with the exception message and the loop continues.
            result.FailedToSetCostParams.Add(new CostErrorInfo() { ID = construction.Id, ErrorMessage = e.Message });
            Log.Error(e, "Ошибка при установке сметных показателей");
          }
        }

        // The list is written back only after all constructions are processed; an exception
        // escaping the outer block skips this write.
        CommonDictionaryInterop.WriteHandlesInDict(estimateDict, COSTS_ELEMENT_NAME, placedHandles);
      }
      catch (Exception e)
      {
        Log.Error(e, "Ошибка при импорте сметных показателей");
        throw;
      }

      // True when no construction had both a matching object and at least one cost.
      result.NoCostsApplied = !costsApplied;

      if (costsApplied)
        Log.Information("Импорт сметных показателей успешно завершён");
      else
        Log.Warning("Не найдено соответствий элементов в текущем документе");

      return result;
    }

    public static bool DeleteAllCosts(object doc, IProgressIndicator progressIndicator = null)
    {
      try
      {
        return DeleteAllCostsInternal(doc, progressIndicator);
      }
      catch (Exception e)
      {
        Log.Error(e, "Ошибка удаления сметных показателей");
        throw;
      }
    }

    public static bool DeleteCosts(object doc, List<string> objectHandles, IProgressIndicator progressIndicator = null)
    {
      try
      {
        // A null list becomes a null set, which the internal overload treats as "all recorded
        // objects" and then deletes the whole dictionary.
        return DeleteCosts(doc, progressIndicator, objectHandles?.ToHashSet());
      }
      catch (Exception e)
      {
        Log.Error(e, "Ошибка удаления сметных показателей");
        throw;
      }
    }

    public static bool HasCosts(object doc)
    {
      try
      {
        // Checks only that the dictionary exists, not that any handle in it still points to an
        // object.
        return CommonDictionaryInterop.TryGetDocumentDictionary(doc, COSTS_DICTIONARY_NAME, out _);
      }
      catch (Exception e)
      {
        Log.Error(e, "Ошибка удаления сметных показателей");
        throw;
      }
    }

    public static IEnumerable<Construction> GetAllCosts(object doc)
    {
      try
      {
        // GetExistingConstructions is an iterator, so its body runs only when the caller
        // enumerates the result, after this try block has already returned.
        return GetExistingConstructions(doc);
      }
      catch (Exception e)
      {
        Log.Error(e, "Ошибка удаления сметных показателей");
        throw;
      }
    }

    public static IEnumerable<Construction> GetCosts(object doc, List<string> objectHandles)
    {
      try
      {
        return GetExistingConstructions(doc, objectHandles?.ToHashSet());
      }
      catch (Exception e)
      {
        Log.Error(e, "Ошибка удаления сметных показателей");
        throw;
      }
    }

    #region Внутренние методы

    /// <summary>
    /// Item is expected to throw when the sub-element is missing; any exception is turned into
    /// null, so callers test for null.
    /// </summary>
    private static mdsUnitsLib.Element GetCostsElement(mdsUnitsLib.Element rootElement)
    {
      try
      {
        return rootElement.SubElements.Item(COSTS_ELEMENT_NAME);
      }
      catch
      {
        return null;
      }
    }

    private static mdsUnitsLib.Element GetOrCreateCostsElement(mdsUnitsLib.Element rootElement)
    {
      var costsElement = GetCostsElement(rootElement);

      if (costsElement == null)
        return rootElement.AddChild(COSTS_ELEMENT_NAME);
      else
        return costsElement;
    }

    /// <summary>
    /// Errors are swallowed so a missing sub-element or a failing object does not stop a bulk
    /// delete.
    /// </summary>
    private static void RemoveCostsElement(mdsUnitsLib.Element rootElement)
    {
      try
      {
        rootElement.SubElements.Remove(COSTS_ELEMENT_NAME);
      }
      catch { }
    }

    /// <summary>
    /// Handles that no longer resolve, or objects without an element, are skipped, but the
    /// dictionary is still deleted at the end.
    /// </summary>
    static bool DeleteAllCostsInternal(dynamic doc, IProgressIndicator progressIndicator)
    {
      if (!CommonDictionaryInterop.TryGetDocumentDictionary(doc, COSTS_DICTIONARY_NAME, out AcadDictionary estimateDict))
        return false;

      var placedHandles = CommonDictionaryInterop.GetHandlesFromDict(estimateDict, COSTS_ELEMENT_NAME);

      if (progressIndicator != null)
      {
        // Added to the existing maximum so a Clean import's progress covers both the delete and
        // the import steps.
        progressIndicator.MaxValue += placedHandles.Count();
        progressIndicator.CurrentProcess = "Удаление существующих сметных показателей";
      }

      foreach (string objHandle in placedHandles)
      {
        if (CommonCadInterop.TryGetObjectByHandle(doc,objHandle,out dynamic entity))
        {
          if (CommonCadInterop.TryGetElement(entity, out dynamic element))
            RemoveCostsElement(element);
        }

        progressIndicator?.UpdateProgress();
      }

      return CommonDictionaryInterop.TryDeleteDictionary(estimateDict);
    }

    private static bool DeleteCosts(dynamic doc, IProgressIndicator progressIndicator, HashSet<string> selectedHandles)
    {
      if (!CommonDictionaryInterop.TryGetDocumentDictionary(doc, COSTS_DICTIONARY_NAME, out AcadDictionary estimateDict))
        return false;

      var placedHandles = CommonDictionaryInterop.GetHandlesFromDict(estimateDict, COSTS_ELEMENT_NAME);

      if (progressIndicator != null)
      {
        progressIndicator.MaxValue += placedHandles.Count();
        progressIndicator.CurrentProcess = "Удаление существующих сметных показателей";
      }

      foreach (string objHandle in placedHandles)
      {
        // A null selection makes the condition true, so every recorded object is cleared.
        if (selectedHandles?.Contains(objHandle) ?? true)
        {
          if (CommonCadInterop.TryGetObjectByHandle(doc, objHandle, out dynamic entity))
          {
            if (CommonCadInterop.TryGetElement(entity, out dynamic element))
              RemoveCostsElement(element);
          }
        }

        // Progress advances for unselected handles too, keeping it in step with the MaxValue
        // increase above.
        progressIndicator?.UpdateProgress();
      }

      // With a selection, only selected handles leave the list; for example recorded {A,B,C} with
      // selection {B} rewrites the list as {A,C}, while selection {A,B,C} leaves it empty and
      // removes the dictionary.
      if (selectedHandles is not null)
      {
        // Удаляем из списка объекты, с которых удалили сметные показатели 
        placedHandles.RemoveWhere(hndl => selectedHandles.Contains(hndl));

        // Если мы удалили сметные показатели с части объектов, сохраняем их ID в документе
        if (placedHandles.Any())
          return CommonDictionaryInterop.WriteHandlesInDict(estimateDict, COSTS_ELEMENT_NAME, placedHandles);
        else
          return CommonDictionaryInterop.TryDeleteDictionary(estimateDict);
      }
      else
        return CommonDictionaryInterop.TryDeleteDictionary(estimateDict);
    }

    static IEnumerable<Construction> GetExistingConstructions(dynamic doc, HashSet<string> selectedHandles = null)
    {
      if (!CommonDictionaryInterop.TryGetDocumentDictionary(doc, COSTS_DICTIONARY_NAME, out AcadDictionary estimateDict))
        yield break;

      var placedHandles = CommonDictionaryInterop.GetHandlesFromDict(estimateDict, COSTS_ELEMENT_NAME);

      foreach (string objHandle in placedHandles)
      {
        // Comparing with false lets a null selection pass every handle, since the null-conditional
        // yields null, not false.
        if (selectedHandles?.Contains(objHandle) == false)
          continue;

        if (!CommonCadInterop.TryGetObjectByHandle(doc,objHandle, out dynamic entity))
          continue;

        // Objects whose handle resolves but which have no element or no cost sub-element are
        // skipped rather than returned as empty constructions.
        if (GetConstructionFromEntity(entity) is not Construction construction)
          continue;

        yield return construction;
      }
    }

    private static Construction GetConstructionFromEntity(dynamic ent)
    {
      if (!CommonCadInterop.TryGetElement(ent, out dynamic rootElement))
        return null;

      mdsUnitsLib.Element costsElement = GetCostsElement(rootElement);

      if (costsElement == null)
        return null;

      return GetConstructionFromElement(costsElement);
    }

    private static Construction GetConstructionFromElement(mdsUnitsLib.Element costsElement)
    {
      var constructionCosts = new List<Cost>();

      // Each parameter becomes one Cost: Comment becomes the display name, and ValueComment
      // decides the type.
      foreach (parameter costParam in costsElement.Parameters)
        constructionCosts.Add(new Cost()
        {
          Name = costParam.Name,
          DisplayName = costParam.Comment,
          Value = costParam.Value,
          Type = String.Equals(costParam.ValueComment, "Text", StringComparison.InvariantCultureIgnoreCase) ? CostType.Text : CostType.Number
        });

      return new Construction()
      {
        Costs = constructionCosts
      };
    }

    #endregion
  }
}
