/*
 * Describes an update package file. SizeText gives whole KB below 1 MiB and never less than 1 KB
 * (300 bytes shows 1 KB); larger files show MB with one decimal.
 */
namespace QuaneZa.Models;

public sealed class UpdatePackageInfo
{
    public string FilePath { get; init; } = string.Empty;
    public string FileName => Path.GetFileName(FilePath);
    public string Version { get; init; } = string.Empty;
    public DateTime ModifiedAt { get; init; }
    public long SizeBytes { get; init; }
    public string SizeText => SizeBytes < 1024 * 1024 ? $"{Math.Max(1, SizeBytes / 1024.0):0} KB" : $"{SizeBytes / 1024.0 / 1024.0:0.0} MB";
}
