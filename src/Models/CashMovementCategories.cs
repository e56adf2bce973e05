using System.Linq;
using QuaneZa.Services;

namespace QuaneZa.Models;

/// <summary>
/// Категории расходов и выводов из кассы. Значение хранится как код,
/// а показывается на экране его локализованное имя (см. <see cref="DisplayName"/>).
/// </summary>
public static class CashMovementCategories
{
    public const string Salary = "Salary";
    public const string Rent = "Rent";
    public const string Utilities = "Utilities";
    public const string Household = "Household";
    public const string Supplier = "Supplier";
    public const string Other = "Other";

    public static readonly string[] Codes =
    {
        Salary,
        Rent,
        Utilities,
        Household,
        Supplier,
        Other
    };

    /// <summary>Нормализует код: всё, что не из списка кодов, приводит к <see cref="Other"/>.</summary>
    public static string Normalize(string? code) =>
        Codes.FirstOrDefault(c => string.Equals(c, code?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Other;

    /// <summary>Локализованное имя категории (в текущем языке), либо пустая строка для пустого кода.</summary>
    public static string DisplayName(string? code)
    {
        // A blank code means no category, so it must not fall through to Normalize, which would
        // show it as Other.
        if (string.IsNullOrWhiteSpace(code))
            return string.Empty;

        // A non-blank unknown code such as "Fuel" is displayed under the Other label.
        return LocalizationService.Get("CashShift.Category." + Normalize(code));
    }
}
