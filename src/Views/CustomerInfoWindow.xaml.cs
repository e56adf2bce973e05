/*
 * Shows one customer's card: contact fields and summary figures, then receipts, debt history and
 * bonus history in three tab panels. The purchase lines loaded once into _lines feed both the
 * receipt list and the export overlay. In the overlay, checked category rows narrow the product
 * column, checked products are kept in _checkedProducts, and selection or period changes rebuild a
 * CustomerPurchaseFilter and re-apply it to _lines for a live preview. Export applies the same
 * filter again, sorts the rows and writes them to an .xlsx file chosen in a save dialog. The
 * _building flag silences change handlers while the code itself sets the pickers or the search
 * box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using QuaneZa.Views.Dialogs;
using Microsoft.Win32;

namespace QuaneZa.Views;

public partial class CustomerInfoWindow : Window
{
    /// <summary>
    /// Shown in place of blank contact fields and missing purchase dates.
    /// </summary>
    private const string Dash = "—";

    private readonly CustomerInfoRepository _repository = new(DatabaseService.Instance);
    private readonly CustomerItem _customer;
    /// <summary>
    /// Checked product ids survive product-column rebuilds; BuildProductRows drops only ids whose
    /// product left the selected categories, not ids hidden by the search text.
    /// </summary>
    private readonly HashSet<long> _checkedProducts = new();

    /// <summary>
    /// Filled once in LoadData; stays empty if loading throws first, which makes OpenExport_Click
    /// refuse to open the overlay.
    /// </summary>
    private List<CustomerPurchaseLine> _lines = new();
    private List<PickRow> _categoryRows = new();
    /// <summary>
    /// True while code assigns the date pickers or the search box, so Period_Changed and
    /// ProductSearch_TextChanged skip their work.
    /// </summary>
    private bool _building;

    public CustomerInfoWindow(CustomerItem customer)
    {
        InitializeComponent();
        _customer = customer;
        Loaded += (_, _) => LoadData();
    }

    /// <summary>Заполняет карточку и историю — нужны оба списка сразу, для чистого количества.</summary>
    private void LoadData()
    {
        NameText.Text = _customer.Name;
        var status = $"{_customer.PriceModeText} · {LocalizationService.Get("Customers.Discount")} {_customer.DiscountText}";
        if (!_customer.IsActive)
        {
            status += $" · {LocalizationService.Get("Users.Inactive")}";
        }
        StatusText.Text = status;

        PhoneText.Text = OrDash(_customer.Phone);
        WhatsAppText.Text = OrDash(_customer.WhatsApp);
        EmailText.Text = OrDash(_customer.Email);
        NotesText.Text = OrDash(_customer.Notes);

        try
        {
            var summary = _repository.GetSummary(_customer.Id);
            PurchasesCountText.Text = summary.PurchaseCount.ToString("N0");
            TotalSpentText.Text = CurrencyService.Format(summary.TotalSpent);
            AverageText.Text = CurrencyService.Format(summary.AveragePurchase);
            DebtText.Text = CurrencyService.Format(summary.Debt);
            // Danger colour only for a strictly positive debt; SetResourceReference keeps the
            // brush bound to the resource key rather than to a fixed brush.
            DebtText.SetResourceReference(ForegroundProperty, summary.Debt > 0m ? "DangerBrush" : "InkBrush");
            BonusText.Text = summary.BonusPoints.ToString("N0");
            FirstPurchaseText.Text = summary.FirstPurchase?.ToString("dd.MM.yyyy") ?? Dash;
            LastPurchaseText.Text = summary.LastPurchase?.ToString("dd.MM.yyyy") ?? Dash;
            DebtSummaryText.Text = LocalizationService.Format("CustomerInfo.DebtSummary",
                CurrencyService.Format(summary.Debt), CurrencyService.Format(summary.DebtPaid));

            // Lines must be loaded before receipts because GetReceipts is built from them.
            _lines = _repository.GetPurchaseLines(_customer.Id);
            var receipts = _repository.GetReceipts(_customer.Id, _lines);
            ReceiptList.ItemsSource = receipts;
            PurchasesEmptyText.Visibility = receipts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var debt = new CustomerDebtRepository(DatabaseService.Instance).GetHistory(_customer.Id, 500);
            DebtList.ItemsSource = debt;
            DebtsEmptyText.Visibility = debt.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var bonus = _repository.GetBonusHistory(_customer.Id, 300);
            BonusList.ItemsSource = bonus;
            BonusEmptyText.Visibility = bonus.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any failure is logged with the customer id; fields set before the failing call keep
            // their values, and lists after it stay unset.
            AppLog.Write("CustomerInfo.Load", ex, _customer.Id.ToString());
            ShowStatus(LocalizationService.Get("CustomerInfo.LoadError"), isError: true);
        }

        // Runs even after a load error, so the window always opens on purchases.
        SelectTab("Purchases");
    }

    private static string OrDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Dash : value;

    // ===================== Вкладки =====================

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string tab) SelectTab(tab);
    }

    /// <summary>
    /// An unknown key collapses all three panels and leaves every tab button idle.
    /// </summary>
    private void SelectTab(string tab)
    {
        PurchasesPanel.Visibility = tab == "Purchases" ? Visibility.Visible : Visibility.Collapsed;
        DebtsPanel.Visibility = tab == "Debts" ? Visibility.Visible : Visibility.Collapsed;
        BonusPanel.Visibility = tab == "Bonus" ? Visibility.Visible : Visibility.Collapsed;

        var active = (Brush)FindResource("PrimaryGradientBrush");
        var idle = (Brush)FindResource("ControlSurfaceBrush");
        var ink = (Brush)FindResource("InkBrush");
        foreach (var button in new[] { TabPurchasesButton, TabDebtsButton, TabBonusButton })
        {
            // Each button's Tag must match the keys compared above, or it never highlights.
            var selected = (string?)button.Tag == tab;
            button.Background = selected ? active : idle;
            button.Foreground = selected ? Brushes.White : ink;
        }
    }

    // ===================== Экспорт =====================

    private void OpenExport_Click(object sender, RoutedEventArgs e)
    {
        if (_lines.Count == 0)
        {
            ShowStatus(LocalizationService.Get("CustomerInfo.NothingToExport"), isError: true);
            return;
        }

        // Reset under _building so the picker and search handlers do not rebuild or refresh before
        // the new category rows exist.
        _building = true;
        FromPicker.SelectedDate = null;
        ToPicker.SelectedDate = null;
        ProductSearchBox.Text = string.Empty;
        _building = false;

        _checkedProducts.Clear();
        ExportCustomerText.Text = _customer.Name;
        // Category rows are rebuilt from _lines on every opening; each row's second text is the
        // localized count of products in that single category, and its id is 0 because categories
        // carry no product id.
        _categoryRows = CustomerInfoRepository.CategoriesOf(_lines)
            .Select(name => new PickRow(name,
                LocalizationService.Format("CustomerInfo.ProductsInCategory",
                    CustomerInfoRepository.ProductsOf(_lines, new[] { name }).Count), 0L, isCategory: true))
            .ToList();
        CategoryPicker.ItemsSource = _categoryRows;
        // Must follow the ItemsSource assignment, since BuildProductRows reads the checked state
        // of _categoryRows.
        BuildProductRows();

        ExportLayer.Visibility = Visibility.Visible;
        RefreshPreview();
    }

    private void ExportCancel_Click(object sender, RoutedEventArgs e) =>
        ExportLayer.Visibility = Visibility.Collapsed;

    /// <summary>Перечни — один источник истины; и предпросмотр, и сам экспорт читают отсюда.</summary>
    private List<string> SelectedCategories() =>
        _categoryRows.Where(r => r.IsChecked).Select(r => r.Text).ToList();

    /// <summary>
    /// Столбец товаров — только товары выбранных категорий: так категории и товары
    /// действительно связаны. Отмеченные товары, ставшие невидимыми, выбор очищает —
    /// иначе фильтр тихо применял бы их.
    /// </summary>
    private void BuildProductRows()
    {
        var categories = SelectedCategories();
        var products = CustomerInfoRepository.ProductsOf(_lines, categories);
        var visibleIds = products.Select(o => o.ProductId).ToHashSet();
        // Example: product 7 is checked under category A; unchecking A removes 7 here, so the
        // filter cannot keep restricting by an invisible product.
        _checkedProducts.RemoveWhere(id => !visibleIds.Contains(id));

        // Case-insensitive substring match in the current culture; an empty search keeps every
        // product of the selected categories.
        var search = ProductSearchBox.Text.Trim();
        var rows = products
            .Where(o => search.Length == 0 || o.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .Select(o => new PickRow(o.Name, o.Category, o.ProductId, isCategory: false)
            {
                IsChecked = _checkedProducts.Contains(o.ProductId)
            })
            .ToList();

        ProductPicker.ItemsSource = rows;
        ProductsEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PickRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PickRow row }) return;

        row.IsChecked = !row.IsChecked;
        // A category toggle rebuilds the product column, which may uncheck products; a product
        // toggle only updates the id set, because the row already shows its new state.
        if (row.IsCategory)
        {
            BuildProductRows();
        }
        else if (row.IsChecked)
        {
            _checkedProducts.Add(row.Id);
        }
        else
        {
            _checkedProducts.Remove(row.Id);
        }
        RefreshPreview();
    }

    private void ClearCategories_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _categoryRows) row.IsChecked = false;
        BuildProductRows();
        RefreshPreview();
    }

    private void ClearProducts_Click(object sender, RoutedEventArgs e)
    {
        _checkedProducts.Clear();
        BuildProductRows();
        RefreshPreview();
    }

    private void ProductSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ProductSearchPlaceholder.Visibility = string.IsNullOrEmpty(ProductSearchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        // The placeholder always follows the text; the rebuild only filters visible rows and does
        // not change the filter, so no preview refresh follows.
        if (_building || !ExportLayer.IsVisible) return;
        BuildProductRows();
    }

    private void Period_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_building && ExportLayer.IsVisible) RefreshPreview();
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string preset }) return;

        // Month is the 1st of the current month through today; Days30 is today minus 29 days
        // through today, 30 days counted inclusively; Year starts on 1 January; any other tag
        // clears both bounds.
        var today = DateTime.Today;
        // Both pickers change here, and _building keeps Period_Changed from previewing the
        // half-set period; one refresh follows at the end.
        _building = true;
        switch (preset)
        {
            case "Month":
                FromPicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
                ToPicker.SelectedDate = today;
                break;
            case "Days30":
                FromPicker.SelectedDate = today.AddDays(-29);
                ToPicker.SelectedDate = today;
                break;
            case "Year":
                FromPicker.SelectedDate = new DateTime(today.Year, 1, 1);
                ToPicker.SelectedDate = today;
                break;
            default:
                FromPicker.SelectedDate = null;
                ToPicker.SelectedDate = null;
                break;
        }
        _building = false;
        RefreshPreview();
    }

    private CustomerPurchaseFilter BuildFilter()
    {
        var categories = SelectedCategories();
        // Empty selections are passed as null rather than empty lists; ToList copies the id set so
        // later clicks do not alter this filter.
        return new CustomerPurchaseFilter
        {
            From = FromPicker.SelectedDate,
            To = ToPicker.SelectedDate,
            Categories = categories.Count > 0 ? categories : null,
            ProductIds = _checkedProducts.Count > 0 ? _checkedProducts.ToList() : null
        };
    }

    private void RefreshPreview()
    {
        var filter = BuildFilter();
        // Bounds are compared by date only; a start after the end disables export without applying
        // the filter.
        if (filter.From is { } from && filter.To is { } to && from.Date > to.Date)
        {
            PreviewText.Text = LocalizationService.Get("CustomerInfo.PeriodInvalid");
            ExportButton.IsEnabled = false;
            return;
        }

        var rows = filter.Apply(_lines);
        if (rows.Count == 0)
        {
            PreviewText.Text = LocalizationService.Get("CustomerInfo.PreviewNothing");
            ExportButton.IsEnabled = false;
            return;
        }

        // Summed as NetQuantity, the same figure the overview text reports per purchase line.
        var quantity = rows.Sum(l => l.NetQuantity);
        var total = rows.Sum(l => l.Total);
        PreviewText.Text = LocalizationService.Format("CustomerInfo.Preview",
            rows.Count, quantity.ToString("N0"), CurrencyService.Format(total));
        ExportButton.IsEnabled = true;
    }

    private void ExportRun_Click(object sender, RoutedEventArgs e)
    {
        // The filter is rebuilt from the current controls, and rows are ordered by time, then by
        // receipt number compared ordinally, so rows with the same time come out in a fixed order.
        var filter = BuildFilter();
        var rows = filter.Apply(_lines)
            .OrderBy(l => l.CreatedAt)
            .ThenBy(l => l.ReceiptNumber, StringComparer.Ordinal)
            .ToList();
        if (rows.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            FileName = $"{LocalizationService.Get("CustomerInfo.XlsFilePrefix")}_{SafeFileName(_customer.Name)}_{DateTime.Now:yyyy-MM-dd}",
            DefaultExt = ".xlsx",
            Filter = "Excel (.xlsx)|*.xlsx"
        };
        // ShowDialog returns a nullable bool; both cancel and close end the export here.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Besides the filtered rows, the writer gets every product across all categories,
            // computed by passing null.
            CustomerPurchasesExport.Write(_customer, rows, filter,
                CustomerInfoRepository.ProductsOf(_lines, null), dialog.FileName);
            // The overlay closes on success and on failure alike, so the result is reported
            // through the window's status text.
            ExportLayer.Visibility = Visibility.Collapsed;
            ShowStatus(LocalizationService.Format("CustomerInfo.ExportDone", rows.Count, dialog.FileName), isError: false);
        }
        catch (Exception ex)
        {
            AppLog.Write("CustomerInfo.Export", ex, dialog.FileName);
            ExportLayer.Visibility = Visibility.Collapsed;
            ShowStatus(LocalizationService.Get("CustomerInfo.ExportError"), isError: true);
        }
        finally
        {
            // Restores the cursor even when writing throws.
            Mouse.OverrideCursor = null;
        }
    }

    private void ShowStatus(string text, bool isError)
    {
        ExportStatusText.Text = text;
        ExportStatusText.SetResourceReference(ForegroundProperty, isError ? "DangerBrush" : "PrimaryBrush");
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_'; a name that trims to empty, such as "   ",
        // falls back to "client".
        var chars = name.Select(c => invalid.Contains(c) ? '_' : c).ToArray();
        var result = new string(chars).Trim();
        return result.Length == 0 ? "client" : result;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape first closes the export overlay; only a second press closes the window.
        e.Handled = true;
        if (ExportLayer.Visibility == Visibility.Visible)
        {
            ExportLayer.Visibility = Visibility.Collapsed;
            return;
        }
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
