using System;

namespace Corema.Common
{
    /// <summary>
    /// Logs errors on standard error.
    /// </summary>
    public static class Logger
    {
        public static void LogError(Exception error)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}", DateTime.Now, error);
        }
    }
}
