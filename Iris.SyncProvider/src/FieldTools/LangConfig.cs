using System.Configuration;

namespace FieldTools
{
    /// <summary>
    /// Language settings: with UseMultiLanguage on (app setting UseMultiLanguage = true), texts that
    /// hold several languages are reduced to their default language on the handheld.
    /// </summary>
    public static class LangConfig
    {
        public static bool UseMultiLanguage { get; set; } = ConfigurationManager.AppSettings["UseMultiLanguage"] == "true";
    }
}
