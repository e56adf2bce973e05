/*
 * Copies the live SQLite database into timestamped backup files through SQLite's online backup
 * API, mirrors each copy to an optional external folder, and restores a chosen copy over the live
 * file. Manual and automatic backups share one locked path: write the local copy, prune the local
 * folder to RetentionCount, mirror and prune the external folder, then add a BackupHistory row.
 * Restore stages and validates the chosen file and takes a pre-restore safety copy. It then drops
 * pooled connections and WAL side files, swaps the file in and asks DatabaseService to
 * reinitialize.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using Microsoft.Data.Sqlite;
using System.IO;

namespace QuaneZa.Services;

/// <summary>Creates SQLite backups and restores them.</summary>
public sealed class BackupService
{
    public static BackupService Instance { get; } = new();
    private readonly AppSettingsRepository _settings = new(DatabaseService.Instance);
    private readonly object _sync = new();
    public string BackupDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Backups");
    public bool AutoBackupEnabled { get => _settings.GetBool("backup.auto", true); set => _settings.SetBool("backup.auto", value); }
    /// <summary>
    /// The value is clamped both when read and when saved, so a stored 1 reads as 3 and a stored
    /// 100 reads as 50.
    /// </summary>
    public int RetentionCount { get => Math.Clamp(_settings.GetInt("backup.retention", 10), 3, 50); set => _settings.SetInt("backup.retention", Math.Clamp(value, 3, 50)); }
    public string ExternalDirectory { get => _settings.Get("backup.externalPath", string.Empty); set => _settings.Set("backup.externalPath", value ?? string.Empty); }
    /// <summary>
    /// Reset to null on every backup, so it only describes the latest attempt; a failed mirror
    /// never fails the backup itself.
    /// </summary>
    public string? LastExternalCopyError { get; private set; }

    public BackupFileItem CreateBackup() => CreateBackup(isAutomatic: false);

    private BackupFileItem CreateBackup(bool isAutomatic)
    {
        lock (_sync)
        {
            var item = CreateBackupCore(string.Empty, cleanup: true);
            // Mirroring and history run only after the local file exists, and both log and absorb
            // their own errors, so only a failure in the local copy reaches the caller.
            CopyToExternal(item);
            RecordHistory(item, isAutomatic);
            return item;
        }
    }

    private static void RecordHistory(BackupFileItem item, bool isAutomatic)
    {
        try
        {
            using var connection = DatabaseService.Instance.OpenConnection();
            using var command = connection.CreateCommand();
            // CreatedAtUtc comes from SQLite's CURRENT_TIMESTAMP, which is UTC, not from the
            // file's own time.
            command.CommandText = @"INSERT INTO BackupHistory (FileName, CreatedAtUtc, IsAutomatic)
VALUES ($fileName, CURRENT_TIMESTAMP, $isAutomatic);";
            command.Parameters.AddWithValue("$fileName", item.FileName);
            command.Parameters.AddWithValue("$isAutomatic", isAutomatic ? 1 : 0);
            command.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLog.Write("Backup.History", ex, item.FileName); }
    }

    private void CopyToExternal(BackupFileItem item)
    {
        LastExternalCopyError = null;
        var directory = ExternalDirectory;
        // A blank setting turns mirroring off.
        if (string.IsNullOrWhiteSpace(directory)) return;
        try
        {
            Directory.CreateDirectory(directory);
            File.Copy(item.FilePath, Path.Combine(directory, item.FileName), overwrite: true);
            // Ordered by write time, not name, so the newest RetentionCount copies stay in the
            // external folder too whatever their names.
            foreach (var file in new DirectoryInfo(directory).GetFiles("QUANEZA_*.db").OrderByDescending(x => x.LastWriteTimeUtc).Skip(RetentionCount))
                try { file.Delete(); } catch (Exception ex) { AppLog.Write("Backup.ExternalCleanup", ex, file.FullName); }
        }
        catch (Exception ex) { LastExternalCopyError = ex.Message; AppLog.Write("Backup.External", ex, directory); }
    }

    private BackupFileItem CreateBackupCore(string tag, bool cleanup)
    {
        Directory.CreateDirectory(BackupDirectory);
        // The tag goes before the timestamp, so cleanup orders copies by time rather than by name.
        string target = Path.Combine(BackupDirectory, $"QUANEZA_{tag}{DateTime.Now:yyyyMMdd_HHmmssfff}.db");
        using var source = DatabaseService.Instance.OpenConnection();
        // Pooling is off so that disposing the connection releases the file handle at once.
        var targetBuilder = new SqliteConnectionStringBuilder { DataSource = target, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
        // BackupDatabase copies a consistent snapshot through an open connection, so the live
        // database stays in use while it runs.
        using (var destination = new SqliteConnection(targetBuilder.ToString())) { destination.Open(); source.BackupDatabase(destination); }
        // Pre-restore copies skip pruning here, but they still count toward retention when the
        // next normal backup prunes.
        if (cleanup) CleanupOldBackups(); return ToItem(new FileInfo(target));
    }
    /// <summary>
    /// Opens the file read-only and rejects it in this order: a failed integrity_check, fewer than
    /// all four marker tables, or a user_version above 12. Each rejection throws
    /// InvalidOperationException with a code string as its message.
    /// </summary>
    private static void ValidateBackupFile(string path)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString()); connection.Open();
        using (var integrity = connection.CreateCommand()) { integrity.CommandText = "PRAGMA integrity_check;"; if (!string.Equals(Convert.ToString(integrity.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture), "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("BACKUP_CORRUPTED"); }
        using (var markers = connection.CreateCommand()) { markers.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Products','Sales','StockBalances','AppUsers');"; if (Convert.ToInt64(markers.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) < 4) throw new InvalidOperationException("BACKUP_NOT_CYRAREL"); }
        using var version = connection.CreateCommand(); version.CommandText = "PRAGMA user_version;"; if (Convert.ToInt64(version.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 12) throw new InvalidOperationException("BACKUP_NEWER_THAN_APP");
    }

    public IReadOnlyList<BackupFileItem> GetBackups()
    {
        Directory.CreateDirectory(BackupDirectory);
        // Only file metadata is read and no backup is opened; the list is ordered by file name,
        // descending.
        return new DirectoryInfo(BackupDirectory).GetFiles("QUANEZA_*.db").OrderByDescending(x => x.Name).Select(ToItem).ToArray();
    }

    public void Restore(string backupPath)
    {
        lock (_sync)
        {
            var fullBackupPath = Path.GetFullPath(backupPath);
            // Full paths are resolved before the prefix test so that .. segments cannot leave the
            // folder, and the trailing separator stops a sibling such as Backups2 from matching.
            var fullBackupDirectory = Path.GetFullPath(BackupDirectory) + Path.DirectorySeparatorChar;
            if (!fullBackupPath.StartsWith(fullBackupDirectory, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullBackupPath)) throw new InvalidOperationException("INVALID_BACKUP");
            var databasePath = DatabaseService.Instance.DatabasePath;
            // Staging next to the live database keeps the final move on one volume and leaves the
            // live file untouched until validation passes.
            var stagedPath = databasePath + ".restore";
            try
            {
                File.Copy(fullBackupPath, stagedPath, overwrite: true);
                ValidateBackupFile(stagedPath);
                // A safety copy of the current data is taken before anything is replaced.
                CreateBackupCore("prerestore_", cleanup: false);
                // Clearing the pools ensures no pooled connection still holds the live file during
                // the swap.
                SqliteConnection.ClearAllPools();
                // If they were left behind, the old WAL and shared-memory files would be applied
                // to the restored file. DeleteStrict lets a locked file abort the restore before
                // the swap.
                DeleteStrict(databasePath + "-wal");
                DeleteStrict(databasePath + "-shm");
                File.Move(stagedPath, databasePath, overwrite: true);
            }
            catch (Exception ex) { AppLog.Write("Backup.Restore", ex, fullBackupPath); TryDelete(stagedPath); throw; }
            // Reached only after a successful swap, and still inside the lock.
            DatabaseService.Instance.ReinitializeAfterRestore();
        }
    }

    public void Delete(string backupPath)
    {
        var full = Path.GetFullPath(backupPath); var root = Path.GetFullPath(BackupDirectory) + Path.DirectorySeparatorChar;
        // This uses the same folder check as Restore, and paths outside the folder or missing
        // files are ignored without error.
        if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full)) File.Delete(full);
    }

    public void CreateAutomaticBackupIfEnabled() { if (AutoBackupEnabled) CreateBackup(isAutomatic: true); }

    private void CleanupOldBackups()
    {
        // Ordered by write time, so all but the RetentionCount newest copies are removed, tagged
        // or not; a failed delete is logged and skipped.
        foreach (var old in new DirectoryInfo(BackupDirectory).GetFiles("QUANEZA_*.db").OrderByDescending(x => x.LastWriteTimeUtc).Skip(RetentionCount).ToArray())
            try { old.Delete(); } catch (Exception ex) { AppLog.Write("Backup.Cleanup", ex, old.FullName); }
    }

    private static void DeleteStrict(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
    /// <summary>
    /// Errors are swallowed so that cleanup cannot replace the exception being rethrown.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// CreatedAt is the file system creation time in local time, not the timestamp in the name.
    /// </summary>
    private static BackupFileItem ToItem(FileInfo file) => new()
    {
        FilePath = file.FullName,
        FileName = file.Name,
        CreatedAt = file.CreationTime,
        SizeBytes = file.Length
    };
}
