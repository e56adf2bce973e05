using System.Net;
using System.Net.Sockets;
using QuaneZa.Data;
using QuaneZa.Services;
using TelegramBotApi;
using Xunit;

namespace QuaneZa.Tests;

/// <summary>
/// The sends go to stubs/TelegramBotApi on a free loopback port, set through telegram.apiBaseUrl
/// as a run would set it. The daily report's text is WPF-bound (LocalizationService), so only its
/// disabled branch runs here.
/// </summary>
public class TelegramReportTests
{
    private static BotApiStub StartStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var stub = new BotApiStub(port, "42:test-token", "1001");
        new AppSettingsRepository(DatabaseService.Instance).Set("telegram.apiBaseUrl", $"http://127.0.0.1:{port}");
        TelegramReportService.Instance.BotToken = "42:test-token";
        TelegramReportService.Instance.ChatId = "1001";
        return stub;
    }

    [Fact]
    public async Task Test_message_reaches_the_bot_api_and_a_refusal_is_false()
    {
        using var stub = StartStub();
        Assert.True(await TelegramReportService.Instance.SendTestAsync());
        Assert.Contains("QUANEZA", Assert.Single(stub.Messages));

        TelegramReportService.Instance.ChatId = "999";
        Assert.False(await TelegramReportService.Instance.SendTestAsync());
        Assert.Single(stub.Messages);
    }

    [Fact]
    public async Task Daily_report_sends_nothing_while_disabled()
    {
        using var stub = StartStub();
        TelegramReportService.Instance.Enabled = false;
        await TelegramReportService.Instance.SendDailyReportAsync();
        Assert.Empty(stub.Messages);
    }
}
