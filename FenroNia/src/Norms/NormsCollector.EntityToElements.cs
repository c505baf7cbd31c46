/*
 * Converts one CAD entity into a flat list of norms elements. A recognized element yields its own
 * element, with classification and parametrization parameters merged in, followed by its
 * sub-elements. A block reference yields an element for the reference, followed by the elements of
 * every entity in its block definition, built by recursing into EntityToElements5d with ids
 * prefixed by the reference id. Saved norms data looked up through the entity is copied onto each
 * produced element whose id matches a saved one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gektor.Common;
using Gektor.Common5d;
using Gektor.Common5d.Norms;
using mdsUnitsLib;
using OdaX;
using Serilog;
using Element = Gektor.Common5d.Norms.Element;
using Parameter = Gektor.Common5d.Norms.Parameter;

namespace FenroNia.Norms
{
    public partial class NormsCollector
    {
        /// <summary>
        /// Returns an empty list when the entity is neither a recognized element nor a block
        /// reference, or when CreateNormsElement returns null.
        /// </summary>
        private static List<Element> EntityToElements5d(dynamic ent)
        {
            var list = new List<Element>();
            if (CommonCadInterop.TryGetElement(ent, out dynamic elem))
            {
                // The entity handle serves as the element id and is also written back to the
                // element as ValbevelIfcGuid.
                var ifcGuid = (string)ent.Handle;
                Element element5d = CreateNormsElement(elem, ifcGuid);
                if (element5d != null)
                {
                    // The same saved-element lookup, keyed by element id, serves both the main
                    // element and its sub-elements below.
                    Dictionary<string, Element> savedElements = GetSavedElements5d(ent, ifcGuid);
                    if (savedElements.TryGetValue(element5d.Id, out Element savedElement))
                    {
                        CopySavedNormsData(savedElement, element5d);
                    }

                    // The classification parameter is added only when a classification parameter
                    // name is configured and the entity has a non-blank classifier value.
                    if (!string.IsNullOrWhiteSpace(_classificationParameterName))
                    {
                        Parameter param = CreateClassificationParameter(ent);
                        if (param != null)
                        {
                            element5d.Parameters.Add(param);
                        }
                    }

                    list.Add(element5d);

                    // The parametrization sub-element is not emitted as its own element. Its id is
                    // recorded in _parametricElementIds, and its parameters are moved onto the
                    // main element with a "Параметризация: " prefix, so "Width" becomes
                    // "Параметризация: Width".
                    if (CommonCadInterop.TryGetSubElement(elem, "Параметризация", out mdsUnitsLib.Element prmElem))
                    {
                        var prmElem5d = CreateNormsElement(prmElem, element5d.Id, element5d.Id, false);
                        _parametricElementIds.Add(prmElem5d.Id);
                        foreach (var prmElemParam in prmElem5d.Parameters)
                        {
                            prmElemParam.Name = $"Параметризация: {prmElemParam.Name}";
                            element5d.Parameters.Add(prmElemParam);
                        }

                        CreateSubParametricParams(element5d, prmElem, prmElem5d.Id, "Параметризация");
                    }

                    var subElems = CreateSubNormsElements(elem, element5d.Id, element5d.Id);
                    foreach (Element subElem5d in subElems)
                    {
                        if (savedElements.TryGetValue(subElem5d.Id, out Element savedSubElement))
                        {
                            CopySavedNormsData(savedSubElement, subElem5d);
                        }
                    }

                    list.AddRange(subElems);

                    // The handle is written back only after the elements are built, so it does not
                    // appear among the parameters read above.
                    elem.Parameters.SetParameter("ValbevelIfcGuid", ifcGuid, "ValbevelIfcGuid");
                }
            }
            else if (ent is AcadBlockReference blockRef)
            {
                try
                {
                    var blockElements = new List<Element>();
                    // This element stands for the block reference itself, and its Id prefixes
                    // every element that comes from the block definition.
                    var blockRefElementId = CreateBlockReferenceElement(blockRef);

                    Dictionary<string, Element> blockRefSavedElement =
                        GetSavedElements5d(ent, blockRefElementId.Id);

                    var block = blockRef.Database.Blocks.Item(blockRef.Name);
                    var cnt = block.Count;
                    for (var i = 0; i < cnt; i++)
                    {
                        var blockEl = block.Item(i);
                        var blockEl5d = EntityToElements5d(blockEl);
                        // Entities in the definition that produce no elements are skipped, so a
                        // block with no convertible content contributes nothing, not even the
                        // reference element.
                        if (!blockEl5d.Any())
                        {
                            continue;
                        }

                        // The reference element is added only once, ahead of the first child
                        // elements.
                        if (!blockElements.Any())
                        {
                            blockElements.Add(blockRefElementId);

                            if (blockRefSavedElement.TryGetValue(blockRefElementId.Id, out Element blockRefElemSaved))
                            {
                                CopySavedNormsData(blockRefElemSaved, blockRefElementId);
                            }
                        }

                        foreach (Element element5d in blockEl5d)
                        {
                            // With reference id "R", a child "C" with no parent becomes id "R#C"
                            // with parent "R", and a child whose parent is "P" gets parent "R#P".
                            // Nested blocks stack these prefixes because the recursion has already
                            // prefixed the ids.
                            element5d.ParentId = string.IsNullOrEmpty(element5d.ParentId)
                                ? blockRefElementId.Id
                                : blockRefElementId.Id + "#" + element5d.ParentId;
                            element5d.Id = $"{blockRefElementId.Id}#{element5d.Id}";
                            // The saved lookup uses the prefixed id, so saved data must be stored
                            // under the full "R#C" form.
                            if (blockRefSavedElement.TryGetValue(element5d.Id, out Element elementSaved))
                            {
                                CopySavedNormsData(elementSaved, element5d);
                            }

                            blockElements.Add(element5d);
                        }
                    }

                    // Block elements reach the result only here. If an exception occurs in the
                    // loop, everything collected for this block is dropped and only the log entry
                    // remains.
                    if (blockElements.Any())
                    {
                        list.AddRange(blockElements);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Block process error");
                }
            }

            return list;
        }

        /// <summary>
        /// Returns null for a blank classifier value, and the caller then adds nothing.
        /// </summary>
        private static Parameter CreateClassificationParameter(dynamic ent)
        {
            var value = (string)NormsSelector.GetClassifierParameterValue(ent);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return new Parameter
                {
                    Name = _classificationParameterName,
                    Value = value,
                    Type = "Text",
                    Unit = string.Empty
                };
            }

            return null;
        }
    }
}
