using QuaneZa.Services;

namespace QuaneZa.Models;

/// <summary>
/// Display row for a single cash movement. PaymentMethod defaults to "Cash", so rows built without
/// it render as cash operations and get no payment prefix.
/// </summary>
public sealed record CashMovementItem(
    DateTime CreatedAt,
    string MovementType,
    decimal Amount,
    string Notes,
    string Category = "",
    string CreatedByName = "",
    string PaymentMethod = "Cash")
{
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    public string AmountText => CurrencyService.Format(Amount);

    /// <summary>
    /// Only the three known types are localized; any other value is shown raw rather than looked up
    /// under a missing key.
    /// </summary>
    public string MovementText => MovementType is "Deposit" or "Withdrawal" or "Expense"
        ? LocalizationService.Get("CashShift." + MovementType)
        : MovementType;

    /// <summary>Красивое название категории расхода/вывода, либо пустая строка если её нет.</summary>
    public string CategoryText => CashMovementCategories.DisplayName(Category);

    public bool HasCategory => !string.IsNullOrWhiteSpace(Category);

    /// <summary>«Наличными»/«Карта»/«Перевод» — отображаемый способ оплаты операции.</summary>
    public string PaymentMethodText => PaymentMethodService.GetDisplayName(PaymentMethod);

    /// <summary>
    /// Any method other than exactly "Cash" counts as non-cash, including an empty string or a
    /// different casing.
    /// </summary>
    public bool IsCard => PaymentMethod != "Cash";

    /// <summary>Пометка для отображения в колонке «Описание»: сначала способ оплаты, затем категория и комментарий —
    /// например «Карта — Зарплата — Аванс», без пометки — «Зарплата — Аванс».</summary>
    public string NotesDisplay
    {
        get
        {
            // Order is payment method, then category, then notes; an empty list joins to an empty
            // string.
            var parts = new List<string>(3);
            if (IsCard)
                parts.Add(PaymentMethodText);
            if (HasCategory)
                parts.Add(CategoryText);
            if (!string.IsNullOrWhiteSpace(Notes))
                parts.Add(Notes);
            return string.Join(" — ", parts);
        }
    }
}
