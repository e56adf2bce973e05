/*
 * Describes a product for data binding, with prices formatted through CurrencyService. Name,
 * category and variant come from the custom fields when those are set, and otherwise from
 * localization keys. Stock is the only property whose own setter raises change events.
 * UpdateCustom replaces the editable fields and announces them, and RefreshLocalization
 * re-announces the text that depends on the current language.
 */
using System.ComponentModel;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class ProductItem : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Stock; the constructor writes it directly, so building an item raises no
    /// events.
    /// </summary>
    private int _stock;

    public int Id { get; }
    public string NameKey { get; private set; }
    public string? CustomName { get; private set; }
    public string? Sku { get; private set; }
    public string? Barcode { get; private set; }
    public string? CategoryKey { get; private set; }
    public string? CustomCategory { get; private set; }
    public string? VariantKey { get; private set; }
    public string? CustomVariant { get; private set; }
    public decimal RetailPrice { get; private set; }
    public decimal WholesalePrice { get; private set; }
    public bool IsFavorite { get; private set; }
    public int SalesCount { get; private set; }
    public int WholesaleMinQuantity { get; private set; }
    public decimal CostPrice { get; private set; }
    public int? SupplierId { get; private set; }
    public string? SupplierName { get; private set; }
    /// <summary>
    /// A non-null custom value wins; otherwise the text is looked up by key in the current
    /// language, which is why RefreshLocalization re-announces these three.
    /// </summary>
    public string Name => CustomName ?? LocalizationService.Get(NameKey);
    public string? Category => CustomCategory ?? LocalizationService.Get(CategoryKey);
    public string? Variant => CustomVariant ?? LocalizationService.Get(VariantKey);
    public string RetailPriceText => CurrencyService.Format(RetailPrice);
    public string WholesalePriceText => CurrencyService.Format(WholesalePrice);
    public string PriceText => RetailPriceText;
    public string StockText => Stock.ToString();
    /// <summary>
    /// Five or fewer counts as low: a stock of 5 is low and 6 is not, and zero or negative stock is
    /// low too.
    /// </summary>
    public bool IsLowStock => Stock <= 5;
    public string StatusText => LocalizationService.Get(IsLowStock ? "Products.StatusLow" : "Products.StatusAvailable");

    public string SupplierDisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SupplierName))
            {
                return SupplierName;
            }

            return LocalizationService.Get("Warehouse.NoSupplier");
        }
    }

    /// <summary>
    /// Setting the same value returns early with no events. Otherwise the dependent text and status
    /// are announced too; for example, going from 6 to 5 flips IsLowStock and switches StatusText
    /// to the low-stock key.
    /// </summary>
    public int Stock
    {
        get => _stock;
        set
        {
            if (_stock == value)
            {
                return;
            }

            _stock = value;
            OnPropertyChanged(nameof(Stock));
            OnPropertyChanged(nameof(StockText));
            OnPropertyChanged(nameof(IsLowStock));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public ProductItem(
        int id,
        string nameKey,
        string? customName,
        string? sku,
        string? barcode,
        string? categoryKey,
        string? customCategory,
        string? variantKey,
        string? customVariant,
        decimal retailPrice,
        decimal wholesalePrice,
        int stock,
        bool isFavorite = false,
        int salesCount = 0,
        int wholesaleMinQuantity = 5,
        decimal costPrice = 0,
        int? supplierId = null,
        string? supplierName = null)
    {
        Id = id;
        NameKey = nameKey;
        CustomName = customName;
        Sku = sku;
        Barcode = barcode;
        CategoryKey = categoryKey;
        CustomCategory = customCategory;
        VariantKey = variantKey;
        CustomVariant = customVariant;
        RetailPrice = retailPrice;
        WholesalePrice = wholesalePrice;
        IsFavorite = isFavorite;
        SalesCount = salesCount;
        // Clamped so the wholesale threshold is at least 1 (0 or -3 become 1) and the cost is
        // never below 0.
        WholesaleMinQuantity = Math.Max(1, wholesaleMinQuantity);
        CostPrice = Math.Max(0, costPrice);
        SupplierId = supplierId;
        SupplierName = supplierName;
        _stock = stock;
    }

    /// <summary>
    /// Turns the item into a custom one: the keys are emptied and the custom fields set, so Name,
    /// Category and Variant read the given text from then on. Supplier, favorite flag and sales
    /// count are left untouched.
    /// </summary>
    internal void UpdateCustom(string name, string sku, string barcode, string category, string variant, decimal retailPrice, decimal wholesalePrice, int stock, int wholesaleMinQuantity = 5, decimal costPrice = 0)
    {
        NameKey = string.Empty;
        CustomName = name;
        Sku = sku;
        Barcode = barcode;
        CategoryKey = string.Empty;
        CustomCategory = category;
        VariantKey = string.Empty;
        CustomVariant = variant;
        RetailPrice = retailPrice;
        WholesalePrice = wholesalePrice;
        WholesaleMinQuantity = Math.Max(1, wholesaleMinQuantity);
        CostPrice = Math.Max(0, costPrice);
        // Goes through the setter so the stock-related events fire only if the stock actually
        // changed.
        Stock = stock;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Sku));
        OnPropertyChanged(nameof(Barcode));
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(Variant));
        OnPropertyChanged(nameof(RetailPrice));
        OnPropertyChanged(nameof(WholesalePrice));
        OnPropertyChanged(nameof(RetailPriceText));
        OnPropertyChanged(nameof(WholesalePriceText));
        OnPropertyChanged(nameof(WholesaleMinQuantity));
        OnPropertyChanged(nameof(CostPrice));
        OnPropertyChanged(nameof(PriceText));
    }

    /// <summary>
    /// Call after the language changes: it announces every property built from localization
    /// lookups, while the stored values stay as they are.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(Variant));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SupplierDisplayName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
