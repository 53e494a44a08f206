// Stand-in for the maker's ISYSLogging library, which cannot be had here: writes each entry to standard error.
using System;

namespace ISYSLogging
{
    public enum VerbosityLevel { TRACE }

    public static class ISYSLog
    {
        public static void Debug(string message, string source)
        {
            Write("DEBUG", message, source);
        }

        public static void Info(string message, string source)
        {
            Write("INFO", message, source);
        }

        /// <summary>
        /// TRACE writes the whole exception with its stack trace; otherwise its type alone follows the message.
        /// </summary>
        public static void Exception(string message, string source, Exception ex, VerbosityLevel? verbosity = null)
        {
            Write("ERROR", message + " (" + (verbosity == VerbosityLevel.TRACE ? ex.ToString() : ex.GetType().Name) + ")", source);
        }

        private static void Write(string level, string message, string source)
        {
            Console.Error.WriteLine("{0:u} {1} [{2}] {3}", DateTime.UtcNow, level, source, message);
        }
    }
}
