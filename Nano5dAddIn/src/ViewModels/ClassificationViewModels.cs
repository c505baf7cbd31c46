/*
 * Loads a tab-separated classifier file into a tree of selectable nodes, shows which classifier
 * keys the chosen drawing elements already carry, and lets the user pick one node to apply.
 * ClassificationWindowViewModel reads the file into flat ClassificationItem records, wraps each in
 * a ClassificationItemViewModel, nests them by Level and then puts a fixed no-classification entry
 * first. A selection in any node bubbles up through SelectedItemChanged from child to parent to
 * the window model, which stores it as SelectedItem. Apply is allowed only for a node with a
 * category or for the fixed entry. The name filter walks each subtree and marks a node visible
 * when it or one of its descendants matches. The element keys must be read before the classifier
 * path is set, because setting the path rebuilds the tree and matches those keys against it.
 */
namespace Nano5dAddIn.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Windows.Input;
    using Gektor.CommonUI.Mvvm;
    using HostMgd.ApplicationServices;
    using Microsoft.Win32;
    using Nano5dAddIn.Views;
    using FenroNia.Norms;
    using Serilog;

    /// <summary>
    /// Flat record for one line of the classifier file; CategoryId stays 0 when the line has no
    /// valid fourth field.
    /// </summary>
    public class ClassificationItem
    {
        public int CategoryId { get; set; }

        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Nesting depth: a record becomes a child of the nearest preceding record with a smaller
        /// Level.
        /// </summary>
        public uint Level { get; set; }
    }

    /// <summary>
    /// Carries the node that was actually selected; parents forward the same instance, so every
    /// listener sees the original node rather than the forwarding parent.
    /// </summary>
    public class ClassificationItemEventArgs : EventArgs
    {
        public ClassificationItemViewModel SelectedItem { get; }

        public ClassificationItemEventArgs(ClassificationItemViewModel item)
        {
            this.SelectedItem = item;
        }
    }

    /// <summary>
    /// Tree node over one ClassificationItem that keeps its own selection, expansion and filter
    /// visibility, and recurses into Children for search, key matching and filtering.
    /// </summary>
    public class ClassificationItemViewModel : ObservableObject
    {
        private ObservableCollection<ClassificationItemViewModel> _children;
        private bool _isSelected;
        private bool _isExpanded;

        public ClassificationItemViewModel(ClassificationItem item)
        {
            this.Model = item;
        }

        public ClassificationItem Model { get; }

        /// <summary>
        /// Display text "Id - Name", also used to sort siblings, to match the filter and to fill
        /// the element key list.
        /// </summary>
        public string Name => this.Model.Id + " - " + this.Model.Name;

        public uint Level => this.Model.Level;

        /// <summary>
        /// The setter subscribes to each child present at assignment, so a child's selection is
        /// re-raised upward; nodes built by BuildClassificationTree get a collection (empty for
        /// leaves), while the fixed no-classification entry keeps null.
        /// </summary>
        public ObservableCollection<ClassificationItemViewModel> Children
        {
            get => _children;
            set
            {
                if (this.Set(ref _children, value))
                {
                    foreach (var child in _children)
                    {
                        child.SelectedItemChanged += this.OnChildSelectedItemChanged;
                    }
                }
            }
        }

        public event EventHandler<ClassificationItemEventArgs> SelectedItemChanged;

        private void OnChildSelectedItemChanged(object sender, ClassificationItemEventArgs e)
        {
            this.SelectedItemChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Only a non-zero CategoryId counts; the window allows applying such nodes.
        /// </summary>
        public bool HasCategory => this.Model.CategoryId != 0;

        /// <summary>
        /// Raises SelectedItemChanged on every assignment of true, even when the node is already
        /// selected, and raises nothing on false.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                this.Set(ref _isSelected, value);
                if (value)
                {
                    this.SelectedItemChanged?.Invoke(this, new ClassificationItemEventArgs(this));
                }
            }
        }

        public bool IsExpanded { get => _isExpanded; set => this.Set(ref _isExpanded, value); }

        /// <summary>
        /// Depth-first search by Id: it selects the first match and expands each ancestor on the
        /// way back up, so the match is revealed in the tree. Example: key 01.02 under 01 selects
        /// 01.02 and sets IsExpanded on 01. Returns false when no node in this subtree matches.
        /// </summary>
        public bool SelectItem(string sKey)
        {
            if (this.Model.Id == sKey)
            {
                this.IsSelected = true;
                return true;
            }

            if (this.Children == null)
            {
                return false;
            }

            foreach (var child in this.Children)
            {
                if (child.SelectItem(sKey))
                {
                    this.IsExpanded = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Depth-first walk that moves each key found in keyListIn to keyListOut as this node's
        /// display Name, so the output follows tree order; the keys left in keyListIn afterwards
        /// are the ones not found. It stops descending once keyListIn is empty. Only the first
        /// equal key is removed, which is enough because the window passes distinct keys.
        /// </summary>
        public void UpdateClassificationList(ref List<string> keyListIn, ref List<string> keyListOut)
        {
            var sIndx = keyListIn.FindIndex((s) => s == this.Model.Id);
            if (sIndx >= 0)
            {
                keyListOut.Add(this.Name);
                keyListIn.RemoveAt(sIndx);
            }

            if (this.Children == null || !keyListIn.Any())
            {
                return;
            }

            foreach (var child in this.Children)
            {
                child.UpdateClassificationList(ref keyListIn, ref keyListOut);
            }
        }

        private bool _visibleChildOrSelf = true;

        /// <summary>
        /// True when this node or any descendant matches the filter, so a non-matching parent stays
        /// shown to reveal a matching child.
        /// </summary>
        public bool VisibleChildOrSelf { get => _visibleChildOrSelf; set => this.Set(ref _visibleChildOrSelf, value); }

        private bool _visibleSelf = true;

        /// <summary>
        /// True only when this node's own Name matches.
        /// </summary>
        public bool VisibleSelf { get => _visibleSelf; set => this.Set(ref _visibleSelf, value); }

        /// <summary>
        /// Every child is visited even after a match, because each child must update its own flags.
        /// Example: filter "wall" with parent "01 - Structures" and child "01.02 - Walls" gives the
        /// parent VisibleSelf false and VisibleChildOrSelf true.
        /// </summary>
        public void CheckVisibility(string searchText)
        {
            this.VisibleSelf = this.IsVisibleItem(searchText);
            this.VisibleChildOrSelf = this.VisibleSelf;
            if (this.Children == null)
            {
                return;
            }

            foreach (var child in this.Children)
            {
                child.CheckVisibility(searchText);
                this.VisibleChildOrSelf |= child.VisibleChildOrSelf;
            }
        }

        /// <summary>
        /// An empty or null filter shows everything; otherwise a case-insensitive substring match
        /// under the current culture decides.
        /// </summary>
        private bool IsVisibleItem(string searchText) => string.IsNullOrEmpty(searchText) ||
            (!string.IsNullOrEmpty(this.Name) &&
            this.Name.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Window model that holds the classifier path, the element keys, the node tree, the name
    /// filter and the current selection, and decides whether Apply is enabled.
    /// </summary>
    public class ClassificationWindowViewModel : BaseWindowViewModel<ClassificationWindow>
    {
        private const string AllCategoriesName = "Все категории";
        private const string NoClassificationName = "набор не задан";
        /// <summary>
        /// Distinct sorted classifier values of the selected elements, read once in the constructor
        /// and reused on every tree rebuild.
        /// </summary>
        private readonly List<string> _revitElementClassificationKeys;
        private string _classificator;
        private List<string> _revitElementsClassification;
        private string _selectedRevitElementsClassification;
        private string _nameFilter;
        private ObservableCollection<ClassificationItemViewModel> _items;

        /// <summary>
        /// Throws ArgumentException when no handles are given. The keys are read before
        /// Classificator is assigned, because that setter rebuilds the tree and matches these keys;
        /// swapping the two steps would hand UpdateClassification a null list.
        /// </summary>
        public ClassificationWindowViewModel(List<string> selectedElementHandles, string classificatorPath)
        {
            this.RevitElementsCount = selectedElementHandles.Count();
            if (this.RevitElementsCount == 0)
            {
                throw new ArgumentException("Необходимо выбрать элементы для классификации",
                    nameof(selectedElementHandles));
            }

            _revitElementClassificationKeys = this.GetClassificatorValuesFromElements(selectedElementHandles);

            this.Classificator = classificatorPath;

            this.SelectClassificatorCommand = new RelayCommand(o => this.OnSelectClassificatorCommand());
            this.ClearFilterCommand = new RelayCommand(o => this.OnClearFilterCommand(), o => this.CanClearFilterCommand());
        }

        /// <summary>
        /// When Set reports a change, the tree, the element key list and the preselection are all
        /// rebuilt from the file.
        /// </summary>
        public string Classificator
        {
            get => _classificator;
            set
            {
                if (this.Set(ref _classificator, value))
                {
                    this.UpdateClassification();
                }
            }
        }

        public int RevitElementsCount { get; }

        /// <summary>
        /// One display line per element key: the matching node's Name, or the key with a " - ???"
        /// suffix when the classifier has no such Id.
        /// </summary>
        public List<string> RevitElementsClassification
        {
            get => _revitElementsClassification;
            set
            {
                this.Set(ref _revitElementsClassification, value);
            }
        }

        public string SelectedRevitElementsClassification
        {
            get => _selectedRevitElementsClassification;
            set => this.Set(ref _selectedRevitElementsClassification, value);
        }

        /// <summary>
        /// A changed filter re-evaluates visibility across the tree at once.
        /// </summary>
        public string NameFilter
        {
            get => _nameFilter;
            set
            {
                if (this.Set(ref _nameFilter, value))
                {
                    this.ApplyFilter();
                }
            }
        }

        /// <summary>
        /// Roots whose model Name equals the no-classification text are skipped, so that entry
        /// keeps its flags and stays visible under any filter.
        /// </summary>
        private void ApplyFilter()
        {
            if (this.Items == null)
            {
                return;
            }

            foreach (var item in this.Items)
            {
                if (item.Model.Name == ClassificationWindowViewModel.NoClassificationName)
                {
                    continue;
                }

                item.CheckVisibility(this.NameFilter);
            }
        }

        public ICommand SelectClassificatorCommand { get; }

        /// <summary>
        /// Opens a .txt picker in the current classifier's folder. On OK, Items is cleared first so
        /// that resetting the filter finds no tree to walk, and then the new path triggers the
        /// rebuild.
        /// </summary>
        private void OnSelectClassificatorCommand()
        {
            var dialog = new OpenFileDialog()
            {
                InitialDirectory = Path.GetDirectoryName(this.Classificator),
                Filter = "Файлы наборов норм (*.txt)|*.txt",
            };
            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                this.Items = null;
                this.NameFilter = string.Empty;
                this.Classificator = dialog.FileName;
            }
        }

        public ICommand ClearFilterCommand { get; }

        private void OnClearFilterCommand()
        {
            this.NameFilter = string.Empty;
        }

        /// <summary>
        /// Clearing is enabled only while some filter text is present.
        /// </summary>
        private bool CanClearFilterCommand()
        {
            return !string.IsNullOrEmpty(this.NameFilter);
        }

        public ObservableCollection<ClassificationItemViewModel> Items
        {
            get => _items;
            set => this.Set(ref _items, value);
        }

        private ClassificationItemViewModel _selectedItem;

        /// <summary>
        /// Set only through SelectedItemChanged events bubbled up from the tree.
        /// </summary>
        public ClassificationItemViewModel SelectedItem
        {
            get => _selectedItem;
            private set => this.Set(ref _selectedItem, value);
        }

        /// <summary>
        /// Apply needs a selection that is either the no-classification entry or a node with a
        /// category; a heading node with CategoryId 0 cannot be applied.
        /// </summary>
        public bool CanApplySelectedItem
        {
            get
            {
                if (this.SelectedItem == null)
                {
                    return false;
                }
                return this.SelectedItem.Model.Name == ClassificationWindowViewModel.NoClassificationName ||
                       this.SelectedItem.HasCategory;
            }
        }

        protected override bool CanApply(object o) => this.CanApplySelectedItem;

        /// <summary>
        /// Reads the classifier parameter values of the given handles from the active document,
        /// then removes duplicates and sorts them; returns an empty list when no values come back.
        /// </summary>
        private List<string> GetClassificatorValuesFromElements(List<string> elementHandles)
        {
            var classificatorElementsFull = new List<string>();
            if (elementHandles == null || elementHandles.Count == 0)
            {
                return classificatorElementsFull;
            }

            var classificatorElements = NormsSelector.GetClassifierParameterValues(Application.DocumentManager.MdiActiveDocument.AcadDocument, elementHandles);

            if (classificatorElements != null && classificatorElements.Any())
            {
                classificatorElementsFull = classificatorElements.Distinct().OrderBy(s => s).ToList();
            }

            return classificatorElementsFull;
        }

        private void UpdateClassification()
        {
            var classificationTree = ClassificationWindowViewModel.BuildClassificationTree(
                this.ReadVmClassification(this.Classificator));

            var withoutClassification = new ClassificationItemViewModel(new ClassificationItem()
            {
                Name = ClassificationWindowViewModel.NoClassificationName,
            });
            // Inserted after the sort inside BuildClassificationTree, so it stays first instead of
            // taking its alphabetical place.
            classificationTree.Insert(0, withoutClassification);

            // Only roots are hooked here; deeper nodes reach this handler through their parents'
            // Children subscriptions.
            foreach (var item in classificationTree)
            {
                item.SelectedItemChanged += this.OnSelectedItemChanged;
            }

            // Runs before Items is published, so the preselection and expansion are already set
            // when the view binds the new tree.
            this.UpdateClassificationItems(classificationTree);
            this.Items = classificationTree;
        }

        private void OnSelectedItemChanged(object sender, ClassificationItemEventArgs e)
        {
            this.SelectedItem = e.SelectedItem;
        }

        /// <summary>
        /// Preselects a node only when all elements share exactly one key, that key is not the
        /// no-classification text, and every key was found in the tree. Example: keys {01.02},
        /// found, give the list ["01.02 - Name"] and select 01.02; keys {01.02, 07} with 07 missing
        /// give ["01.02 - Name", "07 - ???"] and no key-based preselection.
        /// </summary>
        private void UpdateClassificationItems(ObservableCollection<ClassificationItemViewModel> classificationTree)
        {
            string selectedItemParameterValue = string.Empty;
            if (_revitElementClassificationKeys.Count == 1)
            {
                selectedItemParameterValue = _revitElementClassificationKeys.First();
                if (selectedItemParameterValue == ClassificationWindowViewModel.NoClassificationName)
                {
                    selectedItemParameterValue = string.Empty;
                }
            }

            // Works on a copy so that matching can remove found keys without touching the stored
            // list.
            var keyListDefined = _revitElementClassificationKeys.ToList();
            var keyListToShow = new List<string>();

            foreach (var item in classificationTree)
            {
                item.UpdateClassificationList(ref keyListDefined, ref keyListToShow);
            }

            if (keyListDefined.Any())
            {
                foreach (var item in keyListDefined)
                {
                    keyListToShow.Add(item + " - ???");
                }

                if (!string.IsNullOrEmpty(selectedItemParameterValue))
                {
                    selectedItemParameterValue = string.Empty;
                }
            }

            this.RevitElementsClassification = keyListToShow;
            // The first line is shown as the current one.
            this.SelectedRevitElementsClassification = this.RevitElementsClassification.FirstOrDefault();

            // Stops at the first root whose subtree holds the key.
            foreach (var item in classificationTree)
            {
                if (item.SelectItem(selectedItemParameterValue))
                {
                    return;
                }
            }
        }

        private IEnumerable<ClassificationItemViewModel> ReadVmClassification(string classificatorName) =>
            ClassificationWindowViewModel.ReadClassification(classificatorName).Select(i => new ClassificationItemViewModel(i));

        /// <summary>
        /// Returns records in file order; a missing file gives an empty list, and each line that
        /// fails to parse is dropped without stopping the read.
        /// </summary>
        private static List<ClassificationItem> ReadClassification(string classificatorName)
        {
            var entities = new List<ClassificationItem>();

            if (!File.Exists(classificatorName))
            {
                return entities;
            }

            try
            {
                // A StreamReader over a stream detects a byte-order mark and otherwise decodes as
                // UTF-8.
                using var fs = File.OpenRead(classificatorName);
                using StreamReader reader = new StreamReader(fs);

                while (reader.ReadLine() is string normLine)
                {
                    var item = ClassificationWindowViewModel.CreateClassificationItem(normLine);
                    if (item != null)
                    {
                        entities.Add(item);
                    }
                }
            }
            catch (Exception exp)
            {
                Log.Error(exp, "Ошибка чтения файла классификации");
                // A read error gives the same empty tree as a missing file.
                return new List<ClassificationItem>();
            }

            return entities;
        }

        /// <summary>
        /// Parses one tab-separated line as Id, Name, Level (an unsigned integer) and an optional
        /// integer CategoryId, trimming surrounding double quotes from Id and Name. Example:
        /// "01.02"&lt;tab&gt;Walls&lt;tab&gt;2&lt;tab&gt;15 gives Id 01.02, Name Walls, Level 2 and
        /// CategoryId 15. Fewer than three fields, or a non-numeric or negative Level, yields null.
        /// </summary>
        private static ClassificationItem CreateClassificationItem(string classificationString)
        {
            string[] fields = classificationString.Split('\t');
            if (fields.Length < 3)
            {
                return null;
            }

            if (!uint.TryParse(fields[2], out var level))
            {
                return null;
            }

            var result = new ClassificationItem()
            {
                Id = fields[0].Trim('"'),
                Name = fields[1].Trim('"'),
                Level = level,
            };

            // A missing or non-integer fourth field leaves CategoryId 0, so the node can be shown
            // but not applied.
            if (fields.Length > 3 && int.TryParse(fields[3], out var categoryId))
            {
                result.CategoryId = categoryId;
            }

            return result;
        }

        /// <summary>
        /// Recursively nests a flat, file-ordered sequence: the first item takes as children the
        /// run of following items with a greater Level, and the remainder after that run is built
        /// as its siblings. Example: levels A1, B2, C3, D2, E1 give A{B{C}, D} and E. The siblings
        /// at each level are then sorted by Name.
        /// </summary>
        private static ObservableCollection<ClassificationItemViewModel> BuildClassificationTree(IEnumerable<ClassificationItemViewModel> vmFlatCollection)
        {
            var classificationTree = new List<ClassificationItemViewModel>();

            var item = vmFlatCollection.FirstOrDefault();
            if (item != null)
            {
                classificationTree.Add(item);
                vmFlatCollection = vmFlatCollection.Skip(1);
                var topLevel = item.Level;

                var topCollection = vmFlatCollection.TakeWhile(vm => vm.Level > topLevel);
                item.Children = ClassificationWindowViewModel.BuildClassificationTree(topCollection);

                vmFlatCollection = vmFlatCollection.SkipWhile(vm => vm.Level > topLevel);
                var downCollection = ClassificationWindowViewModel.BuildClassificationTree(vmFlatCollection);
                classificationTree.AddRange(downCollection);
            }

            return new ObservableCollection<ClassificationItemViewModel>(classificationTree.OrderBy(vm => vm.Name));
        }
    }
}
