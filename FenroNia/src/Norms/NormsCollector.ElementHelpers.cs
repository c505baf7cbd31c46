/*
 * Builds and merges 5d norms elements for the collector. A block reference becomes an element with
 * a fixed category whose id is the CRC32 of its name, plus an optional classification parameter.
 * Elements saved in an entity's dictionary are re-synced when their handle differs from the
 * entity's, then indexed by Id. Parametric sub-elements are flattened recursively into one
 * target's parameter list under path-prefixed names, and saved norms, colors and user parameters
 * are carried onto a freshly built element.
 */
using mdsUnitsLib;
using OdaX;
using System;
using System.Collections.Generic;
using System.Linq;
using Gektor.Common5d.Norms;
using Element = Gektor.Common5d.Norms.Element;

namespace FenroNia.Norms
{
    public partial class NormsCollector
    {
        private static Element CreateBlockReferenceElement(AcadBlockReference blRef)
        {
            // The same text serves as category name and type name, and its hash as category id.
            string categoryName = "Вхождение блока";
            var element = new Element()
            {
                Id = blRef.Handle,
                CategoryName = categoryName,
                CategoryId = Utility.GetHashStringCrc32(categoryName),
                TypeName = categoryName,
            };
            // The classification parameter is only looked for when a parameter name is configured;
            // otherwise Parameters stays unset.
            if (!string.IsNullOrWhiteSpace(_classificationParameterName))
            {
                var classificationParam = CreateClassificationParameter(blRef);
                if (classificationParam != null)
                {
                    element.Parameters = new List<Parameter>()
                    {
                        classificationParam
                    };
                }                
            }

            return element;
        }

        private static Dictionary<string, Element> GetSavedElements5d(dynamic ent, string entHandle)
        {
            List<Element> savedNormsElements = NormsSelector.GetAllNormsElementsFromEntityDictionary(ent);
            foreach (Element element in savedNormsElements)
            {
                // Handles are compared case-insensitively, so only an element whose id points at
                // another handle is synced to this entity.
                if (!string.Equals(entHandle, GetHandle(element.Id), StringComparison.OrdinalIgnoreCase))
                {
                    SyncEntityAndElement5d(element, entHandle);
                }

            }
            // ToDictionary throws if two saved elements share an Id.
            return  savedNormsElements.ToDictionary(e => e.Id);
        }

        private static void CreateSubParametricParams(Element targetElement5d, mdsUnitsLib.Element parametricElement, string parentId,
            string parentName)
        {
            foreach (mdsUnitsLib.Element subParametricElement in parametricElement.SubElements)
            {
                Element subElement = CreateNormsElement(subParametricElement, targetElement5d.Id, parentId, false);
                if (subElement != null)
                {
                    // Example: parent "Wall" and sub-element "Layer" give "Wall:Layer", so
                    // parameter "Width" is renamed "Wall:Layer: Width".
                    string thisParentName = parentName + ":" + subParametricElement.Name;
                    foreach (Parameter parameter in subElement.Parameters)
                    {
                        parameter.Name = thisParentName + ": " + parameter.Name;
                        targetElement5d.Parameters.Add(parameter);
                    }

                    // Depth-first recursion passes the sub-element's Id as the next parent id.
                    CreateSubParametricParams(targetElement5d, subParametricElement, subElement.Id, thisParentName);
                }
            }
        }

        private static void CopySavedNormsData(in Element savedElement5d, Element destinationElement5d)
        {
            destinationElement5d.Colors = savedElement5d.Colors;
            destinationElement5d.Norms = savedElement5d.Norms;
            if (savedElement5d.HasUserParams)
            {
                // The filter runs lazily, when AddRange or ToList enumerates it.
                var userParameters = savedElement5d.Parameters.Where(par => par.IsUserParameter);
                if (destinationElement5d.Parameters != null)
                {
                    destinationElement5d.Parameters.AddRange(userParameters);
                }
                else
                {
                    destinationElement5d.Parameters = userParameters.ToList();
                }
            }

        }
    }
}
