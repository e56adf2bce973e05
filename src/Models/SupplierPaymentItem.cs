/*
 * Holds one supplier payment as init-only data with display strings. CreatedAtText converts
 * CreatedAt to local time before formatting it as day, month, year, hours and minutes.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class SupplierPaymentItem
{
    public long Id { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string Notes { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public string AmountText => CurrencyService.Format(Amount);
    public string CreatedAtText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}
