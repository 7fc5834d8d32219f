/*
 * Writes the tool's messages to the console and to a log file in the temp folder, created by
 * Initialize and closed by Cleanup.
 */
namespace Microsoft.SqlServer.Server
{
    using System;
    using System.IO;

    internal static class Logger
    {
        static string logFilePath;
        static StreamWriter logFile;

        internal static void Initialize()
        {
            logFilePath = Path.Combine(Path.GetTempPath(), string.Format("RegisterRExt_{0:yyyyMMdd_HHmmss}.log", DateTime.Now));
            logFile = new StreamWriter(logFilePath, true) { AutoFlush = true };
        }

        internal static string GetLogFilePath()
        {
            return logFilePath;
        }

        internal static void WriteInfo(string format, params object[] args)
        {
            string message = args.Length == 0 ? format : string.Format(format, args);
            Console.WriteLine(message);
            WriteToFile("INFO", message);
        }

        internal static void WriteError(string message)
        {
            Console.Error.WriteLine(message);
            WriteToFile("ERROR", message);
        }

        /// <summary>
        /// The console gets the message; the log file gets the whole exception with its stack.
        /// </summary>
        internal static void WriteException(Exception e)
        {
            Console.Error.WriteLine(e.Message);
            WriteToFile("ERROR", e.ToString());
        }

        internal static void Cleanup()
        {
            if (logFile != null)
            {
                logFile.Dispose();
                logFile = null;
            }
        }

        static void WriteToFile(string level, string message)
        {
            if (logFile != null)
            {
                logFile.WriteLine("{0:u} {1}: {2}", DateTime.Now, level, message);
            }
        }
    }
}
