namespace PELRILOR.Windows
{
    /// <summary>
    /// Values of Sound.mode offered by the music setting of the options: 0 plays the database's
    /// system sounds, and n plays the alternative set Sound.sound_mode[n - 1].
    /// </summary>
    public static class SoundMode
    {
        public const int MOD_MUSIC = 0;
        public const int COMPOSER_MUSIC = 1;
    }
}
