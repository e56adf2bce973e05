/*
 * A WPF window that lists purchase journal lines for a chosen date range and search text, and
 * totals their cost and retail value. The filter buttons, the date picker and the search box each
 * update the shared filter fields and then call LoadData. LoadData rebuilds the date range,
 * queries the repository, and refreshes the list, the empty hint, the summary and the subtitle.
 * The language-change handler is attached on Loaded and detached on close. When a cost-edit dialog
 * reports success, the journal reloads.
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
    public partial class PurchaseJournalWindow : Window
    {
        private readonly PurchaseRepository _repository = new PurchaseRepository(DatabaseService.Instance);
        /// <summary>
        /// Holds one of the preset button tags or "custom"; GetDateRange treats any other value as
        /// today.
        /// </summary>
        private string _filter = "today";
        /// <summary>
        /// Read only when _filter is "custom"; a custom filter with no date falls back to today's
        /// range.
        /// </summary>
        private DateTime? _customDate;
        private string _query = string.Empty;
        private List<PurchaseJournalLine> _lines = new List<PurchaseJournalLine>();

        public PurchaseJournalWindow()
        {
            InitializeComponent();
            Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
            UpdateFilterButtons();
            LoadData();
        }

        protected override void OnClosed(EventArgs e)
        {
            LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
            base.OnClosed(e);
        }

        /// <summary>
        /// Only the summary is re-rendered, so the totals are re-formatted through
        /// CurrencyService.Format.
        /// </summary>
        private void LocalizationService_LanguageChanged(object? sender, EventArgs e) => UpdateSummary();

        /// <summary>
        /// Returns a half-open range [Start, End) of local midnights converted to UTC. For example,
        /// "week" runs from six days ago at 00:00 to tomorrow at 00:00, which is seven days
        /// including today. "yesterday" ends at today's midnight, so today is excluded.
        /// </summary>
        private (DateTime Start, DateTime End) GetDateRange()
        {
            var today = DateTime.Today;
            var (start, end) = _filter switch
            {
                "yesterday" => (today.AddDays(-1), today),
                "week" => (today.AddDays(-6), today.AddDays(1)),
                "month" => (today.AddDays(-29), today.AddDays(1)),
                "custom" when _customDate.HasValue => (_customDate.Value.Date, _customDate.Value.Date.AddDays(1)),
                _ => (today, today.AddDays(1))
            };
            return (start.ToUniversalTime(), end.ToUniversalTime());
        }

        private void LoadData()
        {
            var (start, end) = GetDateRange();
            // A blank or whitespace-only query is passed as null, and at most 500 rows are
            // requested, so the summary totals cover only the returned rows.
            _lines = _repository.GetJournal(start, end, string.IsNullOrWhiteSpace(_query) ? null : _query, 500);
            JournalList.ItemsSource = _lines;
            EmptyText.Visibility = _lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSummary();
            UpdateSubtitle();
        }

        private void UpdateSummary()
        {
            SummaryRowsText.Text = _lines.Count.ToString();
            // Each line contributes its price times its quantity; for example, 3 units at a cost
            // of 2.50 add 7.50.
            SummaryCostText.Text = CurrencyService.Format(_lines.Sum(x => x.UnitCost * x.Quantity));
            SummaryRetailText.Text = CurrencyService.Format(_lines.Sum(x => x.RetailPrice * x.Quantity));
        }

        private void UpdateSubtitle()
        {
            var (start, end) = GetDateRange();
            var localStart = start.ToLocalTime();
            // Subtracting one second turns the exclusive end back into the last included day, so a
            // one-day range shows a single date instead of "today — tomorrow".
            var localEndExclusive = end.ToLocalTime().AddSeconds(-1);
            SubtitleText.Text = localStart.Date == localEndExclusive.Date
                ? localStart.ToString("dd.MM.yyyy")
                : $"{localStart:dd.MM.yyyy} — {localEndExclusive:dd.MM.yyyy}";
        }

        private void UpdateFilterButtons()
        {
            var primary = (Brush)FindResource("PrimaryGradientBrush");
            var surface = (Brush)FindResource("ControlSurfaceBrush");
            var white = Brushes.White;
            var ink = (Brush)FindResource("InkBrush");

            // Only the four presets are listed; under "custom" none of them matches, so all four
            // take the inactive style.
            foreach (var item in new[]
            {
                (btn: FilterTodayBtn, tag: "today"),
                (btn: FilterYesterdayBtn, tag: "yesterday"),
                (btn: FilterWeekBtn, tag: "week"),
                (btn: FilterMonthBtn, tag: "month")
            })
            {
                var isActive = _filter == item.tag;
                item.btn.Background = isActive ? primary : surface;
                item.btn.Foreground = isActive ? white : ink;
            }
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a string filter key.
            if (sender is not Button btn || btn.Tag is not string tag) return;
            _filter = tag;
            _customDate = null;
            // Clearing the picker can raise FilterDate_Changed, which returns early on a null
            // selection, so the chosen preset stays in effect.
            FilterDatePicker.SelectedDate = null;
            UpdateFilterButtons();
            LoadData();
        }

        private void FilterDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (FilterDatePicker.SelectedDate is not DateTime selectedDate) return;
            _filter = "custom";
            _customDate = selectedDate;
            UpdateFilterButtons();
            LoadData();
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // Every text change triggers a full reload from the repository.
            _query = SearchBox.Text;
            LoadData();
        }

        private void EditCost_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not PurchaseJournalLine line) return;
            var editWindow = new PurchaseCostEditWindow(line) { Owner = this };
            // The journal reloads only when the dialog returns true; cancelling leaves the current
            // rows unchanged.
            if (editWindow.ShowDialog() == true)
            {
                LoadData();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
