namespace PELRILOR.Drawing
{
    /// <summary>
    /// Alignment factor passed, cast to int, as the padding of draw_text and the centering of
    /// draw_text_ex: the free width is multiplied by value / 2, so 0 is left, 1 is centred and 2
    /// puts the text against the outer (right) edge.
    /// </summary>
    public enum DrawTextStyle
    {
        Center = 1,
        Outline = 2,
    }
}
