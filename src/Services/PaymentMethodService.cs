/*
 * Stores and reads per-method payment settings, card labels and enabled flags, in the application
 * settings table, and maps method codes to the labels shown to the user.
 */
using QuaneZa.Data;

namespace QuaneZa.Services;

public static class PaymentMethodService
{
    /// <summary>
    /// A new repository is created on every access, so nothing is held between calls.
    /// </summary>
    private static AppSettingsRepository Settings => new(DatabaseService.Instance);

    public static string GetCardName(int card)
    {
        var defaultName = $"Карта {card}";
        // A stored blank name falls back to the numbered default label.
        var name = Settings.Get($"payment.card{card}.name", defaultName).Trim();
        return string.IsNullOrWhiteSpace(name) ? defaultName : name;
    }

    public static void SetCardName(int card, string name) =>
        Settings.Set($"payment.card{card}.name", name.Trim());

    /// <summary>
    /// A method with no stored flag counts as enabled.
    /// </summary>
    public static bool IsEnabled(string method) =>
        Settings.GetBool($"payment.{method}.enabled", true);

    public static void SetEnabled(string method, bool enabled) =>
        Settings.SetBool($"payment.{method}.enabled", enabled);

    /// <summary>
    /// Only Card1 to Card3 use editable names; any unmatched code, null included, shows the cash
    /// label.
    /// </summary>
    public static string GetDisplayName(string method) => method switch
    {
        "Card1" => GetCardName(1),
        "Card2" => GetCardName(2),
        "Card3" => GetCardName(3),
        "Card" => LocalizationService.Get("Sales.Card"),
        "Debt" => LocalizationService.Get("Sales.Debt"),
        _ => LocalizationService.Get("Sales.Cash")
    };

    /// <summary>
    /// The generic "Card" code is not counted as a card here.
    /// </summary>
    public static bool IsCard(string method) => method is "Card1" or "Card2" or "Card3";
}
