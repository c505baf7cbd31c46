/*
 * Builds norms elements from a CAD entity's sub-element tree, reads an entity's stored norms
 * element from its object dictionary, and loads parameter lists from XML files. Static caches and
 * sets are shared by every call to this partial class. CreateSubNormsElements walks the tree
 * recursively and relies on CreateNormsElement to turn each node into an Element.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Gektor.Common5d.Norms;
using OdaX;
using Serilog;

namespace FenroNia.Norms
{
    public partial class NormsCollector
    {
        /// <summary>
        /// Default string comparer, so membership checks here are ordinal and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> _supportedObjects = new HashSet<string>
        {
            "linCSParametricSolid", "vCSAxis", "vCSNode", "vCSSubSegment", "vCSInLine", "vCSSupport"
        };

        // Кэш для найденных типов и единиц измерения
        private static readonly Dictionary<string, (string type, string unit)> _knownParameterTypesAndUnits = new Dictionary<string, (string type, string unit)>();

        private static readonly Dictionary<string, Level> _levels = new Dictionary<string, Level>();

        private static readonly HashSet<string> _parametricElementIds = new HashSet<string>();

        /// <summary>
        /// Returns descendants in depth-first pre-order, so for a tree A containing B, the list is
        /// [A, B] and B's parent id is A's id.
        /// </summary>
        private static List<Element> CreateSubNormsElements(dynamic element, string parentElementId, string objectHandle)
        {
            var result = new List<Element>();

            foreach (var subEntity in element.SubElements)
            {
                // Sub-entities with these three names are skipped together with their whole
                // subtree, because recursion only happens inside this branch.
                if (!(string.Equals(subEntity.Name, "Сметные нормы", System.StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(subEntity.Name, "Параметризация", System.StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(subEntity.Name, "5D: Набор норм", System.StringComparison.CurrentCultureIgnoreCase)))
                {
                    Element subEl = CreateNormsElement(subEntity, objectHandle, parentElementId);

                    if (subEl != null)
                    {
                        if (string.IsNullOrEmpty(subEl.Id))
                        {
                            // An element without an Id gets a fresh GUID so its own children can
                            // use it as their parent id.
                            subEl.Id = System.Guid.NewGuid().ToString();
                        }
                        else if (string.Equals(parentElementId, subEl.Id, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            // An element whose Id matches its parent's id is dropped, and its
                            // children are not visited.
                            continue;
                        }

                        result.Add(subEl);
                        result.AddRange(CreateSubNormsElements(subEntity, subEl.Id, objectHandle));
                    }
                }
            }

            return result;
        }

        internal static Element GetNormsElementFromEntityDictionary(AcadObject ent, int elementId)
        {
            // Null comes back when the dictionary is missing, the record is missing, or its data
            // is not a string.
            if (CommonDictionaryInterop.TryGetObjectDictionary(ent, out var dict))
            {
                string normsRecordName = CommonDictionaryInterop.GetNormsRecordName(elementId);

                if (CommonDictionaryInterop.TryGetXRecord(dict, normsRecordName, out var xrecord))
                {
                    if (CommonDictionaryInterop.TryGetXRecordData(xrecord, RecType.String, out object data) == true && data is string normsElementIds)
                    {
                        return NormsSelector.StringToElement5d(normsElementIds);
                    }
                }
            }

            return null;
        }

        private static List<ParameterNanoDto> ParamsFromFile(string filePath)
        {
            // A missing file yields an empty list, but a read or deserialization error yields null
            // after logging, so callers must handle both.
            if (!File.Exists(filePath))
                return new List<ParameterNanoDto>();

            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var serializer = new XmlSerializer(typeof(ParametersNano));
                    return (serializer.Deserialize(fs) as ParametersNano).Parameters;
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Ошибка при сериализации параметров");
                return null;
            }
        }
    }
}
