/*
 * Fills the dashboard from a repository summary, opens a detail window for a clicked metric tile,
 * and animates the six metric cards. Loaded reloads the data, runs the entrance fade (once per
 * view instance) and subscribes to language changes so the text is rebuilt in the new language.
 * Refresh reloads and pulses the cards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// One repository per view, built over the shared database instance; each Reload and tile click
    /// queries it again.
    /// </summary>
    private readonly DashboardRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Set by the first entrance animation so later Loaded events skip the fade.
    /// </summary>
    private bool _entrancePlayed;

    public DashboardView()
    {
        InitializeComponent();
        Loaded += (_, _) => { Reload(); PlayEntrance(); };
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        // Unsubscribing on Unloaded keeps the static event from holding this view alive; a later
        // Loaded subscribes again.
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e) => Reload();

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
        PulseCards();
    }

    private void Reload()
    {
        // Returns without querying when the named elements are not set.
        if (SalesText is null)
            return;

        var s = _repository.GetSummary();
        DebtsTodayText.Text = s.DebtsTodayText;
        ExpensesTodayText.Text = s.ExpensesTodayText;
        SalesText.Text = s.SalesTodayText;
        SalesCountText.Text = s.ReceiptCount.ToString();
        AvgCheckText.Text = s.AverageCheckText;
        ReturnsTodayText.Text = s.ReturnsTodayText;
        // These strings come from localized templates, so Reload after a language change rebuilds
        // them.
        ReturnsCountText.Text = LocalizationService.Format("Dashboard.ReturnsCountHint", s.ReturnsCountToday);
        ChangeText.Text = LocalizationService.Format("Dashboard.Change", s.SalesChangeText);
        DaysList.ItemsSource = s.Days;
        TopProductsList.ItemsSource = s.TopProducts;
    }

    private void Tile_Click(object sender, MouseButtonEventArgs e)
    {
        // Each tile is a Border whose string Tag picks the detail list; other senders and
        // non-string tags are ignored.
        if (sender is not Border { Tag: string key })
            return;

        string titleKey;
        System.Collections.Generic.List<DashboardDetailRow> rows;
        switch (key)
        {
            case "debt": titleKey = "Dashboard.DebtsToday"; rows = _repository.GetTodayDebt(); break;
            case "expense": titleKey = "Dashboard.ExpensesToday"; rows = _repository.GetTodayExpenses(); break;
            case "returns": titleKey = "Dashboard.ReturnsToday"; rows = _repository.GetTodayReturns(); break;
            case "count": titleKey = "Dashboard.SalesCount"; rows = _repository.GetTodaySales(); break;
            // Any unrecognised tag falls back to today's sales; "count" shows the same rows under
            // a different title.
            default: titleKey = "Dashboard.SalesToday"; rows = _repository.GetTodaySales(); break;
        }

        var win = new DashboardDetailWindow(LocalizationService.Get(titleKey), rows)
        {
            Owner = Window.GetWindow(this)
        };
        win.ShowDialog();
    }

    /// <summary>
    /// Builds a new array on every access; the order sets each card's delay in the entrance
    /// stagger.
    /// </summary>
    private Border[] MetricCards => new[] { DebtCard, ExpenseCard, SalesCard, CountCard, ReturnsCard, AvgCard };

    private void PlayEntrance()
    {
        if (_entrancePlayed)
            return;
        _entrancePlayed = true;

        for (var i = 0; i < MetricCards.Length; i++)
        {
            var card = MetricCards[i];
            card.Opacity = 0;

            // Card i starts after i × 55 ms, so the sixth card (i = 5) begins at 275 ms and is
            // fully visible at 495 ms.
            var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                BeginTime = TimeSpan.FromMilliseconds(i * 55),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // SnapshotAndReplace replaces any opacity animation already running on the card.
            card.BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }
    }

    private void PulseCards()
    {
        foreach (var card in MetricCards)
        {
            // Dips every card to 0.78 opacity at the same moment and eases it back to 1 over 170
            // ms.
            var pulse = new DoubleAnimation(0.78, 1, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            card.BeginAnimation(OpacityProperty, pulse, HandoffBehavior.SnapshotAndReplace);
        }
    }
}
