/*
 * Code-behind for a task list view. It adds tasks and toggles their completion through a task
 * repository, and has buttons that cycle a priority and an assignee among the active users. The
 * status filter, the chosen priority, the cached active-user list and an index into that list are
 * kept in fields. Refresh reloads the list for the current filter and restyles the filter buttons,
 * while UpdateSelectors only relabels the priority and assignee buttons. Data loads on Loaded, the
 * language-change handler is attached only while the view is loaded, and messages go to a host
 * through ToastRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class TasksView : UserControl
{
    private readonly TaskRepository _repository = new(DatabaseService.Instance);
    private readonly UserRepository _users = new(DatabaseService.Instance);
    /// <summary>
    /// Passed to GetAll and compared with each filter button's Tag in ApplyFilters, so the first
    /// Refresh shows the "Open" filter.
    /// </summary>
    private string _filter = "Open";
    private string _priority = "Normal";
    private List<UserAccount> _activeUsers = new();
    /// <summary>
    /// Points into _activeUsers and is only read after a check that the list is not empty.
    /// </summary>
    private int _assigneeIndex;
    public event EventHandler<string>? ToastRequested;

    public TasksView()
    {
        InitializeComponent();
        Loaded += (_, _) => InitializeData();
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void InitializeData()
    {
        _activeUsers = _users.GetAll().Where(x => x.IsActive).ToList();
        var currentId = UserSessionService.CurrentUser?.Id;
        // FindIndex returns -1 when there is no current user or that user is inactive, and
        // Math.Max then falls back to the first user. If the current user is third in the list,
        // the index is 2.
        _assigneeIndex = Math.Max(0, _activeUsers.FindIndex(x => x.Id == currentId));
        UpdateSelectors();
        Refresh();
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        UpdateSelectors();
        Refresh();
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string filter)
        {
            _filter = filter;
            Refresh();
        }
    }

    private void Priority_Click(object sender, RoutedEventArgs e)
    {
        // Cycles Normal to High to Low to Normal, and any other value also resets to Normal. Only
        // the label changes here; the value is used by the next Add.
        _priority = _priority == "Normal" ? "High" : _priority == "High" ? "Low" : "Normal";
        UpdateSelectors();
    }

    private void Assignee_Click(object sender, RoutedEventArgs e)
    {
        if (_activeUsers.Count == 0) return;
        // Wraps around, so with three users index 2 goes back to 0.
        _assigneeIndex = (_assigneeIndex + 1) % _activeUsers.Count;
        UpdateSelectors();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Tasks.TitleRequired"));
            return;
        }

        DateTime? due = null;
        var raw = DueBox.Text.Trim();
        if (raw.Length > 0)
        {
            // Accepts a day.month.year date with an optional 24-hour time, and input with only a
            // date parses to midnight. Any other shape cancels the add.
            if (!DateTime.TryParseExact(raw, new[] { "dd.MM.yyyy HH:mm", "dd.MM.yyyy" }, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var parsedDue))
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Tasks.InvalidDate"));
                return;
            }
            due = parsedDue;
        }

        // With no active users the task is saved unassigned.
        long? assignedUserId = _activeUsers.Count == 0 ? null : _activeUsers[_assigneeIndex].Id;
        _repository.Add(title, DetailsBox.Text, due, _priority, assignedUserId);
        // The inputs are cleared only after Add returns, so rejected input stays in place for
        // editing.
        TitleBox.Clear();
        DetailsBox.Clear();
        DueBox.Clear();
        ToastRequested?.Invoke(this, LocalizationService.Get("Tasks.Added"));
        Refresh();
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is ReminderTaskItem item)
        {
            // Writes the opposite of the item's current state, then reloads so the list matches
            // the current filter.
            _repository.ToggleCompleted(item.Id, !item.IsCompleted);
            Refresh();
        }
    }

    private void Refresh()
    {
        if (TaskList == null) return;
        TaskList.ItemsSource = _repository.GetAll(_filter);
        ApplyFilters();
    }

    private void UpdateSelectors()
    {
        if (PriorityButton == null) return;
        PriorityButton.Content = LocalizationService.Get(_priority == "High" ? "Tasks.PriorityHigh" : _priority == "Low" ? "Tasks.PriorityLow" : "Tasks.PriorityNormal");
        AssigneeButton.Content = _activeUsers.Count == 0 ? LocalizationService.Get("Tasks.Unassigned") : _activeUsers[_assigneeIndex].DisplayName;
    }

    private void ApplyFilters()
    {
        // These resources are looked up on every call, so changed resource values apply at the
        // next refresh.
        var active = (Brush)FindResource("PrimaryGradientBrush");
        var normal = (Brush)FindResource("ControlSurfaceBrush");
        foreach (var button in new[] { OpenFilter, OverdueFilter, DoneFilter })
        {
            // Compares the button's Tag object with the filter string; exactly one button is
            // highlighted when _filter matches a Tag.
            var selected = Equals(button.Tag, _filter);
            button.Background = selected ? active : normal;
            button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
        }
    }
}
