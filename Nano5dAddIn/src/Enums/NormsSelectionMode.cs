namespace Nano5dAddIn.Enums
{
    /// <summary>
    /// Which elements a quick selection takes, by their norms.
    /// </summary>
    public enum NormsSelectionMode
    {
        SelectAll,
        SelectWith,
        SelectWithout,
        SelectChanged,
        SelectAdded,
        SelectChangedAndAdded
    }
}
