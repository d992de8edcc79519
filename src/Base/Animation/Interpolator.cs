/*
 * Maps a normalized time from 0 to 1 onto a position between a start and an end value, using an
 * easing curve chosen by an Ease value. Interpolate turns the end position into a change amount
 * and dispatches to a private curve function that takes (t, b, c): time, start and change. The
 * curves give b at t=0 and b+c at t=1, and some overshoot or oscillate in between. Each OutIn
 * variant joins two halves: the Out curve runs over the first half of the change, then the In
 * curve starts from the midpoint.
 */
using PELRILOR.Base.Animation;

namespace PELRILOR.Base.Animation;

public static class Interpolator
{
    /// <summary>
    /// After the subtraction, pos_t1 holds the change rather than the end value; e.g. 10 to 30 at
    /// time 0.5 with Linear gives c=20 and 20*0.5+10 = 20.
    /// </summary>
    public static float Interpolate(Ease e, float pos_t0, float pos_t1, float time_0_1)
    {
        /// simplify calcs as time range is always 0 to 1
        pos_t1 -= pos_t0;

        switch (e)
        {
            case Ease.Linear:
                return Linear(time_0_1, pos_t0, pos_t1);
            case Ease.QuadEaseOut:
                return QuadEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.QuadEaseIn:
                return QuadEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.QuadEaseInOut:
                return QuadEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.QuadEaseOutIn:
                return QuadEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.ExpoEaseOut:
                return ExpoEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.ExpoEaseIn:
                return ExpoEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.ExpoEaseInOut:
                return ExpoEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.ExpoEaseOutIn:
                return ExpoEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.CubicEaseOut:
                return CubicEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.CubicEaseIn:
                return CubicEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.CubicEaseInOut:
                return CubicEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.CubicEaseOutIn:
                return CubicEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.QuartEaseOut:
                return QuartEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.QuartEaseIn:
                return QuartEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.QuartEaseInOut:
                return QuartEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.QuartEaseOutIn:
                return QuartEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.QuintEaseOut:
                return QuintEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.QuintEaseIn:
                return QuintEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.QuintEaseInOut:
                return QuintEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.QuintEaseOutIn:
                return QuintEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.CircEaseOut:
                return CircEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.CircEaseIn:
                return CircEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.CircEaseInOut:
                return CircEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.CircEaseOutIn:
                return CircEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.SineEaseOut:
                return SineEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.SineEaseIn:
                return SineEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.SineEaseInOut:
                return SineEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.SineEaseOutIn:
                return SineEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.ElasticEaseOut:
                return ElasticEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.ElasticEaseIn:
                return ElasticEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.ElasticEaseInOut:
                return ElasticEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.ElasticEaseOutIn:
                return ElasticEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.BounceEaseOut:
                return BounceEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.BounceEaseIn:
                return BounceEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.BounceEaseInOut:
                return BounceEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.BounceEaseOutIn:
                return BounceEaseOutIn(time_0_1, pos_t0, pos_t1);
            case Ease.BackEaseOut:
                return BackEaseOut(time_0_1, pos_t0, pos_t1);
            case Ease.BackEaseIn:
                return BackEaseIn(time_0_1, pos_t0, pos_t1);
            case Ease.BackEaseInOut:
                return BackEaseInOut(time_0_1, pos_t0, pos_t1);
            case Ease.BackEaseOutIn:
                return BackEaseOutIn(time_0_1, pos_t0, pos_t1);
        }
        // An Ease value not matched by any case returns 0, not pos_t0.
        return 0;
    }

    /// <summary>
    /// Straight line from b; e.g. t=0.25, b=10, c=20 gives 15.
    /// </summary>
    static float Linear(float t, float b, float c)
    {
        return (c *t + b);
    }

    static float ExpoEaseOut(float t, float b, float c)
    {
        // At t=1, Pow(2,-10) is about 0.000977, so the formula alone would stop about 0.1% of c
        // short; the check returns b+c exactly.
        return (t == 1) ? b + c : c * (-(float)System.Math.Pow(2, -10f * t) + 1) + b;
    }

    static float ExpoEaseIn(float t, float b, float c)
    {
        // At t=0 the formula gives b + c/1024, so the check returns b exactly.
        return (t == 0) ? b : c * (float)System.Math.Pow(2, 10f * (t - 1f)) + b;
    }

    static float ExpoEaseInOut(float t, float b, float c)
    {
        if (t == 0) return b;
        if (t == 1) return b + c;

        // Doubling t lets each half run its own 0..1 exponential curve over half the change.
        t = t * 2f;

        if (t < 1)
            return (c / 2f) * (float)System.Math.Pow(2, 10f * (t - 1)) + b;

        // The pre-decrement moves the second half back into 0..1; e.g. t=0.75 becomes 1.5 and then
        // 0.5, giving about 0.984c+b.
        return (c / 2f) * (-(float)System.Math.Pow(2, -10f * --t) + 2f) + b;
    }

    static float ExpoEaseOutIn(float t, float b, float c)
    {
        // t=0.25 runs the Out curve at 0.5 over c/2 from b; t=0.75 runs the In curve at 0.5 from
        // b+c/2.
        if (t < .5) return ExpoEaseOut(t * 2, b, c / 2f);
        return ExpoEaseIn((t * 2) - 1, b + c / 2f, c / 2f);
    }

    static float CircEaseOut(float t, float b, float c)
    {
        // The assignment shifts t to t-1, giving sqrt(1-(t-1)^2): 0 at t=0 and 1 at t=1. A t
        // outside 0..1 makes the root argument negative, so the result is NaN.
        return c * (float)System.Math.Sqrt(1 - (t = t - 1) * (float)t) + b;
    }

    static float CircEaseIn(float t, float b, float c)
    {
        // Lower quarter circle; for t above 1 the root argument is negative and the result is NaN.
        return -c * ((float)System.Math.Sqrt(1 - t * t) - 1f) + b;
    }

    static float CircEaseInOut(float t, float b, float c)
    {
        // t is doubled inside the condition, so both branches see the doubled value.
        if ((t = t * 2f) < 1f)
            return -c / 2f * ((float)System.Math.Sqrt(1 - t * t) - 1) + b;
        // Subtracting 2 moves the second half to -1..0, where sqrt(1-t^2) rises from 0 to 1.
        return c / 2f * ((float)System.Math.Sqrt(1 - (t = t - 2) * t) + 1) + b;
    }

    static float CircEaseOutIn(float t, float b, float c)
    {
        if (t < .5) return CircEaseOut(t * 2f, b, c / 2f);
        return CircEaseIn(t * 2f - 1f, b + c / 2f, c / 2f);
    }

    static float QuadEaseOut(float t, float b, float c)
    {
        // Equals c*(2t - t^2); e.g. t=0.5 gives 0.75c+b.
        return -c * t * (t - 2) + b;
    }

    static float QuadEaseIn(float t, float b, float c)
    {
        // e.g. t=0.5 gives 0.25c+b.
        return c * t * t + b;
    }

    static float QuadEaseInOut(float t, float b, float c)
    {

        if ((t = t * 2) < 1) return c / 2f * t * t + b;
        // The decrement moves t into 0..1; e.g. t=0.75 becomes 1.5 and then 0.5, giving
        // -c/2*(-1.75) = 0.875c above b.
        return -c / 2f * ((--t) * (t - 2) - 1) + b;
    }

    static float QuadEaseOutIn(float t, float b, float c)
    {
        if (t < .5) return QuadEaseOut(t * 2, b, c / 2f);
        return QuadEaseIn((t * 2) - 1, b + c / 2f, c / 2f);
    }

    static float SineEaseOut(float t, float b, float c)
    {
        // Quarter sine wave; t=0.5 gives sin(pi/4), about 0.707c.
        return c * (float)System.Math.Sin(t * (System.Math.PI / 2f)) + b;
    }

    static float SineEaseIn(float t, float b, float c)
    {
        // Equals c*(1 - cos) + b; t=0.5 gives about 0.293c.
        return -c * (float)System.Math.Cos(t * (System.Math.PI / 2)) + c + b;
    }

    static float SineEaseInOut(float t, float b, float c)
    {
        if ((t = t * 2f) < 1f) return -c / 2f * ((float)System.Math.Cos(System.Math.PI * t / 2f) - 1f) + b;
        // The decrement moves the second half to 0..1 and adds it on top of the first half's c/2.
        return c / 2f * ((float)System.Math.Sin(System.Math.PI * --t / 2f) + 1f) + b;
    }

    static float SineEaseOutIn(float t, float b, float c)
    {
        if (t < .5f) return SineEaseOut(t * 2f, b, c / 2f);
        return SineEaseIn((t * 2) - 1, b + c / 2f, c / 2f);
    }

    static float CubicEaseOut(float t, float b, float c)
    {
        // Equals (t-1)^3+1; t=0.5 gives 0.875c.
        return c * ((t = t - 1) * t * t + 1) + b;
    }

    static float CubicEaseIn(float t, float b, float c)
    {
        return c * t * t * t + b;
    }

    static float CubicEaseInOut(float t, float b, float c)
    {
        if ((t = t * 2) < 1) return c / 2f * t * t * t + b;
        // t-2 runs from -1 to 0, so the cube rises from -1 to 0; adding 2 and halving gives c/2 to
        // c.
        return c / 2 * ((t = t - 2) * t * t + 2f) + b;
    }

    static float CubicEaseOutIn(float t, float b, float c)
    {
        if (t < .5) return CubicEaseOut(t * 2f, b, c / 2f);
        return CubicEaseIn((t * 2f) - 1, b + c / 2f, c / 2f);
    }

    static float QuartEaseOut(float t, float b, float c)
    {
        // Equals 1-(t-1)^4; t=0.5 gives 0.9375c.
        return -c * ((t = t - 1) * t * t * t - 1f) + b;
    }

    static float QuartEaseIn(float t, float b, float c)
    {
        return c * t * t * t * t + b;
    }

    static float QuartEaseInOut(float t, float b, float c)
    {
        if ((t = t * 2f) < 1) return c / 2f * t * t * t * t + b;
        // Same shift as the cubic in-out, with the sign flipped because an even power stays
        // positive.
        return -c / 2f * ((t = t - 2) * t * t * t - 2f) + b;
    }

    static float QuartEaseOutIn(float t, float b, float c)
    {
        if (t < .5) return QuartEaseOut(t * 2f, b, c / 2f);
        return QuartEaseIn((t * 2) - 1, b + c / 2f, c / 2f);
    }

    static float QuintEaseOut(float t, float b, float c)
    {
        // t=0.5 gives 0.96875c.
        return c * ((t = t - 1) * t * t * t * t + 1) + b;
    }

    static float QuintEaseIn(float t, float b, float c)
    {
        return c * t * t * t * t * t + b;
    }

    static float QuintEaseInOut(float t, float b, float c)
    {
        if ((t = t * 2) < 1) return c / 2f * t * t * t * t * t + b;
        // The odd power keeps the sign, so no negation is needed, unlike the quartic form.
        return c / 2f * ((t = t - 2) * t * t * t * t + 2f) + b;
    }

    static float QuintEaseOutIn(float t, float b, float c)
    {
        if (t < .5) return QuintEaseOut(t * 2f, b, c / 2f);
        return QuintEaseIn((t * 2) - 1, b + c / 2f, c / 2f);
    }

    static float ElasticEaseOut(float t, float b, float c)
    {
        // Explicit end value, because the decaying term is small but not zero at t=1.
        if (t == 1) return b + c;

        // p1 is the oscillation period in time units; p2, a quarter period, shifts the phase so
        // the sine is -1 at t=0 and cancels the +c term, giving b.
        var p1 = 0.3f;
        var p2 = p1 / 4f;

        // The 2^(-10t) factor shrinks the oscillation around b+c as t grows.
        return (c * (float)System.Math.Pow(2, -10f * t) * (float)System.Math.Sin((t - p2) * (System.Math.PI * 2) / p1) + c + b);
    }

    static float ElasticEaseIn(float t, float b, float c)
    {
        if (t == 1) return b + c;

        var p1 = 0.3f;
        var p2 = p1 / 4f;

        // C# evaluates left to right, so t -= 1 inside Pow runs first and Sin then sees the
        // shifted t, which runs from -1 to 0.
        return -(c * (float)System.Math.Pow(2f, 10f * (t -= 1)) * (float)System.Math.Sin((t - p2) * (System.Math.PI * 2f) / p1)) + b;
    }

    static float ElasticEaseInOut(float t, float b, float c)
    {
        if ((t = t * 2f) == 2) return b + c;

        // The in-out form uses a longer period, 0.45.
        var p1 = 0.3f * 1.5f;
        var p2 = p1 / 4f;

        if (t < 1) return -.5f * (c * (float)System.Math.Pow(2, 10 * (t -= 1)) * (float)System.Math.Sin((t - p2) * System.Math.PI * 2 / p1)) + b;
        // t -= 1 moves the second half to 0..1 before the sine is evaluated; the result oscillates
        // around b+c with half amplitude.
        return c * (float)System.Math.Pow(2, -10 * (t -= 1)) * (float)System.Math.Sin((t - p2) * System.Math.PI * 2 / p1) * .5f + c + b;
    }

    static float ElasticEaseOutIn(float t, float b, float c)
    {
        if (t < .5f) return ElasticEaseOut(t * 2, b, c / 2f);
        return ElasticEaseIn((2 * t) - 1, b + c / 2f, c / 2f);
    }

    /// <summary>
    /// Four parabolic arcs 7.5625*(t-centre)^2 + offset, with breakpoints at about 0.364, 0.727 and
    /// 0.909. Since 7.5625 is 2.75 squared, each arc reaches exactly 1 at its breakpoint, e.g.
    /// 7.5625*(0.5/2.75)^2 + 0.75 = 1. The dips between arcs reach 0.75, 0.9375 and 0.984375 of c.
    /// </summary>
    static float BounceEaseOut(float t, float b, float c)
    {
        if (t < (1 / 2.75))
        {
            return c * (7.5625f * t * t) + b;
        }
        if (t < (2 / 2.75))
        {
            return c * (7.5625f * (t -= (float)(1.5f / 2.75f)) * t + 0.75f) + b;
        }
        if (t < (2.5 / 2.75))
        {
            return c * (7.5625f * (t -= (float)(2.25f / 2.75f)) * t + .9375f) + b;
        }
        return c * (7.5625f * (t -= (float)(2.625f / 2.75f)) * t + .984375f) + b;
    }

    static float BounceEaseIn(float t, float b, float c)
    {
        // Mirrors the Out curve in time and value; a start of 0 makes it return only an offset, to
        // which b is added.
        return c - BounceEaseOut(1f - t, 0, c) + b;
    }

    static float BounceEaseInOut(float t, float b, float c)
    {
        // Passing the full c and halving the result gives the same scaling as passing c/2.
        if (t < .5f) return BounceEaseIn(t * 2f, 0f, c) * .5f + b;
        else return BounceEaseOut(t * 2f - 1f, 0f, c) * .5f + c * .5f + b;
    }

    static float BounceEaseOutIn(float t, float b, float c)
    {
        if (t < .5) return BounceEaseOut(t * 2, b, c / 2f);
        return BounceEaseIn((t * 2) - 1, b + c / 2f, c / 2f);
    }

    static float BackEaseOut(float t, float b, float c)
    {
        // s sets the overshoot; with this value BackEaseIn dips to about -0.1c near t=0.42.
        float s = 1.70158f;

        return c * ((t = t - 1) * t * ((s + 1) * t + s) + 1) + b;
    }

    static float BackEaseIn(float t, float b, float c)
    {
        float s = 1.70158f;

        return c * t * t * ((s + 1) * t - s) + b;
    }

    static float BackEaseInOut(float t, float b, float c)
    {
        float s = 1.70158f;

        // s grows to about 2.595 for the compressed halves; only one branch runs, so it is scaled
        // once per call.
        if ((t = t * 2) < 1) return c / 2f * (t * t * (((s *= (1.525f)) + 1) * t - s)) + b;

        return c / 2f * ((t -= 2) * t * (((s *= (1.525f)) + 1) * t + s) + 2f) + b;
    }

    static float BackEaseOutIn(float t, float b, float c)
    {
        // Same half-and-half split as the other OutIn curves.
        if (t < .5f) return BackEaseOut(t * 2, b, c / 2f);
        return BackEaseIn((t * 2) - 1, b + c / 2f, c / 2f);
    }
}
