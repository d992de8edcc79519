namespace PELRILOR.Windows
{
    /// <summary>
    /// Interface colour indexes for get_ui_color / Bitmap.ui_color.
    /// </summary>
    public static class UiColorOpt
    {
        /// <summary>
        /// The grey of the one-pixel divider drawn above tall list rows (get_ui_color(2) in
        /// Window_Command and the other lists).
        /// </summary>
        public const int ColorGrayColorGrey2 = 2;
        /// <summary>
        /// Orange, the index the durability bars use for orange (Window_Base.draw_item_icon).
        /// </summary>
        public const int ColorTextColorOrange = 20;
    }
}
