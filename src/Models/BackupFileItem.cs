/*
 * Describes one backup file on disk for a list, with a readable date and size.
 */
using System;

namespace QuaneZa.Models;

public sealed class BackupFileItem
{
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Unlike the other models, this formats CreatedAt as stored, without local-time conversion.
    /// </summary>
    public string DateText => CreatedAt.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Sizes of 1048576 bytes or more show megabytes with one decimal. Smaller sizes use integer
    /// kilobytes floored at 1, so 500 bytes and 1536 bytes both show as 1 KB.
    /// </summary>
    public string SizeText => SizeBytes >= 1048576
        ? $"{SizeBytes / 1024d / 1024d:0.0} MB"
        : $"{Math.Max(1, SizeBytes / 1024)} KB";
}
