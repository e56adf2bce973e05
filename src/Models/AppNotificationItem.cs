namespace QuaneZa.Models;

/// <summary>
/// A live notification built from current data. Key identifies the problem across calls, and
/// SortValue is the figure whose change makes a read notification unread again.
/// </summary>
public sealed class AppNotificationItem
{
    public string Key { get; init; } = string.Empty;
    /// <summary>Critical, Warning or Info.</summary>
    public string Severity { get; init; } = "Info";
    public string TitleKey { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    /// <summary>Page code that the notification leads to.</summary>
    public string ActionPage { get; init; } = string.Empty;
    public long SortValue { get; init; }
    public bool IsRead { get; set; }

    public string TitleText => Services.LocalizationService.Get(TitleKey);
}
