/*
 * Holds one promotion's editable settings, with defaults for a new promotion, and derives display
 * text from its codes and the current language.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class PromotionItem
{
    public long Id { get; set; }
    public string NameRu { get; set; } = string.Empty;
    public string NameAz { get; set; } = string.Empty;
    /// <summary>
    /// Only az-AZ shows NameAz; any other language shows NameRu.
    /// </summary>
    public string? Name => LocalizationService.CurrentLanguage == "az-AZ" ? NameAz : NameRu;
    public string TypeCode { get; set; } = "Percent";
    /// <summary>
    /// Unknown or misspelled codes fall back to the percent label, just as ScopeName below falls
    /// back to the all-products label.
    /// </summary>
    public string TypeName => LocalizationService.Get(TypeCode switch { "Fixed" => "Promotions.TypeFixed", "BuyXGetY" => "Promotions.TypeBuyXGetY", _ => "Promotions.TypePercent" });
    public decimal PercentValue { get; set; }
    public decimal FixedValue { get; set; }
    public string ScopeCode { get; set; } = "All";
    public string ScopeName => LocalizationService.Get(ScopeCode switch { "Product" => "Promotions.ScopeProduct", "Category" => "Promotions.ScopeCategory", _ => "Promotions.ScopeAll" });
    public long? ProductId { get; set; }
    public string CategoryText { get; set; } = string.Empty;
    public string PromoCode { get; set; } = string.Empty;
    public int BuyQuantity { get; set; } = 2;
    public int FreeQuantity { get; set; } = 1;
    /// <summary>
    /// Defaults are taken at creation: from today to the same day one month later.
    /// </summary>
    public DateTime StartsAt { get; set; } = DateTime.Today;
    public DateTime EndsAt { get; set; } = DateTime.Today.AddMonths(1);
    public bool IsActive { get; set; } = true;
    public string PeriodText => $"{StartsAt:dd.MM.yyyy} — {EndsAt:dd.MM.yyyy}";
    public string StatusText => LocalizationService.Get(IsActive ? "Promotions.Active" : "Promotions.Inactive");
}
