/*
 * Lets the user choose the Light, Dark or System theme mode, and keeps the three choice buttons,
 * their check marks and a resolved-theme line in step with ThemeService. A click parses the
 * button's Tag into AppThemeMode, sets the mode and redraws. Changes made elsewhere arrive through
 * ThemeChanged, which is subscribed only while the panel is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class ThemeSettingsPanel : UserControl
{
    public event EventHandler<string>? ToastRequested;

    public ThemeSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateVisuals();
        Loaded += (_, _) => ThemeService.ThemeChanged += ThemeService_ThemeChanged;
        Unloaded += (_, _) => ThemeService.ThemeChanged -= ThemeService_ThemeChanged;
    }

    private void ThemeService_ThemeChanged(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke runs UpdateVisuals synchronously on the panel's own thread, so the
        // handler also works when the event is raised on another thread.
        Dispatcher.Invoke(UpdateVisuals);
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.Tag is string tag &&
            Enum.TryParse<AppThemeMode>(tag, out var mode))
        {
            ThemeService.SetMode(mode);
            UpdateVisuals();
            ToastRequested?.Invoke(this, LocalizationService.Get("Theme.Changed"));
        }
    }

    private void UpdateVisuals()
    {
        ApplyChoice(LightButton, LightCheck, ThemeService.Mode == AppThemeMode.Light);
        ApplyChoice(DarkButton, DarkCheck, ThemeService.Mode == AppThemeMode.Dark);
        ApplyChoice(SystemButton, SystemCheck, ThemeService.Mode == AppThemeMode.System);
        // Uses IsDark rather than Mode, so in System mode the line still names a concrete light or
        // dark theme.
        ResolvedThemeText.Text = LocalizationService.Format("Theme.Resolved", LocalizationService.Get(ThemeService.IsDark ? "Theme.Dark" : "Theme.Light"));
        ThemeService.NormalizeVisualTree(this);
    }

    /// <summary>
    /// A selected choice gets the gradient, white text and glass border, and the others get the
    /// plain surface. A Collapsed check mark takes no layout space.
    /// </summary>
    private void ApplyChoice(Button button, FrameworkElement check, bool selected)
    {
        button.Background = selected ? (Brush)FindResource("PrimaryGradientBrush") : (Brush)FindResource("ControlSurfaceBrush");
        button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
        button.BorderBrush = selected ? (Brush)FindResource("GlassBorderBrush") : (Brush)FindResource("InputBorderBrush");
        check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
    }
}
