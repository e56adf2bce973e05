using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using QuaneZa.Data;

namespace QuaneZa.Services;

/// <summary>
/// Sends a test message and the day's figures to a Telegram chat through the Bot API's
/// sendMessage. App.OnExit waits for the daily report on the UI thread, so every await leaves that
/// thread's context and the client gives up after a few seconds.
/// </summary>
public sealed class TelegramReportService
{
    public static TelegramReportService Instance { get; } = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly AppSettingsRepository _settings = new(DatabaseService.Instance);

    public bool Enabled { get => _settings.GetBool("telegram.enabled"); set => _settings.SetBool("telegram.enabled", value); }
    public string BotToken { get => _settings.Get("telegram.botToken"); set => _settings.Set("telegram.botToken", value.Trim()); }
    public string ChatId { get => _settings.Get("telegram.chatId"); set => _settings.Set("telegram.chatId", value.Trim()); }

    /// <summary>
    /// Read from settings so that a run or a test can point the sends at stubs/TelegramBotApi.
    /// </summary>
    private string ApiBaseUrl => _settings.Get("telegram.apiBaseUrl", "https://api.telegram.org").TrimEnd('/');

    /// <summary>
    /// Read from the setting itself: StoreSettingsService.Load also resolves the receipt footer's
    /// localized default, which the test message does not need.
    /// </summary>
    private string StoreName => _settings.Get("store.name", "QUANEZA");

    /// <summary>
    /// The test text holds only the program's and the store's names, so it reads the same in
    /// either language. Any failure, including a timeout, is a false result.
    /// </summary>
    public async Task<bool> SendTestAsync()
    {
        try
        {
            return await SendAsync($"✅ QUANEZA: {StoreName}").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Write("Telegram.Test", ex);
            return false;
        }
    }

    /// <summary>
    /// Sent at exit; nothing happens unless the report is switched on with a token and a chat id.
    /// Errors reach the caller, which logs them.
    /// </summary>
    public async Task SendDailyReportAsync()
    {
        if (!Enabled || string.IsNullOrWhiteSpace(BotToken) || string.IsNullOrWhiteSpace(ChatId)) return;
        if (!await SendAsync(BuildDailyReport()).ConfigureAwait(false))
            AppLog.Write("Telegram.DailyReport", message: "rejected by the Bot API");
    }

    /// <summary>
    /// Today's figures as the dashboard computes them, with the cash/card split from the report
    /// for the same day, labelled in the current language.
    /// </summary>
    private string BuildDailyReport()
    {
        var today = new DashboardRepository(DatabaseService.Instance).GetSummary();
        var split = new ReportRepository(DatabaseService.Instance).GetSummary(DateTime.Today, DateTime.Today.AddDays(1));
        static string Line(string key, string value) => $"{LocalizationService.Get(key)}: {value}";
        return string.Join("\n",
            LocalizationService.Format("Telegram.Report.Title", StoreName, DateTime.Today.ToString("dd.MM.yyyy")),
            Line("Telegram.Report.Sales", CurrencyService.Format(today.SalesToday)),
            Line("Telegram.Report.Receipts", today.ReceiptCount.ToString()),
            Line("Telegram.Report.Average", CurrencyService.Format(today.AverageCheck)),
            Line("Sales.Cash", CurrencyService.Format(split.CashSales)),
            Line("Sales.Card", CurrencyService.Format(split.CardSales)),
            Line("Telegram.Report.Returns", CurrencyService.Format(today.ReturnsToday)),
            Line("Telegram.Report.DebtSales", CurrencyService.Format(today.DebtsToday)),
            Line("Telegram.Report.Expenses", CurrencyService.Format(today.ExpensesToday)));
    }

    /// <summary>
    /// The Bot API answers with JSON whose "ok" tells whether the message was sent, also on error
    /// statuses.
    /// </summary>
    private async Task<bool> SendAsync(string text)
    {
        using var response = await Http.PostAsJsonAsync($"{ApiBaseUrl}/bot{BotToken}/sendMessage",
            new { chat_id = ChatId, text }).ConfigureAwait(false);
        using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        return answer.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    }
}
