/*
 * Plain data holders for sales, returns, stock levels and movements, transfers and supplier debts,
 * filled once through init setters or record constructors. Each type pairs raw values with
 * computed text properties that format through CurrencyService, PaymentMethodService and
 * LocalizationService on every read rather than caching, so the types share no state and need no
 * call order.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class SaleListItem
{
    public long SaleId { get; init; }
    public DateTime CreatedAt { get; init; }
    public string ReceiptNumber { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public string PaymentMethod { get; init; } = string.Empty;
    public decimal AlreadyReturned { get; init; }

    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string TotalText => CurrencyService.Format(Total);
    public string PaymentText => PaymentMethodService.GetDisplayName(PaymentMethod);
    /// <summary>
    /// A zero-total sale stays returnable however much is recorded as returned; otherwise a return
    /// is allowed only while less than the total has come back, e.g. Total 100, AlreadyReturned 100
    /// gives false.
    /// </summary>
    public bool CanReturn => AlreadyReturned < Total || Total == 0m;
    public string CustomerText => string.IsNullOrWhiteSpace(CustomerName)
        ? LocalizationService.Get("Returns.NoCustomer")
        : CustomerName;
    /// <summary>
    /// Checks run in order: fully returned needs a positive total, so a zero-total sale never reads
    /// as returned; any positive returned amount below that reads as partial, e.g. 40 of 100;
    /// nothing returned gives an empty string.
    /// </summary>
    public string StatusText => AlreadyReturned >= Total && Total > 0m
        ? LocalizationService.Get("SalesHistory.Returned")
        : AlreadyReturned > 0m
            ? LocalizationService.Get("SalesHistory.PartiallyReturned")
            : string.Empty;
}

/// <summary>
/// Counts and money sums of returns in two groups, kept side by side in one value.
/// </summary>
public sealed record ReturnTotals(int TodayCount, decimal TodayTotal, int AllCount, decimal AllTotal);

public sealed record ReturnHistoryItem(
    string ReturnNumber,
    string ReceiptNumber,
    DateTime CreatedAt,
    decimal Total,
    string RefundMethod)
{
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string TotalText => CurrencyService.Format(Total);
    public string RefundText => PaymentMethodService.GetDisplayName(RefundMethod);
}

/// <summary>
/// One cart line passed in when a sale is recorded; the line amount is not stored and is Quantity
/// times UnitPrice.
/// </summary>
public sealed record SaleLineData(int ProductId, int Quantity, decimal UnitPrice);

public sealed record SaleResult(
    string ReceiptNumber,
    decimal Total,
    string PaymentMethod,
    DateTime CreatedAt)
{
    /// <summary>
    /// Discount and bonus details are optional init properties outside the positional constructor,
    /// so unset values stay 0 or empty.
    /// </summary>
    public decimal CustomerDiscount { get; init; }
    public decimal PromotionDiscount { get; init; }
    public string PromotionName { get; init; } = string.Empty;
    public int BonusUsedPoints { get; init; }
    public int BonusEarnedPoints { get; init; }
}

public sealed class SalesHistoryItem
{
    public long Id { get; init; }
    public DateTime CreatedAt { get; init; }
    public decimal Total { get; init; }
    public decimal Returned { get; init; }
    public int Quantity { get; init; }

    public string ReceiptNumber { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string PaymentMethod { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string ItemsPreview { get; init; } = string.Empty;
    public string CashierName { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other date texts here, CreatedAt is formatted as stored without ToLocalTime, and
    /// the two spaces between date and time are part of the format.
    /// </summary>
    public string DateText => CreatedAt.ToString("dd.MM.yyyy  HH:mm");
    public string DateOnlyText => CreatedAt.ToString("dd.MM.yyyy");
    public string TimeText => CreatedAt.ToString("HH:mm:ss");
    public string CashierText =>
        string.IsNullOrWhiteSpace(CashierName)
            ? "—"
            : CashierName;
    /// <summary>
    /// Zero or negative Returned is Completed before the total is compared, so Total 0 with
    /// Returned 0 is Completed; otherwise Returned at or above Total is Returned, e.g. 100 of 100,
    /// and anything less is Partial.
    /// </summary>
    public string StatusKind => Returned <= 0m ? "Completed" : Returned >= Total ? "Returned" : "Partial";
    public string CustomerText => string.IsNullOrWhiteSpace(CustomerName)
        ? LocalizationService.Get("SalesHistory.NoCustomer")
        : CustomerName;
    public string PaymentText => PaymentMethodService.GetDisplayName(PaymentMethod);
    public string StatusText => Returned <= 0m
        ? LocalizationService.Get("SalesHistory.Completed")
        : LocalizationService.Get(Returned >= Total ? "SalesHistory.Returned" : "SalesHistory.PartiallyReturned");
    /// <summary>
    /// Shows the net amount after returns, never below zero, e.g. Total 100 and Returned 30 gives
    /// 70, Returned 120 gives 0.
    /// </summary>
    public string TotalText => CurrencyService.Format(Math.Max(0m, Total - Returned));
    public string QuantityText => LocalizationService.Format("SalesHistory.Units", Quantity);
}

public sealed class StockRecord
{
    public int ProductId { get; init; }
    public string NameKey { get; init; } = string.Empty;
    public string? CustomName { get; init; }
    public string Sku { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public string CategoryKey { get; init; } = string.Empty;
    public string? CustomCategory { get; init; }
    public int Quantity { get; init; }
    public decimal RetailPrice { get; init; }
    public decimal WholesalePrice { get; init; }
    public decimal CostPrice { get; init; }
    public int? SupplierId { get; init; }
    public string? SupplierName { get; init; }

    /// <summary>
    /// Only a null CustomName falls back to the localized NameKey; an empty custom name is shown as
    /// empty.
    /// </summary>
    public string Name => CustomName ?? LocalizationService.Get(NameKey);
    /// <summary>
    /// A null CustomCategory uses the localized CategoryKey, or a dash when that key is empty.
    /// </summary>
    public string Category => CustomCategory ?? (string.IsNullOrEmpty(CategoryKey) ? "—" : LocalizationService.Get(CategoryKey));
    public string SupplierDisplayName => string.IsNullOrWhiteSpace(SupplierName)
        ? LocalizationService.Get("Warehouse.NoSupplier")
        : SupplierName;
    public string QuantityText => Quantity.ToString();
    public string RetailPriceText => CurrencyService.Format(RetailPrice);
    public string StockValueText => CurrencyService.Format(RetailPrice * Quantity);
    public string CostValueText => CurrencyService.Format(CostPrice * Quantity);
    /// <summary>
    /// Low stock covers 1 to 5 units; a negative quantity is neither low nor out, so StatusText
    /// reports it as OK.
    /// </summary>
    public bool IsLowStock => Quantity > 0 && Quantity <= 5;
    public bool IsOutOfStock => Quantity == 0;
    public string StatusText => LocalizationService.Get(
        IsOutOfStock ? "Warehouse.StatusOut" :
        IsLowStock ? "Warehouse.StatusLow" :
        "Warehouse.StatusOk");
}

public sealed class StockMovementRecord
{
    public string ProductName { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    public string MovementType { get; init; } = string.Empty;
    public int QuantityDelta { get; init; }
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Positive deltas get an explicit plus sign, negatives keep their own minus and zero prints as
    /// 0.
    /// </summary>
    public string QuantityText => QuantityDelta > 0 ? $"+{QuantityDelta}" : QuantityDelta.ToString();
    /// <summary>
    /// Any movement type not listed, including an empty string, is shown as an adjustment.
    /// </summary>
    public string TypeText => LocalizationService.Get(MovementType switch
    {
        "Purchase" => "Warehouse.MovementPurchase",
        "Sale" => "Warehouse.MovementSale",
        "TransferIn" => "Warehouse.MovementTransferIn",
        "TransferOut" => "Warehouse.MovementTransferOut",
        "Inventory" => "Warehouse.MovementInventory",
        "Return" => "Warehouse.MovementReturn",
        _ => "Warehouse.MovementAdjustment"
    });
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}

public sealed class StockTransferRecord
{
    public long Id { get; init; }
    public string TransferNumber { get; init; } = string.Empty;
    public string FromWarehouse { get; init; } = string.Empty;
    public string ToWarehouse { get; init; } = string.Empty;
    public int Units { get; init; }
    public DateTime CreatedAt { get; init; }

    public string UnitsText => Units.ToString();
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}

public sealed class SupplierDebtItem
{
    public int SupplierId { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public decimal PurchasesTotal { get; init; }
    public decimal PaidTotal { get; init; }

    /// <summary>
    /// Overpayment is clamped, so paying 120 on purchases of 100 shows a debt of 0, not a credit.
    /// </summary>
    public decimal Debt => Math.Max(0m, PurchasesTotal - PaidTotal);
    public string PurchasesTotalText => CurrencyService.Format(PurchasesTotal);
    public string PaidTotalText => CurrencyService.Format(PaidTotal);
    public string DebtText => CurrencyService.Format(Debt);
}
