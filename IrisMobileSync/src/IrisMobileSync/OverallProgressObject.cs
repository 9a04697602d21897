/*
 * Holds the last worker exception as "TypeName:Message". Completed handlers check it to report
 * failure instead of a cancel.
 */
namespace IrisMobileSync
{
    internal class OverallProgressObject
    {
        public static string ExceptionMessage = string.Empty;
    }
}
