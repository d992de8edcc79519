namespace PELRILOR.Base
{
    /// <summary>
    /// Language ids for LocString.lang: positions in LanguagePreferences.Languages.
    /// </summary>
    public static class Language
    {
        public const int english = 1;
    }
}
