/*
 * Shows recent audit entries, re-querying the repository when the view loads, when the search text
 * changes, when the period or group button is clicked and when the UI language changes. The filter
 * state lives in _group and _days, and every reload passes it with the current search text and a
 * cap of 400 rows.
 */
using QuaneZa.Data;
using QuaneZa.Services;
using System.Windows;
using System.Windows.Controls;

namespace QuaneZa.Views;

public partial class AuditView : UserControl
{
    private readonly AuditRepository _repository = new(DatabaseService.Instance);

    private string _group = string.Empty;
    private int _days = 30;

    public AuditView()
    {
        InitializeComponent();
        Loaded += (_, _) => Reload();
        // The handler is attached to the static event only while the view is loaded and removed on
        // unload, so a view that has left the screen is not kept reachable or reloaded on language
        // changes.
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        Reload();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Reload();
    }

    private void Period_Click(object sender, RoutedEventArgs e)
    {
        // Cycles the period 30 → 1 → 7 → 30: 30 becomes 1, 1 becomes 7, and 7 matches neither
        // test, so it becomes 30.
        _days = _days == 1 ? 7 : _days == 30 ? 1 : 30;
        PeriodButton.Content = _days switch
        {
            1 => LocalizationService.Get("Audit.Today"),
            7 => LocalizationService.Get("Audit.SevenDays"),
            _ => LocalizationService.Get("Audit.ThirtyDays")
        };
        Reload();
    }

    private void Group_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string group })
        {
            _group = group;
            Reload();
        }
    }

    private void Reload()
    {
        // Returns while the list control does not exist yet, since a text-changed event can fire
        // while InitializeComponent is still building the tree.
        if (AuditList is null)
        {
            return;
        }

        AuditList.ItemsSource = _repository.GetRecent(SearchBox?.Text, _group, _days, 400);
    }
}
