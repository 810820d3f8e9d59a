using System;
using System.IO;
using BepInEx.Logging;

namespace BackroomsLevel0;

/// <summary>
/// The mod's own detailed log file.
///
/// Every call writes one timestamped line to BepInEx/TheComplex.log.
/// Info/Debug/Message reach the console only if the file can't be written;
/// Warning/Error/Fatal always reach the console as well. If the file can't
/// be opened the instance falls back to the console for the session.
/// </summary>
internal sealed class ModLog
{
    private readonly ManualLogSource src;
    private StreamWriter file;
    private bool fileFailed;
    private readonly object gate = new();

    internal ModLog(ManualLogSource src) => this.src = src;

    internal static string FilePath =>
        Path.Combine(BepInEx.Paths.BepInExRootPath, "TheComplex.log");

    private void ToFile(string level, object data)
    {
        // The lock keeps lines from different threads whole and stops the file from being opened
        // twice.
        lock (gate)
        {
            // After one failure this instance never tries the file again.
            if (fileFailed) return;
            try
            {
                if (file == null)
                {
                    // Opened on the first line, not in the constructor. The false overwrites last
                    // session's file. AutoFlush puts each line on disk as it is written.
                    file = new StreamWriter(FilePath, false) { AutoFlush = true };
                    file.WriteLine($"The Complex detailed log, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                }
                file.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {data}");
            }
            catch (Exception ex)
            {
                fileFailed = true;
                src.LogWarning("Detailed log file not writable, logging to the console instead: " + ex.Message);
            }
        }
    }

    /// <summary>Detailed log file first; only if the file couldn't be opened
    /// does the line fall back to the console.</summary>
    private void Detail(string level, object data, Action<object> fallback)
    {
        ToFile(level, data);
        // Also true for the very call that failed, so that line still reaches the console.
        if (fileFailed) fallback(data);
    }

    internal void LogInfo(object data) => Detail("Info", data, src.LogInfo);
    internal void LogDebug(object data) => Detail("Debug", data, src.LogDebug);
    internal void LogMessage(object data) => Detail("Message", data, src.LogMessage);
    internal void LogWarning(object data)
    {
        // Layout lines are detail despite the level: treated like Info.
        // Every other warning reaches both logs.
        if (data is string s && s.StartsWith("Layout "))
            Detail("Warning", data, src.LogWarning);
        else
        {
            ToFile("Warning", data);
            src.LogWarning(data);
        }
    }
    internal void LogError(object data)
    {
        ToFile("Error", data);
        src.LogError(data);
    }
    internal void LogFatal(object data)
    {
        ToFile("Fatal", data);
        src.LogFatal(data);
    }

    /// <summary>Always reaches the console as well as the file.</summary>
    internal void LogAlways(object data)
    {
        ToFile("Info", data);
        src.LogInfo(data);
    }
}
