/*
 * Lets the user search the shared product catalog, select one product, preview its label and print
 * copies. A column count of 1 to 3 and a price on/off toggle are held in fields. The result list
 * is rebuilt from the catalog on each keystroke and on a language change. UpdatePreview redraws
 * the preview and option buttons from _selected, _columns and _showPrice. Generating an internal
 * barcode is a two-step confirm, after which the catalog is reloaded and the selection looked up
 * again by id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class LabelsSettingsPanel
{
    public event EventHandler<string>? ToastRequested;
    private readonly ProductCatalogService _catalog = ProductCatalogService.Instance;
    private ProductItem? _selected;
    /// <summary>
    /// Print column count, kept within 1..3 by Columns_Click and shown by UpdateChoiceVisuals.
    /// </summary>
    private int _columns = 2;
    private bool _showPrice = true;

    public LabelsSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            SearchBox.ToolTip = LocalizationService.Get("Labels.SearchHint");
            RefreshProducts();
            UpdatePreview();
        };
        // Subscribing on Loaded and unsubscribing on Unloaded ties the static LanguageChanged
        // handler to the panel's time in the visual tree. The pair runs again if the panel is
        // loaded again.
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        // Product texts are refreshed first so the rebuilt list and preview use the new language.
        foreach (var product in _catalog.Products)
            product.RefreshLocalization();
        RefreshProducts();
        UpdatePreview();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshProducts();

    private void RefreshProducts()
    {
        // The null-conditional covers a call before SearchBox is assigned.
        var query = (SearchBox?.Text ?? string.Empty).Trim();
        // Matches are sorted by name and capped at 100. With 250 matches, only the first 100 names
        // alphabetically are listed. A new array replaces ItemsSource each time.
        ProductsList.ItemsSource = _catalog.Products
            .Where(x => string.IsNullOrWhiteSpace(query)
                        || x.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                        || x.Sku.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                        || x.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Name)
            .Take(100)
            .ToArray();
    }

    private void Product_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ProductItem product })
        {
            _selected = product;
            // Selecting another product hides any pending barcode confirmation, so it cannot be
            // confirmed for a product other than the one now shown.
            GenerateConfirm.Visibility = Visibility.Collapsed;
            UpdatePreview();
        }
    }

    private void Columns_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string value } && int.TryParse(value, out var parsed))
        {
            // Out-of-range tags are clamped, so 0 becomes 1 and 5 becomes 3. Only the option
            // buttons are redrawn, because the column count does not appear in the preview.
            _columns = Math.Clamp(parsed, 1, 3);
            UpdateChoiceVisuals();
        }
    }

    private void ShowPrice_Click(object sender, RoutedEventArgs e)
    {
        _showPrice = !_showPrice;
        UpdatePreview();
    }

    private void AskGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Labels.SelectFirst"));
            return;
        }

        GenerateConfirm.Visibility = Visibility.Visible;
    }

    private void ConfirmGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        try
        {
            var id = _selected.Id;
            var newBarcode = BarcodeService.GenerateInternalBarcode(_selected);
            _catalog.Reload();
            // If the product is no longer in the reloaded catalog, _selected becomes null and the
            // preview falls back to placeholder values.
            _selected = _catalog.Products.FirstOrDefault(x => x.Id == id);
            GenerateConfirm.Visibility = Visibility.Collapsed;
            RefreshProducts();
            UpdatePreview();
            ToastRequested?.Invoke(this, LocalizationService.Format("Labels.BarcodeGenerated", newBarcode));
        }
        catch
        {
            // Any exception from generation or reload lands here. The confirmation stays visible
            // because hiding it comes after those calls.
            ToastRequested?.Invoke(this, LocalizationService.Get("Labels.GenerateError"));
        }
    }

    private void CancelGenerate_Click(object sender, RoutedEventArgs e) => GenerateConfirm.Visibility = Visibility.Collapsed;

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Labels.SelectFirst"));
            return;
        }

        // Quantity must parse as an integer from 1 to 100. Blank or non-numeric text is rejected
        // before printing.
        if (!int.TryParse(QuantityBox.Text, out var quantity) || quantity < 1 || quantity > 100)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Labels.QuantityError"));
            return;
        }

        // Print reports failure through its return value and an out message. A null message is
        // replaced with a generic unknown-error text.
        var printed = LabelPrintService.Print(_selected, quantity, _columns, _showPrice, out var error);
        ToastRequested?.Invoke(this, printed
            ? LocalizationService.Get("Labels.Printed")
            : LocalizationService.Format("Print.Failed", error ?? LocalizationService.Get("Print.UnknownError")));
    }

    private void UpdatePreview()
    {
        UpdateChoiceVisuals();
        ShowPriceButton.Content = LocalizationService.Get(_showPrice ? "Labels.PriceOn" : "Labels.PriceOff");
        ShowPriceButton.Background = _showPrice ? (Brush)FindResource("SuccessSurfaceBrush") : (Brush)FindResource("SurfaceMutedBrush");
        ShowPriceButton.Foreground = _showPrice ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("InkBrush");

        if (_selected is null)
        {
            // A resource reference lets the placeholder title follow language changes. Setting
            // Text for a selected product replaces that reference with a local value.
            SelectedName.SetResourceReference(TextBlock.TextProperty, "Labels.SelectProduct");
            SelectedMeta.Text = "—";
            PreviewName.Text = "QUANEZA";
            PreviewCode.Text = "0000000000000";
            PreviewPrice.Text = CurrencyService.Format(0m);
            PreviewPrice.Visibility = _showPrice ? Visibility.Visible : Visibility.Collapsed;
            // With nothing selected, the preview shows a fixed sample name, code and a zero price.
            BarcodePreview.Source = BarcodeService.BuildCode128("0000000000000", 300, 86);
            return;
        }

        SelectedName.Text = _selected.Name;
        SelectedMeta.Text = _selected.Sku + " · " + _selected.Barcode;
        PreviewName.Text = _selected.Name;
        PreviewCode.Text = _selected.Barcode + "  ·  " + _selected.Sku;
        PreviewPrice.Text = _selected.RetailPriceText;
        PreviewPrice.Visibility = _showPrice ? Visibility.Visible : Visibility.Collapsed;
        BarcodePreview.Source = BarcodeService.BuildCode128(_selected.Barcode, 300, 86);
    }

    private void UpdateChoiceVisuals()
    {
        ApplyChoice(Col1, _columns == 1);
        ApplyChoice(Col2, _columns == 2);
        ApplyChoice(Col3, _columns == 3);
    }

    private void ApplyChoice(Button button, bool selected)
    {
        // The selected option gets the primary gradient with white text; the others get the
        // control surface with ink text.
        button.Background = selected ? (Brush)FindResource("PrimaryGradientBrush") : (Brush)FindResource("ControlSurfaceBrush");
        button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
    }
}
