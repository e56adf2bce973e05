/*
 * Holds the process-wide currency symbol. Initialize loads it from settings, and SetSymbol saves
 * it and raises Changed only when the trimmed value differs. Blank input falls back to the default
 * symbol.
 */
using QuaneZa.Data;

namespace QuaneZa.Services;

public static class CurrencyService
{
    private static readonly AppSettingsRepository Settings = new(DatabaseService.Instance);
    public static string Symbol { get; private set; } = "₼";
    public static event EventHandler? Changed;

    /// <summary>
    /// Until this runs, Symbol holds the default, and this method does not raise Changed.
    /// </summary>
    public static void Initialize()
    {
        var value = Settings.Get("store.currency", "₼").Trim();
        Symbol = string.IsNullOrWhiteSpace(value) ? "₼" : value;
    }

    public static void SetSymbol(string? symbol)
    {
        var normalized = string.IsNullOrWhiteSpace(symbol) ? "₼" : symbol.Trim();
        if (string.Equals(Symbol, normalized, StringComparison.Ordinal)) return;
        Symbol = normalized;
        Settings.Set("store.currency", normalized);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Prints two decimals using the current culture's separator, then a space and the symbol.
    /// </summary>
    public static string Format(decimal value) => $"{value:0.00} {Symbol}";
}
