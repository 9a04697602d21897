using System.Configuration;

namespace WinApp.Forms.AppConfig
{
    /// <summary>
    /// The program's options from its App.config.
    /// </summary>
    public static class GlobalOptions
    {
        /// <summary>
        /// App setting SingleSignOn: the login name is enough for a user the server knows.
        /// </summary>
        public static bool SingleSignOn
        {
            get { return ConfigurationManager.AppSettings["SingleSignOn"] == "true"; }
        }
    }
}
