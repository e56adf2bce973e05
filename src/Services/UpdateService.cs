using System.Diagnostics;
using QuaneZa.Data;

namespace QuaneZa.Services;

/// <summary>
/// Offline updates: the user drops an installer into the Updates folder beside Data and Backups,
/// and the program backs up, records the step and hands over to that installer.
/// </summary>
public sealed class UpdateService
{
    public static UpdateService Instance { get; } = new();
    public string UpdatesDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Updates");

    /// <summary>Shown as AboutSettingsPanel shows it.</summary>
    public string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Installers (.exe, .msi), newest first; the version is the file's own version resource,
    /// empty where it has none.
    /// </summary>
    public IReadOnlyList<UpdatePackageInfo> GetPackages()
    {
        Directory.CreateDirectory(UpdatesDirectory);
        return new DirectoryInfo(UpdatesDirectory).GetFiles()
            .Where(f => f.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".msi", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new UpdatePackageInfo
            {
                FilePath = f.FullName,
                Version = FileVersionInfo.GetVersionInfo(f.FullName).FileVersion ?? string.Empty,
                ModifiedAt = f.LastWriteTime,
                SizeBytes = f.Length
            })
            .ToArray();
    }

    public void OpenUpdatesFolder()
    {
        // Created first so that Explorer always has a directory to open.
        Directory.CreateDirectory(UpdatesDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", UpdatesDirectory) { UseShellExecute = true });
    }

    /// <summary>
    /// Runs only a file that exists in the Updates folder itself, so no path can lead the program
    /// to start something elsewhere. The backup comes first: a failed backup launches nothing.
    /// Never throws; the error text goes to the caller's toast.
    /// </summary>
    public bool PrepareAndLaunch(UpdatePackageInfo package, out string? error)
    {
        try
        {
            var path = Path.GetFullPath(package.FilePath);
            if (!File.Exists(path) || !string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(UpdatesDirectory), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("UPDATE_NOT_IN_FOLDER");
            BackupService.Instance.CreateBackup();
            AuditRepository.TryLog("UpdatePrepared", "Update", null, package.FileName);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write("Update.Prepare", ex, package.FilePath);
            error = ex.Message;
            return false;
        }
    }
}
