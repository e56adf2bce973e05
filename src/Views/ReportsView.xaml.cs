/*
 * Shows a sales summary for a chosen period and exports it to Excel. The period buttons and the
 * custom date popup set `_period`, plus `_customFrom` and `_customTo` for a custom range.
 * `RefreshReport` then turns that state into a date range, queries the repository and fills the
 * text blocks and lists. The last summary is kept in `_lastReport`, so the export writes what is
 * on screen without querying again. The report is also rebuilt on load and on each language change
 * while loaded.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneZa.Views;

public partial class ReportsView : UserControl
{
    readonly ReportRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Matches the Tag of a period button: "Today", "Week", "Month" or "Custom". Any other value
    /// falls back to today's range.
    /// </summary>
    string _period = "Today";
    private DateTime _customFrom;
    private DateTime _customTo;
    /// <summary>
    /// Null until the first `RefreshReport`; export does nothing while it is null.
    /// </summary>
    private ReportSummary? _lastReport;

    public ReportsView()
    {
        InitializeComponent();
        Loaded += ReportsView_Loaded;
        Unloaded += ReportsView_Unloaded;
    }

    private void ReportsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a single subscription if Loaded fires more than once, so
        // one language change refreshes the report only once.
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        RefreshReport();
    }

    private void ReportsView_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        RefreshReport();
    }

    private void Period_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string period })
        {
            _period = period;
            RefreshReport();
        }
    }

    private void OpenDatePicker_Click(object sender, RoutedEventArgs e)
    {
        // Prefills both pickers with the current custom range, or with today when another period
        // is active.
        FromDatePicker.SelectedDate = _period == "Custom" ? _customFrom : DateTime.Now.Date;
        ToDatePicker.SelectedDate = _period == "Custom" ? _customTo : DateTime.Now.Date;
        DatePickerLayer.Visibility = System.Windows.Visibility.Visible;
    }

    private void CloseDatePicker_Click(object sender, RoutedEventArgs e)
    {
        DatePickerLayer.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void ApplyDateRange_Click(object sender, RoutedEventArgs e)
    {
        // Both dates must be chosen; otherwise the popup stays open and nothing changes.
        if (FromDatePicker.SelectedDate is not { } from || ToDatePicker.SelectedDate is not { } to)
            return;

        // A reversed range is swapped, so picking day 20 and then day 10 gives the range day 10 to
        // day 20.
        if (from > to)
            (from, to) = (to, from);

        _customFrom = from.Date;
        _customTo = to.Date;
        _period = "Custom";
        DatePickerLayer.Visibility = System.Windows.Visibility.Collapsed;
        RefreshReport();
    }

    private void RefreshReport()
    {
        // Skips the work while the view is not loaded and its named controls do not exist yet.
        if (!IsLoaded && TodayButton == null) return;

        DateTime now = DateTime.Now;
        DateTime from;
        DateTime to;

        if (_period == "Custom")
        {
            from = _customFrom;
            // The upper bound is the start of the day after the last chosen day, so that whole day
            // falls inside the range.
            to = _customTo.AddDays(1);
        }
        else
        {
            // Week and Month count today. With today the 10th, Week gives from the 4th and to the
            // 11th, which is seven days.
            from = _period switch
            {
                "Week" => now.Date.AddDays(-6),
                "Month" => now.Date.AddDays(-29),
                _ => now.Date
            };
            to = now.Date.AddDays(1);
        }

        ReportSummary report = _repository.GetSummary(from, to);
        _lastReport = report;

        // The displayed end is the last included day, not the next-day bound used for the query.
        DateTime periodTo = _period == "Custom" ? _customTo : now.Date;
        PeriodText.Text = $"{from:dd.MM.yyyy} — {periodTo:dd.MM.yyyy}";

        NetSalesText.Text = CurrencyService.Format(report.NetSales);
        ProfitText.Text = CurrencyService.Format(report.GrossProfit);
        ReturnsText.Text = CurrencyService.Format(report.Returns);
        CashText.Text = CurrencyService.Format(report.CashSales);
        CardText.Text = CurrencyService.Format(report.CardSales);
        CardBreakdownList.ItemsSource = report.CardLines;
        DebtText.Text = CurrencyService.Format(report.DebtSales);
        ReceiptCountText.Text = LocalizationService.Format("Reports.ReceiptCount", report.ReceiptCount);
        LowStockText.Text = LocalizationService.Format("Reports.LowStock", report.LowStockCount);
        TopProductsList.ItemsSource = report.TopProducts;
        DailyList.ItemsSource = report.DailySales;
        UpdatePeriodButtons();
    }

    void UpdatePeriodButtons()
    {
        Brush selectedButtonBg = (Brush)FindResource("InfoSurfaceStrongBrush");
        Brush normalButtonBg = (Brush)FindResource("SurfaceMutedBrush");
        Brush selectedButtonBorder = (Brush)FindResource("PrimaryBrush");
        Brush normalButtonBorder = (Brush)FindResource("InputBorderBrush");

        foreach (Button button in new[] { TodayButton, WeekButton, MonthButton, CustomRangeButton })
        {
            // A button is highlighted when its Tag equals `_period`. The brushes are looked up
            // from resources on each call.
            bool selected = Equals(button.Tag, _period);
            button.Background  = selected ? selectedButtonBg  : normalButtonBg;
            button.BorderBrush = selected ? selectedButtonBorder : normalButtonBorder;
        }
    }

    private void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (_lastReport == null) return;

        // Builds the period label written into the file; a custom range shows its first and last
        // day.
        string periodName = _period switch
        {
            "Week" => LocalizationService.Get("Reports.SevenDays"),
            "Month" => LocalizationService.Get("Reports.ThirtyDays"),
            "Custom" => $"{_customFrom:dd.MM.yyyy} — {_customTo:dd.MM.yyyy}",
            _ => LocalizationService.Get("Reports.Today")
        };

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Отчёт_{DateTime.Now:yyyy-MM-dd}",
            DefaultExt = ".xlsx",
            Filter = "Excel файл (.xlsx)|*.xlsx"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            ExcelExportService.ExportReport(_lastReport, periodName, dialog.FileName);
        }
        catch (Exception ex)
        {
            // Failures are logged and shown as a warning, and the view keeps its current report.
            AppLog.Write("Reports.ExportExcel", ex);
            System.Windows.MessageBox.Show(LocalizationService.Get("Products.ExportError"), "QUANEZA",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
