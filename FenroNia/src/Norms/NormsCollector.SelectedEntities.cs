/*
 * Looks up each CAD object handle in a document and yields the objects it finds.
 */
using System.Collections.Generic;
using Gektor.Common;
using Gektor.Common.Interfaces;
using Gektor.Common5d.Norms;
using mdsUnitsLib;
using FenroNia.Specifications;
using Serilog;

using CommonCadInterop = FenroNia.CommonCadInterop;

namespace FenroNia.Norms;

public partial class NormsCollector
{
    /// <summary>
    /// Lookups are lazy: they run only when the result is enumerated.
    /// </summary>
    public static IEnumerable<object> GetNormsFromAutocadModel(List<string> selectedObjectHandles, dynamic doc)
    {
        // Handles that don't resolve are skipped silently, so the output can be shorter.
        foreach (var objHandle in selectedObjectHandles)
            if (CommonCadInterop.TryGetObjectByHandle(doc, objHandle, out object dynObject))
                yield return dynObject;
    }
}
