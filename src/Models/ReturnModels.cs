/*
 * Models a sale being returned. ReturnSaleInfo carries the original receipt's totals, the amount
 * already returned and its lines. ReturnLineItem tracks how many units of each line the user
 * chooses to return. Chosen quantities are clamped to what is still returnable, and changes raise
 * notifications so bound totals refresh. Sale-level labels come from the localization and payment
 * services.
 */
using System;
using System.Collections.Generic;

namespace QuaneZa.Models;

public sealed class ReturnSaleInfo
{
    public long SaleId { get; init; }
    public string ReceiptNumber { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal CustomerDiscount { get; init; }
    public decimal PromotionDiscount { get; init; }
    public int BonusUsedPoints { get; init; }
    public int BonusEarnedPoints { get; init; }
    public decimal Total { get; init; }
    public string PaymentMethod { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string CashierName { get; init; } = string.Empty;
    public string SaleType { get; init; } = "Retail";
    public string ShiftNumber { get; init; } = string.Empty;
    public string PromoCode { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to the database's default warehouse when no value is given.
    /// </summary>
    public long WarehouseId { get; init; } = Data.DatabaseService.DefaultWarehouseId;
    public decimal AlreadyReturned { get; init; }

    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string TotalText => Services.CurrencyService.Format(Total);
    public string SubtotalText => Services.CurrencyService.Format(Subtotal);
    /// <summary>
    /// Prefixes a minus sign when a discount exists, and shows an em dash when the discount is zero
    /// or negative.
    /// </summary>
    public string DiscountText => Discount > 0 ? "−" + Services.CurrencyService.Format(Discount) : "—";
    public string ReturnedText => AlreadyReturned > 0 ? Services.CurrencyService.Format(AlreadyReturned) : "—";
    public string PaymentText => Services.PaymentMethodService.GetDisplayName(PaymentMethod);
    public string SaleTypeText => Services.LocalizationService.Get(
        SaleType == "Wholesale" ? "Sales.WholesaleMode" : "Sales.RetailMode");
    public string CustomerText => string.IsNullOrWhiteSpace(CustomerName)
        ? Services.LocalizationService.Get("SalesHistory.NoCustomer") : CustomerName;
    /// <summary>
    /// Nothing returned gives Completed, a returned amount at or above Total gives Returned, and
    /// anything else gives PartiallyReturned; for example, Total 100 with 40 returned is partial.
    /// </summary>
    public string StatusText => AlreadyReturned <= 0
        ? Services.LocalizationService.Get("SalesHistory.Completed")
        : Services.LocalizationService.Get(AlreadyReturned >= Total ? "SalesHistory.Returned" : "SalesHistory.PartiallyReturned");
    /// <summary>
    /// True only if at least one line still has quantity left; an empty Lines list yields false.
    /// </summary>
    public bool CanReturn => Lines.Exists(x => x.MaxReturnable > 0);

    public List<ReturnLineItem> Lines { get; init; } = [];
}

public sealed class ReturnLineItem : System.ComponentModel.INotifyPropertyChanged
{
    private int _returnQuantity;

    public long SaleItemId { get; init; }
    public long ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string Variant { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    /// <summary>
    /// Joins variant and SKU with a bullet when both are present, otherwise shows whichever is
    /// non-blank, falling back to Variant (possibly empty) when SKU is blank.
    /// </summary>
    public string Details => string.IsNullOrWhiteSpace(Sku)
        ? Variant
        : (string.IsNullOrWhiteSpace(Variant) ? Sku : $"{Variant}  •  {Sku}");
    public int SoldQuantity { get; init; }
    public int AlreadyReturnedQuantity { get; init; }
    public decimal UnitPrice { get; init; }

    public decimal OriginalUnitPrice { get; init; }
    /// <summary>
    /// Never negative: 5 sold with 7 already returned yields 0 rather than -2.
    /// </summary>
    public int MaxReturnable => Math.Max(0, SoldQuantity - AlreadyReturnedQuantity);
    public bool CanReturn => MaxReturnable > 0;

    public int ReturnQuantity
    {
        get => _returnQuantity;
        set
        {
            // Setting 9 when 3 remain stores 3; a value equal to the current one raises no events.
            var normalized = Math.Clamp(value, 0, MaxReturnable);
            if (_returnQuantity == normalized)
                return;
            _returnQuantity = normalized;
            // Also notifies both total properties, because they are computed from this quantity
            // and have no setters of their own.
            OnPropertyChanged();
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(LineTotalText));
        }
    }

    /// <summary>
    /// Uses UnitPrice rather than OriginalUnitPrice, so the return total follows the per-unit price
    /// stored for the line.
    /// </summary>
    public decimal LineTotal => UnitPrice * ReturnQuantity;

    public string UnitPriceText => Services.CurrencyService.Format(UnitPrice);
    public string LineTotalText => Services.CurrencyService.Format(LineTotal);
    public string AvailableText => MaxReturnable.ToString();
    public string OriginalUnitPriceText => Services.CurrencyService.Format(OriginalUnitPrice);
    public string OriginalLineTotalText => Services.CurrencyService.Format(OriginalUnitPrice * SoldQuantity);
    public string SoldText => SoldQuantity.ToString();
    public string AlreadyReturnedText => AlreadyReturnedQuantity <= 0 ? "—" : AlreadyReturnedQuantity.ToString();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
