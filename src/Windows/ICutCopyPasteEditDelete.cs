namespace PELRILOR.Windows
{
    /// <summary>
    /// A control that answers the clipboard and edit keys of its window. cut and copy return what
    /// goes to the clipboard; paste receives it back.
    /// </summary>
    public interface ICutCopyPasteEditDelete
    {
        object cut();
        object copy();
        void paste(object clipboard);
        void edit();
        void delete();
    }
}
