namespace Drarovia.Scatter
{
    /// <summary>
    /// An item of ListView that keeps its own selection flag.
    /// </summary>
    public interface ISelectableListViewItemBase
    {
        bool IsSelected { get; set; }
    }
}
