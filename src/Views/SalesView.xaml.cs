/*
 * Point-of-sale screen for one cashier. It searches the warehouse's in-stock catalog, builds a
 * cart of CartLine items, previews the price with customer discount, promotions and bonus, and
 * records the sale through the sales repository. The same control also browses sales history,
 * opens a receipt card where chosen lines can be returned or the receipt reprinted, and edits a
 * manual per-line discount. Overlays are shown and hidden through their Visibility. Most handlers
 * change shared fields such as the cart, the selected customer, the bonus flag or the warehouse,
 * and then call UpdateCart, ApplyFilter or UpdateCustomerVisual to redraw from that state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class SalesView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Shared catalog, read through Products after each Reload call for the selected warehouse, so
    /// search, quick lists and stock limits all see the same data.
    /// </summary>
    private readonly ProductCatalogService _catalog = ProductCatalogService.Instance;
    private readonly SalesRepository _salesRepository = new(DatabaseService.Instance);
    private readonly CustomerRepository _customerRepository = new(DatabaseService.Instance);
    private readonly WarehouseRepository _warehouseRepository = new(DatabaseService.Instance);
    private readonly CommercePricingService _pricingService = new();
    /// <summary>
    /// Null means an anonymous sale: retail prices, no customer discount, no bonus, and Debt
    /// payment is refused.
    /// </summary>
    private CustomerItem? _selectedCustomer;
    /// <summary>
    /// Holds one of the button tags "Cash", "Card1", "Card2", "Card3" or "Debt". It is passed to
    /// CompleteSale as it stands.
    /// </summary>
    private string _paymentMethod = "Cash";
    /// <summary>
    /// When set, the pricing preview and CompleteSale are asked to spend as many bonus points as
    /// allowed. It is reset whenever the cart is emptied or the customer changes.
    /// </summary>
    private bool _useMaximumBonus;
    /// <summary>
    /// True while the full catalog list is open, so the catalog button knows whether to open or to
    /// close it.
    /// </summary>
    private bool _catalogVisible;
    /// <summary>
    /// Set only while OpenCatalog_Click fills the list. Clearing the search box then runs
    /// ApplyFilter through TextChanged, and this flag keeps that run from marking the catalog
    /// closed.
    /// </summary>
    private bool _suppressCatalogReset;
    private List<WarehouseItem> _warehouses = new();
    /// <summary>
    /// Starts at the database default. ReloadWarehouses replaces it if no warehouse with this id is
    /// loaded.
    /// </summary>
    private long _selectedWarehouseId = DatabaseService.DefaultWarehouseId;

    /// <summary>
    /// Bound list of products shown in search mode. It is refilled by ApplyFilter and
    /// ShowQuickProducts.
    /// </summary>
    public ObservableCollection<ProductItem> FilteredProducts { get; } = new();
    /// <summary>
    /// Cart lines, one per product id. AddToCart merges repeats into a single line instead of
    /// adding a new one.
    /// </summary>
    public ObservableCollection<CartLine> Cart { get; } = new();

    /// <summary>
    /// Carries already localized messages for the host to show as toasts.
    /// </summary>
    public event EventHandler<string>? ToastRequested;
    public event PropertyChangedEventHandler? PropertyChanged;

    public SalesView()
    {
        InitializeComponent();
        DataContext = this;
        Loaded += SalesView_Loaded;
        Unloaded += SalesView_Unloaded;
        // The warehouse and catalog are loaded before the first filter and cart update, so those
        // read the chosen warehouse's stock.
        ReloadWarehouses();
        ApplyFilter();
        UpdateCustomerVisual();
        UpdateCart();
    }

    private void SalesView_Loaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a single subscription when Loaded fires more than once, for
        // example when the view is re-shown.
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        SearchBox.Focus();
    }

    private void SalesView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Drops the handler from the static event so it stops redrawing this view while it is off
        // screen.
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    /// <summary>
    /// Asks products and cart lines to re-raise their text properties, then rebuilds the list,
    /// customer caption and totals so that formatted strings use the new language.
    /// </summary>
    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        foreach (var product in _catalog.Products)
            product.RefreshLocalization();

        foreach (var item in Cart)
            item.RefreshLocalization();

        ApplyFilter();
        UpdateCustomerVisual();
        UpdateCart();
    }

    private void ReloadWarehouses()
    {
        // Warehouses are fetched with the argument true and copied to a list so the warehouse
        // button can cycle through them by index.
        _warehouses = _warehouseRepository.GetWarehouses(true).ToList();
        // With no warehouses, the id and catalog stay as they were.
        if (_warehouses.Count == 0)
            return;

        // Fallback order: keep the current warehouse if it is still listed, else the one marked
        // default, else the first.
        var selected = _warehouses.FirstOrDefault(x => x.Id == _selectedWarehouseId)
                       ?? _warehouses.FirstOrDefault(x => x.IsDefault)
                       ?? _warehouses[0];
        _selectedWarehouseId = selected.Id;
        _catalog.Reload(_selectedWarehouseId);
        // Guards against the text element not being created yet.
        if (WarehouseButtonText is not null)
            WarehouseButtonText.Text = selected.Name;
    }

    private void WarehouseButton_Click(object sender, RoutedEventArgs e)
    {
        // With zero or one warehouse there is nothing to cycle to, so only a toast is shown.
        if (_warehouses.Count <= 1)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.SingleWarehouse"));
            return;
        }

        // Cycles to the next warehouse and wraps. With 3 warehouses and index 2 this gives
        // (2+1+3)%3 = 0, the first. If the current id is not found, FindIndex returns -1 and
        // (−1+1+3)%3 = 0 also picks the first.
        var index = _warehouses.FindIndex(x => x.Id == _selectedWarehouseId);
        var next = _warehouses[(index + 1 + _warehouses.Count) % _warehouses.Count];
        _selectedWarehouseId = next.Id;
        _catalog.Reload(_selectedWarehouseId);

        // Корзина привязана к складу: смена склада сбрасывает корзину.
        Cart.Clear();
        WarehouseButtonText.Text = next.Name;

        // The product list is refiltered because stock counts change with the warehouse.
        ApplyFilter();
        UpdateCart();
        ToastRequested?.Invoke(this, LocalizationService.Format("Sales.WarehouseChanged", next.Name));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is completely empty. Whitespace hides it even
        // though ApplyFilter treats that as an empty query.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Guards calls made while named elements may not exist yet, such as TextChanged during
        // InitializeComponent.
        if (FilteredProducts is null || SearchBox is null)
            return;

        // Ручной поиск всегда возвращает пользователя в рабочий режим:
        // каталог закрывается.
        if (!_suppressCatalogReset)
            _catalogVisible = false;

        var query = (SearchBox.Text ?? string.Empty).Trim();

        // The list is cleared before the empty-query check, so clearing the box always empties the
        // results.
        FilteredProducts.Clear();

        if (string.IsNullOrWhiteSpace(query))
        {
            // Пустой ввод сразу убирает остатки предыдущего поиска с экрана.
            if (IdlePanel is not null) IdlePanel.Visibility = Visibility.Visible;
            if (SearchResultsPanel is not null) SearchResultsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Only products with stock above zero are matched. Name, SKU and variant are compared
        // culture-aware and case-insensitive, the barcode ordinally and case-insensitive.
        foreach (var product in _catalog.Products.Where(product =>
            product.Stock > 0 &&
            (product.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
             product.Sku.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
             product.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             product.Variant.Contains(query, StringComparison.CurrentCultureIgnoreCase))))
        {
            FilteredProducts.Add(product);
        }

        // The header is bound as a resource reference, so it follows language changes without
        // code.
        SearchModeTitle?.SetResourceReference(TextBlock.TextProperty, "Sales.SearchResults");

        IdlePanel.Visibility = Visibility.Collapsed;
        SearchResultsPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shared by the best-seller, favorites and catalog buttons. Clearing the search box first
    /// matters: its TextChanged runs ApplyFilter, which empties the list and shows the idle panel.
    /// The list is filled and the panels switched only after that.
    /// </summary>
    private void ShowQuickProducts(string titleResource, IEnumerable<ProductItem> products)
    {
        SearchBox.Clear();
        FilteredProducts.Clear();
        foreach (var product in products)
            FilteredProducts.Add(product);

        SearchModeTitle.SetResourceReference(TextBlock.TextProperty, titleResource);

        IdlePanel.Visibility = Visibility.Collapsed;
        SearchResultsPanel.Visibility = Visibility.Visible;
    }

    private void BestSellers_Click(object sender, RoutedEventArgs e)
    {
        // Top 8 in-stock products by SalesCount, with ties broken alphabetically by name.
        ShowQuickProducts(
            "Sales.BestSellers",
            _catalog.Products.Where(product => product.Stock > 0)
                .OrderByDescending(product => product.SalesCount)
                .ThenBy(product => product.Name)
                .Take(8));
    }

    private void Favorites_Click(object sender, RoutedEventArgs e)
    {
        // At most 8 in-stock favorites, in alphabetical order.
        ShowQuickProducts(
            "Sales.Favorites",
            _catalog.Products.Where(product => product.Stock > 0 && product.IsFavorite)
                .OrderBy(product => product.Name)
                .Take(8));
    }

    /// <summary>
    /// Enter works as a scanner submit. An exact barcode match on an in-stock product wins,
    /// otherwise the first in-stock product whose name contains the text is added. If nothing
    /// matches, the text stays in the box.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        var query = SearchBox.Text.Trim();
        var product = _catalog.Products.FirstOrDefault(item => item.Stock > 0 && item.Barcode.Equals(query, StringComparison.OrdinalIgnoreCase))
            ?? _catalog.Products.FirstOrDefault(item => item.Stock > 0 && item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));

        if (product is null)
            return;

        AddToCart(product);
        // Clearing after a successful add readies the box for the next scan and, through
        // TextChanged, resets the results.
        SearchBox.Clear();
    }

    private void OpenCatalog_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles: a second press closes the catalog and returns to the idle panel.
        if (_catalogVisible)
        {
            _catalogVisible = false;
            SearchBox.Clear();
            FilteredProducts.Clear();
            IdlePanel.Visibility = Visibility.Visible;
            SearchResultsPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            _catalogVisible = true;
            // The flag is raised around ShowQuickProducts because its SearchBox.Clear calls
            // ApplyFilter, which would otherwise set _catalogVisible back to false.
            _suppressCatalogReset = true;
            // The whole in-stock catalog, sorted by name, with no limit on count.
            ShowQuickProducts("Sales.OpenCatalog", _catalog.Products.Where(p => p.Stock > 0).OrderBy(p => p.Name));
            _suppressCatalogReset = false;
        }
    }

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ProductItem product })
            AddToCart(product);
    }

    private void AddToCart(ProductItem product)
    {
        // A product already in the cart gains one unit. The quantity never goes past
        // product.Stock, so at that limit the line stays unchanged.
        var item = Cart.FirstOrDefault(line => line.ProductId == product.Id);
        if (item is null)
        {
            // A new line starts at quantity 1, with wholesale pricing when the selected customer
            // uses it.
            Cart.Add(new CartLine(product, _selectedCustomer?.UsesWholesalePrice ?? false));
        }
        else if (item.Quantity < product.Stock)
        {
            item.Quantity++;
        }

        UpdateCart();
        ToastRequested?.Invoke(this, LocalizationService.Format("Sales.ProductAdded", product.Name));
    }

    private void Increase_Click(object sender, RoutedEventArgs e)
    {
        // The increase is ignored once the quantity reaches the product's current stock.
        if (sender is Button { Tag: CartLine item } && item.Quantity < item.AvailableStock)
        {
            item.Quantity++;
            UpdateCart();
        }
    }

    private void Decrease_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CartLine item })
            return;

        // Going below 1 removes the line instead of leaving a zero-quantity line.
        if (item.Quantity <= 1)
            Cart.Remove(item);
        else
            item.Quantity--;

        UpdateCart();
    }

    private void ClearCart_Click(object sender, RoutedEventArgs e)
    {
        if (Cart.Count == 0)
            return;

        Cart.Clear();
        // The bonus flag is reset together with the cart so the next cart does not start with
        // bonus spending switched on.
        _useMaximumBonus = false;
        UpdateCart();
        ToastRequested?.Invoke(this, LocalizationService.Get("Sales.CartCleared"));
    }

    private void Payment_Click(object sender, RoutedEventArgs e)
    {
        if (Cart.Count == 0)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.AddProductBeforePayment"));
            return;
        }

        // An open cash shift is checked before the payment overlay opens. CompleteSale can still
        // report SHIFT_NOT_OPEN later.
        var shiftRepository = new CashShiftRepository(DatabaseService.Instance);
        if (shiftRepository.GetOpenShiftId() is null)
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.ShiftRequired"));
            return;
        }

        // Each payment starts on Cash. LoadCardNames also falls back to Cash if the current method
        // is disabled.
        _paymentMethod = "Cash";
        LoadCardNames();
        // The amount shown comes from the same pricing preview as the cart total, so it includes
        // discounts and bonus.
        PaymentTotalText.Text = CurrencyService.Format(GetPayableTotal());
        PaymentPanel.Visibility = Visibility.Visible;
        ReceiptPanel.Visibility = Visibility.Collapsed;
        PaymentLayer.Visibility = Visibility.Visible;
        UpdatePaymentMethodVisuals();
    }

    private void SelectPaymentMethod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string method })
            return;

        if (method == "Debt" && _selectedCustomer is null)
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.DebtNeedsCustomer"));
            return;
        }

        _paymentMethod = method;
        UpdatePaymentMethodVisuals();
    }

    private void LoadCardNames()
    {
        // Each card button shows its configured name and is hidden when that method is disabled.
        // The null checks guard elements that may be missing.
        if (Card1NameText is not null)
        {
            Card1NameText.Text = PaymentMethodService.GetCardName(1);
            Card1Button.Visibility = PaymentMethodService.IsEnabled("Card1") ? Visibility.Visible : Visibility.Collapsed;
        }
        if (Card2NameText is not null)
        {
            Card2NameText.Text = PaymentMethodService.GetCardName(2);
            Card2Button.Visibility = PaymentMethodService.IsEnabled("Card2") ? Visibility.Visible : Visibility.Collapsed;
        }
        if (Card3NameText is not null)
        {
            Card3NameText.Text = PaymentMethodService.GetCardName(3);
            Card3Button.Visibility = PaymentMethodService.IsEnabled("Card3") ? Visibility.Visible : Visibility.Collapsed;
        }

        if (DebtButton is not null) DebtButton.Visibility = PaymentMethodService.IsEnabled("Debt") ? Visibility.Visible : Visibility.Collapsed;
        // The second row holds Card3 and Debt, so it is hidden only when both are disabled.
        if (PaymentRow2 is not null) PaymentRow2.Visibility = PaymentMethodService.IsEnabled("Card3") || PaymentMethodService.IsEnabled("Debt") ? Visibility.Visible : Visibility.Collapsed;

        if (!PaymentMethodService.IsEnabled(_paymentMethod))
            _paymentMethod = "Cash";
    }

    private void UpdatePaymentMethodVisuals()
    {
        // Needs all five buttons, since each one gets either the selected or the normal brushes.
        if (CashButton is null || Card1Button is null || Card2Button is null || Card3Button is null || DebtButton is null)
            return;

        var selected = (Brush)FindResource("InfoSurfaceStrongBrush");
        var normal = (Brush)FindResource("SurfaceMutedBrush");
        var border = (Brush)FindResource("PrimaryBrush");
        var normalBorder = (Brush)FindResource("InputBorderBrush");
        // Local helper that paints one button as active or inactive using the four theme brushes.
        void Set(Button btn, bool active)
        {
            btn.Background = active ? selected : normal;
            btn.BorderBrush = active ? border : normalBorder;
        }
        Set(CashButton, _paymentMethod == "Cash");
        Set(Card1Button, _paymentMethod == "Card1");
        Set(Card2Button, _paymentMethod == "Card2");
        Set(Card3Button, _paymentMethod == "Card3");
        Set(DebtButton, _paymentMethod == "Debt");
    }

    private void ConfirmPayment_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here because the customer may have been cleared after Debt was selected.
        if (_paymentMethod == "Debt" && _selectedCustomer is null)
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.DebtNeedsCustomer"));
            return;
        }

        try
        {
            // Строки для печати фиксируются до очистки корзины.
            var receiptLines = Cart.Select(x => new ReceiptPrintLine(x.Name, x.Quantity, x.Price)).ToArray();

            // Each line is sent with its current Price, after any manual discount. The price type
            // follows the customer's wholesale flag, and customer id, discount percent and the
            // bonus flag are passed along. The fifth-from-last null argument is passed the same
            // way in GetPricingPreview.
            var result = _salesRepository.CompleteSale(
                Cart.Select(x => new SaleLineData(x.ProductId, x.Quantity, x.Price)).ToArray(),
                _paymentMethod,
                _selectedWarehouseId,
                _selectedCustomer?.UsesWholesalePrice == true ? "Wholesale" : "Retail",
                _selectedCustomer?.Id,
                _selectedCustomer?.DiscountPercent ?? 0,
                null,
                _useMaximumBonus);

            // The receipt panel is filled from what the repository returned, not from local
            // totals.
            ReceiptNumberText.Text = result.ReceiptNumber;
            ReceiptTotalText.Text = CurrencyService.Format(result.Total);
            ReceiptPaymentText.Text = PaymentMethodService.GetDisplayName(result.PaymentMethod);
            // Shows earned points as "+N", or a dash when none were earned.
            ReceiptBonusText.Text = result.BonusEarnedPoints > 0 ? $"+{result.BonusEarnedPoints}" : "—";

            // After a committed sale: the catalog is reloaded for the new stock, and cart,
            // customer and bonus are reset. Then the cart, customer caption and product list are
            // redrawn.
            _catalog.Reload(_selectedWarehouseId);
            Cart.Clear();
            _selectedCustomer = null;
            _useMaximumBonus = false;
            UpdateCustomerVisual();
            UpdateCart();
            ApplyFilter();

            PaymentPanel.Visibility = Visibility.Collapsed;
            ReceiptPanel.Visibility = Visibility.Visible;
            SoundService.PlaySuccess();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.SaleSaved"));

            // Автопечать чека: продажа уже зафиксирована в БД.
            if (PrintSettingsService.Instance.AutoPrintReceipt
                && !ReceiptPrintService.PrintSale(result, receiptLines, out var printError))
                ToastRequested?.Invoke(this, LocalizationService.Format(
                    "Print.Failed", string.IsNullOrWhiteSpace(printError) ? LocalizationService.Get("Print.UnknownError") : printError));
        }
        catch (InvalidOperationException ex) when (ex.Message == "SHIFT_NOT_OPEN")
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.ShiftRequired"));
        }
        catch (InvalidOperationException ex) when (ex.Message == "INSUFFICIENT_STOCK")
        {
            // The cart is kept, but the catalog is reloaded so the shown stock matches the
            // database before the cashier adjusts quantities.
            _catalog.Reload(_selectedWarehouseId);
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.InsufficientStock"));
        }
        catch (InvalidOperationException ex) when (ex.Message == "LICENSE_REQUIRED")
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("License.SaleBlocked"));
        }
        catch (Exception ex)
        {
            // Other failures are logged under "Sales.Complete", and the cashier sees only a
            // generic error toast.
            AppLog.Write("Sales.Complete", ex);
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.SaleError"));
        }
    }

    private void ClosePayment_Click(object sender, RoutedEventArgs e)
        => PaymentLayer.Visibility = Visibility.Collapsed;

    private void CloseReceipt_Click(object sender, RoutedEventArgs e)
    {
        // Closing the receipt also clears and focuses the search box, ready for the next customer.
        PaymentLayer.Visibility = Visibility.Collapsed;
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void UpdateCart()
    {
        // Skipped until the cart text elements exist, since the constructor and early events call
        // it.
        if (CartCountText is null || TotalText is null)
            return;

        // Counts units, not lines. Two lines with quantities 3 and 2 show 5.
        CartCountText.Text = LocalizationService.Format("Sales.CartCount", Cart.Sum(item => item.Quantity));
        var pricing = GetPricingPreview();
        TotalText.Text = CurrencyService.Format(pricing.FinalTotal);
        if (PricingHintText is not null)
        {
            // Builds the hint from the discount, promotion and bonus amounts that are above zero,
            // joined with a bullet. With none of them the hint is an empty string.
            var parts = new List<string>();
            if (pricing.CustomerDiscount > 0) parts.Add(LocalizationService.Format("Sales.CustomerDiscountApplied", CurrencyService.Format(pricing.CustomerDiscount)));
            if (pricing.PromotionDiscount > 0) parts.Add(LocalizationService.Format("Sales.PromotionApplied", pricing.PromotionName, CurrencyService.Format(pricing.PromotionDiscount)));
            if (pricing.BonusPointsToUse > 0) parts.Add(LocalizationService.Format("Sales.BonusApplied", pricing.BonusPointsToUse));
            PricingHintText.Text = string.Join("  •  ", parts);
        }
        if (BonusButton is not null)
        {
            // Bonus can be toggled only with a customer and a positive MaxBonusPoints. The caption
            // shows the points being used when the flag is on, and the available points when it is
            // off.
            BonusButton.IsEnabled = _selectedCustomer is not null && pricing.MaxBonusPoints > 0;
            BonusButton.Content = _useMaximumBonus
                ? LocalizationService.Format("Sales.BonusUsing", pricing.BonusPointsToUse)
                : LocalizationService.Format("Sales.UseBonusValue", pricing.AvailableBonusPoints);
        }
        // Raises a change for Cart so bindings that read it are refreshed after line quantities or
        // prices change.
        OnPropertyChanged(nameof(Cart));
    }

    private PricingPreview GetPricingPreview()
    {
        // Preview lines use the same product id, quantity and Price as the sale lines built in
        // ConfirmPayment.
        var lines = Cart.Select(x => new PricingLine(x.ProductId, x.Quantity, x.Price)).ToArray();
        // Ручные скидки действуют как продажная цена позиции.
        return _pricingService.Preview(lines, _selectedCustomer, null, _useMaximumBonus);
    }

    /// <summary>
    /// The payment amount is recomputed on each call, not cached.
    /// </summary>
    private decimal GetPayableTotal() => GetPricingPreview().FinalTotal;

    private void ToggleBonus_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCustomer is null) { ToastRequested?.Invoke(this, LocalizationService.Get("Sales.SelectCustomerForBonus")); return; }
        // Only flips the flag. UpdateCart then asks the pricing service again for the point count
        // and the new total.
        _useMaximumBonus = !_useMaximumBonus;
        UpdateCart();
    }

    private void SelectCustomer_Click(object sender, RoutedEventArgs e)
    {
        // The list of active customers is read from the repository each time the picker opens.
        CustomerPickerList.ItemsSource = _customerRepository.GetActive();
        CustomerLayer.Visibility = Visibility.Visible;
    }

    private void CloseCustomerPicker_Click(object sender, RoutedEventArgs e) => CustomerLayer.Visibility = Visibility.Collapsed;

    private void ChooseCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: CustomerItem customer })
        {
            _selectedCustomer = customer;
            // Bonus spending is reset because the new customer's point balance differs.
            _useMaximumBonus = false;
            // Switches existing cart lines between wholesale and retail prices to match the new
            // customer.
            ApplyCustomerPriceMode();
            CustomerLayer.Visibility = Visibility.Collapsed;
            UpdateCustomerVisual();
            UpdateCart();
        }
    }

    private void ClearCustomer_Click(object sender, RoutedEventArgs e)
    {
        _selectedCustomer = null;
        _useMaximumBonus = false;
        ApplyCustomerPriceMode();
        CustomerLayer.Visibility = Visibility.Collapsed;
        UpdateCustomerVisual();
        UpdateCart();
    }

    private void UpdateCustomerVisual()
    {
        if (CustomerButtonText is null || CustomerDiscountText is null)
            return;

        // With no customer, the caption prompts for one and the detail line is left empty.
        CustomerButtonText.Text = _selectedCustomer?.Name ?? LocalizationService.Get("Sales.SelectCustomer");
        if (_selectedCustomer is null)
        {
            CustomerDiscountText.Text = string.Empty;
            return;
        }

        // The details always include the price type, and add the discount percent only when it is
        // above zero.
        var details = new List<string>
        {
            LocalizationService.Get(_selectedCustomer.UsesWholesalePrice ? "Customers.PriceWholesale" : "Customers.PriceRetail")
        };
        if (_selectedCustomer.DiscountPercent > 0)
            details.Add(LocalizationService.Format("Sales.CustomerDiscountValue", _selectedCustomer.DiscountPercent));
        CustomerDiscountText.Text = string.Join("  •  ", details);
    }

    private void ApplyCustomerPriceMode()
    {
        // Null customer, or a customer without wholesale pricing, sets every line back to retail.
        var wholesale = _selectedCustomer?.UsesWholesalePrice == true;
        foreach (var item in Cart)
            item.SetWholesale(wholesale);
        UpdateCart();
    }

    /// <summary>
    /// History filter tag, compared ordinally with each filter button's Tag. It is passed to
    /// SearchSales as it stands.
    /// </summary>
    private string _historyFilter = "All";

    private void OpenSalesHistory_Click(object sender, RoutedEventArgs e)
    {
        // Defaults to the last 7 days only when a date is unset. Dates chosen earlier are kept
        // between openings.
        HistoryFromDate.SelectedDate ??= DateTime.Today.AddDays(-7);
        HistoryToDate.SelectedDate ??= DateTime.Today;
        // The box is cleared while the history layer is still hidden, so its TextChanged does not
        // start a search. ReloadSalesHistory below runs once after the state is set.
        HistorySearchBox.Clear();
        _historyFilter = "All";
        UpdateHistoryFilterVisuals();
        ReloadSalesHistory();
        SalesHistoryLayer.Visibility = Visibility.Visible;
    }

    private void CloseSalesHistory_Click(object sender, RoutedEventArgs e)
        => SalesHistoryLayer.Visibility = Visibility.Collapsed;

    private void HistorySearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Searches only while the history layer is visible, which skips events raised while the
        // dialog is being prepared.
        if (SalesHistoryLayer?.Visibility == Visibility.Visible)
            ReloadSalesHistory();
    }

    private void HistoryDateChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (SalesHistoryLayer?.Visibility == Visibility.Visible)
            ReloadSalesHistory();
    }

    private void HistoryFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string filter })
            return;

        _historyFilter = filter;
        UpdateHistoryFilterVisuals();
        ReloadSalesHistory();
    }

    private void UpdateHistoryFilterVisuals()
    {
        if (HistoryAllButton is null) return;
        var activeBackground = (System.Windows.Media.Brush)FindResource("PrimaryGradientBrush");
        var normalBackground = (System.Windows.Media.Brush)FindResource("ControlSurfaceBrush");
        var foreground = (System.Windows.Media.Brush)FindResource("InkBrush");

        foreach (var button in new[] { HistoryAllButton, HistoryCashButton, HistoryCardButton, HistoryReturnedButton })
        {
            var active = string.Equals(button.Tag as string, _historyFilter, StringComparison.Ordinal);
            button.Background = active ? activeBackground : normalBackground;
            button.Foreground = active ? System.Windows.Media.Brushes.White : foreground;
        }
    }

    private void ReloadSalesHistory()
    {
        if (HistoryFromDate is null || HistoryToDate is null || SalesHistoryList is null)
            return;

        // A missing date falls back to the same 7-day default. Times are dropped with .Date.
        var from = (HistoryFromDate.SelectedDate ?? DateTime.Today.AddDays(-7)).Date;
        var to = (HistoryToDate.SelectedDate ?? DateTime.Today).Date;
        // A reversed range is swapped rather than rejected: 10th to 3rd becomes 3rd to 10th.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        var items = _salesRepository.SearchSales(from, to, HistorySearchBox?.Text, _historyFilter);
        SalesHistoryList.ItemsSource = items;
        HistoryCountText.Text = LocalizationService.Format("SalesHistory.Count", items.Count);
        HistoryTotalText.Text = LocalizationService.Format(
            "SalesHistory.Sum",
            CurrencyService.Format(items.Sum(x => Math.Max(0m, x.Total - x.Returned))));
    }

    private void HistoryRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Each history row's DataContext is its SalesHistoryItem. The click opens that receipt by
        // number.
        if (sender is FrameworkElement { DataContext: SalesHistoryItem item })
            OpenReceiptDetail(item.ReceiptNumber);
    }

    // ================== Карточка чека + возврат ==================

    private ReturnSaleInfo? _detailSale;
    /// <summary>
    /// Read through FindSale to load a receipt card, and written through CreateReturn.
    /// </summary>
    private readonly ReturnsRepository _returnsRepository = new(DatabaseService.Instance);
    /// <summary>
    /// Either "Cash" or "Card", matching the tags of the two refund buttons.
    /// </summary>
    private string _detailRefundMethod = "Cash";

    private void OpenReceiptDetail(string receiptNumber)
    {
        // The sale is fetched by receipt number each time, so reopening after a return shows fresh
        // returnable quantities.
        var sale = _returnsRepository.FindSale(receiptNumber);
        if (sale is null)
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Returns.NotFound"));
            return;
        }

        // Handlers are removed from the previous sale's lines so they no longer recalculate the
        // totals for a card that has been replaced.
        if (_detailSale is not null)
        {
            foreach (var oldLine in _detailSale.Lines)
                oldLine.PropertyChanged -= DetailLine_PropertyChanged;
        }

        _detailSale = sale;
        foreach (var line in sale.Lines)
            line.PropertyChanged += DetailLine_PropertyChanged;

        DetailReceiptRun.Text = sale.ReceiptNumber;
        // CreatedAt is converted to local time before the date and time are shown.
        var local = sale.CreatedAt.ToLocalTime();
        DetailDateText.Text = local.ToString("dd.MM.yyyy");
        DetailTimeText.Text = local.ToString("HH:mm:ss");
        DetailSellerText.Text = string.IsNullOrWhiteSpace(sale.CashierName) ? "—" : sale.CashierName;
        DetailCustomerText.Text = sale.CustomerText;
        DetailSaleTypeText.Text = sale.SaleTypeText;
        DetailShiftText.Text = string.IsNullOrWhiteSpace(sale.ShiftNumber) ? "—" : sale.ShiftNumber;
        var extra = new List<string>();
        if (!string.IsNullOrWhiteSpace(sale.PromoCode)) extra.Add(LocalizationService.Format("SalesHistory.Promo", sale.PromoCode));
        if (sale.BonusUsedPoints > 0) extra.Add(LocalizationService.Format("SalesHistory.BonusUsed", sale.BonusUsedPoints));
        if (sale.BonusEarnedPoints > 0) extra.Add(LocalizationService.Format("SalesHistory.BonusEarned", sale.BonusEarnedPoints));
        DetailExtraText.Text = string.Join("   •   ", extra);
        DetailExtraText.Visibility = extra.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailStatusText.Text = sale.StatusText;
        DetailPaymentText.Text = sale.PaymentText;
        DetailSubtotalText.Text = sale.SubtotalText;
        DetailDiscountText.Text = sale.DiscountText;
        DetailTotalText.Text = sale.TotalText;
        DetailReturnedText.Text = sale.ReturnedText;
        DetailLines.ItemsSource = sale.Lines;

        // If nothing can be returned, the refund and return panels are hidden and a notice is
        // shown instead.
        var canReturn = sale.CanReturn;
        DetailRefundPanel.Visibility = canReturn ? Visibility.Visible : Visibility.Collapsed;
        DetailReturnPanel.Visibility = canReturn ? Visibility.Visible : Visibility.Collapsed;
        DetailNothingText.Visibility = canReturn ? Visibility.Collapsed : Visibility.Visible;
        DetailDebtHint.Visibility = sale.PaymentMethod == "Debt" ? Visibility.Visible : Visibility.Collapsed;

        // По умолчанию возврат в той же форме оплаты, что и продажа.
        _detailRefundMethod = PaymentMethodService.IsCard(sale.PaymentMethod) ? "Card" : "Cash";
        UpdateDetailRefundVisuals();
        UpdateDetailReturnTotal();

        ReceiptDetailLayer.Visibility = Visibility.Visible;
    }

    private void CloseReceiptDetail_Click(object sender, RoutedEventArgs e)
        => ReceiptDetailLayer.Visibility = Visibility.Collapsed;

    private void DetailLine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any change in a line's return quantity, from the buttons or other code, updates the
        // return total and button state.
        if (e.PropertyName == nameof(ReturnLineItem.ReturnQuantity))
            UpdateDetailReturnTotal();
    }

    private void DetailIncrease_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ReturnLineItem line })
            line.ReturnQuantity++;
    }

    private void DetailDecrease_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ReturnLineItem line })
            line.ReturnQuantity--;
    }

    private void DetailAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ReturnLineItem line })
            line.ReturnQuantity = line.ReturnQuantity == line.MaxReturnable ? 0 : line.MaxReturnable;
    }

    private void DetailRefundMethod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string method })
        {
            _detailRefundMethod = method;
            UpdateDetailRefundVisuals();
        }
    }

    private void UpdateDetailRefundVisuals()
    {
        var selected = (Brush)FindResource("InfoSurfaceStrongBrush");
        var normal = (Brush)FindResource("SurfaceMutedBrush");
        var border = (Brush)FindResource("PrimaryBrush");
        var normalBorder = (Brush)FindResource("InputBorderBrush");

        DetailCashRefundButton.Background = _detailRefundMethod == "Cash" ? selected : normal;
        DetailCashRefundButton.BorderBrush = _detailRefundMethod == "Cash" ? border : normalBorder;
        DetailCardRefundButton.Background = _detailRefundMethod == "Card" ? selected : normal;
        DetailCardRefundButton.BorderBrush = _detailRefundMethod == "Card" ? border : normalBorder;
    }

    private void UpdateDetailReturnTotal()
    {
        // Sums LineTotal over all lines. With no sale loaded the total is 0.
        var total = _detailSale?.Lines.Sum(x => x.LineTotal) ?? 0m;
        DetailReturnTotalText.Text = CurrencyService.Format(total);
        // The return button is enabled only when at least one line has a return quantity above
        // zero.
        DetailCompleteReturnButton.IsEnabled = _detailSale?.Lines.Any(x => x.ReturnQuantity > 0) == true;
    }

    private void DetailCompleteReturn_Click(object sender, RoutedEventArgs e)
    {
        if (_detailSale is null)
            return;

        // The "Return" permission is checked before anything else is validated.
        if (!SecurityService.IsAllowed("Return"))
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Security.AccessReturn"));
            return;
        }

        if (!_detailSale.Lines.Any(x => x.ReturnQuantity > 0))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Returns.SelectItems"));
            return;
        }

        try
        {
            // The refund method and the sale, with the quantities chosen on its lines, go to
            // CreateReturn, which returns the number of the new return document.
            var number = _returnsRepository.CreateReturn(_detailSale, _detailRefundMethod, null);

            SoundService.PlaySuccess();
            ToastRequested?.Invoke(this, LocalizationService.Format("Returns.Completed", number));
            // Returned goods change stock, so the catalog and product list are refreshed.
            _catalog.Reload(_selectedWarehouseId);
            ApplyFilter();

            // Карточка чека перечитывается с обновлёнными остатками возврата.
            if (SalesHistoryLayer.Visibility == Visibility.Visible)
                ReloadSalesHistory();
            // Reloads the same receipt by number. This also moves the line event handlers to the
            // freshly loaded lines.
            OpenReceiptDetail(_detailSale.ReceiptNumber);
        }
        catch (InvalidOperationException ex) when (ex.Message == "SHIFT_NOT_OPEN")
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.ShiftRequired"));
        }
        catch (Exception ex)
        {
            AppLog.Write("Sales.ReceiptReturn", ex);
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Returns.Error"));
        }
    }

    private void DetailPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_detailSale is null)
            return;

        // Rebuilds a SaleResult from the stored sale so the same print path as a new sale can be
        // used.
        var result = new SaleResult(
            _detailSale.ReceiptNumber,
            _detailSale.Total,
            _detailSale.PaymentMethod,
            _detailSale.CreatedAt.ToLocalTime())
        {
            CustomerDiscount = _detailSale.CustomerDiscount,
            PromotionDiscount = _detailSale.PromotionDiscount,
            BonusUsedPoints = _detailSale.BonusUsedPoints,
            BonusEarnedPoints = _detailSale.BonusEarnedPoints
        };
        // Prints the sold quantity and the original unit price of each line, regardless of any
        // returns.
        var lines = _detailSale.Lines.Select(x => new ReceiptPrintLine(x.ProductName, x.SoldQuantity, x.OriginalUnitPrice)).ToArray();
        if (ReceiptPrintService.PrintSale(result, lines, out var error))
            ToastRequested?.Invoke(this, LocalizationService.Get("ReceiptCard.Printed"));
        else
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Format("Print.Failed", string.IsNullOrWhiteSpace(error) ? LocalizationService.Get("Print.UnknownError") : error));
        }
    }

    /// <summary>
    /// Cart line the discount dialog is editing. It is null while the dialog is closed.
    /// </summary>
    private CartLine? _discountTarget;
    /// <summary>
    /// Re-entrancy guard. The percent and price boxes update each other, and without it each edit
    /// would fire the other box's handler in return.
    /// </summary>
    private bool _updatingDiscount;

    private void OpenDiscount_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CartLine line })
            return;

        _discountTarget = line;
        DiscountProductName.Text = line.Name;
        _updatingDiscount = true;
        // Pre-fills both boxes with the flag raised so their change handlers do not overwrite each
        // other. An empty percent box means no discount.
        DiscountPctBox.Text = line.DiscountPercent > 0 ? line.DiscountPercent.ToString("0.##") : string.Empty;
        DiscountPriceBox.Text = line.Price.ToString("0.##");
        _updatingDiscount = false;
        DiscountLayer.Visibility = Visibility.Visible;
        DiscountPctBox.Focus();
        DiscountPctBox.SelectAll();
    }

    private void CloseDiscount_Click(object sender, RoutedEventArgs e)
    {
        DiscountLayer.Visibility = Visibility.Collapsed;
        _discountTarget = null;
    }

    private void ApplyDiscount_Click(object sender, RoutedEventArgs e)
    {
        if (_discountTarget is null)
            return;

        // An empty or unparsable percent gives 0, which removes the discount. Values are clamped
        // to 0–99, so 150 becomes 99.
        var pct = 0m;
        // A comma is accepted as the decimal mark by turning it into a dot before
        // invariant-culture parsing.
        if (decimal.TryParse(DiscountPctBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            pct = Math.Clamp(parsed, 0m, 99m);

        // Only the percent box is applied. A price typed by hand counts through the percent it
        // produced.
        _discountTarget.SetDiscount(pct);
        DiscountLayer.Visibility = Visibility.Collapsed;
        _discountTarget = null;
        UpdateCart();
    }

    private void DiscountPct_Changed(object sender, TextChangedEventArgs e)
    {
        if (_updatingDiscount || _discountTarget is null) return;
        _updatingDiscount = true;
        if (decimal.TryParse(DiscountPctBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var pct))
        {
            pct = Math.Clamp(pct, 0m, 99m);
            // Previews the resulting unit price. With BasePrice 200 and 15%, the price is 200 ×
            // 0.85 = 170.
            var price = Math.Round(_discountTarget.BasePrice * (1m - pct / 100m), 2);
            DiscountPriceBox.Text = price.ToString("0.##");
        }
        _updatingDiscount = false;
    }

    private void DiscountPrice_Changed(object sender, TextChangedEventArgs e)
    {
        if (_updatingDiscount || _discountTarget is null) return;
        _updatingDiscount = true;
        // Works back to a percent from a typed price, skipped when BasePrice is zero. With a 200
        // base, a price of 150 gives (1 − 0.75) × 100 = 25%. A price above the base gives a
        // negative value, shown as 0.
        if (decimal.TryParse(DiscountPriceBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var price) && _discountTarget.BasePrice > 0)
        {
            var pct = Math.Max(0m, (1m - price / _discountTarget.BasePrice) * 100m);
            DiscountPctBox.Text = pct.ToString("0.##");
        }
        _updatingDiscount = false;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Cart row that wraps a ProductItem, adds quantity, wholesale mode and a manual discount
    /// percent, and raises change events for every derived amount it shows.
    /// </summary>
    public sealed class CartLine : INotifyPropertyChanged
    {
        private readonly ProductItem _product;
        private bool _wholesale;
        private decimal _discountPercent;
        public int ProductId => _product.Id;
        public string Name => _product.Name;
        public string Barcode => _product.Barcode;
        public string Variant => _product.Variant;
        /// <summary>
        /// The wholesale price is used only when wholesale mode is on and that price is positive.
        /// Otherwise the retail price applies.
        /// </summary>
        public decimal BasePrice => _wholesale && _product.WholesalePrice > 0m ? _product.WholesalePrice : _product.RetailPrice;
        /// <summary>
        /// Rounded to 2 decimals with Math.Round's default banker's rounding. A base of 99.99 at
        /// 10% gives 89.991, shown as 89.99.
        /// </summary>
        public decimal Price => _discountPercent > 0m
            ? Math.Round(BasePrice * (1m - _discountPercent / 100m), 2)
            : BasePrice;
        public decimal DiscountPercent => _discountPercent;
        public int WholesaleMinQuantity => _product.WholesaleMinQuantity;
        /// <summary>
        /// Read from the product each time, so it reflects the product's current Stock.
        /// </summary>
        public int AvailableStock => _product.Stock;

        public void SetDiscount(decimal pct)
        {
            // Clamped again here so a line never holds a discount outside 0–99. All values derived
            // from the discount are then announced.
            _discountPercent = Math.Clamp(pct, 0m, 99m);
            OnPropertyChanged(nameof(DiscountPercent));
            OnPropertyChanged(nameof(Price));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(DiscountBadge));
            OnPropertyChanged(nameof(DiscountBadgeVisibility));
        }
        private int _quantity = 1;
        /// <summary>
        /// Starts at 1. The setter skips unchanged values and announces Total and TotalText, which
        /// depend on the quantity.
        /// </summary>
        public int Quantity
        {
            get => _quantity;
            set
            {
                if (_quantity == value) return;
                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalText));
            }
        }

        /// <summary>
        /// Unit Price times Quantity. It is not rounded again after the multiplication.
        /// </summary>
        public decimal Total => Price * Quantity;
        public string TotalText => CurrencyService.Format(Total);

        // Бейдж скидки показывается только у позиций со скидкой >0%.
        public string DiscountBadge => _discountPercent > 0m ? $"−{_discountPercent:0.##}%" : string.Empty;
        public Visibility DiscountBadgeVisibility => _discountPercent > 0m ? Visibility.Visible : Visibility.Collapsed;

        public CartLine(ProductItem product, bool wholesale)
        {
            _product = product;
            _wholesale = wholesale;
        }

        public void SetWholesale(bool wholesale)
        {
            // No change events are raised when the mode is unchanged.
            if (_wholesale == wholesale)
                return;
            _wholesale = wholesale;
            OnPropertyChanged(nameof(BasePrice));
            OnPropertyChanged(nameof(Price));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
        }

        /// <summary>
        /// Asks bindings to re-read the name and variant, which come from the product, after a
        /// language change.
        /// </summary>
        public void RefreshLocalization()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Variant));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
