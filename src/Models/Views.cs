/*
 * Read-only display models that hold sales, customer and dashboard figures and turn them into
 * ready-to-bind text through CurrencyService, LocalizationService and PaymentMethodService. Most
 * types are init-only snapshots, so their text properties are recomputed on every read instead of
 * being cached. CustomerPurchaseFilter narrows sequences of CustomerPurchaseLine by day range,
 * category and product. CustomerItem is the only type here that raises change notifications, and
 * it does so only through Refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed record ExpenseCategorySummary(string Category, decimal Total)
{
    public string CategoryText => CashMovementCategories.DisplayName(Category);
    public string TotalText => CurrencyService.Format(Total);
}

public sealed class CategoryItem
{
    public string Name { get; init; } = string.Empty;
    public int ProductCount { get; init; }
    public string CountText => LocalizationService.Format("Categories.ProductsCount", ProductCount);
}

public sealed class CustomerPurchaseLine
{
    public long SaleId { get; init; }
    public string ReceiptNumber { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public string PaymentMethod { get; init; } = string.Empty;
    public long ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Variant { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public int ReturnedQuantity { get; init; }
    public decimal UnitPrice { get; init; }

    /// <summary>
    /// Clamped at zero so that a line with more returned than sold adds nothing instead of a
    /// negative amount; for example, Quantity 3 with ReturnedQuantity 5 gives 0, so Total is 0
    /// rather than -2 times UnitPrice.
    /// </summary>
    public int NetQuantity => Math.Max(0, Quantity - ReturnedQuantity);
    public decimal Total => UnitPrice * NetQuantity;
    public string PaymentText => PaymentMethodService.GetDisplayName(PaymentMethod);
}

public sealed class CustomerPurchaseFilter
{
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public IReadOnlyCollection<string>? Categories { get; init; }
    public IReadOnlyCollection<long>? ProductIds { get; init; }

    public bool Matches(CustomerPurchaseLine line)
    {
        // Only calendar days are compared, so From and To act as inclusive whole days; a line at
        // 23:59 on the To date still matches.
        var day = line.CreatedAt.Date;
        if (From.HasValue && day < From.Value.Date) return false;
        if (To.HasValue && day > To.Value.Date) return false;
        // A null or empty Categories or ProductIds collection places no restriction. Category
        // names match without regard to case under the current culture.
        if (Categories is { Count: > 0 } && !Categories.Contains(line.Category, StringComparer.CurrentCultureIgnoreCase)) return false;
        if (ProductIds is { Count: > 0 } && !ProductIds.Contains(line.ProductId)) return false;
        return true;
    }

    /// <summary>
    /// The input is enumerated once and copied into a new list of the matching lines in their
    /// original order.
    /// </summary>
    public List<CustomerPurchaseLine> Apply(IEnumerable<CustomerPurchaseLine> lines)
        => lines.Where(Matches).ToList();
}

public sealed record CustomerProductOption(long ProductId, string Name, string Category);

public sealed class CustomerReceiptItem
{
    public long SaleId { get; init; }
    public string ReceiptNumber { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public string PaymentMethod { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public decimal Returned { get; init; }
    public int Units { get; init; }
    public string ItemsPreview { get; init; } = string.Empty;

    public string DateText => CreatedAt.ToString("dd.MM.yyyy HH:mm");
    public string PaymentText => PaymentMethodService.GetDisplayName(PaymentMethod);
    /// <summary>
    /// Shows the amount net of returns and never below zero; for example, Total 100 with Returned
    /// 30 shows 70.
    /// </summary>
    public string TotalText => CurrencyService.Format(Math.Max(0, Total - Returned));
    public string UnitsText => LocalizationService.Format("SalesHistory.Units", Units);
    public bool HasReturn => Returned > 0;

    /// <summary>
    /// A Returned value of zero or less means completed, a value covering the whole Total means
    /// returned, and anything between means partially returned; for example, with Total 100,
    /// Returned 100 gives Returned and 40 gives PartiallyReturned.
    /// </summary>
    public string StatusText => Returned <= 0
        ? LocalizationService.Get("SalesHistory.Completed")
        : LocalizationService.Get(Returned >= Total ? "SalesHistory.Returned" : "SalesHistory.PartiallyReturned");
}

public sealed class CustomerSummary
{
    public int PurchaseCount { get; init; }
    public decimal TotalSpent { get; init; }
    public decimal ReturnedTotal { get; init; }
    public DateTime? FirstPurchase { get; init; }
    public DateTime? LastPurchase { get; init; }
    public decimal Debt { get; init; }
    public decimal DebtPaid { get; init; }
    public int BonusPoints { get; init; }
    /// <summary>
    /// Guarded against division by zero; for example, 3 purchases totalling 150 give 50, and 0
    /// purchases give 0.
    /// </summary>
    public decimal AveragePurchase => PurchaseCount == 0 ? 0 : TotalSpent / PurchaseCount;
}

public sealed class CustomerItem : INotifyPropertyChanged
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public decimal DiscountPercent { get; set; }
    public string PriceMode { get; set; } = "Retail";
    public int BonusPoints { get; set; }
    public bool IsActive { get; set; } = true;
    public decimal Debt { get; set; }
    /// <summary>
    /// The comparison is ordinal and ignores case, so the default "Retail" and any unrecognised
    /// value both count as retail pricing.
    /// </summary>
    public bool UsesWholesalePrice => string.Equals(PriceMode, "Wholesale", StringComparison.OrdinalIgnoreCase);
    public int PurchaseCount { get; set; }
    public decimal TotalSpent { get; set; }
    /// <summary>
    /// The "0.##" format drops trailing zeros; for example, 10 shows "10%" and 12.5 shows "12.5%".
    /// </summary>
    public string DiscountText => $"{DiscountPercent:0.##}%";
    public string DebtText => CurrencyService.Format(Debt);
    public string TotalSpentText => CurrencyService.Format(TotalSpent);
    public string PriceModeText => LocalizationService.Get(UsesWholesalePrice ? "Customers.PriceWholesale" : "Customers.PriceRetail");
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Its setters raise no events, so callers must call Refresh after changing values. An empty
    /// property name tells binding clients that every property may have changed.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed record CustomerPurchaseItem(
    string ReceiptNumber,
    DateTime CreatedAt,
    decimal Total,
    string PaymentMethod,
    string Status)
{
    /// <summary>
    /// The stored time is converted to local time before formatting, whereas
    /// CustomerReceiptItem.DateText formats CreatedAt as stored.
    /// </summary>
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string TotalText => CurrencyService.Format(Total);
}

public sealed class DashboardSummary
{
    public decimal SalesToday { get; init; }
    public decimal SalesPrevious { get; init; }
    public decimal ProfitToday { get; init; }
    public int ReceiptCount { get; init; }
    public decimal AverageCheck { get; init; }
    public decimal ReturnsToday { get; init; }
    public int ReturnsCountToday { get; init; }
    public decimal DebtsToday { get; init; }
    public decimal ExpensesToday { get; init; }
    public decimal SupplierDebt { get; init; }
    public int LowStockCount { get; init; }
    public int ActivePromotions { get; init; }
    public List<DashboardProductItem> TopProducts { get; init; } = new();
    public List<DashboardDayItem> Days { get; init; } = new();

    /// <summary>
    /// When there are no previous sales, the result is 100 if there are sales today and 0
    /// otherwise. Otherwise it is rounded to one decimal place; for example, 120 against 100 gives
    /// 20.0.
    /// </summary>
    public decimal SalesChangePercent => SalesPrevious <= 0
        ? (SalesToday > 0 ? 100 : 0)
        : decimal.Round((SalesToday - SalesPrevious) / SalesPrevious * 100, 1);
    public string DebtsTodayText => CurrencyService.Format(DebtsToday);
    public string ExpensesTodayText => CurrencyService.Format(ExpensesToday);
    public string SalesTodayText => CurrencyService.Format(SalesToday);
    public string ProfitTodayText => CurrencyService.Format(ProfitToday);
    public string AverageCheckText => CurrencyService.Format(AverageCheck);
    public string ReturnsTodayText => CurrencyService.Format(ReturnsToday);
    public string SupplierDebtText => CurrencyService.Format(SupplierDebt);
    /// <summary>
    /// Only non-negative values get an explicit plus sign, because negative values already format
    /// with a minus; a value of 0 shows "+0%".
    /// </summary>
    public string SalesChangeText => $"{(SalesChangePercent >= 0 ? "+" : string.Empty)}{SalesChangePercent:0.#}%";
}

public sealed class DashboardProductItem
{
    public string Name { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public decimal Revenue { get; init; }

    public string RevenueText => CurrencyService.Format(Revenue);
}

public sealed class DashboardDayItem
{
    public DateTime Date { get; init; }
    public decimal Revenue { get; init; }
    public int ReceiptCount { get; init; }
    public string DateText => Date.ToString("dd.MM");
    public string RevenueText => CurrencyService.Format(Revenue);

    /// <summary>
    /// Unlike the other members, BarWidth is settable, so a caller can assign it after
    /// construction; nothing here computes it.
    /// </summary>
    public double BarWidth { get; set; }
}

public sealed record DashboardDetailRow(string Time, string Primary, string Secondary, decimal Amount)
{
    public string AmountText => CurrencyService.Format(Amount);
}
