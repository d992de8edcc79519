namespace PELRILOR.Windows
{
    /// <summary>
    /// Entry of a Control_MultiListBox. The list shows each entry's ToString(); only Selectable
    /// entries can be selected, and the list raises OnSelect and OnDoubleClick on them.
    /// </summary>
    public interface IListBoxItem
    {
        bool Selectable { get; set; }

        void OnSelect();
        void OnDoubleClick();
    }
}
