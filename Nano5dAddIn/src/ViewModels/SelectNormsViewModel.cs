/*
 * Builds lists of element handle strings from a document for a norms selection window, one list
 * per selection mode. Setting SelectionMode runs SelectElements, which gets the list for that mode
 * from ApplyQuickSelection and assigns it to SelectedHandles, which in turn raises a change for
 * ElementsCount. Each mode's list is fetched from NormsSelector once and then kept in a per-mode
 * cache. The combined modes read or fill the caches of the modes they combine. The constructor
 * seeds the cache and loads the default mode.
 */
using Gektor.CommonUI.Mvvm;
using Gektor.Common5d.Norms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FenroNia.Norms;
using Nano5dAddIn.Enums;
using Nano5dAddIn.Views;

namespace Nano5dAddIn.ViewModels
{
    public class SelectNormsViewModel : BaseWindowViewModel<SelectNormsWindow>
    {
        private object _doc = null;
        private List<string> _selectedHandles = null;
        /// <summary>
        /// A null entry means the list has not been fetched yet. An empty list is a real, cached
        /// result and is not fetched again.
        /// </summary>
        private Dictionary<NormsSelectionMode, List<string>> _selectionCache = new Dictionary<NormsSelectionMode, List<string>>();
        private NormsSelectionMode _selectionMode = NormsSelectionMode.SelectWithout;

        public SelectNormsViewModel(object doc)
        {
            _doc = doc;
            // Every enum value needs a key up front because ApplyQuickSelection reads entries with
            // the indexer, which throws for a missing key.
            foreach (var mode in (NormsSelectionMode[])Enum.GetValues(typeof(NormsSelectionMode)))
                _selectionCache.Add(mode, null);
            // Loads the default SelectWithout list right away, so ElementsCount and CanApply
            // reflect real data from construction on.
            SelectElements();
        }

        public List<string> SelectedHandles
        {
            get => _selectedHandles;
            set
            {
                // ElementsCount is derived, so it is announced only when Set returns true.
                // Assigning the same cached list instance again raises nothing.
                if (Set(ref _selectedHandles, value))
                    OnPropertyChanged(nameof(ElementsCount));
            }
        }

        public NormsSelectionMode SelectionMode
        {
            get => _selectionMode;
            set
            {
                // SelectElements runs even when the mode is unchanged. With a warm cache this only
                // hands back the same list.
                Set(ref _selectionMode, value);
                SelectElements();
            }
        }

        public int ElementsCount => SelectedHandles?.Count ?? 0;
        /// <summary>
        /// SelectAll can be applied even when it yields zero handles. Every other mode needs at
        /// least one.
        /// </summary>
        protected override bool CanApply(object o) => SelectionMode == NormsSelectionMode.SelectAll || ElementsCount > 0;
        
        #region ApplyQuickSelection
        private void SelectElements() => SelectedHandles = ApplyQuickSelection(SelectionMode);

        private List<string> ApplyQuickSelection(NormsSelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                case NormsSelectionMode.SelectAll:
                    if (_selectionCache[NormsSelectionMode.SelectAll] == null)
                    {
                        // Also fills the SelectWith and SelectWithout caches, so later switches to
                        // those modes reuse these lists.
                        var elementsWith = _selectionCache[NormsSelectionMode.SelectWith] ??= NormsSelector.GetEntitiesWithNorms(_doc, null, false).ToList();
                        var elementsWithOut = _selectionCache[NormsSelectionMode.SelectWithout] ??= NormsSelector.GetEntitiesWithoutNorms(_doc).ToList();
                        var excludedElements = NormsSelector.GetExcludedElements(_doc);
                        // Concat keeps duplicates, unlike the Union used for changed-and-added.
                        // For example, 3 with, 2 without and 1 excluded give 6 entries, and a
                        // handle present in two sources appears twice.
                        _selectionCache[NormsSelectionMode.SelectAll] = elementsWith.Concat(elementsWithOut).Concat(excludedElements).ToList();
                    }
                    return _selectionCache[NormsSelectionMode.SelectAll];
                case NormsSelectionMode.SelectWith:
                    return _selectionCache[NormsSelectionMode.SelectWith] ??= NormsSelector.GetEntitiesWithNorms(_doc, null, false).ToList();
                case NormsSelectionMode.SelectWithout:
                    return _selectionCache[NormsSelectionMode.SelectWithout] ??= NormsSelector.GetEntitiesWithoutNorms(_doc).ToList();
                case NormsSelectionMode.SelectChanged:
                    return _selectionCache[NormsSelectionMode.SelectChanged] ??= NormsSelector.GetChangedElements(_doc).ToList();
                case NormsSelectionMode.SelectAdded:
                    return _selectionCache[NormsSelectionMode.SelectAdded] ??= NormsSelector.GetNewlyAddedElements(_doc).ToList();
                case NormsSelectionMode.SelectChangedAndAdded:
                    if (_selectionCache[NormsSelectionMode.SelectChangedAndAdded] == null)
                    {
                        var changed = _selectionCache[NormsSelectionMode.SelectChanged] ??= NormsSelector.GetChangedElements(_doc).ToList();
                        var added = _selectionCache[NormsSelectionMode.SelectAdded] ??= NormsSelector.GetNewlyAddedElements(_doc).ToList();
                        // Union drops duplicates, so a handle that is both changed and added
                        // appears once: changed {a,b} and added {b,c} give {a,b,c}.
                        _selectionCache[NormsSelectionMode.SelectChangedAndAdded] = changed.Union(added).ToList();
                    }
                    return _selectionCache[NormsSelectionMode.SelectChangedAndAdded];
                default:
                    // Reached only for an enum value that has no case here.
                    throw new ArgumentOutOfRangeException(nameof(SelectionMode));
            }
        }
        #endregion
    }
}
