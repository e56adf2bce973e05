using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using Xunit;

namespace QuaneZa.Tests;

/// <summary>
/// The returns page's jobs: find a sale, return part of it, see the totals, and refund card sales to
/// the card they were paid with.
/// </summary>
public class ReturnsPageTests
{
    private readonly ReturnsRepository _returns = new(DatabaseService.Instance);
    private readonly CashShiftRepository _shifts = new(DatabaseService.Instance);

    [Fact]
    public void Card_refund_lowers_the_sale_s_own_card_balance()
    {
        var shiftId = _shifts.GetOpenShiftId() ?? _shifts.Open(0m);
        var sale = Sell("RefundCard", "Card3");
        var before = _shifts.GetCardBalance(shiftId, "Card3");

        sale.Lines[0].ReturnQuantity = 1;
        _returns.CreateReturn(sale, "Card", null);

        Assert.Equal(before - 10m, _shifts.GetCardBalance(shiftId, "Card3"));
    }

    [Fact]
    public void Partial_return_shows_in_the_sale_list_and_the_totals()
    {
        _ = _shifts.GetOpenShiftId() ?? _shifts.Open(0m);
        var sale = Sell("PagePartial", "Cash");
        var before = _returns.GetTotals();

        sale.Lines[0].ReturnQuantity = 1;
        _returns.CreateReturn(sale, "Cash", null);

        var row = Assert.Single(_returns.GetSalesForReturn(DateTime.Today, DateTime.Today, sale.ReceiptNumber));
        Assert.Equal(10m, row.AlreadyReturned);
        Assert.True(row.CanReturn);
        var after = _returns.GetTotals();
        Assert.True(after.TodayCount > before.TodayCount && after.AllTotal >= before.AllTotal + 10m);
    }

    /// <summary>
    /// Sells two units at 10.00 of a product of its own, as the till does, and reads the sale back
    /// as the returns page opens it.
    /// </summary>
    private ReturnSaleInfo Sell(string name, string paymentMethod)
    {
        var code = name + Guid.NewGuid().ToString("N")[..8];
        var product = ProductCatalogService.Instance.AddCustom(code, code, code, "Test", "—", 10m, 10m, 5);
        var result = new SalesRepository(DatabaseService.Instance)
            .CompleteSale([new SaleLineData(product.Id, 2, 10m)], paymentMethod);
        return _returns.FindSale(result.ReceiptNumber)!;
    }
}
