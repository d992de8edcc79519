/*
 * Builds the shared sampler, blend and rasterizer states that drawing code picks by field, and
 * releases them again. init must run before the states are used: only the three Compatible
 * samplers have values earlier, so until then the other fields are null and SpriteBlend returns
 * null for Add and Subtract. destroy disposes whatever is non-null but leaves the fields pointing
 * at the disposed objects, and a later init replaces them. SpriteBlend maps the SpriteBlend enum
 * onto these states or onto built-in XNA ones.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PELRILOR.Drawing
{
    public static class GraphicStates
    {
        

        #region renderstate
        /// <summary>
        /// Wraps in both U and V, so texture coordinates outside 0 to 1 repeat the image instead of
        /// clamping to the edge.
        /// </summary>
        public static SamplerState wrappingSampler;
        public static BlendState transition_multiply;
        public static BlendState lightMapMaxMax;
        public static BlendState lightMapMinMax;
        public static BlendState lightMapAddSub;
        public static BlendState lightMapAdd;
        public static BlendState lightMapMaxMin;
        public static BlendState lightMapMinMin;
        public static BlendState blendSubtract;
        public static BlendState blendSubtractNoAlpha;
        public static BlendState blendAdd;
        public static BlendState tintSubtract;
        public static BlendState tintAdd;
        public static BlendState colorSprite;
        public static BlendState blendMask;
        public static RasterizerState ScissorTestRasterizer;
        public static BlendState lines_cancelling_blendstate;
        public static BlendState cancelling_blendstate;
        /// <summary>
        /// Built-in clamp samplers assigned at type initialisation, so unlike the other fields they
        /// are usable before init.
        /// </summary>
        public static SamplerState CompatiblePointSampler = SamplerState.PointClamp;
        public static SamplerState CompatibleLinearSampler = SamplerState.LinearClamp;
        public static SamplerState CompatibleAASampler = SamplerState.AnisotropicClamp;

        public static void init()
        {

            wrappingSampler = new SamplerState
            {
                AddressU = TextureAddressMode.Wrap,
                AddressV = TextureAddressMode.Wrap
            };

            #region multiply and lightmap blendstates
            // Multiplies the target by the source: colour = src*0 + dst*srcColour, alpha =
            // dst*srcAlpha. Example: a destination of 0.8 drawn over with 0.5 becomes 0.4, and a
            // white source leaves the target as it is.
            transition_multiply = new BlendState
            {
                ColorDestinationBlend = Blend.SourceColor,
                ColorBlendFunction = BlendFunction.Add,
                ColorSourceBlend = Blend.Zero,
                AlphaDestinationBlend = Blend.SourceColor,
                AlphaBlendFunction = BlendFunction.Add,
                AlphaSourceBlend = Blend.Zero
            };
            // Every lightMap state uses One factors, so Max and Min compare source and destination
            // channels directly; each name gives the colour function, then the alpha function.
            // Example: with destination 0.3 and source 0.6, MaxMax leaves 0.6 in both, while
            // MinMax keeps 0.3 in colour and 0.6 in alpha.
            lightMapMaxMax = new BlendState {ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Max, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.Max, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            lightMapMinMax = new BlendState {ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Min, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.Max, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            // Colour adds, and alpha is destination minus source: destination alpha 1 with source
            // alpha 0.25 leaves 0.75.
            lightMapAddSub = new BlendState { ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Add, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.ReverseSubtract, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            lightMapAdd = new BlendState { ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Add, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.Add, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            lightMapMaxMin = new BlendState { ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Max, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.Min, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            lightMapMinMin = new BlendState {ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Min, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.Min, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            // ReverseSubtract computes destination minus source, which on an unsigned normalized
            // target bottoms out at zero: 0.7 minus 0.9 gives 0.
            blendSubtract = new BlendState { ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.ReverseSubtract, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.ReverseSubtract, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            // The colour subtraction is the same, but the source alpha factor is Zero, so alpha =
            // dstAlpha - 0 and the target alpha is left unchanged. SpriteBlend uses this state for
            // Subtract.
            blendSubtractNoAlpha = new BlendState
            {
                ColorDestinationBlend = Blend.One,
                ColorBlendFunction = BlendFunction.ReverseSubtract,
                ColorSourceBlend = Blend.One,
                AlphaBlendFunction = BlendFunction.ReverseSubtract,
                AlphaDestinationBlend = Blend.One,
                AlphaSourceBlend = Blend.Zero
            };

            // A plain additive blend with the same settings as lightMapAdd.
            blendAdd = new BlendState { ColorDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Add, ColorSourceBlend = Blend.One, AlphaBlendFunction = BlendFunction.Add, AlphaDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One };
            // Every factor is the destination alpha, so tintSubtract gives dstAlpha*(dst - src),
            // and the colour becomes 0 wherever the target alpha is 0. Example: dstAlpha 0.5, dst
            // 0.8 and src 0.2 give 0.5*0.6 = 0.3. Alpha becomes dstAlpha*dstAlpha -
            // srcAlpha*dstAlpha.
            tintSubtract = new BlendState { ColorDestinationBlend = Blend.DestinationAlpha, ColorBlendFunction = BlendFunction.ReverseSubtract, ColorSourceBlend = Blend.DestinationAlpha, AlphaDestinationBlend = Blend.DestinationAlpha, AlphaBlendFunction = BlendFunction.ReverseSubtract, AlphaSourceBlend = Blend.DestinationAlpha };
            // tintAdd gives dstAlpha*(dst + src); with dstAlpha 0.5, dst 0.2 and src 0.4 that is
            // 0.3.
            tintAdd = new BlendState { ColorDestinationBlend = Blend.DestinationAlpha, ColorBlendFunction = BlendFunction.Add, ColorSourceBlend = Blend.DestinationAlpha, AlphaDestinationBlend = Blend.DestinationAlpha, AlphaBlendFunction = BlendFunction.Add, AlphaSourceBlend = Blend.DestinationAlpha };
            // Same factors and functions as tintAdd.
            colorSprite = new BlendState { ColorDestinationBlend = Blend.DestinationAlpha, ColorBlendFunction = BlendFunction.Add, ColorSourceBlend = Blend.DestinationAlpha, AlphaDestinationBlend = Blend.DestinationAlpha, AlphaBlendFunction = BlendFunction.Add, AlphaSourceBlend = Blend.DestinationAlpha };
            // Replaces the target with the source scaled by the target's own alpha: result =
            // src*dstAlpha + dst*0. Areas where the target alpha is 0 become 0, and fully opaque
            // areas take the source unchanged.
            blendMask = new BlendState { ColorDestinationBlend = Blend.Zero, ColorBlendFunction = BlendFunction.Add, ColorSourceBlend = Blend.DestinationAlpha, AlphaDestinationBlend = Blend.Zero, AlphaBlendFunction = BlendFunction.Add, AlphaSourceBlend = Blend.DestinationAlpha };
            #endregion
            #region scissortest
            // Enables the scissor test, so draws with this state are clipped to the device's
            // ScissorRectangle; the fill, cull and multisample settings are set explicitly beside
            // it.
            ScissorTestRasterizer = new RasterizerState();
            ScissorTestRasterizer.ScissorTestEnable = true;
            ScissorTestRasterizer.FillMode = FillMode.Solid;
            ScissorTestRasterizer.CullMode = CullMode.CullCounterClockwiseFace;
            ScissorTestRasterizer.MultiSampleAntiAlias = false;
            #endregion
            #region line_rendering states
            // Colour adds the source weighted by (1 - dstAlpha), and alpha keeps the larger of the
            // two. Once a pixel's alpha reaches 1, later draws add no colour there. Example:
            // destination alpha 0.25 lets 0.75 of the source colour through, and alpha becomes
            // max(0.25, srcAlpha).
            lines_cancelling_blendstate = new BlendState
            {
                ColorSourceBlend = Blend.InverseDestinationAlpha,
                ColorDestinationBlend = Blend.One,
                ColorBlendFunction = BlendFunction.Add,

                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.One,
                AlphaBlendFunction = BlendFunction.Max
            };
            // Writes the source colour scaled by the target alpha and discards the old colour
            // through the Zero destination factor. Alpha stays at dstAlpha because the source
            // alpha factor is Zero.
            cancelling_blendstate = new BlendState
            {
                ColorSourceBlend = Blend.DestinationAlpha,
                ColorDestinationBlend = Blend.Zero,
                ColorBlendFunction = BlendFunction.Add,

                AlphaSourceBlend = Blend.Zero,
                AlphaDestinationBlend = Blend.One,
                AlphaBlendFunction = BlendFunction.Add

            };
            #endregion
        }

        /// <summary>
        /// The null checks let this run before init has assigned the states.
        /// </summary>
        internal static void destroy()
        {
            if (wrappingSampler != null)
                wrappingSampler.Dispose();
            if (transition_multiply != null)
                transition_multiply.Dispose();
            if (lightMapMaxMax != null)
                lightMapMaxMax.Dispose();
            if (lightMapMinMax != null)
                lightMapMinMax.Dispose();
            if (lightMapAddSub != null)
                lightMapAddSub.Dispose();
            if (lightMapAdd != null)
                lightMapAdd.Dispose();
            if (lightMapMaxMin != null)
                lightMapMaxMin.Dispose();
            if (lightMapMinMin != null)
                lightMapMinMin.Dispose();
            if (blendSubtract != null)
                blendSubtract.Dispose();
            if (blendSubtractNoAlpha != null)
                blendSubtractNoAlpha.Dispose();
            if (blendAdd != null)
                blendAdd.Dispose();
            if (tintSubtract != null)
                tintSubtract.Dispose();
            if (tintAdd != null)
                tintAdd.Dispose();
            if (colorSprite != null)
                colorSprite.Dispose();
            if (blendMask != null)
                blendMask.Dispose();
            if (ScissorTestRasterizer != null)
                ScissorTestRasterizer.Dispose();
            if (CompatiblePointSampler != null)
                CompatiblePointSampler.Dispose();
            if (CompatibleLinearSampler != null)
                CompatibleLinearSampler.Dispose();
            if (CompatibleAASampler != null)
                CompatibleAASampler.Dispose();
            if (lines_cancelling_blendstate != null)
                lines_cancelling_blendstate.Dispose();
            if (cancelling_blendstate != null)
                cancelling_blendstate.Dispose();
        }

        /// <summary>
        /// Values without a case of their own, Normal among them, get BlendState.AlphaBlend.
        /// Subtract picks the NoAlpha state so sprites darken the colour without lowering the
        /// target alpha.
        /// </summary>
        internal static BlendState SpriteBlend(SpriteBlend blend_type)
        {
            switch (blend_type)
            {
                case Drawing.SpriteBlend.Add:
                    return blendAdd;
                case Drawing.SpriteBlend.NonPremultiplied:
                    return BlendState.NonPremultiplied;
                case Drawing.SpriteBlend.Subtract:
                    return blendSubtractNoAlpha;
                case Drawing.SpriteBlend.Normal:
                default:
                    return BlendState.AlphaBlend;
            }
        }
        #endregion renderstate
    }
}
