// Stand-in for the Telegram Bot API's sendMessage (POST /bot{token}/sendMessage with chat_id and
// text), for runs and tests that must not reach api.telegram.org. It accepts one token and one
// chat id, keeps and prints each message, and answers as the real API does: {"ok":true,"result":
// {message_id, date, chat, text}} on success, {"ok":false,"error_code","description"} otherwise.
// Run: dotnet run --project stubs/TelegramBotApi -- PORT [TOKEN] [CHAT_ID]
// and set the program's AppSettings value telegram.apiBaseUrl to http://127.0.0.1:PORT.
using System.Net;
using System.Text;
using System.Text.Json;

namespace TelegramBotApi;

public sealed class BotApiStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly string _chatId;
    private long _lastMessageId;

    /// <summary>Texts received so far, in order; lock it while reading from another thread.</summary>
    public List<string> Messages { get; } = [];

    public BotApiStub(int port, string token, string chatId)
    {
        _token = token;
        _chatId = chatId;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static async Task Main(string[] args)
    {
        if (args.Length == 0 || !int.TryParse(args[0], out var port))
        {
            Console.WriteLine("usage: TelegramBotApi PORT [TOKEN] [CHAT_ID]");
            return;
        }
        var token = args.Length > 1 ? args[1] : "123456:stub-token";
        var chatId = args.Length > 2 ? args[2] : "1001";
        using var stub = new BotApiStub(port, token, chatId);
        Console.WriteLine($"Telegram Bot API stand-in on http://127.0.0.1:{port}/ (token {token}, chat {chatId}); Ctrl+C stops it.");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // the listener was closed
            var (status, body) = Handle(context.Request);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Like the real API: an unknown token is 401, another method 404, an unknown chat or an empty
    /// text 400. chat_id may come as a number or a string.
    /// </summary>
    private (int Status, object Body) Handle(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        if (!path.StartsWith($"/bot{_token}/", StringComparison.Ordinal)) return Error(401, "Unauthorized");
        if (path != $"/bot{_token}/sendMessage") return Error(404, "Not Found");

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        using var json = JsonDocument.Parse(reader.ReadToEnd());
        var chatId = json.RootElement.TryGetProperty("chat_id", out var c) ? c.ToString() : string.Empty;
        var text = json.RootElement.TryGetProperty("text", out var t) ? t.GetString() ?? string.Empty : string.Empty;
        if (chatId != _chatId) return Error(400, "Bad Request: chat not found");
        if (text.Length == 0) return Error(400, "Bad Request: message text is empty");

        long id;
        lock (Messages)
        {
            Messages.Add(text);
            id = ++_lastMessageId;
        }
        Console.WriteLine($"message {id} to chat {chatId}:\n{text}\n");
        return (200, new
        {
            ok = true,
            result = new
            {
                message_id = id,
                date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                chat = new { id = long.TryParse(chatId, out var n) ? n : 0, type = "private" },
                text
            }
        });
    }

    private static (int, object) Error(int code, string description) => (code, new { ok = false, error_code = code, description });

    public void Dispose() => _listener.Close();
}
