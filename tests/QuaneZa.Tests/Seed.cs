using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using Xunit;

// The tests share one database, and shifts, resets and restores act on all of it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaneZa.Tests;

/// <summary>Seeds data the way the screens make it, each with its own unique name.</summary>
internal static class Seed
{
    public static DatabaseService Db => DatabaseService.Instance;

    public static string Tag() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>A product as the product form adds it (custom name, warehouse 1).</summary>
    public static ProductItem Product(decimal price, int stock)
    {
        var tag = Tag();
        return ProductCatalogService.Instance.AddCustom("P " + tag, "SKU-" + tag, "BC" + tag, "Cat " + tag, "—", price, price, stock);
    }

    /// <summary>The open shift, opened with 1000 cash when none is.</summary>
    public static long Shift()
    {
        var shifts = new CashShiftRepository(Db);
        return shifts.GetOpenShiftId() ?? shifts.Open(1000m);
    }

    public static void CloseShift()
    {
        var shifts = new CashShiftRepository(Db);
        if (shifts.GetOpenShiftId() is { } id) shifts.Close(id, 0m);
    }

    public static CustomerItem Customer(decimal debt = 0, int bonus = 0, decimal discount = 0)
    {
        var customer = new CustomerItem { Name = "C " + Tag(), Debt = debt, BonusPoints = bonus, DiscountPercent = discount };
        customer.Id = new CustomerRepository(Db).Save(customer);
        return customer;
    }

    public static CustomerItem Reload(CustomerItem customer) =>
        new CustomerRepository(Db).GetAll(customer.Name).Single();

    public static StockRecord Row(int productId, long warehouseId = 1) =>
        new WarehouseRepository(Db).GetStock(warehouseId).Single(x => x.ProductId == productId);

    public static int Stock(int productId, long warehouseId = 1) => Row(productId, warehouseId).Quantity;

    public static InvalidOperationException Refused(string code, Action action)
    {
        var error = Assert.Throws<InvalidOperationException>(action);
        Assert.Equal(code, error.Message);
        return error;
    }
}
