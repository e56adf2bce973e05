/*
 * Turns raw cash-shift and cash-movement rows into report text: dates are shown in local time as
 * day.month.year hours:minutes, amounts go through CurrencyService, and missing values or names
 * show as a dash.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed record CashShiftReportRow(
    long Id,
    string ShiftNumber,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal OpeningCash,
    decimal? ClosingCash,
    decimal? ExpectedCash,
    string Status,
    string OpenedByName,
    string ClosedByName)
{
    public string OpenedText => OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    public string ClosedText => ClosedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";

    public string OpeningCashText => CurrencyService.Format(OpeningCash);

    public string ClosingCashText => ClosingCash.HasValue ? CurrencyService.Format(ClosingCash.Value) : "—";

    public string ExpectedCashText => ExpectedCash.HasValue ? CurrencyService.Format(ExpectedCash.Value) : "—";

    /// <summary>Фактическая наличность минус ожидаемая. Положительное — лишнее, отрицательное — недостача.</summary>
    public decimal? Difference
    {
        get
        {
            // Without both the counted and the expected cash there is nothing to compare, so the
            // difference stays empty.
            if (!ClosingCash.HasValue || !ExpectedCash.HasValue)
            {
                return null;
            }

            // For example, closing 950 and expected 1000 give -50, a shortage.
            return ClosingCash.Value - ExpectedCash.Value;
        }
    }

    /// <summary>
    /// Only a positive difference gets an explicit plus; zero gets none.
    /// </summary>
    public string DifferenceText => Difference.HasValue
        ? (Difference.Value > 0 ? "+" : string.Empty) + CurrencyService.Format(Difference.Value)
        : "—";

    /// <summary>
    /// Any status other than "Open" is shown as closed.
    /// </summary>
    public string StatusText => LocalizationService.Get(Status == "Open" ? "CashShift.StatusOpen" : "CashShift.StatusClosed");

    public string OpenedByText => string.IsNullOrWhiteSpace(OpenedByName) ? "—" : OpenedByName;

    public string ClosedByText => string.IsNullOrWhiteSpace(ClosedByName) ? "—" : ClosedByName;
}

public sealed record CashMovementReportRow(
    DateTime CreatedAt,
    string ShiftNumber,
    string MovementType,
    string Category,
    decimal Amount,
    string Notes,
    string CreatedByName)
{
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    public string AmountText => CurrencyService.Format(Amount);

    /// <summary>
    /// The movement type is always used as a localization key, even for unknown types, unlike
    /// CashMovementItem.
    /// </summary>
    public string MovementText => LocalizationService.Get("CashShift." + MovementType);

    /// <summary>
    /// A blank category shows as empty, and an unknown code shows as Other.
    /// </summary>
    public string CategoryText => CashMovementCategories.DisplayName(Category);

    public string CreatedByText => string.IsNullOrWhiteSpace(CreatedByName) ? "—" : CreatedByName;
}
