using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>The Settings tab that switches the program between Azerbaijani and Russian.</summary>
public partial class LanguageSettingsPanel : UserControl
{
    public event EventHandler<string>? ToastRequested;

    public LanguageSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateVisuals();
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string language }) return;
        LocalizationService.SetLanguage(language);
        UpdateVisuals();
        ToastRequested?.Invoke(this, LocalizationService.Get("Language.Changed"));
    }

    /// <summary>The current language is drawn as the selected choice, as the theme panel draws its mode.</summary>
    private void UpdateVisuals()
    {
        foreach (var button in new[] { AzButton, RuButton })
        {
            var selected = Equals(button.Tag, LocalizationService.CurrentLanguage);
            button.Background = selected ? (Brush)FindResource("PrimaryGradientBrush") : (Brush)FindResource("ControlSurfaceBrush");
            button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
            button.BorderBrush = selected ? (Brush)FindResource("GlassBorderBrush") : (Brush)FindResource("InputBorderBrush");
        }
    }
}
