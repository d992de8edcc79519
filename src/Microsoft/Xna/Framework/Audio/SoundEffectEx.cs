namespace Microsoft.Xna.Framework.Audio
{
    /// <summary>
    /// What the game reads from a SoundEffect that MonoGame 3.8.3 does not expose.
    /// </summary>
    public static class SoundEffectEx
    {
        extension(SoundEffect sound)
        {
            /// <summary>
            /// Bytes the effect's sound takes as 16-bit stereo PCM at 44.1 kHz, worked out from its
            /// duration: an estimate, since MonoGame keeps the real buffer to itself.
            /// </summary>
            public int BufferSize
            {
                get { return (int)(sound.Duration.TotalSeconds * 44100 * 2 * 2); }
            }
        }
    }
}
