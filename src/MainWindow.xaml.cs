/*
 * Hosts the shell around whichever page is open. It builds the side navigation from
 * RolePermissionService.Groups and Pages, keeping only what UserSessionService.CanAccessPage
 * allows, and puts a newly built view into PageHost on every navigation. Static events from the
 * session, permission, language and theme services lead back to RefreshShell or to a re-theme
 * through the dispatcher. The Closed handler removes those subscriptions, so the static events no
 * longer hold this window. A ten-second timer compares idle time with the configured minutes and
 * raises the PIN lock layer, and clearing the user brings up LoginWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuaneZa.Data;
using QuaneZa.Services;
using QuaneZa.Views;

namespace QuaneZa;

/// <summary>
/// The shell: navigation by role, one freshly created view per page, toasts, notifications, user
/// switching and the auto-lock that SecuritySettingsPanel configures.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The settings page is not taken from RolePermissionService.Pages. It is added after all
    /// groups with its own separator and title key, and it is the fallback when no listed page is
    /// allowed.
    /// </summary>
    private const string SettingsPage = "settings";

    private readonly NotificationRepository _notifications = new(DatabaseService.Instance);
    /// <summary>
    /// The lock is checked only on each tick, so it can appear up to ten seconds after the idle
    /// limit has passed.
    /// </summary>
    private readonly DispatcherTimer _lockTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Null until the first RefreshShell. It is set even when the page shows the lock notice, and
    /// HighlightNavigation compares button Tags against it.
    /// </summary>
    private string? _currentPage;

    public MainWindow()
    {
        InitializeComponent();
        // Counts the creation of the window as activity, so the idle time checked by the timer
        // starts here.
        SecurityService.RecordActivity();
        // _currentPage is still null at this point, so this call also navigates to the first page
        // the role may open.
        RefreshShell();

        UserSessionService.CurrentUserChanged += User_Changed;
        RolePermissionService.PermissionsChanged += Session_Changed;
        // The header's role name is plain text, so it is written again in the new language.
        LocalizationService.LanguageChanged += Session_Changed;
        ThemeService.ThemeChanged += Theme_Changed;
        // SourceInitialized is raised once the window has its native handle, which is when the
        // backdrop can be applied.
        SourceInitialized += (_, _) => WindowBackdropService.Apply(this);
        _lockTimer.Tick += (_, _) => CheckAutoLock();
        _lockTimer.Start();
        Closed += (_, _) =>
        {
            _lockTimer.Stop();
            UserSessionService.CurrentUserChanged -= User_Changed;
            RolePermissionService.PermissionsChanged -= Session_Changed;
            LocalizationService.LanguageChanged -= Session_Changed;
            ThemeService.ThemeChanged -= Theme_Changed;
        };
    }

    /// <summary>
    /// Invoke runs RefreshShell on the window's thread and makes the raiser wait until it finishes;
    /// raised on that thread, it runs directly.
    /// </summary>
    private void Session_Changed(object? sender, EventArgs e) => Dispatcher.Invoke(RefreshShell);

    /// <summary>A sign-out, by Switch user or by a restore, is followed by the sign-in dialog.</summary>
    private void User_Changed(object? sender, EventArgs e)
    {
        Session_Changed(sender, e);
        // BeginInvoke queues the modal dialog, so the refresh and the event's other handlers
        // finish before ShowDialog starts its own message loop.
        if (UserSessionService.CurrentUser is null) Dispatcher.BeginInvoke(AskForUser);
    }

    /// <summary>
    /// HighlightNavigation assigns brushes taken from FindResource as fixed values, which do not
    /// follow a theme change, so it runs again here after the backdrop and tree are redone.
    /// </summary>
    private void Theme_Changed(object? sender, EventArgs e) => Dispatcher.Invoke(() =>
    {
        WindowBackdropService.Apply(this);
        ThemeService.NormalizeVisualTree(this);
        HighlightNavigation();
    });

    /// <summary>
    /// Rebuilds the navigation for the signed-in role and leaves a page that role may no longer
    /// open for the first one it may.
    /// </summary>
    private void RefreshShell()
    {
        var user = UserSessionService.CurrentUser;
        // Empty while nobody is signed in, for example between a sign-out and the next sign-in.
        UserText.Text = user is null ? string.Empty : $"{user.DisplayName} · {user.RoleName}";
        BuildNavigation();
        // Stays on the current page only if the role may still open it; otherwise Navigate runs,
        // and it refreshes the count itself.
        if (_currentPage is null || !CanOpen(_currentPage))
        {
            var first = RolePermissionService.Pages.FirstOrDefault(p => UserSessionService.CanAccessPage(p.Code));
            // A role with no listed page allowed but with settings allowed goes to settings. One
            // with neither goes to "dashboard", which CanOpen then denies, so Navigate shows the
            // lock notice.
            Navigate(first?.Code ?? (CanOpen(SettingsPage) ? SettingsPage : "dashboard"));
        }
        else
        {
            RefreshNotificationCount();
        }
    }

    private static bool CanOpen(string page) => UserSessionService.CanAccessPage(page);

    private void BuildNavigation()
    {
        // The navigation is rebuilt from scratch, so buttons from the previous role never remain.
        NavPanel.Children.Clear();
        foreach (var (group, nameKey) in RolePermissionService.Groups)
        {
            var pages = RolePermissionService.Pages.Where(p => p.GroupKey == group && CanOpen(p.Code)).ToList();
            // A group with no allowed page gets no header at all.
            if (pages.Count == 0) continue;
            var header = new TextBlock { Margin = new Thickness(8, 12, 0, 4), FontSize = 11, FontWeight = FontWeights.SemiBold };
            // A dynamic resource reference, so a replaced value under nameKey updates the header
            // without a rebuild.
            header.SetResourceReference(TextBlock.TextProperty, nameKey);
            header.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            NavPanel.Children.Add(header);
            foreach (var page in pages) NavPanel.Children.Add(NavButton(page.Code, page.NameKey));
        }
        if (CanOpen(SettingsPage))
        {
            NavPanel.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 4) });
            NavPanel.Children.Add(NavButton(SettingsPage, "Nav.Settings"));
        }
        // Runs after all headers and buttons are added, so the new elements are covered.
        ThemeService.NormalizeVisualTree(this);
        HighlightNavigation();
    }

    private Button NavButton(string code, string nameKey)
    {
        var button = new Button
        {
            Tag = code,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 1, 0, 1),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        button.SetResourceReference(ContentProperty, nameKey);
        // Each button captures its own page code; the access check happens again inside Navigate.
        button.Click += (_, _) => Navigate(code);
        return button;
    }

    private void HighlightNavigation()
    {
        foreach (var button in NavPanel.Children.OfType<Button>())
        {
            // Tag holds the page code. The static Equals also handles a null _currentPage, in
            // which case no button is active.
            var active = Equals(button.Tag, _currentPage);
            // FindResource throws if either key is missing from the resources.
            button.Background = active ? (Brush)FindResource("PrimaryGradientBrush") : Brushes.Transparent;
            button.Foreground = active ? Brushes.White : (Brush)FindResource("InkBrush");
        }
    }

    /// <summary>
    /// Creates the page's view afresh on every visit (several views subscribe to static events in
    /// their constructor and let go on Unloaded); a page the role may not open shows a lock notice.
    /// </summary>
    private void Navigate(string page)
    {
        _currentPage = page;
        // The title key comes from Pages for a listed code, from Nav.Settings for settings, and
        // falls back to Nav.Dashboard for any other code.
        var nameKey = page == SettingsPage ? "Nav.Settings" : RolePermissionService.Pages.FirstOrDefault(p => p.Code == page)?.NameKey ?? "Nav.Dashboard";
        PageTitle.SetResourceReference(TextBlock.TextProperty, nameKey);
        // The lock notice covers two cases: a page the role may not open, and an allowed code that
        // has no case in CreateView and so returns null.
        var view = (CanOpen(page) ? CreateView(page) : null) ?? new SimpleModuleView(nameKey, "Nav.NoAccess", "🔒");
        ThemeService.NormalizeVisualTree(view);
        PageHost.Content = view;
        HighlightNavigation();
        // Called on every navigation, so the unread count shown is up to date after leaving the
        // notifications page.
        RefreshNotificationCount();
    }

    /// <summary>Builds the view of a page and subscribes to its events by its concrete type.</summary>
    private FrameworkElement? CreateView(string page)
    {
        // A new page code needs a case here; without one it opens as the lock notice even when
        // allowed. Views with no ToastRequested event are returned without a subscription.
        switch (page)
        {
            case "dashboard": return new DashboardView();
            case "cashshift": { var v = new CashShiftView(); v.ToastRequested += ShowToast; return v; }
            case "sales": { var v = new SalesView(); v.ToastRequested += ShowToast; return v; }
            case "returns": { var v = new ReturnsView(); v.ToastRequested += ShowToast; return v; }
            case "promotions": { var v = new PromotionsView(); v.ToastRequested += ShowToast; return v; }
            case "products": { var v = new ProductsView(); v.ToastRequested += ShowToast; return v; }
            case "purchases": { var v = new PurchasesView(); v.ToastRequested += ShowToast; return v; }
            case "warehouse": { var v = new WarehouseView(); v.ToastRequested += ShowToast; return v; }
            case "inventory": { var v = new InventoryView(); v.ToastRequested += ShowToast; return v; }
            case "customers": { var v = new CustomersView(); v.ToastRequested += ShowToast; return v; }
            case "suppliers": { var v = new SuppliersView(); v.ToastRequested += ShowToast; return v; }
            case "debts": { var v = new SupplierDebtsView(); v.ToastRequested += ShowToast; return v; }
            case "reports": return new ReportsView();
            case "advancedreports": { var v = new AdvancedReportsPanel(); v.ToastRequested += ShowToast; return v; }
            case "expensesreport": return new ExpensesReportView();
            case "cashshiftsreport": return new CashShiftsReportView();
            case "extra": { var v = new ReportBuilderView(); v.ToastRequested += ShowToast; return v; }
            // The requested target goes through Navigate, so the role's access is checked again.
            case "notifications": { var v = new NotificationsView(); v.NavigateRequested += (_, target) => Navigate(target); return v; }
            case "tasks": { var v = new TasksView(); v.ToastRequested += ShowToast; return v; }
            case "audit": return new AuditView();
            case SettingsPage: { var v = new SettingsView(); v.ToastRequested += ShowToast; return v; }
            default: return null;
        }
    }

    /// <summary>
    /// Keyframes keep the toast fully opaque for 3 s, then fade it linearly to 0 by 3.6 s.
    /// BeginAnimation replaces any running fade, so a new toast restarts the full timing.
    /// </summary>
    private void ShowToast(object? sender, string text)
    {
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.6))));
        Toast.BeginAnimation(OpacityProperty, fade);
    }

    private void RefreshNotificationCount()
    {
        try
        {
            // If reading the count fails, the error is logged and the button keeps its previous
            // text.
            NotificationsButton.Content = LocalizationService.Format("Main.Notifications", _notifications.GetUnreadCount());
        }
        catch (Exception ex)
        {
            AppLog.Write("Main.Notifications", ex);
        }
    }

    private void Notifications_Click(object sender, RoutedEventArgs e) => Navigate("notifications");

    private void SwitchUser_Click(object sender, RoutedEventArgs e) => UserSessionService.Clear();

    /// <summary>Asks for the next user; cancelling the dialog closes the program.</summary>
    private void AskForUser()
    {
        var login = new LoginWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // ShowDialog returns false or null when the dialog is cancelled; LoginWindow sets
        // DialogResult to true only after a sign-in succeeds.
        if (!(login.ShowDialog() ?? false)) Close();
    }

    /// <summary>
    /// Preview input tunnels through the window before child controls handle it, so every key,
    /// mouse or stylus input counts as activity.
    /// </summary>
    private void Window_PreviewInput(object sender, InputEventArgs e) => SecurityService.RecordActivity();

    private void CheckAutoLock()
    {
        // Does nothing while the lock layer is already up or while nobody is signed in.
        if (LockLayer.Visibility == Visibility.Visible || UserSessionService.CurrentUser is null) return;
        // With AutoLockMinutes at 5, an idle time of 4 min 55 s passes here; the next tick, at
        // about 5 min 05 s, locks.
        if (!SecurityService.AutoLockEnabled || SecurityService.IdleTime < TimeSpan.FromMinutes(SecurityService.AutoLockMinutes)) return;

        AuditRepository.TryLog("AutoLock", "User", UserSessionService.CurrentUser.Id);
        LockUserText.Text = UserSessionService.CurrentUser.DisplayName;
        LockErrorText.Visibility = Visibility.Collapsed;
        // Clears any PIN typed before, so an earlier entry cannot unlock again.
        LockPinBox.Clear();
        LockLayer.Visibility = Visibility.Visible;
        LockPinBox.Focus();
    }

    private void LockPinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Unlock();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => Unlock();

    private void Unlock()
    {
        // Checks the PIN against the signed-in user. On failure the layer stays up and the box is
        // emptied for a new try.
        if (!SecurityService.VerifyCurrentPin(LockPinBox.Password))
        {
            SoundService.PlayError();
            LockErrorText.Text = LocalizationService.Get("Users.WrongPin");
            LockErrorText.Visibility = Visibility.Visible;
            LockPinBox.Clear();
            return;
        }
        LockLayer.Visibility = Visibility.Collapsed;
        // Marks the unlock as activity, so the next tick measures idle time from now and does not
        // lock again at once.
        SecurityService.RecordActivity();
    }
}
