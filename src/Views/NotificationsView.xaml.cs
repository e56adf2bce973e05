using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>
/// Lists the live notifications; opening one marks it read and asks the main window for the page
/// that deals with it, where the current role may open that page.
/// </summary>
public partial class NotificationsView : UserControl
{
    private readonly NotificationRepository _repository = new(DatabaseService.Instance);

    /// <summary>Raised with a page code for the main window to open.</summary>
    public event EventHandler<string>? NavigateRequested;

    public NotificationsView()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh() => NotificationList.ItemsSource = _repository.GetCurrent();

    private void Notification_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppNotificationItem item }) return;
        _repository.MarkRead(item.Key);
        // Where the role may not open that page, this one opens afresh so the header count follows.
        NavigateRequested?.Invoke(this, UserSessionService.CanAccessPage(item.ActionPage) ? item.ActionPage : "notifications");
    }

    private void MarkAllRead_Click(object sender, RoutedEventArgs e)
    {
        _repository.MarkAllRead();
        // Opening the page afresh lets the main window count the unread ones again.
        NavigateRequested?.Invoke(this, "notifications");
    }
}
