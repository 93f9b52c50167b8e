using System.Diagnostics;
using System.IO;
using ObviRo.Models;

namespace ObviRo.Helpers;

/// <summary>
/// Tracing to debug.log in the app-data folder and to the debugger. Writing never throws.
/// </summary>
public static class DebugLog
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(AppSettings.DataFolder, "debug.log");

    public static void Log(string category, string message) => Write($"[{category}] {message}");

    public static void Error(string category, string message, Exception? ex = null)
        => Write($"[{category}] FOUT: {message}{(ex != null ? $"{Environment.NewLine}{ex}" : "")}");

    public static void Write(string line)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        Debug.WriteLine(text);
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.DataFolder);
                File.AppendAllText(LogPath, text + Environment.NewLine);
            }
        }
        catch { /* logging must never break the caller */ }
    }
}
