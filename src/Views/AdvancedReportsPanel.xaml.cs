/*
 * A WPF panel that shows report figures and breakdowns for a chosen period and lets the user
 * filter the supplier tab by one supplier. On Loaded it fills the supplier picker and then calls
 * Refresh. Refresh builds a date range from either a preset day count or a custom range, loads one
 * snapshot from the report repository, binds its totals and lists, then reapplies the supplier
 * view, the period button styling and the visible section. The period fields, the current section
 * key, the last snapshot and the selected supplier id are shared state read again on every
 * refresh.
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

namespace QuaneZa.Views
{
    public partial class AdvancedReportsPanel : UserControl
    {
        private readonly AdvancedReportRepository _repository = new(DatabaseService.Instance);
        private readonly SupplierRepository _supplierRepository = new(DatabaseService.Instance);
        /// <summary>
        /// Preset length in days; it is used only while _useCustom is false.
        /// </summary>
        private int _days = 30;
        private bool _useCustom;
        private DateTime _customFrom;
        private DateTime _customTo;
        /// <summary>
        /// Must equal one of the keys listed in ApplySection, or every section is collapsed.
        /// </summary>
        private string _section = "warehouse";
        /// <summary>
        /// Stays null until the first Refresh; Export does nothing while it is null, and the
        /// supplier card shows zero sales.
        /// </summary>
        private AdvancedReportSnapshot? _snapshot;
        public event EventHandler<string>? ToastRequested;
        // Выбранный поставщик: null — «Все».
        private int? _selectedSupplierId;

        public AdvancedReportsPanel()
        {
            InitializeComponent();
            // The picker is filled before Refresh, so the lists and the supplier card are first
            // drawn together.
            Loaded += (_, _) =>
            {
                PopulateSupplierPicker();
                Refresh();
            };
            Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
            // The static event is unhooked on Unload so the static list does not keep this panel
            // alive, and hooked again on each Loaded, so a panel shown again still follows the
            // language.
            Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        }

        /// <summary>
        /// Rebuilds the picker so the localized "all" and "no supplier" labels follow the new
        /// language, then redraws every text.
        /// </summary>
        private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
        {
            PopulateSupplierPicker();
            Refresh();
        }

        private void Period_Click(object sender, RoutedEventArgs e)
        {
            // Buttons with a missing or non-numeric Tag are ignored; a Tag of "7" sets a seven-day
            // preset and drops any custom range.
            if (sender is Button button && button.Tag is string tag && int.TryParse(tag, out var days))
            {
                _days = days;
                _useCustom = false;
                Refresh();
            }
        }

        private void OpenDatePicker_Click(object sender, RoutedEventArgs e)
        {
            // Reopening the picker shows the last applied custom range, or today for both ends if
            // none was applied.
            FromDatePicker.SelectedDate = _useCustom ? _customFrom : DateTime.Now.Date;
            ToDatePicker.SelectedDate = _useCustom ? _customTo : DateTime.Now.Date;
            DatePickerLayer.Visibility = Visibility.Visible;
        }

        private void CloseDatePicker_Click(object sender, RoutedEventArgs e) => DatePickerLayer.Visibility = Visibility.Collapsed;

        private void ApplyDateRange_Click(object sender, RoutedEventArgs e)
        {
            // If either date is cleared, nothing is applied and the overlay stays open.
            if (FromDatePicker.SelectedDate is not DateTime from || ToDatePicker.SelectedDate is not DateTime to)
            {
                return;
            }

            // A reversed choice is swapped, so picking day 10 as start and day 1 as end gives the
            // range day 1 to day 10.
            if (from > to)
            {
                (from, to) = (to, from);
            }

            _customFrom = from.Date;
            _customTo = to.Date;
            _useCustom = true;
            DatePickerLayer.Visibility = Visibility.Collapsed;
            Refresh();
        }

        private void Refresh()
        {
            DateTime from;
            DateTime to;
            if (_useCustom)
            {
                from = _customFrom;
                // The end moves to the next midnight, so a range from day 1 to day 10 is queried
                // as day 1 00:00 to day 11 00:00 and the whole last day falls inside it.
                to = _customTo.AddDays(1);
                PeriodText.Text = $"{_customFrom:dd.MM.yyyy} — {_customTo:dd.MM.yyyy}";
            }
            else
            {
                to = DateTime.Now.Date.AddDays(1);
                // For a 30-day preset on day D, from is D−29 and to is D+1 at midnight, so today
                // counts as one of the 30 days.
                from = DateTime.Now.Date.AddDays(-(_days - 1));
                // The label ends on today rather than on the exclusive bound.
                PeriodText.Text = $"{from:dd.MM.yyyy} — {DateTime.Now:dd.MM.yyyy}";
            }
            _snapshot = _repository.Get(from, to);
            MarginText.Text = CurrencyService.Format(_snapshot.Margin);
            DiscountText.Text = CurrencyService.Format(_snapshot.Discounts);
            ReturnsText.Text = CurrencyService.Format(_snapshot.Returns);
            BonusText.Text = _snapshot.Bonuses.ToString("0");
            SupplierDebtText.Text = CurrencyService.Format(_snapshot.SupplierDebt);
            WarehouseList.ItemsSource = _snapshot.ByWarehouse;
            EmployeeList.ItemsSource = _snapshot.ByEmployee;
            CategoryList.ItemsSource = _snapshot.ByCategory;
            BrandList.ItemsSource = _snapshot.ByBrand;
            SupplierList.ItemsSource = _snapshot.BySupplier;
            PeriodList.ItemsSource = _snapshot.ByPeriod;
            DiscountList.ItemsSource = _snapshot.DiscountBreakdown;
            AbcList.ItemsSource = _snapshot.Abc;
            ProfitSalesText.Text = CurrencyService.Format(_snapshot.Sales);
            ProfitCostText.Text = _snapshot.CostText;
            ProfitMarginText.Text = CurrencyService.Format(_snapshot.Margin);
            ProfitMarginPercentText.Text = _snapshot.MarginPercentText;
            DiscountTotalText.Text = CurrencyService.Format(_snapshot.Discounts);
            // Redraws the supplier card from the new snapshot so its sales figures match the new
            // period.
            ApplySupplierSelection(_selectedSupplierId);
            // ApplyButtons also calls ApplySection, so the tab styling is refreshed here too.
            ApplyButtons();
        }

        private void PopulateSupplierPicker()
        {
            // Returns when the combo does not exist yet.
            if (SupplierPickerCombo == null) return;
            // The "all" option has a null Id, and that null makes ApplySupplierSelection show the
            // summary table.
            var options = new List<SupplierFilterOption> { new(null, LocalizationService.Get("Warehouse.AllSuppliers")) };
            options.AddRange(_supplierRepository.GetAll()
                .Where(x => x.IsActive)
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => new SupplierFilterOption(x.Id, x.Name)));
            // The "no supplier" option uses Id 0, which is handled like any other supplier id in
            // the detail card.
            options.Add(new SupplierFilterOption(0, LocalizationService.Get("Warehouse.NoSupplier")));
            // The handler is detached while the items are replaced, so setting ItemsSource and
            // SelectedItem does not run it and change _selectedSupplierId.
            SupplierPickerCombo.SelectionChanged -= SupplierPicker_SelectionChanged;
            SupplierPickerCombo.ItemsSource = options;
            // Keeps the earlier choice if that id is still in the list; otherwise the first option
            // is shown.
            SupplierPickerCombo.SelectedItem = options.FirstOrDefault(x => x.Id == _selectedSupplierId) ?? options[0];
            SupplierPickerCombo.SelectionChanged += SupplierPicker_SelectionChanged;
        }

        private void SupplierPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SupplierPickerCombo.SelectedItem is not SupplierFilterOption selected) return;
            _selectedSupplierId = selected.Id;
            ApplySupplierSelection(_selectedSupplierId);
        }

        // null — обычная сводная таблица по поставщикам; иначе — подробная карточка выбранного поставщика.
        private void ApplySupplierSelection(int? supplierId)
        {
            if (SupplierTableView == null || SupplierDetailView == null) return;
            if (supplierId is not int id)
            {
                SupplierTableView.Visibility = Visibility.Visible;
                SupplierDetailView.Visibility = Visibility.Collapsed;
                return;
            }
            SupplierTableView.Visibility = Visibility.Collapsed;
            SupplierDetailView.Visibility = Visibility.Visible;
            // Sales, quantity and margin come from the current period snapshot; a supplier with no
            // row there shows zeros.
            var sold = _snapshot?.BySupplier.FirstOrDefault(x => x.SupplierId == id);
            SupplierDetailSoldText.Text = CurrencyService.Format(sold?.Sales ?? 0);
            SupplierDetailQtySoldText.Text = (sold?.Quantity ?? 0).ToString();
            SupplierDetailProfitText.Text = CurrencyService.Format(sold?.Margin ?? 0);
            // The stock summary is requested by supplier id alone, so it does not depend on the
            // chosen period.
            var stock = _repository.GetSupplierStockSummary(id);
            SupplierDetailPositionsText.Text = stock.Positions.ToString();
            SupplierDetailRemainingQtyText.Text = stock.Quantity.ToString();
            SupplierDetailPurchaseSumText.Text = CurrencyService.Format(stock.CostValue);
            SupplierDetailRetailSumText.Text = CurrencyService.Format(stock.RetailValue);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_snapshot == null)
            {
                return;
            }
            // The repository writes the snapshot and returns the path, and the path is passed to
            // the toast text.
            var path = _repository.ExportCsv(_snapshot);
            ToastRequested?.Invoke(this, LocalizationService.Format("AdvancedReports.Exported", path));
        }

        private void Section_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string section)
            {
                _section = section;
                ApplySection();
            }
        }

        private void ApplySection()
        {
            // Each entry pairs a section key with its content border and its tab button.
            var sections = new[]
            {
                ("warehouse", SectionWarehouse, TabWarehouse),
                ("employee", SectionEmployee, TabEmployee),
                ("category", SectionCategory, TabCategory),
                ("brand", SectionBrand, TabBrand),
                ("supplier", SectionSupplier, TabSupplier),
                ("period", SectionPeriod, TabPeriod),
                ("profit", SectionProfit, TabProfit),
                ("discounts", SectionDiscounts, TabDiscounts),
                ("abc", SectionAbc, TabAbc)
            };
            var activeBackground = (Brush)FindResource("PrimaryGradientBrush");
            var idleBackground = (Brush)FindResource("ControlSurfaceBrush");
            foreach (var (key, border, button) in sections)
            {
                // Exactly one border is visible when _section matches a key; the matching tab gets
                // the active brush and white text.
                var selected = key == _section;
                border.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                button.Background = selected ? activeBackground : idleBackground;
                button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
            }
        }

        private void ApplyButtons()
        {
            var activeBackground = (Brush)FindResource("PrimaryGradientBrush");
            var idleBackground = (Brush)FindResource("ControlSurfaceBrush");
            foreach (var button in new[] { Days7, Days30, Days90 })
            {
                // The Tag is compared as text with _days, so a preset is highlighted only if its
                // Tag holds the plain number, and no preset is highlighted while a custom range is
                // in use.
                var selected = !_useCustom && Equals(button.Tag, _days.ToString());
                button.Background = selected ? activeBackground : idleBackground;
                button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
            }
            var customSelected = _useCustom;
            CustomRangeButton.Background = customSelected ? activeBackground : idleBackground;
            CustomRangeButton.Foreground = customSelected ? Brushes.White : (Brush)FindResource("InkBrush");
            // Section styling is reapplied after every refresh.
            ApplySection();
        }
    }
}
