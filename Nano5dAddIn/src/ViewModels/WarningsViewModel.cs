/*
 * Builds the data for a window that lists elements needing estimate-norm work. The groups are
 * deleted or missing norms, changed parameters, and newly added elements. The constructor asks
 * NormsSelector for the three element sets of the given document. It adds one WarningViewModel per
 * non-empty set, in that fixed order, and each group's title shows its element count.
 * GetSelectedHandles flattens all groups into one list of distinct handles, and CanApply enables
 * apply only while at least one group exists.
 */
using Gektor.Common5d.Norms;
using Gektor.CommonUI.Mvvm;
using Nano5dAddIn.Utils;
using Nano5dAddIn.Views;
using FenroNia.Norms;
using Serilog;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace Nano5dAddIn.ViewModels
{
    public class WarningsViewModel: BaseWindowViewModel<WarningsWindow>
    {
        public WarningsViewModel(dynamic doc)
        {
            Warnings = new ObservableCollection<WarningViewModel>();
            Title = "Изменения, которые требуют добавления или обновления сметных норм:";
            IEnumerable<Element> changedNormsElements = NormsSelector.GetChangedNormsElements(doc);
            IEnumerable<Element> newlyNormsElements = NormsSelector.GetNewlyAddedNormsElements(doc);
            IEnumerable<Element> deletedNormsElements = NormsSelector.GetDeletedNormsElements(doc);
            // Count is called before Select, so each selector result is enumerated twice. The
            // group is skipped when the set is empty, so Warnings can end up with zero to three
            // entries.
            if (deletedNormsElements.Count() > 0)
            {
                var deletedNormsElementsWarnings = deletedNormsElements.Select(e => new WarningElement(e)).ToList();
                var deletedNormsElementsWarning = new WarningViewModel()
                {
                    WarningName = $"Сметные нормы отсутствуют или удалены ({deletedNormsElementsWarnings.Count})",
                    Elements = deletedNormsElementsWarnings
                };
                Warnings.Add(deletedNormsElementsWarning);
            }
            if (changedNormsElements.Count() > 0)
            {
                var changedNormsElementsWarnings = changedNormsElements.Select(e => new WarningElement(e)).ToList();
                var changedNormsElementsWarning = new WarningViewModel()
                {
                    WarningName = $"Изменены параметры ({changedNormsElementsWarnings.Count})",
                    Elements = changedNormsElementsWarnings
                };
                Warnings.Add(changedNormsElementsWarning);
            }
            if (newlyNormsElements.Count() > 0)
            {
                var newlyNormsElementsWarnings = newlyNormsElements.Select(e => new WarningElement(e)).ToList();
                var newlyNormsElementsWarning = new WarningViewModel()
                {
                    WarningName = $"Добавлены элементы ({newlyNormsElementsWarnings.Count})",
                    Elements = newlyNormsElementsWarnings
                };
                Warnings.Add(newlyNormsElementsWarning);
            }
        }

        public ObservableCollection<WarningViewModel> Warnings { get; set; }
        public string Title { get; private set; }
        /// <summary>
        /// Distinct removes repeats, because one element's handle can appear in more than one
        /// group.
        /// </summary>
        public List<string> GetSelectedHandles()
        {
            return Warnings
                .SelectMany(w => w.Elements)
                .Select(e => e.Handle)
                .Distinct()
                .ToList();
        }
        /// <summary>
        /// Warnings is publicly settable, so this reflects the current collection, not only the
        /// groups built in the constructor.
        /// </summary>
        protected override bool CanApply(object o)
        {
            return Warnings.Any();
        }
    }
    /// <summary>
    /// Holds one group for display: a title that includes the element count, and the elements that
    /// belong to it.
    /// </summary>
    public class WarningViewModel
    {
        public string WarningName { get; set; }
        public List<WarningElement> Elements { get; set; }
    }
}
