using System.ComponentModel;
using System.Globalization;
using QuaneZa.Services;

namespace QuaneZa.Models;

/// <summary>
/// Editable line on a purchase document.
/// </summary>
public sealed class PurchaseLineItem : INotifyPropertyChanged
{
    private decimal _unitCost;
    private string? _unitCostText;
    private int _quantity = 1;

    public PurchaseLineItem(ProductItem product)
    {
        Product = product;
        // The starting cost is the wholesale price, or the retail price when no wholesale price is
        // set (zero or less).
        _unitCost = product.WholesalePrice > 0 ? product.WholesalePrice : product.RetailPrice;
    }

    public ProductItem Product { get; }
    public int ProductId => Product.Id;
    public string Name => Product.Name;
    public string? Sku => Product.Sku;
    public string? Barcode => Product.Barcode;
    public int Quantity
    {
        get => _quantity;
        set
        {
            // Quantity never goes below one; 0 or -2 is stored as 1.
            var normalized = Math.Max(1, value);
            if (_quantity == normalized)
            {
                return;
            }
            _quantity = normalized;
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(QuantityText));
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(LineTotalText));
        }
    }

    public string QuantityText
    {
        get => _quantity.ToString(CultureInfo.CurrentCulture);
        set
        {
            // Text that does not parse, or parses to less than one, is ignored and the quantity
            // stays as it was.
            if (int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var quantity) && quantity >= 1)
            {
                Quantity = quantity;
            }
        }
    }

    public decimal UnitCost
    {
        get => _unitCost;
        set
        {
            // Negative costs are stored as zero.
            var normalized = Math.Max(0m, value);
            if (_unitCost == normalized)
            {
                return;
            }
            _unitCost = normalized;
            _unitCostText = null;
            OnPropertyChanged(nameof(UnitCost));
            OnPropertyChanged(nameof(UnitCostText));
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(LineTotalText));
        }
    }

    public string UnitCostText
    {
        // A cost set in code is shown with two decimals in the current culture, for example
        // "12,50" in a comma-decimal culture. Typed text is given back as typed: the box reads the
        // value again after each keystroke, and "12," turned into "12,00" would put the next digit
        // before the decimals.
        get => _unitCostText ?? UnitCost.ToString("0.00", CultureInfo.CurrentCulture);
        set
        {
            _unitCostText = value;
            if (!TryParseDecimal(value, out var price) || Math.Max(0m, price) == _unitCost)
            {
                return;
            }
            _unitCost = Math.Max(0m, price);
            OnPropertyChanged(nameof(UnitCost));
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(LineTotalText));
        }
    }

    public decimal LineTotal => UnitCost * Quantity;
    public string LineTotalText => CurrencyService.Format(LineTotal);

    /// <summary>
    /// Tries the current culture first, then invariant with commas turned into dots, so both "12,5"
    /// and "12.5" read as 12.5. Group separators are not allowed, or the current culture would read
    /// "12,5" (dot cultures) or "12.5" (az-AZ) as 125.
    /// </summary>
    private static bool TryParseDecimal(string? text, out decimal value)
    {
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        return decimal.TryParse(text?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string? name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
