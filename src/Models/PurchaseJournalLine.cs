/*
 * One read-only row of a purchase journal, with money text formatted through CurrencyService and
 * an edit control shown only for sessions allowed to edit purchase cost.
 */
using System.Windows;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class PurchaseJournalLine
{
    public string DocumentNumber { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// ToLocalTime treats a CreatedAt of unspecified kind as UTC before converting it.
    /// </summary>
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string SupplierName { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public long ItemId { get; init; }
    public int Quantity { get; init; }
    public decimal UnitCost { get; init; }
    public decimal RetailPrice { get; init; }
    public string UnitCostText => CurrencyService.Format(UnitCost);
    public string RetailPriceText => CurrencyService.Format(RetailPrice);
    /// <summary>
    /// Totals are computed on each read; for example, 3 units at 2.50 give 7.50.
    /// </summary>
    public string TotalCostText => CurrencyService.Format(UnitCost * Quantity);
    public string TotalRetailText => CurrencyService.Format(RetailPrice * Quantity);
    public Visibility EditVisibility => UserSessionService.CanEditPurchaseCost ? Visibility.Visible : Visibility.Collapsed;
}
