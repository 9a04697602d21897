using System.Data;

namespace WinApp.Forms.AppConfig
{
    /// <summary>
    /// Data the program keeps for its whole run: the lookup tables and the logged-on user's row.
    /// </summary>
    public static class StaticDataSet
    {
        public static DataSet LookupData { get; } = new DataSet("LookupData");
        public static DataSet UserCred { get; } = new DataSet("UserCred");
    }
}
