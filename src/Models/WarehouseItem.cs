/*
 * Holds one warehouse with names in two languages. Name picks NameAz when the current language
 * starts with az, ignoring case, and NameRu otherwise; ToString returns Name.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class WarehouseItem
{
    public long Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string NameRu { get; init; } = string.Empty;
    public string NameAz { get; init; } = string.Empty;
    public bool IsActive { get; init; } = true;
    public bool IsDefault { get; init; }
    public string Name => LocalizationService.CurrentLanguage.StartsWith("az", StringComparison.OrdinalIgnoreCase) ? NameAz : NameRu;
    public override string ToString() => Name;
}
