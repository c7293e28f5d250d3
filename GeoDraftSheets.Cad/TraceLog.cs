/*
 * Appends a UTC ISO 8601 timestamped stage line to GeoDraftSheets-generate.log in the temp folder,
 * ignoring any failure to write.
 */
using System;
using System.IO;

namespace GeoDraftSheets.Cad
{
    internal static class TraceLog
    {
        internal static void Write(string stage)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "GeoDraftSheets-generate.log"),
                    DateTime.UtcNow.ToString("O") + " " + stage + Environment.NewLine);
            }
            catch { /* diagnostic only */ }
        }
    }
}
