/*
 * Reports cash shifts over a period: today, the last week, the last month (the default) or a
 * custom date range chosen in an overlay. Refresh turns the period into a day range from a start
 * date to an exclusive end date, asks the repository for matching rows, and shows them with the
 * shift count and the totals of expected and closing cash. The period buttons show which one is
 * selected by comparing their Tag with _period.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using System.Windows;
using System.Windows.Controls;

namespace QuaneZa.Views;

public partial class CashShiftsReportView : UserControl
{
    private readonly CashShiftRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Holds a button Tag value or "Custom", which is set only by ApplyDateRange_Click; any value
    /// other than "Week", "Month" or "Custom" is treated as today.
    /// </summary>
    private string _period = "Month";
    /// <summary>
    /// Date-only, inclusive bounds of the custom range, used only while _period is "Custom".
    /// </summary>
    private DateTime _customFrom;
    private DateTime _customTo;

    public CashShiftsReportView()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        Refresh();
    }
  
    private void Period_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string period })
        {
            _period = period;
            Refresh();
        }
    }

    private void OpenDatePicker_Click(object sender, RoutedEventArgs e)
    {
        // Pre-fills the pickers with the current custom range, or with today when no custom range
        // is active.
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
        // Both dates are required; if either is empty, the overlay stays open and nothing changes.
        if (FromDatePicker.SelectedDate is not { } from || ToDatePicker.SelectedDate is not { } to)
        {
            return;
        }

        // A reversed range is swapped, so 10.05–03.05 becomes 03.05–10.05.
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

    private void Refresh()
    {
        // Returns only while the view is not loaded and its named controls have not been created
        // yet.
        if (!IsLoaded && TodayButton is null)
        {
            return;
        }

        var now = DateTime.Now;
        DateTime from;
        DateTime toExclusive;
        if (_period == "Custom")
        {
            from = _customFrom;
            // The inclusive end day gets one more day: 03.05–10.05 queries from 03.05 00:00 up to,
            // but not including, 11.05 00:00.
            toExclusive = _customTo.AddDays(1);
            PeriodText.Text = $"{_customFrom:dd.MM.yyyy} — {_customTo:dd.MM.yyyy}";
        }
        else
        {
            // Both ranges include today: with today on 15.06, "Week" starts 09.06 (7 days) and
            // "Month" starts 17.05 (30 days), and both end before 16.06.
            from = _period switch
            {
                "Week" => now.Date.AddDays(-6),
                "Month" => now.Date.AddDays(-29),
                _ => now.Date
            };
            toExclusive = now.Date.AddDays(1);
            PeriodText.Text = $"{from:dd.MM.yyyy} — {now:dd.MM.yyyy}";
        }

        var rows = _repository.GetShiftsReport(from, toExclusive);
        ShiftsList.ItemsSource = rows;
        ShiftCountText.Text = rows.Count.ToString();
        // Shifts with no expected or closing amount are skipped in the totals; an empty result
        // gives totals of zero.
        var totalExpected = rows.Where(x => x.ExpectedCash.HasValue).Sum(x => x.ExpectedCash!.Value);
        var totalClosing = rows.Where(x => x.ClosingCash.HasValue).Sum(x => x.ClosingCash!.Value);
        TotalExpectedText.Text = CurrencyService.Format(totalExpected);
        TotalClosingText.Text = CurrencyService.Format(totalClosing);
        UpdatePeriodButtons();
    }

    private void UpdatePeriodButtons()
    {
        var selected = (System.Windows.Media.Brush)FindResource("InfoSurfaceStrongBrush");
        var normal = (System.Windows.Media.Brush)FindResource("SurfaceMutedBrush");
        var selectedBorder = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
        var normalBorder = (System.Windows.Media.Brush)FindResource("InputBorderBrush");

        foreach (var button in new[] { TodayButton, WeekButton, MonthButton, CustomRangeButton })
        {
            // A button is highlighted when its Tag equals the current _period string.
            var isSelected = Equals(button.Tag, _period);
            button.Background = isSelected ? selected : normal;
            button.BorderBrush = isSelected ? selectedBorder : normalBorder;
        }
    }
}
