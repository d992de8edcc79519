namespace PELRILOR.Windows
{
    /// <summary>
    /// A control that can select all of its entries at once (select-all key of its window).
    /// </summary>
    public interface IMultiSelectable
    {
        void selectAll();
    }
}
