/*
 * Shows cash movement totals and per-category spending for a chosen period: today, the last 7
 * days, the last 30 days or a custom date range. Period buttons and the date-picker overlay only
 * set _period and the custom dates, then call Refresh. Refresh turns the period into a date range,
 * loads movements from the repository, sums them by type, groups spending by category and restyles
 * the period buttons. Refresh also runs each time the view loads and on language changes while it
 * is loaded.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneZa.Views
{
    public partial class ExpensesReportView : UserControl
    {
        private readonly CashShiftRepository _repository =
            new CashShiftRepository(DatabaseService.Instance);

        /// <summary>
        /// Period key compared with each button's Tag; "Month" is the starting selection. Any value
        /// other than "Week", "Month" or "Custom" is treated as today.
        /// </summary>
        private string _period = "Month";
        /// <summary>
        /// Custom bounds held as dates without time; only set by ApplyDateRange_Click, which also
        /// switches _period to "Custom".
        /// </summary>
        private DateTime _customFrom;
        private DateTime _customTo;

        public ExpensesReportView()
        {
            InitializeComponent();

            Loaded += (_, _) =>
            {
                Refresh();
            };

            // Subscribed on Loaded and removed on Unload, so a view that is unloaded stops
            // refreshing on language changes and starts again when it is shown again.
            Loaded += (_, _) => LocalizationService.LanguageChanged +=
                LocalizationService_LanguageChanged;

            Unloaded += (_, _) =>
            {
                LocalizationService.LanguageChanged -=
                    LocalizationService_LanguageChanged;
            };
        }

        private void LocalizationService_LanguageChanged(
            object? sender,
            EventArgs e)
        {
            Refresh();
        }

        private void Period_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.Tag is string period)
            {
                _period = period;
                Refresh();
            }
        }

        /// <summary>
        /// Prefills both pickers with the saved custom range when that is active, otherwise with
        /// today's date.
        /// </summary>
        private void OpenDatePicker_Click(object sender, RoutedEventArgs e)
        {
            FromDatePicker.SelectedDate =
                _period == "Custom"
                    ? _customFrom
                    : DateTime.Now.Date;

            ToDatePicker.SelectedDate =
                _period == "Custom"
                    ? _customTo
                    : DateTime.Now.Date;

            DatePickerLayer.Visibility = Visibility.Visible;
        }

        private void CloseDatePicker_Click(object sender, RoutedEventArgs e)
        {
            DatePickerLayer.Visibility = Visibility.Collapsed;
        }

        private void ApplyDateRange_Click(object sender, RoutedEventArgs e)
        {
            if (FromDatePicker.SelectedDate is not DateTime from ||
                ToDatePicker.SelectedDate is not DateTime to)
            {
                return;
            }

            // Swaps reversed picks so the stored range always runs forward, e.g. 10.05 to 03.05
            // becomes 03.05 to 10.05.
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
            // Skips the work while the control has not loaded and its named elements are not yet
            // created, since the text blocks and lists below would be missing.
            if (!IsLoaded && TodayButton == null)
            {
                return;
            }

            var now = DateTime.Now;
            DateTime from;
            DateTime to;

            if (_period == "Custom")
            {
                from = _customFrom;
                // The upper bound is midnight after the last chosen day, so a 01.03–05.03 range is
                // queried up to 06.03 00:00 and the whole of 05.03 falls before it.
                to = _customTo.AddDays(1);
                PeriodText.Text =
                    $"{_customFrom:dd.MM.yyyy} — {_customTo:dd.MM.yyyy}";
            }
            else
            {
                // Ranges include today: with today 15.06, "Week" starts at 09.06 (7 days) and
                // "Month" at 17.05 (30 days).
                from = _period switch
                {
                    "Week" => now.Date.AddDays(-6),
                    "Month" => now.Date.AddDays(-29),
                    _ => now.Date
                };

                to = now.Date.AddDays(1);
                // The label ends at today even though the query bound is tomorrow's midnight.
                PeriodText.Text =
                    $"{from:dd.MM.yyyy} — {now:dd.MM.yyyy}";
            }

            var rows = _repository.GetMovementsReport(from, to);

            // Each total matches an exact type string; rows of any other type count in no total
            // but still appear in MovementsList.
            var withdrawals = rows
                .Where(x => x.MovementType ==
                            "Withdrawal")
                .Sum(x => x.Amount);

            var expenses = rows
                .Where(x => x.MovementType ==
                            "Expense")
                .Sum(x => x.Amount);

            var deposits = rows
                .Where(x => x.MovementType ==
                            "Deposit")
                .Sum(x => x.Amount);

            WithdrawalsText.Text =
                CurrencyService.Format(withdrawals);

            ExpensesText.Text =
                CurrencyService.Format(expenses);

            DepositsText.Text =
                CurrencyService.Format(deposits);

            // Only withdrawals and expenses are grouped, deposits are left out; a blank or
            // whitespace category goes under CashMovementCategories.Other, and groups run from the
            // largest total down.
            CategoryList.ItemsSource = rows
                .Where(x =>
                    x.MovementType == "Withdrawal" ||
                    x.MovementType == "Expense")
                .GroupBy(x =>
                    string.IsNullOrWhiteSpace(x.Category)
                        ? CashMovementCategories.Other
                        : x.Category)
                .Select(g =>
                    new ExpenseCategorySummary(
                        g.Key,
                        g.Sum(x => x.Amount)))
                .OrderByDescending(x => x.Total)
                .ToList();

            MovementsList.ItemsSource = rows;

            UpdatePeriodButtons();
        }

        private void UpdatePeriodButtons()
        {
            var active =
                (Brush)FindResource(
                    "InfoSurfaceStrongBrush");

            var inactive =
                (Brush)FindResource(
                    "SurfaceMutedBrush");

            var primary =
                (Brush)FindResource("PrimaryBrush");

            var border =
                (Brush)FindResource(
                    "InputBorderBrush");

            foreach (var button in
                     new[]
                     {
                         TodayButton,
                         WeekButton,
                         MonthButton,
                         CustomRangeButton
                     })
            {
                // A button is highlighted when its Tag equals _period; every other button gets the
                // muted look.
                var isActive =
                    Equals(button.Tag, _period);

                button.Background =
                    isActive ? active : inactive;

                button.BorderBrush =
                    isActive ? primary : border;
            }
        }
    }
}
