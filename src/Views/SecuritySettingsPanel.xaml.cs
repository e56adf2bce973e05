/*
 * Edits the auto-lock setting and the required role for four actions through SecurityService,
 * reporting results through ToastRequested. The auto-lock flag stays local until a validated save,
 * while each role click is stored at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class SecuritySettingsPanel : UserControl
{
    /// <summary>
    /// Unsaved toggle state; SecurityService keeps the old value until a valid save.
    /// </summary>
    private bool _autoLock;

    public event EventHandler<string>? ToastRequested;

    public SecuritySettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Load();
        // Subscribed on each Loaded and removed on Unloaded, so the static event does not hold the
        // panel while it is off screen.
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) =>
            LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        RefreshLabels();
    }

    private void Load()
    {
        _autoLock = SecurityService.AutoLockEnabled;
        MinutesBox.Text = SecurityService.AutoLockMinutes.ToString();
        RefreshLabels();
    }

    private void AutoLock_Click(object sender, RoutedEventArgs e)
    {
        _autoLock = !_autoLock;
        RefreshLabels();
    }

    private void SaveAutoLock_Click(object sender, RoutedEventArgs e)
    {
        // Accepts 1 to 120 minutes inclusive after trimming; "0", "121" or "abc" only raise the
        // invalid-minutes toast and store nothing.
        if (!int.TryParse(MinutesBox.Text.Trim(), out int minutes) || minutes < 1 || minutes > 120)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Security.InvalidMinutes"));
            return;
        }
        SecurityService.SetAutoLock(_autoLock, minutes);
        ToastRequested?.Invoke(this, LocalizationService.Get("Security.Saved"));
        RefreshLabels();
    }

    private void Role_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string action }) return;
        // Cycles Cashier, Manager, Admin, then back to Cashier; an unrecognized stored role
        // restarts at Cashier.
        string next = SecurityService.GetRequiredRole(action) switch
        {
            "Cashier" => "Manager",
            "Manager" => "Admin",
            _ => "Cashier"
        };
        SecurityService.SetRequiredRole(action, next);
        ((ContentControl)sender).Content = RoleText(next);
        ToastRequested?.Invoke(this, LocalizationService.Get("Security.Saved"));
    }

    private void RefreshLabels()
    {
        // Skips all label updates while the generated AutoLockButton field is still null.
        if (AutoLockButton is null) return;
        AutoLockButton.Content = LocalizationService.Get(_autoLock ? "Security.Enabled" : "Security.Disabled");
        PriceRole.Content = RoleText(SecurityService.GetRequiredRole("PriceChange"));
        ReturnRole.Content = RoleText(SecurityService.GetRequiredRole("Return"));
        InventoryRole.Content = RoleText(SecurityService.GetRequiredRole("Inventory"));
        BackupRole.Content = RoleText(SecurityService.GetRequiredRole("RestoreBackup"));
    }

    /// <summary>
    /// Any role other than Admin or Manager is labelled as Cashier.
    /// </summary>
    private static string RoleText(string role) => LocalizationService.Get(role switch
    {
        "Admin" => "Users.RoleAdmin",
        "Manager" => "Users.RoleManager",
        _ => "Users.RoleCashier"
    });
}
