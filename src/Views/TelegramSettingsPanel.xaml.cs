/*
 * Binds the Telegram report settings to this panel. The bot token and chat id boxes write straight
 * into the shared TelegramReportService instance as the user types, an enable button flips its
 * Enabled flag, and a test button sends a test report. Refresh fills the boxes from the service on
 * Loaded, and outcomes are reported through ToastRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class TelegramSettingsPanel : UserControl
{
    private bool _loading;
    public event EventHandler<string>? ToastRequested;

    public TelegramSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        // Setting Text raises TextChanged, and this flag makes both change handlers skip writing
        // the loaded values back until loading ends.
        _loading = true;
        var telegram = TelegramReportService.Instance;
        BotTokenBox.Text = telegram.BotToken;
        ChatIdBox.Text = telegram.ChatId;
        ApplyEnabled(telegram.Enabled);
        _loading = false;
    }

    private void ApplyEnabled(bool enabled)
    {
        EnabledButton.Content = LocalizationService.Get(enabled ? "Common.Enabled" : "Common.Disabled");
        EnabledButton.Background = enabled ? (Brush)FindResource("SuccessSurfaceBrush") : (Brush)FindResource("SurfaceMutedBrush");
        EnabledButton.Foreground = enabled ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("InkBrush");
    }

    private void Enabled_Click(object sender, RoutedEventArgs e)
    {
        var telegram = TelegramReportService.Instance;
        // Flips the flag on the service itself and reads it back, so the button style and the
        // message show the stored state.
        telegram.Enabled = !telegram.Enabled;
        ApplyEnabled(telegram.Enabled);
        ToastRequested?.Invoke(this, LocalizationService.Get(telegram.Enabled ? "Common.Enabled" : "Common.Disabled"));
    }

    private void BotToken_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        TelegramReportService.Instance.BotToken = BotTokenBox.Text;
    }

    private void ChatId_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        TelegramReportService.Instance.ChatId = ChatIdBox.Text;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the await so a second test cannot start before the first one finishes.
        TestButton.IsEnabled = false;
        var ok = await TelegramReportService.Instance.SendTestAsync();
        TestButton.IsEnabled = true;
        ToastRequested?.Invoke(this, LocalizationService.Get(ok ? "Telegram.TestOk" : "Telegram.TestFail"));
    }
}
