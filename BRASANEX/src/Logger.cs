using System;

namespace BRASANEX
{
    public static class Logger
    {
        /// <summary>
        /// Writes one line on standard output with the level in front of the formatted text.
        /// </summary>
        public static void Info(string format, params object[] args)
        {
            Console.WriteLine("INFO " + format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Console.WriteLine("ERROR " + format, args);
        }

        /// <summary>
        /// Logs an exception as an error with its type and message.
        /// </summary>
        public static void OnException(Exception e)
        {
            Error("{0}: {1}", e.GetType().FullName, e.Message);
        }
    }
}
