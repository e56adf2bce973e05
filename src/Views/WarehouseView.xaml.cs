/*
 * This is the code-behind for a WPF control that shows the stock of one selected warehouse,
 * filters it, adds warehouses and posts stock transfers between them. Loading the control or
 * changing the language reloads the warehouse list and then the current warehouse. ReloadCurrent
 * copies stock into _allStock, resets every filter, rebuilds the filter button rows and calls
 * ApplyFilter, which rebuilds FilteredStock and the totals from that copy. Each filter click sets
 * one field, repaints its buttons and calls ApplyFilter again. The transfer dialog keeps its
 * destination and product in fields until posting, and every outcome is reported only through
 * ToastRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class WarehouseView : UserControl
{
    /// <summary>
    /// Raised with a localized message for validation errors, duplicate codes, saved warehouses,
    /// posted transfers and insufficient stock; the control displays no message itself.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    private readonly WarehouseRepository _repository = new(DatabaseService.Instance);
    private readonly SupplierRepository _supplierRepository = new(DatabaseService.Instance);
    /// <summary>
    /// Unfiltered stock of the selected warehouse, shared by ApplyFilter and the transfer product
    /// search; only ReloadCurrent replaces it.
    /// </summary>
    private List<StockRecord> _allStock = [];
    private WarehouseItem? _selectedWarehouse;
    private string _categoryFilter = string.Empty;
    /// <summary>
    /// Expected values are "all", "instock", "low" and "out"; any other string falls through
    /// ApplyFilter's switch and filters nothing.
    /// </summary>
    private string _stockFilter = "all";
    /// <summary>
    /// Null means no supplier filter, 0 means products without a supplier (the "0" tag of that
    /// button), and any other value is a supplier Id.
    /// </summary>
    private int? _supplierFilter;
    /// <summary>
    /// These two fields are reset each time OpenTransfer shows the dialog and are read only by the
    /// transfer handlers.
    /// </summary>
    private WarehouseItem? _transferDestination;
    private StockRecord? _transferProduct;

    public ObservableCollection<WarehouseItem> Warehouses { get; } = [];
    public ObservableCollection<WarehouseItem> TransferWarehouses { get; } = [];
    public ObservableCollection<StockRecord> FilteredStock { get; } = [];
    public ObservableCollection<StockMovementRecord> Movements { get; } = [];
    public ObservableCollection<StockTransferRecord> Transfers { get; } = [];
    public ObservableCollection<StockRecord> TransferProductResults { get; } = [];

    public WarehouseView()
    {
        InitializeComponent();
        // The control is its own DataContext, so the XAML binds directly to the public collections
        // below.
        DataContext = this;
        Loaded += WarehouseView_Loaded;
        Unloaded += WarehouseView_Unloaded;
    }

    private void WarehouseView_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the static event from holding
        // this control while it is off screen.
        LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        ReloadWarehouses();
        ReloadCurrent();
    }

    private void WarehouseView_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        ReloadWarehouses();
        ReloadCurrent();
    }

    private void ReloadWarehouses()
    {
        // Keeps the current selection across reloads and falls back to the default warehouse Id on
        // the first load.
        var previous = _selectedWarehouse?.Id ?? DatabaseService.DefaultWarehouseId;
        Warehouses.Clear();
        foreach (var item in _repository.GetWarehouses(true))
            Warehouses.Add(item);
        // The fallback order is: the same Id, then the warehouse flagged as default, then the
        // first one. The result is null only when the repository returns no warehouses, and then
        // ReloadCurrent does nothing.
        _selectedWarehouse = Warehouses.FirstOrDefault(x => x.Id == previous)
            ?? Warehouses.FirstOrDefault(x => x.IsDefault)
            ?? Warehouses.FirstOrDefault();
    }

    private void ReloadCurrent()
    {
        if (_selectedWarehouse is null) return;

        WarehouseSubtitleText.Text = LocalizationService.Format("Warehouse.SelectedWarehouse", _selectedWarehouse.Name);
        _allStock = _repository.GetStock(_selectedWarehouse.Id).ToList();
        // Filters reset on every reload, including a warehouse switch or a language change, but
        // the search box text is kept and still applies.
        _categoryFilter = string.Empty;
        _stockFilter = "all";
        _supplierFilter = null;
        UpdateCategoryButtons();
        UpdateSupplierButtons();
        UpdateStockFilterVisuals();
        ApplyFilter();

        Movements.Clear();
        // Movements are limited to this warehouse (the 40 most recent), while the transfer query
        // below passes no warehouse Id, only a count.
        foreach (var item in _repository.GetRecentMovements(_selectedWarehouse.Id, 40))
            Movements.Add(item);

        Transfers.Clear();
        foreach (var item in _repository.GetRecentTransfers(30))
            Transfers.Add(item);
    }

    private void SelectWarehouse_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: WarehouseItem item })
        {
            _selectedWarehouse = item;
            ReloadCurrent();
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // A missing SearchBox is treated as an empty query, so only the button filters apply.
        var q = (SearchBox?.Text ?? string.Empty).Trim();
        var query = _allStock.AsEnumerable();

        // The name is matched with culture-aware, case-insensitive comparison, and SKU and barcode
        // with ordinal comparison; for example, "abc" matches SKU "XABC-1".
        if (!string.IsNullOrWhiteSpace(q))
            query = query.Where(x =>
                x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                x.Sku.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(_categoryFilter))
            query = query.Where(x => x.Category == _categoryFilter);

        if (_supplierFilter.HasValue)
        {
            var sf = _supplierFilter.Value;
            query = sf == 0
                ? query.Where(x => !x.SupplierId.HasValue)
                : query.Where(x => x.SupplierId == sf);
        }

        // Fixed thresholds apply: quantity 6 or more is in stock, 1 to 5 is low and exactly 0 is
        // out. Negative quantities show only under "all".
        query = _stockFilter switch
        {
            "instock" => query.Where(x => x.Quantity > 5),
            "low" => query.Where(x => x.Quantity > 0 && x.Quantity <= 5),
            "out" => query.Where(x => x.Quantity == 0),
            _ => query
        };

        FilteredStock.Clear();
        // The query is materialized once so that the same rows feed both the bound collection and
        // the totals.
        var list = query.ToList();
        foreach (var item in list)
            FilteredStock.Add(item);

        // If the summary text blocks do not exist, the totals are skipped, but FilteredStock has
        // already been refilled.
        if (PositionsText is null) return;

        PositionsText.Text = list.Count.ToString();
        // Totals cover only the filtered rows; for example, rows with quantity 3 at retail 10 and
        // quantity 2 at retail 4 give 5 units and a retail value of 38.
        UnitsText.Text = list.Sum(x => x.Quantity).ToString();
        ValueText.Text = CurrencyService.Format(list.Sum(x => x.Quantity * x.RetailPrice));
        CostValueText.Text = CurrencyService.Format(list.Sum(x => x.Quantity * x.CostPrice));
    }

    // ── Category filter ────────────────────────────────────
    private void UpdateCategoryButtons()
    {
        if (CategoryFilterPanel is null) return;
        CategoryFilterPanel.Children.Clear();

        var allBtn = MakeFilterBtn(LocalizationService.Get("Warehouse.AllCategories"), string.Empty);
        allBtn.Click += CategoryFilter_Click;
        CategoryFilterPanel.Children.Add(allBtn);

        // One button is created per distinct category in the current stock. The "all" button
        // carries an empty tag, which matches the empty _categoryFilter.
        foreach (var cat in _allStock.Select(x => x.Category).Distinct().OrderBy(c => c))
        {
            var btn = MakeFilterBtn(cat, cat);
            btn.Click += CategoryFilter_Click;
            CategoryFilterPanel.Children.Add(btn);
        }

        UpdateCategoryButtonVisuals();
    }

    /// <summary>
    /// All dynamic filter buttons share this look; FindResource throws if the "HyperButton" style
    /// is absent.
    /// </summary>
    private Button MakeFilterBtn(string label, string tag) =>
        new()
        {
            Content = label,
            Tag = tag,
            Style = (Style)FindResource("HyperButton"),
            Height = 36,
            MinWidth = 80,
            Margin = new Thickness(0, 0, 6, 0)
        };

    private void CategoryFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string cat })
        {
            _categoryFilter = cat;
            UpdateCategoryButtonVisuals();
            ApplyFilter();
        }
    }

    private void UpdateCategoryButtonVisuals()
    {
        if (CategoryFilterPanel is null) return;
        // The typed foreach casts every child, so the panel must hold only Buttons.
        foreach (Button btn in CategoryFilterPanel.Children)
            ApplyFilterBtnState(btn, btn.Tag as string == _categoryFilter);
    }

    // ── Supplier filter ────────────────────────────────────
    private void UpdateSupplierButtons()
    {
        if (SupplierFilterPanel is null) return;
        SupplierFilterPanel.Children.Clear();

        var allBtn = MakeFilterBtn(LocalizationService.Get("Warehouse.AllSuppliers"), string.Empty);
        allBtn.Click += SupplierFilter_Click;
        SupplierFilterPanel.Children.Add(allBtn);

        // Only active suppliers get buttons, sorted by name ignoring case; stock linked to an
        // inactive supplier can be reached only through the "all" button.
        var suppliers = _supplierRepository.GetAll()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var s in suppliers)
        {
            // The supplier Id is stored as a string tag and parsed back with the invariant culture
            // in both click and visual handlers.
            var btn = MakeFilterBtn(s.Name, s.Id.ToString());
            btn.Click += SupplierFilter_Click;
            SupplierFilterPanel.Children.Add(btn);
        }

        // The "no supplier" button appears only when some stock row has no supplier. Its tag "0"
        // becomes _supplierFilter = 0.
        if (_allStock.Any(x => x.SupplierId == null))
        {
            var noBtn = MakeFilterBtn(LocalizationService.Get("Warehouse.NoSupplier"), "0");
            noBtn.Click += SupplierFilter_Click;
            SupplierFilterPanel.Children.Add(noBtn);
        }

        UpdateSupplierButtonVisuals();
    }

    private void SupplierFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag }) return;
        // An empty tag, from the "all" button, clears the filter. Any other tag is parsed and
        // throws if it is not numeric.
        _supplierFilter = tag.Length > 0 ? int.Parse(tag, CultureInfo.InvariantCulture) : null;
        UpdateSupplierButtonVisuals();
        ApplyFilter();
    }

    private void UpdateSupplierButtonVisuals()
    {
        if (SupplierFilterPanel is null) return;
        foreach (Button btn in SupplierFilterPanel.Children)
        {
            var tag = btn.Tag as string ?? string.Empty;
            // A numeric tag is active when it equals the filter; a null filter compared with a
            // number gives false. The empty-tag button is active only when no filter is set.
            var isActive = tag.Length > 0 ? int.Parse(tag, CultureInfo.InvariantCulture) == _supplierFilter : !_supplierFilter.HasValue;
            ApplyFilterBtnState(btn, isActive);
        }
    }

    // ── Stock filter ───────────────────────────────────────
    private void FilterAll_Click(object sender, RoutedEventArgs e) { _stockFilter = "all"; UpdateStockFilterVisuals(); ApplyFilter(); }
    private void FilterInStock_Click(object sender, RoutedEventArgs e) { _stockFilter = "instock"; UpdateStockFilterVisuals(); ApplyFilter(); }
    private void FilterLow_Click(object sender, RoutedEventArgs e) { _stockFilter = "low"; UpdateStockFilterVisuals(); ApplyFilter(); }
    private void FilterOut_Click(object sender, RoutedEventArgs e) { _stockFilter = "out"; UpdateStockFilterVisuals(); ApplyFilter(); }

    private void UpdateStockFilterVisuals()
    {
        // Checking one button stands in for all four, since they are created together.
        if (FilterAllBtn is null) return;
        ApplyFilterBtnState(FilterAllBtn, _stockFilter == "all");
        ApplyFilterBtnState(FilterInStockBtn, _stockFilter == "instock");
        ApplyFilterBtnState(FilterLowBtn, _stockFilter == "low");
        ApplyFilterBtnState(FilterOutBtn, _stockFilter == "out");
    }

    private void ApplyFilterBtnState(Button btn, bool active)
    {
        // The active state uses InfoSurfaceBrush and PrimaryBrush, the inactive state
        // ControlSurfaceBrush and MutedBrush.
        btn.Background = active ? (System.Windows.Media.Brush)FindResource("InfoSurfaceBrush") : (System.Windows.Media.Brush)FindResource("ControlSurfaceBrush");
        btn.Foreground = active ? (System.Windows.Media.Brush)FindResource("PrimaryBrush") : (System.Windows.Media.Brush)FindResource("MutedBrush");
    }

    private void OpenAddWarehouse_Click(object sender, RoutedEventArgs e)
    {
        WarehouseCodeBox.Clear();
        WarehouseNameRuBox.Clear();
        WarehouseNameAzBox.Clear();
        AddWarehouseLayer.Visibility = Visibility.Visible;
        WarehouseCodeBox.Focus();
    }

    private void CloseAddWarehouse_Click(object sender, RoutedEventArgs e)
    {
        AddWarehouseLayer.Visibility = Visibility.Collapsed;
    }

    private void SaveWarehouse_Click(object sender, RoutedEventArgs e)
    {
        var code = WarehouseCodeBox.Text.Trim();
        var nameRu = WarehouseNameRuBox.Text.Trim();
        var nameAz = WarehouseNameAzBox.Text.Trim();
        // All three fields are required after trimming, so input made only of spaces fails.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(nameRu) || string.IsNullOrWhiteSpace(nameAz))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Warehouse.ValidationError"));
            return;
        }

        try
        {
            // The new warehouse becomes the selection, so ReloadWarehouses finds it by Id and
            // shows it.
            _selectedWarehouse = _repository.AddWarehouse(code, nameRu, nameAz);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // A SQLite constraint violation is reported as a duplicate code, and the dialog stays
            // open for correction. Other exceptions are not caught here.
            ToastRequested?.Invoke(this, LocalizationService.Get("Warehouse.CodeExists"));
            return;
        }

        AddWarehouseLayer.Visibility = Visibility.Collapsed;
        ReloadWarehouses();
        ReloadCurrent();
        ToastRequested?.Invoke(this, LocalizationService.Get("Warehouse.WarehouseSaved"));
    }

    private void OpenTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedWarehouse is null) return;
        TransferWarehouses.Clear();
        // Destinations are all loaded warehouses except the source, which is always the currently
        // selected warehouse.
        foreach (var item in Warehouses.Where(x => x.Id != _selectedWarehouse.Id))
            TransferWarehouses.Add(item);

        if (TransferWarehouses.Count == 0)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Warehouse.NeedSecondWarehouse"));
            return;
        }

        // The first remaining warehouse is preselected; SelectTransferWarehouse_Click can change
        // it.
        _transferDestination = TransferWarehouses[0];
        _transferProduct = null;
        TransferFromText.Text = _selectedWarehouse.Name;
        TransferToText.Text = _transferDestination.Name;
        // A resource reference lets the placeholder follow language changes. The plain Text
        // assignment in SelectTransferProduct_Click replaces that reference.
        TransferProductText.SetResourceReference(TextBlock.TextProperty, "Warehouse.NoProductSelected");
        TransferQuantityBox.Text = "1";
        TransferSearchBox.Clear();
        TransferProductResults.Clear();
        TransferLayer.Visibility = Visibility.Visible;
    }

    private void CloseTransfer_Click(object sender, RoutedEventArgs e)
    {
        TransferLayer.Visibility = Visibility.Collapsed;
    }

    private void SelectTransferWarehouse_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: WarehouseItem item })
        {
            _transferDestination = item;
            TransferToText.Text = item.Name;
        }
    }

    private void TransferSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        TransferSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(TransferSearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        var q = TransferSearchBox.Text.Trim();
        TransferProductResults.Clear();
        if (string.IsNullOrWhiteSpace(q)) return;
        // Only rows with positive quantity from the source warehouse's cached stock are offered,
        // capped at 20 results; an empty query clears the list.
        foreach (var item in _allStock
            .Where(x => x.Quantity > 0 && (
                x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                x.Sku.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Take(20))
            TransferProductResults.Add(item);
    }

    private void SelectTransferProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: StockRecord item })
        {
            _transferProduct = item;
            // The quantity shown comes from the cached stock taken at load time, so posting does
            // not compare it with the entered amount; the repository call decides.
            TransferProductText.Text = $"{item.Name} · {item.Quantity}";
            TransferProductResults.Clear();
            TransferSearchBox.Clear();
        }
    }

    private void PostTransfer_Click(object sender, RoutedEventArgs e)
    {
        // The quantity must parse as an integer greater than zero; a missing product or
        // destination gives the same validation message.
        if (_selectedWarehouse is null || _transferDestination is null || _transferProduct is null || !int.TryParse(TransferQuantityBox.Text.Trim(), out var quantity) || quantity <= 0)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Warehouse.TransferValidation"));
            return;
        }

        try
        {
            // The returned transfer code goes into the success toast. A shortage arrives as an
            // InvalidOperationException with the message "INSUFFICIENT_STOCK", and in that case
            // the dialog stays open.
            var code = _repository.TransferStock(_selectedWarehouse.Id, _transferDestination.Id, _transferProduct.ProductId, quantity);
            TransferLayer.Visibility = Visibility.Collapsed;
            ReloadCurrent();
            // After the move, the shared ProductCatalogService instance is reloaded as well as
            // this view's own data.
            ProductCatalogService.Instance.Reload();
            ToastRequested?.Invoke(this, LocalizationService.Format("Warehouse.TransferPosted", code));
        }
        catch (InvalidOperationException ex) when (ex.Message == "INSUFFICIENT_STOCK")
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Warehouse.InsufficientStock"));
        }
    }
}
