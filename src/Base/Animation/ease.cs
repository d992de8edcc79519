/*
 * Names easing curves for animation. Linear comes first, then ten curve families, each listed in
 * the order Out, In, InOut, OutIn. The values are implicit and count up from zero, so inserting or
 * reordering members changes the integer behind every later name.
 */
namespace PELRILOR.Base.Animation
{
    public enum Ease
    {
        Linear,
        /// <summary>
        /// Each family takes four consecutive values. QuadEaseOut is 1 and QuadEaseOutIn is 4, and
        /// the pattern repeats up to BackEaseOutIn at 40.
        /// </summary>
        QuadEaseOut,
        QuadEaseIn,
        QuadEaseInOut,
        QuadEaseOutIn,
        ExpoEaseOut,
        ExpoEaseIn,
        ExpoEaseInOut,
        ExpoEaseOutIn,
        CubicEaseOut,
        CubicEaseIn,
        CubicEaseInOut,
        CubicEaseOutIn,
        QuartEaseOut,
        QuartEaseIn,
        QuartEaseInOut,
        QuartEaseOutIn,
        QuintEaseOut,
        QuintEaseIn,
        QuintEaseInOut,
        QuintEaseOutIn,
        CircEaseOut,
        CircEaseIn,
        CircEaseInOut,
        CircEaseOutIn,
        SineEaseOut,
        SineEaseIn,
        SineEaseInOut,
        SineEaseOutIn,
        ElasticEaseOut,
        ElasticEaseIn,
        ElasticEaseInOut,
        ElasticEaseOutIn,
        BounceEaseOut,
        BounceEaseIn,
        BounceEaseInOut,
        BounceEaseOutIn,
        BackEaseOut,
        BackEaseIn,
        BackEaseInOut,
        BackEaseOutIn,
    }
}
