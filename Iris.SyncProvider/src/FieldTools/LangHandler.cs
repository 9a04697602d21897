namespace FieldTools
{
    /// <summary>
    /// A text in several languages holds them separated by '|', the default language first.
    /// </summary>
    public static class LangHandler
    {
        public const char Separator = '|';

        public static bool LangContainsMultiple(object value)
        {
            string text = value as string;
            return text != null && text.IndexOf(Separator) >= 0;
        }

        /// <summary>
        /// The default language's text; a value in one language is returned as it is.
        /// </summary>
        public static object GetDefaultText(object value)
        {
            return LangContainsMultiple(value) ? ((string)value).Split(Separator)[0] : value;
        }
    }
}
