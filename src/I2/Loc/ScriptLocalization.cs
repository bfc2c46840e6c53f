namespace I2.Loc
{
    public static class ScriptLocalization
    {
        /// <summary>
        /// An empty or missing translation falls back to the term key itself, so the UI never shows
        /// a blank. The other overloads return the raw result with no fallback.
        /// </summary>
        public static string Get(string Term)
        {
            // Right-to-left fixing follows the current language, with no line-length limit.
            string translation = LocalizationManager.GetTermTranslation(Term, LocalizationManager.IsRight2Left, 0, false);
            return string.IsNullOrEmpty(translation) ? Term : translation;
        }

        public static string Get(string Term, bool FixForRTL)
        {
            return LocalizationManager.GetTermTranslation(Term, FixForRTL, 0, false);
        }

        public static string Get(string Term, bool FixForRTL, int maxLineLengthForRTL)
        {
            return LocalizationManager.GetTermTranslation(Term, FixForRTL, maxLineLengthForRTL, false);
        }

        public static string Get(string Term, bool FixForRTL, int maxLineLengthForRTL, bool ignoreNumbers)
        {
            return LocalizationManager.GetTermTranslation(Term, FixForRTL, maxLineLengthForRTL, ignoreNumbers);
        }
    }
}
