/*
 * Builds a checkout price preview in a fixed order. A customer percentage discount comes off the
 * subtotal, then a promotion discount capped at what remains, then optional bonus points against
 * the payable amount. Promotion discounts and bonus points are minor units, hundredths of the
 * currency, so they are divided by 100 before being subtracted.
 */
using QuaneZa.Data;
using QuaneZa.Models;

namespace QuaneZa.Services;

public sealed class CommercePricingService
{
    private readonly PromotionRepository _promotions = new(DatabaseService.Instance);
    private readonly BonusRepository _bonus = new(DatabaseService.Instance);

    public PricingPreview Preview(IReadOnlyCollection<PricingLine> lines, CustomerItem? customer, string? promoCode, bool useMaximumBonus)
    {
        decimal subtotal = lines.Sum(x => x.UnitPrice * x.Quantity);
        decimal customerDiscountPercent = Math.Clamp(customer?.DiscountPercent ?? 0, 0, 100);
        // The percent is clamped to 0–100 and the discount rounded to cents away from zero; for
        // example, 15% of 33.30 is 4.995, which becomes 5.00.
        decimal customerDiscount = decimal.Round(subtotal * customerDiscountPercent / 100, 2, MidpointRounding.AwayFromZero);
        decimal afterCustomer = Math.Max(0, subtotal - customerDiscount);
        var evaluation = _promotions.Evaluate(lines, promoCode);
        decimal promotionDiscount = Math.Min(afterCustomer, evaluation.DiscountMinor / 100m);
        decimal payable = Math.Max(0, afterCustomer - promotionDiscount);
        // A missing customer, or one without a positive Id, has a balance of 0.
        int balance = customer?.Id > 0 ? _bonus.GetBalance(customer.Id) : 0;
        // With payable 50.00 and a MaxSpendPercent of 20, this gives 50×100×20/100 = 1000 points,
        // so at most 10.00 can be paid with bonus.
        int maximumBonus = (int)Math.Min(int.MaxValue, decimal.Round(payable * 100m * _bonus.MaxSpendPercent / 100m, 0, MidpointRounding.AwayFromZero));
        int bonusToUse = Math.Max(0, Math.Min(balance, maximumBonus));
        // MaxBonusPoints still reports the usable amount when the bonus is not applied.
        int applied = useMaximumBonus ? bonusToUse : 0;
        decimal finalTotal = Math.Max(0, payable - applied / 100m);
        return new PricingPreview
        {
            Subtotal = subtotal, CustomerDiscount = customerDiscount, PromotionDiscount = promotionDiscount,
            PayableBeforeBonus = payable, AvailableBonusPoints = balance, MaxBonusPoints = bonusToUse,
            BonusPointsToUse = applied, FinalTotal = finalTotal, PromotionId = evaluation.PromotionId,
            PromotionName = evaluation.Name, PromoCode = evaluation.PromoCode
        };
    }
}
