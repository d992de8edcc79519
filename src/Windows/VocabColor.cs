namespace PELRILOR.Windows
{
    /// <summary>
    /// Text colour indexes for Window_Base.text_color: Normal is normal_color, System is
    /// system_color, which also greys out entries that can't be chosen.
    /// </summary>
    public enum VocabColor
    {
        Normal = 0,
        System = 16,
    }
}
