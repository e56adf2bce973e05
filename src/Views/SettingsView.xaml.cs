/*
 * Hosts the settings tabs. A tab button's Tag selects which panel is created, and each new panel's
 * ToastRequested is forwarded as this view's own event. The tab buttons are restyled so the active
 * one stands out. A fresh panel instance is built on every tab switch. Tab styling is reapplied
 * when ThemeService reports a theme change, because the brushes are read once through FindResource
 * rather than bound.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Tag value of the selected tab; it defaults to the language panel and is shown again on each
    /// Loaded.
    /// </summary>
    private string _activeTab = "language";

    public event EventHandler<string>? ToastRequested;

    public SettingsView()
    {
        InitializeComponent();
        Loaded += (_, _) => ShowTab(_activeTab);
        ThemeService.ThemeChanged += ThemeService_ThemeChanged;
        Unloaded += (_, _) => ThemeService.ThemeChanged -= ThemeService_ThemeChanged;
    }

    private void ThemeService_ThemeChanged(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke runs the restyle on the view's UI thread, whatever thread raises the
        // event.
        Dispatcher.Invoke(UpdateTabVisuals);
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tab })
            ShowTab(tab);
    }

    private void ShowTab(string tab)
    {
        _activeTab = tab;
        // Unknown tags fall back to the language panel, but _activeTab keeps the unknown value, so
        // no tab button is highlighted.
        FrameworkElement panel = tab switch
        {
            "theme" => Wire(new ThemeSettingsPanel()),
            "store" => Wire(new StoreSettingsPanel()),
            "users" => Wire(new UsersSettingsPanel()),
            "permissions" => Wire(new PermissionsSettingsPanel()),
            "security" => Wire(new SecuritySettingsPanel()),
            "equipment" => Wire(new EquipmentSettingsPanel()),
            "backup" => Wire(new BackupSettingsPanel()),
            "labels" => Wire(new LabelsSettingsPanel()),
            "data" => Wire(new DataTransferSettingsPanel()),
            "update" => Wire(new UpdateSettingsPanel()),
            "reset" => Wire(new ResetSettingsPanel()),
            "about" => Wire(new AboutSettingsPanel()),
            "telegram" => Wire(new TelegramSettingsPanel()),
            _ => Wire(new LanguageSettingsPanel())
        };
        ThemeService.NormalizeVisualTree(panel);
        PanelHost.Content = panel;
        UpdateTabVisuals();
    }

    private void UpdateTabVisuals()
    {
        foreach (Button button in new[] { LanguageTab, ThemeTab, StoreTab, UsersTab, PermissionsTab, SecurityTab, EquipmentTab, BackupTab, LabelsTab, DataTab, UpdateTab, ResetTab, AboutTab, TelegramTab })
        {
            // A button is active when its Tag equals the current tab string, for example Tag
            // "backup" with _activeTab "backup".
            bool active = Equals(button.Tag, _activeTab);
            button.Background = active ? (Brush)FindResource("PrimaryGradientBrush") : (Brush)FindResource("ControlSurfaceBrush");
            button.Foreground = active ? Brushes.White : (Brush)FindResource("InkBrush");
            button.BorderBrush = active ? (Brush)FindResource("GlassBorderBrush") : (Brush)FindResource("InputBorderBrush");
        }
    }

    /// <summary>
    /// Each panel type declares its own ToastRequested event, so the switch needs a case per type;
    /// a type with no matching case is returned unchanged and unwired.
    /// </summary>
    private T Wire<T>(T panel) where T : FrameworkElement
    {
        switch (panel)
        {
            case LanguageSettingsPanel language: language.ToastRequested += ForwardToast; break;
            case ThemeSettingsPanel theme: theme.ToastRequested += ForwardToast; break;
            case StoreSettingsPanel store: store.ToastRequested += ForwardToast; break;
            case UsersSettingsPanel users: users.ToastRequested += ForwardToast; break;
            case PermissionsSettingsPanel permissions: permissions.ToastRequested += ForwardToast; break;
            case SecuritySettingsPanel security: security.ToastRequested += ForwardToast; break;
            case EquipmentSettingsPanel equipment: equipment.ToastRequested += ForwardToast; break;
            case BackupSettingsPanel backup: backup.ToastRequested += ForwardToast; break;
            case LabelsSettingsPanel labels: labels.ToastRequested += ForwardToast; break;
            case DataTransferSettingsPanel data: data.ToastRequested += ForwardToast; break;
            case UpdateSettingsPanel update: update.ToastRequested += ForwardToast; break;
            case ResetSettingsPanel reset: reset.ToastRequested += ForwardToast; break;
            case TelegramSettingsPanel telegram: telegram.ToastRequested += ForwardToast; break;
        }
        return panel;
    }

    /// <summary>
    /// Re-raises with this view as sender, so listeners see SettingsView rather than the inner
    /// panel.
    /// </summary>
    private void ForwardToast(object? sender, string text) => ToastRequested?.Invoke(this, text);
}
