using System;

namespace FloriaAppMan.Services
{
    /// <summary>
    /// Writes the program's log to the console, one timestamped line each.
    /// </summary>
    public class LoggingService
    {
        public void Info(string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} INFO {1}", DateTime.Now, text);
        }

        public void Error(Exception exception, string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}: {2}", DateTime.Now, text, exception);
        }
    }
}
