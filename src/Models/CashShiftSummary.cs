/*
 * Carries the totals of one cash register shift and the strings a view binds to, converting
 * timestamps to local time and amounts through CurrencyService.
 */
using System;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class CashShiftSummary
{
    public long Id { get; init; }
    public string ShiftNumber { get; init; } = string.Empty;
    public string Status { get; init; } = "Open";
    public DateTime OpenedAt { get; init; }
    public DateTime? ClosedAt { get; init; }
    public decimal OpeningCash { get; init; }
    public decimal CashSales { get; init; }
    public decimal CardSales { get; init; }
    public decimal CashRefunds { get; init; }
    public decimal Deposits { get; init; }
    public decimal Withdrawals { get; init; }
    public decimal Expenses { get; init; }
    /// <summary>
    /// ExpectedCash is taken as supplied and is not recomputed here from the sales, refund,
    /// deposit, withdrawal and expense fields.
    /// </summary>
    public decimal ExpectedCash { get; init; }
    public decimal? ClosingCash { get; init; }

    /// <summary>
    /// Any status other than exactly Open, including an empty string, is shown as closed.
    /// </summary>
    public string StatusText => LocalizationService.Get(Status == "Open" ? "CashShift.StatusOpen" : "CashShift.StatusClosed");
    public string OpenedText => OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// A shift that is still open has no ClosedAt, so it shows a dash.
    /// </summary>
    public string ClosedText => ClosedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";
    public string OpeningCashText => CurrencyService.Format(OpeningCash);
    public string CashSalesText => CurrencyService.Format(CashSales);
    public string CardSalesText => CurrencyService.Format(CardSales);
    public string ExpectedCashText => CurrencyService.Format(ExpectedCash);
    /// <summary>
    /// The closing count is null until the shift is closed, so it shows a dash as well.
    /// </summary>
    public string ClosingCashText => ClosingCash.HasValue ? CurrencyService.Format(ClosingCash.Value) : "—";
}
