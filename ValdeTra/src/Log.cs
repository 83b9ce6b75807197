/*
 * Writes each message after its local time to a file in the application's base directory.
 * AppendAllText creates the file on the first call.
 */
using System;
using System.IO;

namespace ValdeTra
{
    internal static class Log
    {
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValdeTra.log");

        // One line per message, beside the exe.
        internal static void Info(string message)
        {
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}{Environment.NewLine}");
        }
    }
}
