/*
 * Turns one dynamic model element into a norms Element. It sets the id and parent link, copies the
 * element's non-empty parameters under unique display names, and takes category, type and level
 * from specific parameter names. Two static caches are shared across calls: _levels gains each new
 * level id, and _knownParameterTypesAndUnits keeps the type and unit of the first parameter seen
 * under each name. Elements that have only their name and no sub-elements, or that throw while
 * being read, yield null.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Gektor.Common;
using Gektor.Common5d;
using Gektor.Common5d.Norms;
using mdsUnitsLib;
using Serilog;
using Element = Gektor.Common5d.Norms.Element;

namespace FenroNia.Norms
{
  public partial class NormsCollector
  {
    /// <summary>
    /// A non-empty parentId marks the result as a child of a Group and changes how Id is formed.
    /// </summary>
    internal static Element? CreateNormsElement(dynamic element, string objectHandle, string? parentId = null, bool createEstimateNo = true)
    {
      var result = new Element();
      if (!string.IsNullOrEmpty(parentId))
      {
        result.ParentId = parentId;
        result.ParentType = "Group";
      }
      try
      {
        // An element with neither parameters nor sub-elements has nothing to emit.
        if (element == null
          || (element.Parameters.Count == 0 && element.SubElements.Count == 0))
        {
          return null;
        }
        if (!string.IsNullOrEmpty(objectHandle))
        {
          // Example: handle H1 with a parent and ElementId 5 gives Id "H1#5", so nested parts of
          // one object get distinct ids; without a parent the handle alone is the Id.
          result.Id = string.IsNullOrEmpty(parentId) ? objectHandle : $"{objectHandle}#{element.ElementId}";
        }


        var parameters = new List<Parameter>
        {
          new Parameter
          {
            Name = "Наименование",
            Value = (string)element.Name,
            Type = "Text",
            Unit = string.Empty,
          }
        };
        // Holds the display names already emitted, starting with the name parameter; the first
        // parameter with a given display name wins and later ones are dropped.
        var parametersNames = new HashSet<string>
        {
          parameters.First().Name
        };
        HashSet<string> reserved = new()
        {
          "SYS_DB_UID",
          "SYS_MODEL_UID",
          Constants.VALBEVEL_IFC_ID,
        };

        // A parameter that sets category, type or level is not skipped afterwards: it falls
        // through and is also added as an ordinary parameter when its value is non-empty.
        foreach (parameter mdsParameter in element.Parameters)
        {
          string name = mdsParameter.Name;
          if (string.Equals(name, "SYS_DB_UID", StringComparison.InvariantCultureIgnoreCase))
          {
            continue;
          }

          if (string.Equals(name, "PART_TYPE", StringComparison.InvariantCultureIgnoreCase)
            || string.Equals(name, "LINE_SYSTEM_CLASS", StringComparison.InvariantCultureIgnoreCase)
            || string.Equals(name, "PART_PIPE_CLASS", StringComparison.InvariantCultureIgnoreCase))
          {
            result.CategoryName = mdsParameter.Value;
            // The CRC32 hash of the category name serves as its id, so equal names share an id.
            result.CategoryId = Utility.GetHashStringCrc32(result.CategoryName);
          }
          else if (string.Equals(name, "PART_NAME", StringComparison.InvariantCultureIgnoreCase)
            || string.Equals(name, "LINE_SYSTEM_TYPE", StringComparison.InvariantCultureIgnoreCase))
          {
            result.TypeName = mdsParameter.Value;
          }
          else if (string.Equals(name, ParameterExtensions.LEVEL_BASE_PARAM_NAME, StringComparison.InvariantCultureIgnoreCase))
          {
            // The base level parameter always overwrites LevelId, while the upper one is used only
            // when no level is set yet, so the base level wins in either order.
            result.LevelId = mdsParameter.Value;
            if (!_levels.ContainsKey(result.LevelId))
            {
              // New levels go into the shared _levels map, with the id reused as name and
              // millimetres as unit.
              _levels.Add(result.LevelId, new Level
              {
                Id = result.LevelId,
                Name = result.LevelId,
                Unit = "мм",
              });
            }
          }
          else if (string.Equals(name, ParameterExtensions.LEVEL_UP_PARAM_NAME, StringComparison.InvariantCultureIgnoreCase)
            && string.IsNullOrEmpty(result.LevelId))
          {
            result.LevelId = mdsParameter.Value;
            if (!_levels.ContainsKey(result.LevelId))
            {
              _levels.Add(result.LevelId, new Level
              {
                Id = result.LevelId,
                Name = result.LevelId,
                Unit = "мм",
              });
            }
          }
          else if (reserved.Contains(name))
          {
            // The remaining reserved identifiers are left out of the parameter list.
            continue;
          }

          if (string.IsNullOrEmpty(mdsParameter.Value))
          {
            continue;
          }

          string displayName = ParameterExtensions.GetParameterDisplayName(mdsParameter);
          if (parametersNames.Contains(displayName))
          {
            continue;
          }

          string parameterName = mdsParameter.Name;
          // The first parameter seen under a name fixes its type and unit in the shared cache;
          // later parameters with that name are converted with the cached pair.
          bool isKnown = _knownParameterTypesAndUnits.ContainsKey(parameterName);
          Parameter normsParameter = isKnown
            ? ParameterExtensions.ToNormsParameter(mdsParameter, _knownParameterTypesAndUnits[parameterName])
            : ParameterExtensions.ToNormsParameter(mdsParameter, null);
          parameters.Add(normsParameter);
          parametersNames.Add(displayName);
          if (!isKnown)
          {
            _knownParameterTypesAndUnits.Add(parameterName, (normsParameter.Type, normsParameter.Unit));
          }
        }

        result.Parameters = parameters;

        if (createEstimateNo && !string.IsNullOrEmpty(_estimateNo))
        {
          result.SetEstimateNo(_estimateNo);
        }

        // Fallbacks: type defaults to the element name, and category to the type, so an element
        // without these parameters still gets both.
        if (string.IsNullOrEmpty(result.TypeName))
        {
          result.TypeName = element.Name;
        }

        if (string.IsNullOrEmpty(result.CategoryName))
        {
          result.CategoryName = result.TypeName;
          result.CategoryId = Utility.GetHashStringCrc32(result.CategoryName);
        }
      }
      catch (Exception ex)
      {
        // Any failure, including a member missing on the dynamic element, is logged and turned
        // into null.
        Log.Error(ex, $"Ошибка при чтении элемента {element?.Name}");
        return null;
      }

      //Для сложных элементов в SubElements всегда содержится хотя бы один элемент
      if (result.Parameters?.Count == 1 && element.SubElements.Count == 0)
      {
        // Only the name parameter survived and there are no sub-elements, so the element carries
        // no data worth keeping.
        return null;
      }
      return result;
    }
  }
}
