/*
 * Code-behind for a product catalog screen that lists, filters, adds, edits, deletes, imports and
 * exports products from a shared catalog service. Every change to the search text, the stock
 * filter or the supplier filter funnels through ApplyFilter, which rebuilds the bound
 * FilteredProducts collection from the catalog. After any action that changes the catalog, the
 * view calls ApplyFilter and then UpdateSummary so the list and the totals match again. The
 * add/edit sheet, the delete confirmation and the supplier picker are overlay layers shown and
 * hidden by visibility. User feedback goes out through ToastRequested rather than message boxes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Win32;

namespace QuaneZa.Views;

public partial class ProductsView : UserControl
{
    /// <summary>
    /// Raised with a localized message after saves, deletes, imports, exports and validation
    /// failures; the host is expected to display it.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    private readonly ProductCatalogService _catalog = ProductCatalogService.Instance;
    private readonly SupplierRepository _supplierRepository = new(DatabaseService.Instance);
    private CatalogFilter _filter = CatalogFilter.All;
    /// <summary>
    /// Null while the sheet is in add mode; holds the product being edited otherwise, and the
    /// duplicate-barcode checks skip this exact instance by reference.
    /// </summary>
    private ProductItem? _editingProduct;
    /// <summary>
    /// Product awaiting confirmation in the delete layer; cleared on confirm or cancel.
    /// </summary>
    private ProductItem? _deletingProduct;
    /// <summary>
    /// Null means no supplier filter, 0 means products with no supplier, and any other value is a
    /// supplier id.
    /// </summary>
    private int? _supplierFilter;

    public ObservableCollection<ProductItem> FilteredProducts { get; } = new();

    public ProductsView()
    {
        InitializeComponent();
        // The view binds to its own FilteredProducts property.
        DataContext = this;
        Loaded += ProductsView_Loaded;
        Unloaded += ProductsView_Unloaded;
        // The null guards in the handlers matter because WPF can raise TextChanged during
        // InitializeComponent, before later named elements are assigned.
        ApplyFilter();
        UpdateSummary();
        UpdateFilterVisuals();
    }
                                                 private static CubicEase SmoothOut() => new() { EasingMode = EasingMode.EaseOut };

    private void ProductsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps exactly one subscription even if Loaded fires again after
        // the control is re-attached to the visual tree.
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
    }

    /// <summary>
    /// The language event is static, so unsubscribing here stops it from keeping this view alive
    /// after it leaves the tree.
    /// </summary>
    private void ProductsView_Unloaded(object sender, RoutedEventArgs e)
        => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        // Products are re-localized before filtering so category or variant text matched by the
        // search reflects the new language.
        foreach (var product in _catalog.Products)
            product.RefreshLocalization();
        ApplyFilter();
        UpdateSupplierFilterButtonVisual();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SearchPlaceholder != null)
        {
            SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        ApplyFilter();
    }

    private void FilterAll_Click(object sender, RoutedEventArgs e) { _filter = CatalogFilter.All; ApplyFilter(); UpdateFilterVisuals(); }

    private void FilterAvailable_Click(object sender, RoutedEventArgs e)
    {
        _filter = CatalogFilter.Available;
        ApplyFilter();
        UpdateFilterVisuals();
    }

    private void FilterLow_Click(object sender, RoutedEventArgs e)
    {
        _filter = CatalogFilter.Low;
        ApplyFilter();
        UpdateFilterVisuals();
    }

    /// <summary>
    /// Narrows the catalog in three stages (stock filter, then supplier, then search text) and
    /// repopulates the observable collection. With the Low filter, a query "milk" and supplier 0,
    /// only unsupplied items with stock of 5 or less whose fields contain "milk" remain.
    /// </summary>
    private void ApplyFilter()
    {
        if (SearchBox == null)
            return;

        var query = (SearchBox.Text ?? string.Empty).Trim();
        IEnumerable<ProductItem> products = _catalog.Products;
        products = _filter switch
        {
            CatalogFilter.Available => products.Where(p => p.Stock > 0),
            CatalogFilter.Low => products.Where(p => p.Stock <= 5),
            _ => products
        };

        if (_supplierFilter is { } supplierId)
            products = supplierId == 0
                ? products.Where(product => product.SupplierId == null)
                : products.Where(product => product.SupplierId == supplierId);

        if (!string.IsNullOrWhiteSpace(query))
            products = products.Where(p =>
                p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || p.Sku.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || p.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.Category.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || p.Variant.Contains(query, StringComparison.CurrentCultureIgnoreCase));

        // Clearing and re-adding in place keeps the same collection instance, so the UI binding
        // stays attached.
        FilteredProducts.Clear();
        foreach (var p in products)
            FilteredProducts.Add(p);
    }

    /// <summary>
    /// Totals are computed over the whole catalog, not the filtered list.
    /// </summary>
    private void UpdateSummary()
    {
        TotalPositionsText.Text = _catalog.Products.Count.ToString();
        TotalStockText.Text = _catalog.Products.Sum(p => p.Stock).ToString();
        LowStockText.Text = _catalog.Products.Count(p => p.IsLowStock).ToString();
    }

    private void UpdateFilterVisuals()
    {
        ApplyFilterVisual(FilterAllButton, _filter == CatalogFilter.All);
        ApplyFilterVisual(FilterAvailableButton, _filter == CatalogFilter.Available);
        ApplyFilterVisual(FilterLowButton, _filter == CatalogFilter.Low);
        UpdateSupplierFilterButtonVisual();
    }

    private void UpdateSupplierFilterButtonVisual()
    {
        // Guards against calls made before InitializeComponent has assigned these elements.
        if (FilterSupplierButton == null || FilterSupplierButtonText == null)
            return;
        ApplyFilterVisual(FilterSupplierButton, _supplierFilter.HasValue);
        if (_supplierFilter is not { } supplierId)
        {
            FilterSupplierButtonText.Text = LocalizationService.Get("Products.SupplierFilterButton");
            return;
        }

        // When the stored supplier id is no longer found in the repository, the button falls back
        // to the generic label.
        FilterSupplierButtonText.Text = supplierId == 0
            ? LocalizationService.Get("Warehouse.NoSupplier")
            : _supplierRepository.GetAll().FirstOrDefault(x => x.Id == supplierId)?.Name
              ?? LocalizationService.Get("Products.SupplierFilterButton");
    }

    private void OpenSupplierPicker_Click(object sender, RoutedEventArgs e)
    {
        BuildSupplierPicker();
        SupplierPickerLayer.Visibility = Visibility.Visible;
    }

    private void CloseSupplierPicker_Click(object sender, RoutedEventArgs e)
        => SupplierPickerLayer.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Rebuilds the picker on every open, so counts and sums reflect the current catalog. The rows
    /// come in this order: "all suppliers" (tag null), active suppliers sorted case-insensitively
    /// by name, then "no supplier" (tag 0) only when some product lacks a supplier.
    /// </summary>
    private void BuildSupplierPicker()
    {
        SupplierPickerList.Children.Clear();
        var products = _catalog.Products;
        SupplierPickerTotalUnitsText.Text = products.Sum(product => product.Stock).ToString();
        // Retail value is stock times retail price summed; for example, 3 units at 10.00 plus 2
        // units at 5.00 gives 40.00.
        SupplierPickerTotalRetailText.Text = CurrencyService.Format(products.Sum(product => product.Stock * product.RetailPrice));
        // The "all" row counts every product, including those of inactive suppliers that get no
        // row of their own.
        AddSupplierRow(null, LocalizationService.Get("Warehouse.AllSuppliers"), products.Count,
            products.Sum(product => product.Stock * product.RetailPrice));
        foreach (var supplier in _supplierRepository.GetAll().Where(x => x.IsActive).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var productsBySupplier = products.Where(product => product.SupplierId == supplier.Id).ToList();
            AddSupplierRow(supplier.Id, supplier.Name, productsBySupplier.Count,
                productsBySupplier.Sum(product => product.Stock * product.RetailPrice));
        }

        if (products.Any(product => product.SupplierId == null))
        {
            var productsWithoutSupplier = products.Where(product => product.SupplierId == null).ToList();
            AddSupplierRow(0, LocalizationService.Get("Warehouse.NoSupplier"), productsWithoutSupplier.Count,
                productsWithoutSupplier.Sum(product => product.Stock * product.RetailPrice));
        }
    }

    /// <summary>
    /// Creates one clickable picker row whose Tag carries the supplier id that
    /// SupplierPickerOption_Click copies into the filter.
    /// </summary>
    private void AddSupplierRow(int? supplierId, string name, int count, decimal retailSum)
    {
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("InkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 0);
        var meta = new TextBlock
        {
            Text = $"{count} · {CurrencyService.Format(retailSum)}",
            FontSize = 11,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("MutedBrush")
        };
        Grid.SetColumn(meta, 1);
        content.Children.Add(label);
        content.Children.Add(meta);
        var button = new Button
        {
            Style = (Style)FindResource("HyperButton"),
            Height = 54,
            Padding = new Thickness(14, 0, 14, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 8),
            Tag = supplierId,
            Content = content,
            Background = _supplierFilter == supplierId ? (Brush)FindResource("InfoSurfaceBrush") : (Brush)FindResource("ControlSurfaceBrush"),
            BorderBrush = _supplierFilter == supplierId ? (Brush)FindResource("PrimaryBrush") : (Brush)FindResource("InputBorderBrush")
        };
        button.Click += SupplierPickerOption_Click;
        SupplierPickerList.Children.Add(button);
    }

    private void SupplierPickerOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;
        // A null Tag (the "all" row) clears the supplier filter, because as int? yields null.
        _supplierFilter = button.Tag as int?;
        UpdateSupplierFilterButtonVisual();
        ApplyFilter();
        SupplierPickerLayer.Visibility = Visibility.Collapsed;
    }

    private void ApplyFilterVisual(Button button, bool selected)
    {
        button.Background = selected ? (Brush)FindResource("PrimaryGradientBrush") : (Brush)FindResource("ControlSurfaceBrush");
        button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
        button.BorderBrush = selected ? (Brush)FindResource("GlassBorderBrush") : (Brush)FindResource("InputBorderBrush");
    }

    #region Диалог добавления товара

    /// <summary>
    /// The catalog is reloaded only when the dialog reports a completed import with a result, whose
    /// added and updated counts go into the toast.
    /// </summary>
    private void ImportExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ProductImportWindow
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
        if (!dialog.Imported || dialog.Result == null)
            return;

        _catalog.Reload();
        ApplyFilter();
        UpdateSummary();
        ToastRequested?.Invoke(this, LocalizationService.Format("ProductImport.DoneToast", dialog.Result.Added, dialog.Result.Updated));
    }

    private void ImportHistory_Click(object sender, RoutedEventArgs e)
    {
        new ProductImportHistoryWindow
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    private void OpenCategories_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CategoriesWindow
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
        if (!dialog.Changed)
            return;

        _catalog.Reload();
        ApplyFilter();
        UpdateSummary();
        ToastRequested?.Invoke(this, LocalizationService.Get("Categories.Saved"));
    }

    /// <summary>
    /// Resets to add mode; the edit-only fields are hidden, and the resource references let the
    /// titles follow language changes.
    /// </summary>
    private void OpenAddProduct_Click(object sender, RoutedEventArgs e)
    {
        _editingProduct = null;
        ClearForm();
        EditOnlyFields.Visibility = Visibility.Collapsed;
        FormTitle.SetResourceReference(TextBlock.TextProperty, "Products.AddTitle");
        FormSubtitle.SetResourceReference(TextBlock.TextProperty, "Products.AddSubtitle");
        OpenSheet();
        NameBox.Focus();
    }

    private void EditProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ProductItem product })
            return;

        _editingProduct = product;
        FormTitle.SetResourceReference(TextBlock.TextProperty, "Products.EditTitle");
        FormSubtitle.SetResourceReference(TextBlock.TextProperty, "Products.EditSubtitle");
        NameBox.Text = product.Name;
        SkuBox.Text = product.Sku;
        BarcodeBox.Text = product.Barcode;
        CategoryBox.Text = product.Category;
        RetailPriceBox.Text = product.RetailPrice.ToString("0.00", CultureInfo.InvariantCulture);
        StockBox.Text = product.Stock.ToString(CultureInfo.InvariantCulture);
        // A cost of zero or less is shown as an empty box, so saving without touching it passes
        // null cost rather than 0.
        CostPriceBox.Text = product.CostPrice > 0m ? product.CostPrice.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty;
        EditOnlyFields.Visibility = Visibility.Visible;
        OpenSheet();
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void OpenSheet()
    {
        // Removing any running or held animation first lets the local Opacity and X values below
        // take effect; otherwise a previous close animation would keep overriding them.
        AddLayer.BeginAnimation(OpacityProperty, null);
        AddSheetShift.BeginAnimation(TranslateTransform.XProperty, null);
        AddLayer.Visibility = Visibility.Visible;
        AddLayer.Opacity = 0;
        AddSheetShift.X = 28;
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = SmoothOut()
        };
        var slide = new DoubleAnimation(28, 0, TimeSpan.FromMilliseconds(165))
        {
            EasingFunction = SmoothOut()
        };
        AddLayer.BeginAnimation(OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);
        AddSheetShift.BeginAnimation(TranslateTransform.XProperty, slide, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Animations start from the current values, so closing while the sheet is still opening
    /// continues smoothly instead of jumping.
    /// </summary>
    private void CloseAddProduct_Click(object sender, RoutedEventArgs e)
    {
        var fade = new DoubleAnimation(AddLayer.Opacity, 0, TimeSpan.FromMilliseconds(100))
        {
            EasingFunction = SmoothOut()
        };
        var slide = new DoubleAnimation(AddSheetShift.X, 20, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = SmoothOut()
        };
        // Once faded out, the layer is collapsed and reset to the starting offset of 28 that
        // OpenSheet also uses.
        fade.Completed += (_, _) =>
        {
            AddLayer.Visibility = Visibility.Collapsed;
            AddLayer.Opacity = 0;
            AddSheetShift.X = 28;
        };
        AddLayer.BeginAnimation(OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);
        AddSheetShift.BeginAnimation(TranslateTransform.XProperty, slide, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Checks run in order: required name, barcode and a non-negative price, then barcode
    /// uniqueness, then the price-change permission. Only after these does it fill defaults and
    /// write to the catalog, and any failure leaves the sheet open with a toast.
    /// </summary>
    private void SaveProduct_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var sku = SkuBox.Text.Trim();
        var barcode = BarcodeBox.Text.Trim();
        var category = CategoryBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(barcode)
            || !TryDecimal(RetailPriceBox.Text, out var price) || price < 0m)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Products.ValidationError"));
            return;
        }

        // Excluding the edited item by reference lets an unchanged barcode pass when editing.
        var duplicate = _catalog.Products.Any(p =>
            !ReferenceEquals(p, _editingProduct)
            && p.Barcode.Equals(barcode, StringComparison.OrdinalIgnoreCase));
        if (duplicate)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Products.BarcodeExists"));
            return;
        }

        // Permission is checked only when an existing product's price actually changes; new
        // products and price-neutral edits skip it.
        if (_editingProduct != null && price != _editingProduct.RetailPrice
            && !SecurityService.IsAllowed("PriceChange"))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Security.AccessPriceChange"));
            return;
        }

        if (string.IsNullOrWhiteSpace(sku))
            sku = "PR-" + barcode[Math.Max(0, barcode.Length - 6)..];
        if (string.IsNullOrWhiteSpace(category))
            category = "—";

        if (_editingProduct == null)
        {
            _catalog.AddCustom(name, sku, barcode, category, price);
            ToastRequested?.Invoke(this, LocalizationService.Get("Products.Saved"));
        }
        else
        {
            // Stock is carried over from the item being edited.
            var stock = _editingProduct.Stock;
            decimal? cost = null;
            if (!string.IsNullOrWhiteSpace(CostPriceBox.Text))
            {
                if (!TryDecimal(CostPriceBox.Text, out var parsedCost) || parsedCost < 0m)
                {
                    ToastRequested?.Invoke(this, LocalizationService.Get("Products.ValidationError"));
                    return;
                }
                cost = parsedCost;
            }
            _catalog.UpdateCustom(_editingProduct, name, sku, barcode, category, price, stock, cost);
            ToastRequested?.Invoke(this, LocalizationService.Get("Products.Updated"));
        }

        ApplyFilter();
        UpdateSummary();
        CloseAddProduct_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Accepts either comma or dot as the decimal separator by converting commas to dots and
    /// parsing invariantly: "12,50" and "12.50" both give 12.50. Blank or null text fails.
    /// </summary>
    private static bool TryDecimal(string? text, out decimal value)
        => decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Builds a random 13-digit code whose first digit is always 2 and regenerates until no other
    /// product uses it.
    /// </summary>
    private void GenerateBarcode_Click(object sender, RoutedEventArgs e)
    {
        string barcode;
        var random = new Random();
        do
        {
            var digits = new int[12];
            digits[0] = 2;
            digits[1] = random.Next(0, 10);
            digits[2] = random.Next(0, 10);
            for (int i = 3; i < 12; i++)
                digits[i] = random.Next(0, 10);
            int sum = 0;
            for (int i = 0; i < 12; i++)
                sum += (i % 2 == 0) ? digits[i] : digits[i] * 3;
            // The outer % 10 turns a sum already divisible by 10 into check digit 0 instead of 10.
            int check = (10 - sum % 10) % 10;
            barcode = string.Concat(digits.Select(d => d.ToString(CultureInfo.InvariantCulture))) + check;
        } while (_catalog.Products.Any(p =>
            !ReferenceEquals(p, _editingProduct)
            && p.Barcode.Equals(barcode, StringComparison.OrdinalIgnoreCase)));

        BarcodeBox.Text = barcode;
    }

    private void ClearForm()
    {
        NameBox.Clear();
        SkuBox.Clear();
        BarcodeBox.Clear();
        CategoryBox.Clear();
        RetailPriceBox.Clear();
        CostPriceBox.Clear();
        StockBox.Clear();
    }

    #endregion

    #region Удаление

    /// <summary>
    /// Opens a confirmation layer; the delete button stays disabled until the localized confirm
    /// word is typed.
    /// </summary>
    private void DeleteProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ProductItem product })
            return;

        _deletingProduct = product;
        DeleteProductNameText.Text = product.Name;
        var word = LocalizationService.Get("Products.DeleteConfirmWord");
        DeleteConfirmLabel.Text = LocalizationService.Format("Products.DeleteConfirmLabel", word);
        DeleteConfirmBox.Clear();
        ConfirmDeleteButton.IsEnabled = false;
        DeleteLayer.Visibility = Visibility.Visible;
        DeleteConfirmBox.Focus();
    }

    private void DeleteConfirmBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against the TextChanged event raised during InitializeComponent, before the
        // button is assigned.
        if (ConfirmDeleteButton == null)
            return;
        var word = LocalizationService.Get("Products.DeleteConfirmWord");
        // Surrounding spaces are trimmed and case is ignored, so " DELETE " matches a confirm word
        // of "delete".
        ConfirmDeleteButton.IsEnabled = DeleteConfirmBox.Text.Trim()
            .Equals(word, StringComparison.CurrentCultureIgnoreCase);
    }

    private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_deletingProduct == null)
            return;

        // The pending product is cleared right after deletion so a repeated click does nothing.
        _catalog.Delete(_deletingProduct);
        _deletingProduct = null;
        DeleteLayer.Visibility = Visibility.Collapsed;
        ApplyFilter();
        UpdateSummary();
        ToastRequested?.Invoke(this, LocalizationService.Get("Products.Deleted"));
    }

    private void CancelDelete_Click(object sender, RoutedEventArgs e)
    {
        _deletingProduct = null;
        DeleteLayer.Visibility = Visibility.Collapsed;
    }

    #endregion

    #region Выгрузка

    /// <summary>
    /// Exports only the currently filtered list, so search and filters decide which rows go into
    /// the file.
    /// </summary>
    private void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (FilteredProducts.Count == 0)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Products.ExportEmpty"));
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"Товары_{DateTime.Now:yyyy-MM-dd}",
            DefaultExt = ".xlsx",
            Filter = "Excel файл (.xlsx)|*.xlsx"
        };
        // ShowDialog returns a nullable bool, and both cancel (false) and null are treated as no
        // save.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            ExcelExportService.ExportProducts(FilteredProducts, dialog.FileName);
            ToastRequested?.Invoke(this, LocalizationService.Get("Products.ExportDone"));
        }
        catch (Exception ex)
        {
            AppLog.Write("Products.ExportExcel", ex);
            ToastRequested?.Invoke(this, LocalizationService.Get("Products.ExportError"));
        }
    }

    #endregion

    private enum CatalogFilter { All, Available, Low }
}
