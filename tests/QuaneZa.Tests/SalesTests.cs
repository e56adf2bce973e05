/*
 * Tests drive SalesRepository and ReturnsRepository the way the sales screen does, then read back
 * stock, shift totals, customer debt and bonus points to check every side effect. All tests share
 * one database through Seed.Db, so open shifts and bonus settings carry from one test to the next.
 * Each test seeds its own uniquely named product and customer. Shift() must run before any sale,
 * because a sale without an open shift is refused. Shift totals are checked as a change from a
 * value read first, because other tests may already have booked sales into the same shift.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using Xunit;
using static QuaneZa.Tests.Seed;

namespace QuaneZa.Tests;

/// <summary>Sales and returns as the sales screen completes them.</summary>
public class SalesTests
{
    /// <summary>
    /// Built once, after TestSetup's module initializer has pointed DatabaseService.Instance at the
    /// temp database.
    /// </summary>
    private static readonly SalesRepository Sales = new(Db);
    private static readonly ReturnsRepository Returns = new(Db);

    [Fact]
    public void Cash_sale_takes_stock_and_lands_in_the_open_shift()
    {
        var shiftId = Shift();
        var product = Product(3.50m, 5);
        // The shift may already hold cash sales from other tests, so the check below compares the
        // change, not an absolute value.
        var before = new CashShiftRepository(Db).GetSummary(shiftId)!.CashSales;

        // 2 × 3.50 = 7.00 and 5 − 2 = 3 in stock; with no customer, no bonus points are earned.
        var result = Sales.CompleteSale([new SaleLineData(product.Id, 2, 3.50m)], "Cash", 1, "Retail");

        Assert.StartsWith("S-", result.ReceiptNumber);
        Assert.Equal(7.00m, result.Total);
        Assert.Equal(0, result.BonusEarnedPoints);
        Assert.Equal(3, Stock(product.Id));
        Assert.Equal(before + 7.00m, new CashShiftRepository(Db).GetSummary(shiftId)!.CashSales);
    }

    [Fact]
    public void Debt_sale_applies_customer_discount_promotion_and_bonus_then_books_the_debt()
    {
        Shift();
        // The first value is the earning percent, as the "2% of 1950" check below shows.
        new BonusRepository(Db).SaveSettings(2, 30);
        var a = Product(10m, 5);
        var b = Product(5m, 3);
        // StartsAt and EndsAt are both today, so the promotion is active only for the day the test
        // runs.
        new PromotionRepository(Db).Save(new PromotionItem
        {
            NameRu = "Акция", NameAz = "Aksiya", TypeCode = "Percent", PercentValue = 10, ScopeCode = "Product", ProductId = a.Id,
            StartsAt = DateTime.Today, EndsAt = DateTime.Today, IsActive = true
        });
        // The discount percent is passed to CompleteSale again below; 100 points redeem as 1.00,
        // so one point is worth 0.01.
        var customer = Customer(bonus: 100, discount: 10);

        // Subtotal 25.00, customer 10% = 2.50, promotion 10% of 20.00 = 2.00, bonus 100 points = 1.00.
        var result = Sales.CompleteSale(
            [new SaleLineData(a.Id, 2, 10m), new SaleLineData(b.Id, 1, 5m)],
            "Debt", 1, "Retail", customer.Id, customer.DiscountPercent, null, useMaximumBonus: true);

        Assert.Equal(19.50m, result.Total);
        Assert.Equal(2.50m, result.CustomerDiscount);
        Assert.Equal(2.00m, result.PromotionDiscount);
        Assert.Equal(100, result.BonusUsedPoints);
        // Points are earned on the total after all discounts, counted in minor units: 1950 × 2% =
        // 39.
        Assert.Equal(39, result.BonusEarnedPoints); // 2% of 1950
        var after = Reload(customer);
        Assert.Equal(19.50m, after.Debt);
        // 100 points used, then 39 earned, leaves a balance of 39.
        Assert.Equal(39, after.BonusPoints);
        Assert.Equal((3, 2), (Stock(a.Id), Stock(b.Id)));
        Assert.Contains(new CustomerDebtRepository(Db).GetHistory(customer.Id), x => x.TypeCode == "Sale" && x.Amount == 19.50m);
    }

    [Fact]
    public void Sale_is_refused_without_an_open_shift_or_enough_stock_and_changes_nothing()
    {
        var product = Product(1m, 5);
        // This closes whatever shift is open for the whole shared database; Shift() below opens a
        // fresh one with 1000.
        CloseShift();
        Refused("SHIFT_NOT_OPEN", () => Sales.CompleteSale([new SaleLineData(product.Id, 1, 1m)], "Cash"));
        Shift();
        // Two lines of 3 are summed against a stock of 5.
        Refused("INSUFFICIENT_STOCK", () => Sales.CompleteSale([new SaleLineData(product.Id, 3, 1m), new SaleLineData(product.Id, 3, 1m)], "Cash"));
        // The refused sale left stock untouched; nothing was taken for the first line alone.
        Assert.Equal(5, Stock(product.Id));
        Refused("DEBT_REQUIRES_CUSTOMER", () => Sales.CompleteSale([new SaleLineData(product.Id, 1, 1m)], "Debt"));
        Refused("INVALID_PAYMENT_METHOD", () => Sales.CompleteSale([new SaleLineData(product.Id, 1, 1m)], "Cheque"));
        Refused("INVALID_QUANTITY", () => Sales.CompleteSale([new SaleLineData(product.Id, 0, 1m)], "Cash"));
    }

    [Fact]
    public void Return_of_part_of_a_sale_refunds_it_and_puts_the_stock_back()
    {
        var shiftId = Shift();
        var product = Product(4m, 5);
        var receipt = Sales.CompleteSale([new SaleLineData(product.Id, 3, 4m)], "Cash").ReceiptNumber;
        var refundsBefore = new CashShiftRepository(Db).GetSummary(shiftId)!.CashRefunds;

        // The lowercase receipt is still found, so the lookup does not depend on case.
        var sale = Returns.FindSale(receipt.ToLowerInvariant())!;
        // CreateReturn reads the quantity chosen on the loaded line model.
        sale.Lines.Single().ReturnQuantity = 1;
        var number = Returns.CreateReturn(sale, "Cash", "damaged");

        Assert.StartsWith("R-", number);
        // 5 − 3 sold + 1 returned = 3.
        Assert.Equal(3, Stock(product.Id));
        var again = Returns.FindSale(receipt)!;
        Assert.Equal(4m, again.AlreadyReturned);
        // 3 sold − 1 returned = 2 still returnable; AlreadyReturned is 1 × 4.00.
        Assert.Equal(2, again.Lines.Single().MaxReturnable);
        Assert.Equal(refundsBefore + 4m, new CashShiftRepository(Db).GetSummary(shiftId)!.CashRefunds);
    }

    [Fact]
    public void Return_is_refused_for_nothing_chosen_a_bad_method_or_more_than_is_left()
    {
        Shift();
        var product = Product(2m, 2);
        var receipt = Sales.CompleteSale([new SaleLineData(product.Id, 2, 2m)], "Cash").ReceiptNumber;
        var sale = Returns.FindSale(receipt)!;
        // No line has a ReturnQuantity yet, so there is nothing to return.
        Refused("NO_RETURN_ITEMS", () => Returns.CreateReturn(sale, "Cash", null));
        sale.Lines[0].ReturnQuantity = 2;
        // "Debt" is refused as a refund method for this cash sale.
        Refused("REFUND_METHOD_INVALID", () => Returns.CreateReturn(sale, "Debt", null));
        Returns.CreateReturn(sale, "Cash", null);
        // The same, now stale, selection again: the stored quantities refuse it.
        Refused("RETURN_QTY_INVALID", () => Returns.CreateReturn(sale, "Cash", null));
        // 2 − 2 sold + 2 returned = 2, which shows the refused third return changed nothing.
        Assert.Equal(2, Stock(product.Id));
    }

    [Fact]
    public void Return_of_a_debt_sale_lowers_the_debt_and_takes_back_earned_bonus()
    {
        Shift();
        new BonusRepository(Db).SaveSettings(2, 30);
        var product = Product(10m, 4);
        var customer = Customer();
        var receipt = Sales.CompleteSale([new SaleLineData(product.Id, 4, 10m)], "Debt", 1, "Retail", customer.Id).ReceiptNumber;
        // 40.00 is 4000 minor units, and 2% of that is 80 points.
        Assert.Equal(80, Reload(customer).BonusPoints);

        var sale = Returns.FindSale(receipt)!;
        sale.Lines[0].ReturnQuantity = 1;
        // The refund method is "Cash", yet the debt is what the return lowers.
        Returns.CreateReturn(sale, "Cash", null);

        var after = Reload(customer);
        Assert.Equal(30m, after.Debt);
        // Returning 10.00 of the sale takes back its 20 points: 80 − 20 = 60. The debt goes from
        // 40 to 30.
        Assert.Equal(60, after.BonusPoints);
        Assert.Contains(new CustomerDebtRepository(Db).GetHistory(customer.Id), x => x.TypeCode == "Return" && x.Amount == -10m);
    }
}
