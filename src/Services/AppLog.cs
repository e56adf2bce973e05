/*
 * Appends timestamped diagnostic entries to a daily log file under local application data and
 * prunes old files. All of the work runs under one lock, and any failure is swallowed, so callers
 * never see an exception.
 */
using System.IO;

namespace QuaneZa.Services;

public static class AppLog
{
    private static readonly object Sync = new();
    public static string LogDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Logs");
    private static DateTime _lastCleanup = DateTime.MinValue;
    public static void Write(string context, Exception? exception = null, string? message = null)
    {
        try { lock (Sync) { Directory.CreateDirectory(LogDirectory); var text = new System.Text.StringBuilder(); text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(context).Append(']'); if (!string.IsNullOrWhiteSpace(message)) text.Append(' ').Append(message); if (exception is not null) text.AppendLine().Append(exception); text.AppendLine(); File.AppendAllText(Path.Combine(LogDirectory, $"app-{DateTime.Now:yyyyMMdd}.log"), text.ToString(), System.Text.Encoding.UTF8); CleanupOldLogs(); } } catch { }
    }
    private static void CleanupOldLogs() {
        // Pruning runs at most once every six hours, and the first write after start always
        // prunes.
        if (DateTime.Now - _lastCleanup < TimeSpan.FromHours(6)) return;
        _lastCleanup = DateTime.Now;
        // The yyyyMMdd in each name makes descending name order newest first, so every file after
        // the 30 newest is deleted.
        foreach (var file in new DirectoryInfo(LogDirectory).GetFiles("app-*.log").OrderByDescending(x => x.Name).Skip(30)) try { file.Delete(); } catch { }
    }
}
