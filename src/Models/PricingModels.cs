/*
 * Plain data carriers for pricing: PricingLine holds a product id, a quantity and a unit price,
 * and PricingPreview holds the init-only amounts of one preview.
 */
namespace QuaneZa.Models;

public sealed record PricingLine(long ProductId, int Quantity, decimal UnitPrice);

public sealed class PricingPreview
{
    public decimal Subtotal { get; init; }
    public decimal CustomerDiscount { get; init; }
    public decimal PromotionDiscount { get; init; }
    public decimal PayableBeforeBonus { get; init; }
    public int AvailableBonusPoints { get; init; }
    public int MaxBonusPoints { get; init; }
    public int BonusPointsToUse { get; init; }
    public decimal FinalTotal { get; init; }
    /// <summary>
    /// Nullable, so a preview can carry no promotion.
    /// </summary>
    public long? PromotionId { get; init; }
    public string PromotionName { get; init; } = string.Empty;
    public string PromoCode { get; init; } = string.Empty;
}
