/*
 * Builds the option model behind an element-selection window: the user picks a quick-selection
 * mode, narrows the result with four drop-down filters (category, family type, level, norm set)
 * and an estimation-number filter, and watches the count of matching element handles. The handle
 * list for each mode is fetched once through NormsSelector and kept in a per-mode cache. Lookup
 * dictionaries from a Data5dCollection map each filter value to its handles, so each filter is a
 * set intersection. Each option or filter change re-runs SelectElements, which starts again from
 * the cached mode list. ScheduleViewModel and SelectionFilter are the small observable items bound
 * to the window's lists.
 */
using Gektor.CommonUI.Mvvm;
using Nano5dAddIn.Enums;
using Nano5dAddIn.Views;
using FenroNia.Norms;
using static Nano5dAddIn.NormCommands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using FenroNia.Specifications;
using Nano5dAddIn.Utils;

namespace Nano5dAddIn.ViewModels
{
  /// <summary>
  /// The filter-name fields double as keys of _filtersDict, because each SelectionFilter is created
  /// with one of them as its Name.
  /// </summary>
  public class FilterSelectionWindowViewModel : BaseWindowViewModel<FilterSelectionWindow>
  {
    private readonly string _categoryFilter = "Категория";
    private readonly string _familyTypeFilter = "Типоразмер";
    private readonly string _levelFilter = "Уровень";
    private readonly string _classificationFilter = "Набор норм";
    private readonly string _noClassificationFilterItem = "<Набор не задан>";
    private object _doc;
    private Dictionary<string, IEnumerable<string>> _categoryDict = new Dictionary<string, IEnumerable<string>>();
    private Dictionary<string, Dictionary<string, IEnumerable<string>>> _typeNamesDict = new Dictionary<string, Dictionary<string, IEnumerable<string>>>();
    private Dictionary<string, IEnumerable<string>> _levelDict = new Dictionary<string, IEnumerable<string>>();
    private Dictionary<string, IEnumerable<string>> _estNoDict = new Dictionary<string, IEnumerable<string>>();
    private Dictionary<string, IEnumerable<string>> _classifierParamsDict = new Dictionary<string, IEnumerable<string>>();
    private Dictionary<string, SelectionFilter> _filtersDict = null;
    private ObservableCollection<SelectionFilter> _filtersCollection = null;
    private NormsSelectionMode _selectionMode = NormsSelectionMode.SelectWithout;
    /// <summary>
    /// One entry per NormsSelectionMode, where null means "not yet queried"; ApplyQuickSelection
    /// fills an entry on first use and reuses it afterwards.
    /// </summary>
    private Dictionary<NormsSelectionMode, List<string>> _selectionCache = new Dictionary<NormsSelectionMode, List<string>>();
    private bool _isolateSelection = false;
    private bool _activeViewOnly = false;
    private bool _addToExistSelection = false;
    /// <summary>
    /// Handles selected in the document when the window opened; they are merged into the result
    /// only when AddToExistSelection is on.
    /// </summary>
    private ICollection<string> _currentSelectionHandles;
    private List<string> _handles;
    private bool _estimationNoFilterEnabled = false;
    private string _estimationFilter = string.Empty;
    private List<ScheduleViewModel> _selectedSchedules = null;

    public bool AllowIsolate { get; private set; } = true;

    public ICommand SelectSpecCommand { get; private set; }

    /// <summary>
    /// Opens with a fresh cache and the real document selection, and applies only the
    /// quick-selection mode, because no filters exist until FilterCollection is first read.
    /// </summary>
    public FilterSelectionWindowViewModel(object doc, Data5dCollection data5d)
    {
      _doc = doc;
      _selectionCache = new Dictionary<NormsSelectionMode, List<string>>();
      // Every mode must have a key, because ApplyQuickSelection reads the dictionary through its
      // indexer and a missing key would throw.
      foreach (var mode in (NormsSelectionMode[])Enum.GetValues(typeof(NormsSelectionMode)))
        _selectionCache.Add(mode, null);

      // Выборка текущего выделения
      _currentSelectionHandles = SelectionUtils.GetCurrentSelectionHandles();

      SelectSpecCommand = new RelayCommand((o) => OnSelectSpecCommand());

      InitializeDicts(data5d);
      // The first pass skips the filters, since _filtersDict is still null at this point.
      SelectElements(true);
    }

    /// <summary>
    /// Reopens the window with a cache and, optionally, filter objects carried over from an earlier
    /// use, so isolation is turned off and no existing document selection is merged.
    /// </summary>
    public FilterSelectionWindowViewModel(object doc, Dictionary<NormsSelectionMode, List<string>> elementsCache, NormsSelectionMode initialNormsSelectionMode, Dictionary<string, SelectionFilter> filtersDict = null)
    {
      AllowIsolate = false;
      _doc = doc;
      // The caller's dictionary is used as is, not copied, so entries filled here are seen by the
      // caller; it must already hold a key for every mode that gets queried.
      _selectionCache = elementsCache;
      _selectionMode = initialNormsSelectionMode;

      // Выборка текущего выделения
      _currentSelectionHandles = new List<string>();

      // The lookup dictionaries that the filters narrow by are read from the drawing here; after
      // a failed read, already shown to the user, they stay empty.
      var data5d = Data5dCollection.CreateCollection(doc, null);
      if (data5d != null)
        InitializeDicts(data5d);

      _filtersDict = filtersDict;
      if (_filtersDict != null)
        InitializeFilterCollection(_filtersDict);

      SelectSpecCommand = new RelayCommand((o) => OnSelectSpecCommand());

      // When filters are handed in, their selected values are applied at once; otherwise only the
      // mode list is shown, as in the first constructor.
      SelectElements(_filtersDict == null);
    }

    public ObservableCollection<SelectionFilter> FilterCollection
    {
      // The first read builds the four filters and also fills _filtersDict, which SelectElements
      // needs before it can apply any filter.
      get => _filtersCollection ?? (_filtersCollection = CreateFilterCollection());
    }

    public List<string> Handles
    {
      get => _handles;
      // ElementsCount and IsValid are computed from Handles, so both are announced on every
      // assignment, including each narrowing step in SelectElements.
      private set
      {
        base.Set(ref _handles, value);
        OnPropertyChanged("ElementsCount");
        OnPropertyChanged("IsValid");
      }
    }

    public Dictionary<string, SelectionFilter> FiltersDictionary { get => _filtersDict; }

    public int ElementsCount
    {
      get
      {
        if (Handles == null) return 0;
        return Handles.Count;
      }
    }

    public bool IsValid { get => ElementsCount > 0; }

    /// <summary>
    /// Always false for the second constructor, which starts with an empty current selection.
    /// </summary>
    public bool ExistSelection { get => _currentSelectionHandles.Count > 0; }

    public bool NormsDeleteMode { get; set; } = false;

    #region Опции отбора
    public NormsSelectionMode SelectedNormsSelectionMode
    {
      get => _selectionMode;
      set
      {
        // The new mode takes effect because SelectElements reads _selectionMode, which Set has
        // already updated.
        base.Set(ref _selectionMode, value);
        SelectElements(false);
      }
    }

    public bool EstimationNoFilterEnabled
    {
      get => _estimationNoFilterEnabled;
      set
      {
        base.Set(ref _estimationNoFilterEnabled, value);
        SelectElements(false);
      }
    }

    public string EstimationFilter
    {
      get => _estimationFilter;
      set
      {
        base.Set(ref _estimationFilter, value);
        SelectElements(false);
      }
    }

    public bool IsolateSelection
    {
      get => _isolateSelection;
      set { base.Set(ref _isolateSelection, value); }
    }

    public bool ActiveViewOnly
    {
      get => _activeViewOnly;
      set { base.Set(ref _activeViewOnly, value); }
    }

    public bool AddToExistSelection
    {
      get => _addToExistSelection;
      set
      {
        base.Set(ref _addToExistSelection, value);
        SelectElements(false);
      }
    }

    public List<ScheduleViewModel> SelectedSchedules
    {
      get => _selectedSchedules;
      set
      {
        base.Set(ref _selectedSchedules, value);
        SelectElements(false);
        OnPropertyChanged("SpecFilterInfo");
        OnPropertyChanged("SchedulesFilterEnabled");
      }
    }

    public string SpecFilterInfo
    {
      get
      {
        if (!SchedulesFilterEnabled)
          return "Спецификации...";
        // For example, two chosen schedules give the label with "(2)" appended; null or an empty
        // list keeps the plain label.
        return $"Спецификации ({SelectedSchedules.Count})...";
      }
    }

    public bool SchedulesFilterEnabled { get => SelectedSchedules?.Any() ?? false; }


    #endregion

    /// <summary>
    /// Rebuilds Handles from scratch each time: take the cached list for the current mode, then
    /// intersect it with each active filter in turn. With first false it expects _filtersDict to
    /// hold all four filter names.
    /// </summary>
    private void SelectElements(bool first = false)
    {
      Handles = ApplyQuickSelection(_selectionMode);
      if (first == false)
      {
        string category = _filtersDict[_categoryFilter].SelectedValue;
        string type = _filtersDict[_familyTypeFilter].SelectedValue;
        string level = _filtersDict[_levelFilter].SelectedValue;
        string classifier = _filtersDict[_classificationFilter].SelectedValue;
        // A chosen type is looked up under the chosen category, so it already restricts to that
        // category; the category intersection alone is used only when no type is chosen.
        if (!string.IsNullOrEmpty(type) && type != SelectionFilter.EmptyValue)
          SetFamilyTypeFilter();
        else if (!string.IsNullOrEmpty(category) && category != SelectionFilter.EmptyValue)
          SetCategoryFilter();

        if (!string.IsNullOrEmpty(level) && level != SelectionFilter.EmptyValue)
          SetLevelFilter();

        if (!string.IsNullOrEmpty(classifier) && classifier != SelectionFilter.EmptyValue)
          SetClassificationFilter();

        if (EstimationNoFilterEnabled)
          SetEstimationNoFilter();

        // Union runs last, after all filters, so the existing selection is added whole and is not
        // narrowed by them.
        if (AddToExistSelection)
          Handles = Handles.Union(_currentSelectionHandles).ToList();
      }
    }

    /// <summary>
    /// Each mode's list is computed once per cache. Composite modes call this method recursively,
    /// which also fills the caches of their parts.
    /// </summary>
    private List<string> ApplyQuickSelection(NormsSelectionMode selectionMode)
    {
      switch (selectionMode)
      {
        case NormsSelectionMode.SelectAll:
          // Concat keeps duplicates, so a handle returned by more than one of the three sources
          // appears more than once in the SelectAll list and in its count.
          if (_selectionCache[NormsSelectionMode.SelectAll] == null)
            _selectionCache[NormsSelectionMode.SelectAll] =
              ApplyQuickSelection(NormsSelectionMode.SelectWith)
                .Concat(ApplyQuickSelection(NormsSelectionMode.SelectWithout))
                .Concat(NormsSelector.GetExcludedElements(_doc))
                .ToList();
          return _selectionCache[NormsSelectionMode.SelectAll];

        case NormsSelectionMode.SelectWith:
          if (_selectionCache[NormsSelectionMode.SelectWith] == null)
            _selectionCache[NormsSelectionMode.SelectWith] = NormsSelector.GetEntitiesWithNorms(_doc, null, false).ToList();
          return _selectionCache[NormsSelectionMode.SelectWith];

        case NormsSelectionMode.SelectWithout:
          if (_selectionCache[NormsSelectionMode.SelectWithout] == null)
            _selectionCache[NormsSelectionMode.SelectWithout] = NormsSelector.GetEntitiesWithoutNorms(_doc).ToList();
          return _selectionCache[NormsSelectionMode.SelectWithout];

        case NormsSelectionMode.SelectChanged:
          if (_selectionCache[NormsSelectionMode.SelectChanged] == null)
            _selectionCache[NormsSelectionMode.SelectChanged] = NormsSelector.GetChangedElements(_doc).ToList();
          return _selectionCache[NormsSelectionMode.SelectChanged];

        case NormsSelectionMode.SelectAdded:
          if (_selectionCache[NormsSelectionMode.SelectAdded] == null)
            _selectionCache[NormsSelectionMode.SelectAdded] = NormsSelector.GetNewlyAddedElements(_doc).ToList();
          return _selectionCache[NormsSelectionMode.SelectAdded];

        case NormsSelectionMode.SelectChangedAndAdded:
          // Union drops duplicates, so an element both changed and newly added is listed once.
          if (_selectionCache[NormsSelectionMode.SelectChangedAndAdded] == null)
            _selectionCache[NormsSelectionMode.SelectChangedAndAdded] =
              ApplyQuickSelection(NormsSelectionMode.SelectChanged).Union(ApplyQuickSelection(NormsSelectionMode.SelectAdded)).ToList();
          return _selectionCache[NormsSelectionMode.SelectChangedAndAdded];

        default:
          // Reached for any enum value without a case.
          throw new ArgumentOutOfRangeException("SelectionMode");
      }
    }

    #region Инициализация свойств
    /// <summary>
    /// Builds the four filters in a fixed order and subscribes a change handler to each.
    /// GetLevelFilter runs before GetClassificationFilter, which matters because it fills the
    /// SelectAll cache entry that the latter reads directly.
    /// </summary>
    private ObservableCollection<SelectionFilter> CreateFilterCollection()
    {
      ObservableCollection<SelectionFilter> ifs = new ObservableCollection<SelectionFilter>();

      var cFilter = GetCategoryFilter();
      cFilter.PropertyChanged += OnCategoryChanged;
      ifs.Add(cFilter);

      var tFilter = GetFamilyTypeFilter();
      tFilter.PropertyChanged += OnFamilyTypeChanged;
      ifs.Add(tFilter);

      var lFilter = GetLevelFilter();
      lFilter.PropertyChanged += OnLevelChanged;
      ifs.Add(lFilter);

      var tlFilter = GetClassificationFilter();
      tlFilter.PropertyChanged += OnClassificatorChanged;
      ifs.Add(tlFilter);

      // Keys come from each filter's Name, which equals the matching name field, so SelectElements
      // can find the filters by those fields.
      _filtersDict = new Dictionary<string, SelectionFilter>()
      {
        { cFilter.Name, cFilter },
        { tFilter.Name, tFilter },
        { lFilter.Name, lFilter },
        { tlFilter.Name, tlFilter }
      };

      return ifs;
    }

    private void InitializeDicts(Data5dCollection data5d)
    {
      _categoryDict = data5d.CategoryDict;
      _typeNamesDict = data5d.TypeNamesDict;
      _levelDict = data5d.LevelDict;
      _estNoDict = data5d.EstNoDict;
      _classifierParamsDict = data5d.ClassifierParamsDict;
    }

    /// <summary>
    /// Reuses filter objects handed in from outside, keeping their selected values, and only
    /// subscribes the handlers. In the second constructor _filtersDict already refers to the same
    /// dictionary as filtersDict.
    /// </summary>
    private void InitializeFilterCollection(Dictionary<string, SelectionFilter> filtersDict)
    {
      if (filtersDict == null) return;

      // The returned filters are discarded; GetLevelFilter is called for its side effect of
      // filling the SelectAll cache entry before GetClassificationFilter reads it.
      GetCategoryFilter();
      GetLevelFilter();
      GetClassificationFilter();
      _filtersCollection = new ObservableCollection<SelectionFilter>();

      var cFilter = filtersDict[_categoryFilter];
      cFilter.PropertyChanged += OnCategoryChanged;
      _filtersCollection.Add(cFilter);

      var tFilter = filtersDict[_familyTypeFilter];
      tFilter.PropertyChanged += OnFamilyTypeChanged;
      _filtersCollection.Add(tFilter);

      var lFilter = _filtersDict[_levelFilter];
      lFilter.PropertyChanged += OnLevelChanged;
      _filtersCollection.Add(lFilter);

      var tlFilter = _filtersDict[_classificationFilter];
      tlFilter.PropertyChanged += OnClassificatorChanged;
      _filtersCollection.Add(tlFilter);
    }

    private SelectionFilter GetCategoryFilter()
    {
      // Only category values are sorted; type and level values keep the dictionaries' key order.
      List<string> categoryFilterValues = _categoryDict.Keys.ToList();
      categoryFilterValues.Sort();
      return new SelectionFilter(_categoryFilter, categoryFilterValues);
    }

    private SelectionFilter GetFamilyTypeFilter(string categoryName = null)
    {
      // Returns a filter that holds only EmptyValue when the document has no elements or no
      // category is chosen, so the type list stays empty until a category is picked.
      if (ApplyQuickSelection(NormsSelectionMode.SelectAll).Count() == 0 || string.IsNullOrEmpty(categoryName) || categoryName == SelectionFilter.EmptyValue)
        return new SelectionFilter(_familyTypeFilter);

      // Keys are matched ignoring case under the current culture, so the displayed category text
      // need not match the stored key's casing.
      var categoryNameDictKey = _typeNamesDict.Keys.FirstOrDefault(k => string.Equals(k, categoryName, StringComparison.CurrentCultureIgnoreCase));

      if (categoryNameDictKey == null)
        return new SelectionFilter(_familyTypeFilter);

      List<string> typeFilterValues = _typeNamesDict[categoryNameDictKey].Keys.Where(k => !string.IsNullOrEmpty(k)).ToList();
      return new SelectionFilter(_familyTypeFilter, typeFilterValues);
    }

    private SelectionFilter GetLevelFilter()
    {
      if (ApplyQuickSelection(NormsSelectionMode.SelectAll).Count() == 0)
        return new SelectionFilter(_levelFilter);

      List<string> levelFilterValues = _levelDict.Keys.Where(k => !string.IsNullOrEmpty(k)).ToList();
      return new SelectionFilter(_levelFilter, levelFilterValues);
    }

    private SelectionFilter GetClassificationFilter()
    {
      // Reads the cache entry directly rather than through ApplyQuickSelection, so the SelectAll
      // entry must already be filled; both callers ensure this through GetLevelFilter.
      if (_selectionCache[NormsSelectionMode.SelectAll].Count() == 0)
        return new SelectionFilter(_classificationFilter);
      var classifierFilterValues = _classifierParamsDict.Keys.ToList();
      classifierFilterValues.Remove(string.Empty);
      // Elements without a norm set are stored under the empty-string key, and that key is shown
      // as _noClassificationFilterItem at the top. For example, keys {"", "A"} become the list
      // [item, "A"] after EmptyValue.
      classifierFilterValues.Insert(0, _noClassificationFilterItem);
      return new SelectionFilter(_classificationFilter, classifierFilterValues);
    }
    #endregion

    #region Фильтры
    private void SetCategoryFilter()
    {
      var selectedValue = _filtersDict[_categoryFilter].SelectedValue;
      // An empty list or an unset filter leaves Handles unchanged; a category value missing from
      // the dictionary also leaves it unchanged instead of emptying it.
      if (Handles.Count() == 0 || string.IsNullOrEmpty(selectedValue) || selectedValue == SelectionFilter.EmptyValue) return;
      var categoryNameDictKey = _categoryDict.Keys.FirstOrDefault(k => string.Equals(selectedValue, k, StringComparison.CurrentCultureIgnoreCase));
      if (!string.IsNullOrEmpty(categoryNameDictKey))
        Handles = Handles.Intersect(_categoryDict[categoryNameDictKey]).ToList();
    }

    private void SetFamilyTypeFilter()
    {
      var selectedValue = _filtersDict[_familyTypeFilter].SelectedValue;
      if (Handles.Count() == 0 || string.IsNullOrEmpty(selectedValue) || selectedValue == SelectionFilter.EmptyValue) return;

      var categoryName = _filtersDict[_categoryFilter].SelectedValue;
      if (string.IsNullOrEmpty(categoryName) || categoryName == SelectionFilter.EmptyValue) return;

      var categoryNameDictKey = _typeNamesDict.Keys.FirstOrDefault(k => string.Equals(categoryName, k, StringComparison.CurrentCultureIgnoreCase));
      if (categoryNameDictKey == null) return;

      var typeNameDictKey = _typeNamesDict[categoryNameDictKey].Keys.FirstOrDefault(k => string.Equals(selectedValue, k, StringComparison.CurrentCultureIgnoreCase));
      if (typeNameDictKey != null)
        Handles = Handles.Intersect(_typeNamesDict[categoryNameDictKey][typeNameDictKey]).ToList();
    }

    private void SetLevelFilter()
    {
      var selectedValue = _filtersDict[_levelFilter].SelectedValue;
      if (Handles.Count() == 0 || string.IsNullOrEmpty(selectedValue) || selectedValue == SelectionFilter.EmptyValue) return;

      // Level names are compared ordinally and with case, unlike the category and type lookups.
      var levelDictKey = _levelDict.Keys.FirstOrDefault(k => string.Equals(k, selectedValue));
      if (levelDictKey != null)
        Handles = Handles.Intersect(_levelDict[levelDictKey]).ToList();
    }

    private void SetClassificationFilter()
    {
      var selectedValue = _filtersDict[_classificationFilter].SelectedValue;
      if (Handles.Count() == 0 || string.IsNullOrEmpty(selectedValue) || selectedValue == SelectionFilter.EmptyValue) return;

      // Turns the display item back into the empty-string key under which unclassified elements
      // are stored.
      if (selectedValue == _noClassificationFilterItem)
        selectedValue = string.Empty;

      var classifierParamsDictKey = _classifierParamsDict.Keys.FirstOrDefault(k => string.Equals(k, selectedValue));
      if (classifierParamsDictKey != null)
        Handles = Handles.Intersect(_classifierParamsDict[classifierParamsDictKey]).ToList();
    }

    private void SetEstimationNoFilter()
    {
      if (!EstimationNoFilterEnabled)
        return;

      // Unlike the other filters, an estimation number that matches no key empties the result. For
      // example, an empty EstimationFilter matches only an empty-string key, if one exists.
      var estNoDictKey = _estNoDict.Keys.FirstOrDefault(k => string.Equals(EstimationFilter, k, StringComparison.CurrentCultureIgnoreCase));
      if (estNoDictKey != null)
        Handles = Handles.Intersect(_estNoDict[estNoDictKey]).ToList();
      else
        Handles = new List<string>();
    }
    #endregion

    #region Обработчики событий
    private void OnCategoryChanged(object sender, PropertyChangedEventArgs args)
    {
      // Rebuilds the type choices for the new category. Assigning Values resets the type filter's
      // selection, and the resulting change events on that filter trigger OnFamilyTypeChanged,
      // which reselects.
      var tFilter = GetFamilyTypeFilter(_filtersDict[_categoryFilter].SelectedValue);
      _filtersDict[_familyTypeFilter].Values = tFilter.Values;
    }

    private void OnFamilyTypeChanged(object sender, PropertyChangedEventArgs args)
    {
      // The handlers ignore which property changed, so a change to Values as well as to
      // SelectedValue triggers a full reselection.
      SelectElements();
    }

    private void OnLevelChanged(object sender, PropertyChangedEventArgs args)
    {
      SelectElements();
    }

    private void OnClassificatorChanged(object sender, PropertyChangedEventArgs args)
    {
      SelectElements();
    }

    private void OnSelectSpecCommand()
    {

    }
    #endregion

  }

  /// <summary>
  /// One row in a schedule list. When CheckLegacy is on and the profile is a legacy one, the row
  /// reads as unchecked, refuses to be checked and shows a notice instead of its name.
  /// </summary>
  public class ScheduleViewModel : ObservableObject
  {
    private bool _isChecked = true;

    /// <summary>
    /// The parameter default of false overrides the field's initial true.
    /// </summary>
    public ScheduleViewModel(SpecificationInfo specInfo, bool isChecked = false)
    {
      SpecInfo = specInfo;
      _isChecked = isChecked;
    }

    public SpecificationInfo SpecInfo { get; }

    public string Name { get => SpecInfo.DisplayName; }

    public bool IsChecked
    {
      // The stored flag is kept but hidden while the row counts as legacy, so turning CheckLegacy
      // off later shows the stored value again.
      get => !IsLegacySpec && _isChecked;
      set
      {
        if (!IsLegacySpec)
          base.Set(ref _isChecked, value); 
      }
    }

    public bool CheckLegacy { private get; set; }

    public bool IsLegacySpec
    {
      get => CheckLegacy && SpecInfo.IsLegacyProfile;
    }

    public string Info
    {
      get
      {
        if (!IsLegacySpec)
          return Name;

        return "Данный профиль был сконвертирован из старой версии." +
          "\nОтредактируйте профиль для обновления"; 
      }
    }
  }

  /// <summary>
  /// One drop-down filter whose first value is always EmptyValue, meaning "no restriction";
  /// SelectElements treats that value, null and empty alike as unset.
  /// </summary>
  public class SelectionFilter : ObservableObject
  {
    private string _selectedValue;
    private ObservableCollection<string> _values;

    public static string EmptyValue { get => "<Не установлено>"; }

    public SelectionFilter(string name)
    {
      Name = name;
      Values = new ObservableCollection<string> { EmptyValue };
      SelectedValue = EmptyValue;
    }

    public SelectionFilter(string name, IEnumerable<string> values) : this(name)
    {
      if (values == null)
        throw new ArgumentNullException("values");

      // EmptyValue is skipped so it stays the only such entry, at the top of the list.
      foreach (var val in values)
        if (val != EmptyValue)
          Values.Add(val);
    }

    public string Name { get; private set; }

    public string SelectedValue
    {
      get => _selectedValue;
      set { base.Set(ref _selectedValue, value); }
    }

    public ObservableCollection<string> Values
    {
      get => _values;
      // Replacing the list always resets the selection to EmptyValue, so a previously chosen value
      // is dropped even if the new list contains it.
      set
      {
        base.Set(ref _values, value);
        SelectedValue = EmptyValue;
      }
    }

    /// <summary>
    /// Returns the selected value.
    /// </summary>
    public override string ToString()
    {
      return SelectedValue;
    }
  }

}
