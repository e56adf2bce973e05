/*
 * Builds one of five reports (product sales, purchases, expenses, salary payouts or cash shifts)
 * for a chosen period and filters, and shows its rows, totals and summaries. Every button click
 * updates one private filter field, restyles its buttons and calls Refresh. Refresh turns the
 * period into a date range and passes it to the Refresh method for the current report type.
 * Supplier and date filtering happen in the repository, while category and product filters are
 * applied in memory afterwards. Export writes out whatever rows the last Refresh bound to the
 * visible list, so it always matches the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class ReportBuilderView : UserControl
{
    /// <summary>
    /// All four repositories are created over the same DatabaseService.Instance when the view is
    /// constructed, not when it loads.
    /// </summary>
    private readonly ReportBuilderRepository _repository = new(DatabaseService.Instance);
    private readonly SupplierRepository _supplierRepository = new(DatabaseService.Instance);
    private readonly ProductRepository _productRepository = new(DatabaseService.Instance);
    private readonly CashShiftRepository _cashShiftRepository = new(DatabaseService.Instance);

    /// <summary>
    /// Cache of active products, reloaded on Loaded and on language change. It is the source for
    /// the category chips, the "no supplier" chip and product search, so typing in the search box
    /// never queries the database.
    /// </summary>
    private List<ProductItem> _allProducts = new();
    /// <summary>
    /// Matches a report-type button's Tag by exact string. ApplyReportTypeVisuals, Refresh and
    /// Export_Click all switch on the same five literals.
    /// </summary>
    private string _reportType = "products";
    /// <summary>
    /// Anything other than "Week", "Month" or "Custom" resolves to today in ResolvePeriod. The
    /// initial "Month" gives the last 30 days.
    /// </summary>
    private string _period = "Month";
    /// <summary>
    /// Custom bounds are set only in ApplyDateRange_Click, as midnight dates with from not after
    /// to. Both days are included.
    /// </summary>
    private DateTime _customFrom;
    private DateTime _customTo;
    /// <summary>
    /// Null means all suppliers. 0 comes from the "no supplier" chip, and any other value is a
    /// supplier Id. It is passed straight to the repository queries.
    /// </summary>
    private int? _supplierFilter;
    /// <summary>
    /// Empty means all categories. Otherwise it is compared case-sensitively to each row's Category
    /// by both RefreshProducts and RefreshPurchases.
    /// </summary>
    private string _categoryFilter = string.Empty;
    /// <summary>
    /// Product Id chosen from search results, or null for none. The name is kept beside it so the
    /// selected chip can show it without a lookup.
    /// </summary>
    private int? _productFilter;
    private string _productFilterName = string.Empty;
    /// <summary>
    /// Empty means all. Otherwise it holds a code from CashMovementCategories.Codes, normalized
    /// before comparing, and it is ignored in salary mode.
    /// </summary>
    private string _expenseCategoryFilter = string.Empty;

    /// <summary>
    /// Raised after an export with a localized message that includes the written file path.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    public ReportBuilderView()
    {
        InitializeComponent();
        // Products load first because the supplier panel's "no supplier" chip and the category
        // chips are derived from _allProducts. Loaded can fire again when the control is re-added
        // to the visual tree, so this whole setup reruns each time.
        Loaded += (_, _) =>
        {
            _allProducts = _productRepository.GetAllActive().ToList();
            PopulateSupplierPanel();
            PopulateCategoryPanel();
            PopulateExpenseCategoryPanel();
            ApplyReportTypeVisuals();
            Refresh();
        };
        // Subscribing on Loaded and unsubscribing on Unloaded keeps one subscription per load and
        // stops refreshes while the view is off screen.
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    /// <summary>
    /// Chip labels come from LocalizationService and DisplayName, so the panels are rebuilt to pick
    /// up the new language. The chosen filter values stay in their fields and are re-highlighted by
    /// each panel's Update method. The stored product name is not reloaded.
    /// </summary>
    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        _allProducts = _productRepository.GetAllActive().ToList();
        PopulateSupplierPanel();
        PopulateCategoryPanel();
        PopulateExpenseCategoryPanel();
        Refresh();
    }

    /// <summary>
    /// Clicking the already active type does nothing, which avoids a reload. Filters are not reset
    /// on a switch, so a supplier or product chosen under products still applies under purchases.
    /// </summary>
    private void ReportType_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        if (tag == _reportType) return;
        _reportType = tag;
        ApplyReportTypeVisuals();
        Refresh();
    }

    /// <summary>
    /// The null check skips work if this runs before the XAML controls exist. For example,
    /// "purchases" shows the supplier and product filter cards and the purchases tiles and section,
    /// and collapses the rest.
    /// </summary>
    private void ApplyReportTypeVisuals()
    {
        if (TypeProducts == null) return;

        var activeBg = (Brush)FindResource("PrimaryGradientBrush");
        var normalBg = (Brush)FindResource("ControlSurfaceBrush");
        var buttons = new[] { TypeProducts, TypePurchases, TypeExpenses, TypeSalary, TypeCashShifts };
        foreach (var b in buttons)
        {
            // Equals is used because Tag is an object, and a string value compares by content.
            bool isActive = Equals(b.Tag, _reportType);
            b.Background = isActive ? activeBg : normalBg;
            b.Foreground = isActive ? Brushes.White : (Brush)FindResource("InkBrush");
        }

        bool showProducts   = _reportType == "products";
        bool showPurchases  = _reportType == "purchases";
        bool showExpenses   = _reportType == "expenses";
        bool showSalary     = _reportType == "salary";
        bool showCashShifts = _reportType == "cashshifts";

        // Фильтры
        SupplierFilterCard.Visibility       = (showProducts || showPurchases) ? Visibility.Visible : Visibility.Collapsed;
        CategoryFilterCard.Visibility       = showProducts ? Visibility.Visible : Visibility.Collapsed;
        ProductFilterCard.Visibility        = (showProducts || showPurchases) ? Visibility.Visible : Visibility.Collapsed;
        ExpenseCategoryFilterCard.Visibility = showExpenses ? Visibility.Visible : Visibility.Collapsed;

        // Карточки статистики
        TilesProducts.Visibility  = showProducts   ? Visibility.Visible : Visibility.Collapsed;
        TilesPurchases.Visibility = showPurchases  ? Visibility.Visible : Visibility.Collapsed;
        TilesExpenses.Visibility  = showExpenses   ? Visibility.Visible : Visibility.Collapsed;
        TilesSalary.Visibility    = showSalary     ? Visibility.Visible : Visibility.Collapsed;
        TilesCashShifts.Visibility = showCashShifts ? Visibility.Visible : Visibility.Collapsed;

        // Секции
        SectionProducts.Visibility  = showProducts   ? Visibility.Visible : Visibility.Collapsed;
        SectionPurchases.Visibility = showPurchases  ? Visibility.Visible : Visibility.Collapsed;
        SectionExpenses.Visibility  = showExpenses   ? Visibility.Visible : Visibility.Collapsed;
        SectionSalary.Visibility    = showSalary     ? Visibility.Visible : Visibility.Collapsed;
        SectionCashShifts.Visibility = showCashShifts ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unlike ReportType_Click, this refreshes even when the same period is clicked again.
    /// </summary>
    private void Period_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag)
        {
            _period = tag;
            Refresh();
        }
    }

    /// <summary>
    /// Only prefills and shows the overlay. The stored range and period change only in
    /// ApplyDateRange_Click. The pickers show the current custom range if one is active, and today
    /// otherwise.
    /// </summary>
    private void OpenDatePicker_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = _period == "Custom" ? _customFrom : DateTime.Now.Date;
        ToDatePicker.SelectedDate = _period == "Custom" ? _customTo : DateTime.Now.Date;
        DatePickerLayer.Visibility = Visibility.Visible;
    }

    private void CloseDatePicker_Click(object sender, RoutedEventArgs e)
    {
        DatePickerLayer.Visibility = Visibility.Collapsed;
    }

    private void ApplyDateRange_Click(object sender, RoutedEventArgs e)
    {
        // If either date is empty, the overlay stays open and nothing changes.
        if (FromDatePicker.SelectedDate is not { } from || ToDatePicker.SelectedDate is not { } to)
        {
            return;
        }

        // A reversed choice is swapped, so picking 10.03 to 05.03 stores 05.03–10.03.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        _customFrom = from.Date;
        _customTo = to.Date;
        _period = "Custom";
        DatePickerLayer.Visibility = Visibility.Collapsed;
        Refresh();
    }

    /// <summary>
    /// Highlights the period button whose Tag equals _period. The TodayButton null check skips this
    /// before the controls exist.
    /// </summary>
    private void UpdatePeriodButtons()
    {
        if (TodayButton == null)
        {
            return;
        }

        var activeBg = (Brush)FindResource("InfoSurfaceStrongBrush");
        var normalBg = (Brush)FindResource("SurfaceMutedBrush");
        var activeBorder = (Brush)FindResource("PrimaryBrush");
        var normalBorder = (Brush)FindResource("InputBorderBrush");
        foreach (var b in new[] { TodayButton, WeekButton, MonthButton, CustomRangeButton })
        {
            bool active = Equals(b.Tag, _period);
            b.Background = active ? activeBg : normalBg;
            b.BorderBrush = active ? activeBorder : normalBorder;
        }
    }

    /// <summary>
    /// Returns a start and an end that is one day past the last included day. For example, on 15
    /// June, "Week" gives 9 June 00:00 to 16 June 00:00, which is seven days including today, and
    /// "Month" gives 30 days. A custom 1–3 March gives an end of 4 March. It also writes PeriodText
    /// with the inclusive last day as a side effect.
    /// </summary>
    private (DateTime from, DateTime to) ResolvePeriod()
    {
        var now = DateTime.Now;
        DateTime from;
        DateTime to;
        if (_period == "Custom")
        {
            from = _customFrom;
            to = _customTo.AddDays(1);
            PeriodText.Text = $"{_customFrom:dd.MM.yyyy} — {_customTo:dd.MM.yyyy}";
        }
        else
        {
            from = _period switch
            {
                "Week" => now.Date.AddDays(-6),
                "Month" => now.Date.AddDays(-29),
                _ => now.Date
            };
            to = now.Date.AddDays(1);
            PeriodText.Text = $"{from:dd.MM.yyyy} — {now:dd.MM.yyyy}";
        }
        return (from, to);
    }

    /// <summary>
    /// Rebuilds the supplier chips in this order: an "all" chip with an empty tag, then active
    /// suppliers sorted by name ignoring case and tagged with their Id, then a "0" chip only when
    /// some cached product has no SupplierId. All tags are strings so SupplierFilter_Click can
    /// parse them the same way.
    /// </summary>
    private void PopulateSupplierPanel()
    {
        if (SupplierFilterPanel == null) return;
        SupplierFilterPanel.Children.Clear();

        var allChip = MakeChip(LocalizationService.Get("Warehouse.AllSuppliers"), string.Empty);
        allChip.Click += SupplierFilter_Click;
        SupplierFilterPanel.Children.Add(allChip);

        foreach (var s in _supplierRepository.GetAll().Where(x => x.IsActive)
                                             .OrderBy(x => x.Name, System.StringComparer.OrdinalIgnoreCase))
        {
            var chip = MakeChip(s.Name, s.Id.ToString());
            chip.Click += SupplierFilter_Click;
            SupplierFilterPanel.Children.Add(chip);
        }

        if (_allProducts.Any(p => !p.SupplierId.HasValue))
        {
            var noChip = MakeChip(LocalizationService.Get("Warehouse.NoSupplier"), "0");
            noChip.Click += SupplierFilter_Click;
            SupplierFilterPanel.Children.Add(noChip);
        }

        UpdateSupplierPanelVisuals();
    }

    private void SupplierFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        // An empty tag clears the filter. Any other tag is parsed with the invariant culture, so
        // "0" becomes 0 for the "no supplier" chip.
        _supplierFilter = tag.Length == 0 ? null : int.Parse(tag, System.Globalization.CultureInfo.InvariantCulture);
        UpdateSupplierPanelVisuals();
        Refresh();
    }

    /// <summary>
    /// The "all" chip is active when the filter is null. Other chips compare their parsed Id to the
    /// nullable filter, which is false while it is null. The loop casts every child to Button, and
    /// the panel holds only chips made by MakeChip.
    /// </summary>
    private void UpdateSupplierPanelVisuals()
    {
        if (SupplierFilterPanel == null) return;
        foreach (Button btn in SupplierFilterPanel.Children)
        {
            var tag = btn.Tag as string ?? string.Empty;
            bool active = tag.Length == 0
                ? _supplierFilter == null
                : int.Parse(tag, System.Globalization.CultureInfo.InvariantCulture) == _supplierFilter;
            ApplyChipState(btn, active);
        }
    }

    private void PopulateCategoryPanel()
    {
        if (CategoryFilterPanel == null) return;
        CategoryFilterPanel.Children.Clear();

        var allChip = MakeChip(LocalizationService.Get("Warehouse.AllCategories"), string.Empty);
        allChip.Click += CategoryFilter_Click;
        CategoryFilterPanel.Children.Add(allChip);

        // Distinct uses the default case-sensitive comparison while the sort ignores case, so
        // "Drinks" and "drinks" become two adjacent chips. The tag is the category text itself.
        foreach (var cat in _allProducts.Select(x => x.Category).Distinct().OrderBy(c => c, System.StringComparer.OrdinalIgnoreCase))
        {
            var chip = MakeChip(cat, cat);
            chip.Click += CategoryFilter_Click;
            CategoryFilterPanel.Children.Add(chip);
        }

        UpdateCategoryPanelVisuals();
    }

    private void CategoryFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        _categoryFilter = tag;
        UpdateCategoryPanelVisuals();
        Refresh();
    }

    /// <summary>
    /// The empty-tag "all" chip is active when no category is chosen. If a chosen category
    /// disappears after a reload, no chip lights up, but the filter stays in force.
    /// </summary>
    private void UpdateCategoryPanelVisuals()
    {
        if (CategoryFilterPanel == null) return;
        foreach (Button btn in CategoryFilterPanel.Children)
        {
            var tag = btn.Tag as string ?? string.Empty;
            ApplyChipState(btn, tag == _categoryFilter);
        }
    }

    /// <summary>
    /// Chips come from the fixed CashMovementCategories.Codes list rather than from report data, so
    /// categories with no movements still appear.
    /// </summary>
    private void PopulateExpenseCategoryPanel()
    {
        if (ExpenseCategoryFilterPanel == null) return;
        ExpenseCategoryFilterPanel.Children.Clear();

        var allChip = MakeChip(LocalizationService.Get("ReportBuilder.AllExpenseCategories"), string.Empty);
        allChip.Click += ExpenseCategoryFilter_Click;
        ExpenseCategoryFilterPanel.Children.Add(allChip);

        foreach (var code in Models.CashMovementCategories.Codes)
        {
            var chip = MakeChip(Models.CashMovementCategories.DisplayName(code), code);
            chip.Click += ExpenseCategoryFilter_Click;
            ExpenseCategoryFilterPanel.Children.Add(chip);
        }

        UpdateExpenseCategoryPanelVisuals();
    }

    private void ExpenseCategoryFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        _expenseCategoryFilter = tag;
        UpdateExpenseCategoryPanelVisuals();
        Refresh();
    }

    private void UpdateExpenseCategoryPanelVisuals()
    {
        if (ExpenseCategoryFilterPanel == null) return;
        foreach (Button btn in ExpenseCategoryFilterPanel.Children)
        {
            var tag = btn.Tag as string ?? string.Empty;
            ApplyChipState(btn, tag == _expenseCategoryFilter);
        }
    }

    /// <summary>
    /// Name matching uses the current culture and ignores case, while SKU and barcode matching is
    /// ordinal and ignores case. Only the first 20 matches in cache order are listed, and a blank
    /// query clears the list.
    /// </summary>
    private void ProductSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ProductSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(ProductSearchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;

        var q = ProductSearchBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(q))
        {
            ProductSearchResults.ItemsSource = null;
            return;
        }

        ProductSearchResults.ItemsSource = _allProducts
            .Where(x => x.Name.Contains(q, System.StringComparison.CurrentCultureIgnoreCase)
                     || x.Sku.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                     || x.Barcode.Contains(q, System.StringComparison.OrdinalIgnoreCase))
            .Take(20)
            .ToList();
    }

    private void SelectProductFilter_Click(object sender, RoutedEventArgs e)
    {
        // Result buttons carry the whole ProductItem in Tag, not a string, which is why this
        // handler differs from the chip handlers.
        if (sender is not Button btn || btn.Tag is not ProductItem product) return;
        _productFilter = product.Id;
        _productFilterName = product.Name;
        // Clearing the box raises TextChanged, which also empties the results. The next line
        // clears them directly as well.
        ProductSearchBox.Clear();
        ProductSearchResults.ItemsSource = null;
        UpdateSelectedProductChip();
        Refresh();
    }

    private void ClearProductFilter_Click(object sender, RoutedEventArgs e)
    {
        _productFilter = null;
        _productFilterName = string.Empty;
        UpdateSelectedProductChip();
        Refresh();
    }

    private void UpdateSelectedProductChip()
    {
        if (SelectedProductChip == null) return;
        if (_productFilter == null)
        {
            SelectedProductChip.Visibility = Visibility.Collapsed;
            return;
        }
        SelectedProductChip.Visibility = Visibility.Visible;
        SelectedProductText.Text = _productFilterName;
    }

    /// <summary>
    /// The Tag holds the filter key string that the click handlers read back.
    /// </summary>
    private Button MakeChip(string label, string tag)
    {
        return new Button
        {
            Style = (Style)FindResource("HyperButton"),
            Height = 36,
            MinWidth = 70,
            Padding = new Thickness(12, 0, 12, 0),
            Content = label,
            Tag = tag,
            Margin = new Thickness(0, 0, 6, 0)
        };
    }

    private void ApplyChipState(Button btn, bool active)
    {
        btn.Background = active 
                ? (Brush)FindResource("InfoSurfaceBrush") 
                : (Brush)FindResource("ControlSurfaceBrush");
        btn.Foreground = active 
                ? (Brush)FindResource("PrimaryBrush") 
                : (Brush)FindResource("MutedBrush");
    }

    /// <summary>
    /// The guard skips refreshing before the controls exist. ResolvePeriod runs before
    /// UpdatePeriodButtons and also updates PeriodText. An unknown report type reloads nothing.
    /// </summary>
    private void Refresh()
    {
        if (TodayButton == null)
        {
            return;
        }

        var (from, to) = ResolvePeriod();
        UpdatePeriodButtons();

        switch (_reportType)
        {
            case "products":
                RefreshProducts(from, to);
                break;
            case "purchases":
                RefreshPurchases(from, to);
                break;
            case "expenses":
                RefreshExpenses(from, to, lockToSalary: false);
                break;
            case "salary":
                RefreshExpenses(from, to, lockToSalary: true);
                break;
            case "cashshifts":
                RefreshCashShifts(from, to);
                break;
        }
    }

    /// <summary>
    /// Only the date range and supplier go to the repository, and category and product are filtered
    /// here. The tiles total the filtered rows. The margin tile sums each row's Margin rather than
    /// subtracting the cost total from revenue.
    /// </summary>
    private void RefreshProducts(DateTime from, DateTime to)
    {
        var data = _repository.GetProductsReport(from, to, _supplierFilter);
        IEnumerable<ReportBuilderProductRow> q = data;
        if (!string.IsNullOrEmpty(_categoryFilter))
            q = q.Where(x => x.Category == _categoryFilter);
        if (_productFilter != null)
            q = q.Where(x => x.ProductId == _productFilter);
        var list = q.ToList();

        ProductsList.ItemsSource = list;
        ProductsPositionsText.Text = list.Count.ToString();
        ProductsQtyText.Text = list.Sum(x => x.Quantity).ToString();
        ProductsRevenueText.Text = CurrencyService.Format(list.Sum(x => x.Revenue));
        ProductsCostText.Text = CurrencyService.Format(list.Sum(x => x.Cost));
        ProductsMarginText.Text = CurrencyService.Format(list.Sum(x => x.Margin));
    }

    private void RefreshPurchases(DateTime from, DateTime to)
    {
        var data = _repository.GetPurchasesReport(from, to, _supplierFilter);
        IEnumerable<ReportBuilderPurchaseRow> q = data;
        if (!string.IsNullOrEmpty(_categoryFilter))
            q = q.Where(x => x.Category == _categoryFilter);
        if (_productFilter != null)
            q = q.Where(x => x.ProductId == _productFilter);
        var list = q.ToList();

        PurchasesList.ItemsSource = list;
        // Counts distinct documents, so three lines from two documents show 2, while the quantity
        // tile sums all three lines.
        PurchasesCountText.Text = list.Select(x => x.DocumentNumber).Distinct().Count().ToString();
        PurchasesQtyText.Text = list.Sum(x => x.Quantity).ToString();
        PurchasesSumText.Text = CurrencyService.Format(list.Sum(x => x.LineTotal));
    }

    private void RefreshExpenses(DateTime from, DateTime to, bool lockToSalary)
    {
        // Only "Withdrawal" and "Expense" movements are kept. Other movement types never appear in
        // either the expenses or the salary report.
        var rows = _cashShiftRepository.GetMovementsReport(from, to)
            .Where(x => x.MovementType == "Withdrawal" || x.MovementType == "Expense");

        if (lockToSalary)
            rows = rows.Where(x => Models.CashMovementCategories.Normalize(x.Category) == "Salary");
        else if (!string.IsNullOrEmpty(_expenseCategoryFilter))
        {
            // Both sides are normalized, so raw category spellings that normalize to the same code
            // match the chosen chip.
            var wanted = Models.CashMovementCategories.Normalize(_expenseCategoryFilter);
            rows = rows.Where(x => Models.CashMovementCategories.Normalize(x.Category) == wanted);
        }

        var list = rows.ToList();

        if (lockToSalary)
        {
            SalaryList.ItemsSource = list;
            SalaryTotalText.Text = CurrencyService.Format(list.Sum(x => x.Amount));
            SalaryCountText.Text = list.Count.ToString();
            // Payouts are grouped by who created the movement, and blank names fall under a
            // localized "unknown" label. The largest total is listed first.
            SalaryByEmployeeList.ItemsSource = list
                .GroupBy(x => string.IsNullOrWhiteSpace(x.CreatedByName)
                    ? LocalizationService.Get("ReportBuilder.UnknownEmployee")
                    : x.CreatedByName)
                .Select(g => new SalaryByEmployeeRow(g.Key, g.Sum(x => x.Amount)))
                .OrderByDescending(x => x.Total)
                .ToList();
        }
        else
        {
            ExpensesList.ItemsSource = list;
            ExpensesTotalText.Text = CurrencyService.Format(list.Sum(x => x.Amount));
            ExpensesCountText.Text = list.Count.ToString();
            // Categories are grouped by their normalized code, as the filter above compares them,
            // so blank and unknown ones are pooled under "Other"; groups are listed by total with
            // the largest first.
            ExpensesByCategoryList.ItemsSource = list
                .GroupBy(x => Models.CashMovementCategories.Normalize(x.Category))
                .Select(g => new ExpenseCategorySummary(g.Key, g.Sum(x => x.Amount)))
                .OrderByDescending(x => x.Total)
                .ToList();
        }
    }

    /// <summary>
    /// Cash-shift rows come straight from the repository for the range, with no in-memory filters.
    /// </summary>
    private void RefreshCashShifts(DateTime from, DateTime to)
    {
        var shifts = _cashShiftRepository.GetShiftsReport(from, to);
        ShiftsList.ItemsSource = shifts;
        ShiftsCountText.Text = shifts.Count.ToString();
        // Shifts with no expected or closing cash still count in ShiftsCountText but add nothing
        // to these totals.
        ShiftsExpectedText.Text = CurrencyService.Format(shifts.Where(x => x.ExpectedCash.HasValue).Sum(x => x.ExpectedCash!.Value));
        ShiftsClosingText.Text = CurrencyService.Format(shifts.Where(x => x.ClosingCash.HasValue).Sum(x => x.ClosingCash!.Value));
    }

    /// <summary>
    /// Rows are read back from the active list's ItemsSource, so the file holds exactly the
    /// filtered rows on screen. If that list was never filled, an empty sequence is passed. Fields
    /// are joined by semicolons, text goes through EscapeCsv, and numbers are formatted "0.00" in
    /// the current culture.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        string path;
        switch (_reportType)
        {
            case "products":
            {
                var rows = ProductsList.ItemsSource as IEnumerable<ReportBuilderProductRow> ?? Enumerable.Empty<ReportBuilderProductRow>();
                path = _repository.ExportCsv("products",
                    "Product;Category;Supplier;Qty;Revenue;Cost;Margin",
                    rows.Select(r => $"{ReportBuilderRepository.EscapeCsv(r.ProductName)};{ReportBuilderRepository.EscapeCsv(r.Category)};{ReportBuilderRepository.EscapeCsv(r.SupplierDisplayName)};{r.Quantity};{r.Revenue:0.00};{r.Cost:0.00};{r.Margin:0.00}"));
                break;
            }
            case "purchases":
            {
                var rows = PurchasesList.ItemsSource as IEnumerable<ReportBuilderPurchaseRow> ?? Enumerable.Empty<ReportBuilderPurchaseRow>();
                path = _repository.ExportCsv("purchases",
                    "Document;Date;Supplier;Product;Category;Qty;UnitCost;Total",
                    rows.Select(r => $"{ReportBuilderRepository.EscapeCsv(r.DocumentNumber)};{r.CreatedAt:yyyy-MM-dd HH:mm};{ReportBuilderRepository.EscapeCsv(r.SupplierName)};{ReportBuilderRepository.EscapeCsv(r.ProductName)};{ReportBuilderRepository.EscapeCsv(r.Category)};{r.Quantity};{r.UnitCost:0.00};{r.LineTotal:0.00}"));
                break;
            }
            case "expenses":
            {
                var rows = ExpensesList.ItemsSource as IEnumerable<CashMovementReportRow> ?? Enumerable.Empty<CashMovementReportRow>();
                path = _repository.ExportCsv("expenses",
                    "Date;Shift;Type;Category;Amount;Notes;By",
                    rows.Select(r => $"{r.CreatedAt:yyyy-MM-dd HH:mm};{ReportBuilderRepository.EscapeCsv(r.ShiftNumber)};{r.MovementType};{ReportBuilderRepository.EscapeCsv(r.CategoryText)};{r.Amount:0.00};{ReportBuilderRepository.EscapeCsv(r.Notes)};{ReportBuilderRepository.EscapeCsv(r.CreatedByName)}"));
                break;
            }
            case "salary":
            {
                var rows = SalaryList.ItemsSource as IEnumerable<CashMovementReportRow> ?? Enumerable.Empty<CashMovementReportRow>();
                path = _repository.ExportCsv("salary",
                    "Date;Shift;Amount;Notes;By",
                    rows.Select(r => $"{r.CreatedAt:yyyy-MM-dd HH:mm};{ReportBuilderRepository.EscapeCsv(r.ShiftNumber)};{r.Amount:0.00};{ReportBuilderRepository.EscapeCsv(r.Notes)};{ReportBuilderRepository.EscapeCsv(r.CreatedByName)}"));
                break;
            }
            // Every type other than the four above exports cash shifts. Null close times and
            // amounts become empty fields.
            default:
            {
                var rows = ShiftsList.ItemsSource as IEnumerable<CashShiftReportRow> ?? Enumerable.Empty<CashShiftReportRow>();
                path = _repository.ExportCsv("cashshifts",
                    "ShiftNumber;Opened;Closed;OpenedBy;ClosedBy;Opening;Closing;Expected;Status",
                    rows.Select(r => $"{ReportBuilderRepository.EscapeCsv(r.ShiftNumber)};{r.OpenedAt:yyyy-MM-dd HH:mm};{r.ClosedAt?.ToString("yyyy-MM-dd HH:mm") ?? ""};{ReportBuilderRepository.EscapeCsv(r.OpenedByText)};{ReportBuilderRepository.EscapeCsv(r.ClosedByText)};{r.OpeningCash:0.00};{r.ClosingCash?.ToString("0.00") ?? ""};{r.ExpectedCash?.ToString("0.00") ?? ""};{r.Status}"));
                break;
            }
        }

        // Uses the path returned by ExportCsv in the toast message.
        ToastRequested?.Invoke(this, LocalizationService.Format("AdvancedReports.Exported", path));
    }
}
