/*
 * Tests run the catalogue, purchase receipts, supplier debts, warehouse transfers, stock-taking
 * and Excel import through their services and repositories. Each test then reads the results back
 * through Seed's Row and Stock helpers or the repositories' own queries. They share one database,
 * so every product, supplier and warehouse gets a Tag() suffix to keep the Single lookups
 * unambiguous. Refusals are checked by their exact message code through Seed.Refused. Refused
 * calls are followed by a read that shows the stored data was left unchanged.
 */
using ClosedXML.Excel;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using Xunit;
using static QuaneZa.Tests.Seed;

namespace QuaneZa.Tests;

/// <summary>Catalogue, purchases, suppliers, warehouses, stock-taking and the Excel import.</summary>
public class StockTests
{
    private static readonly PurchaseRepository Purchases = new(Db);

    /// <summary>
    /// A fresh supplier per test keeps the debt and receipt totals below free of other tests'
    /// purchases.
    /// </summary>
    private static SupplierItem Supplier() =>
        new SupplierRepository(Db).Add("Sup " + Tag(), "Ali", "+994", "", "", "", "", "", true);

    /// <summary>
    /// Builds a purchase line from a product, with the quantity and unit cost the receipt will
    /// post.
    /// </summary>
    private static PurchaseLineItem Line(ProductItem product, int quantity, decimal cost) =>
        new(product) { Quantity = quantity, UnitCost = cost };

    [Fact]
    public void Product_is_added_edited_and_deleted_through_the_catalogue()
    {
        var catalog = ProductCatalogService.Instance;
        var tag = Tag();
        var product = catalog.AddCustom("Tea " + tag, "T-" + tag, "B-" + tag, "Drinks", 2.40m);
        // The new product appears in the in-memory Products list, not only in the database.
        Assert.Contains(product, catalog.Products);

        // The stored row and the same in-memory object both reflect the edit (checked below).
        catalog.UpdateCustom(product, "Green tea " + tag, "T-" + tag, "B2-" + tag, "Drinks", 2.90m, 7, 1.50m);
        var row = new ProductRepository(Db).GetAllActive().Single(x => x.Id == product.Id);
        Assert.Equal(("Green tea " + tag, "B2-" + tag, 2.90m, 7, 1.50m), (row.Name, row.Barcode, row.RetailPrice, row.Stock, row.CostPrice));
        Assert.Equal("Green tea " + tag, product.Name);

        // Delete removes the product from both Products and the active products in the database.
        catalog.Delete(product);
        Assert.DoesNotContain(product, catalog.Products);
        Assert.DoesNotContain(new ProductRepository(Db).GetAllActive(), x => x.Id == product.Id);
    }

    [Fact]
    public void Purchase_paid_in_part_from_the_drawer_leaves_a_supplier_debt_that_a_payment_lowers()
    {
        // A shift is needed here because paying from the drawer lowers its ExpectedCash.
        var shiftId = Shift();
        var supplier = Supplier();
        var product = Product(9m, 2);
        var cashBefore = new CashShiftRepository(Db).GetSummary(shiftId)!.ExpectedCash;

        // 10 × 6.00 = 60.00, of which 20.00 is paid, leaving 40.00 owed to the supplier.
        var number = Purchases.PostReceipt(supplier.Id, [Line(product, 10, 6m)], 1, "Partial", 20m, paidFromCash: true);

        Assert.StartsWith("PR-", number);
        var row = Row(product.Id);
        // Stock is the 2 seeded units plus the 10 received.
        Assert.Equal((12, 6m, supplier.Name), (row.Quantity, row.CostPrice, row.SupplierName));
        Assert.Equal(cashBefore - 20m, new CashShiftRepository(Db).GetSummary(shiftId)!.ExpectedCash);
        Assert.Equal((1, 60m), new SupplierRepository(Db).GetReceiptTotals(supplier.Id));
        var debts = new SupplierDebtRepository(Db);
        Assert.Equal(40m, debts.GetDebts().Single(x => x.SupplierId == supplier.Id).Debt);

        // The note is passed with surrounding spaces as it is typed.
        debts.AddPayment(supplier.Id, 15m, " May ");
        Assert.Equal(25m, debts.GetDebts().Single(x => x.SupplierId == supplier.Id).Debt);
        Assert.Contains(debts.GetRecentPayments(), x => x.Amount == 15m && x.SupplierName == supplier.Name);
        // After the 15.00 payment only 25.00 is owed, so 25.01 is refused.
        Refused("PAYMENT_EXCEEDS_DEBT", () => debts.AddPayment(supplier.Id, 25.01m, null));
        // TryDelete returns false for this supplier, which has a receipt and an open debt.
        Assert.False(new SupplierRepository(Db).TryDelete(supplier.Id));
    }

    [Fact]
    public void Purchase_rules_partial_amount_and_weighted_average_cost()
    {
        var supplier = Supplier();
        var product = Product(9m, 0);
        // The partial amount equals the whole 2 × 5.00 = 10.00, and it is refused.
        Refused("INVALID_PARTIAL_PAYMENT", () => Purchases.PostReceipt(supplier.Id, [Line(product, 2, 5m)], 1, "Partial", 10m));
        // This call uses the default arguments, and it adds no supplier debt; only the "Debt"
        // receipt below adds 3 × 9.00 = 27.00.
        Purchases.PostReceipt(supplier.Id, [Line(product, 12, 6m)]);
        Purchases.PostReceipt(supplier.Id, [Line(product, 3, 9m)], 1, "Debt", null);
        // (12 × 6 + 3 × 9) / 15 = 6.60
        Assert.Equal((15, 6.60m), (Stock(product.Id), Row(product.Id).CostPrice));
        Assert.Equal(27m, new SupplierDebtRepository(Db).GetDebts().Single(x => x.SupplierId == supplier.Id).Debt);
    }

    [Theory]
    [InlineData("en-US")]
    [InlineData("az-Latn-AZ")]
    public void Typed_purchase_cost_takes_a_comma_or_a_dot_as_the_decimal_mark(string culture)
    {
        // CurrentCulture applies to the running thread, so it is restored in finally to keep it
        // from leaking into later tests.
        var saved = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(culture);
        try
        {
            var line = Line(Product(9m, 0), 2, 1m);
            // "12,5" reads as 12.5 under both cultures, including en-US, where a comma is a group
            // separator. LineTotal is 2 × 12.5 = 25.
            line.UnitCostText = "12,5";
            Assert.Equal((12.5m, 25m), (line.UnitCost, line.LineTotal));
            line.UnitCostText = "7.25";
            Assert.Equal(7.25m, line.UnitCost);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void Stock_moves_between_warehouses()
    {
        var warehouses = new WarehouseRepository(Db);
        var target = warehouses.AddWarehouse(" w" + Tag(), "Склад", "Anbar");
        var product = Product(1m, 5);

        // 3 of the 5 units move from warehouse 1 to the new warehouse.
        var number = warehouses.TransferStock(1, target.Id, product.Id, 3);

        Assert.StartsWith("TR-", number);
        Assert.Equal((2, 3), (Stock(product.Id), Stock(product.Id, target.Id)));
        Assert.Equal(3, warehouses.GetRecentTransfers().Single(x => x.TransferNumber == number).Units);
        // Only 2 units are left in warehouse 1.
        Refused("INSUFFICIENT_STOCK", () => warehouses.TransferStock(1, target.Id, product.Id, 3));
        // A transfer with the same source and target is refused, and the stock stays at 2.
        Refused("INVALID_TRANSFER", () => warehouses.TransferStock(1, 1, product.Id, 1));
        Assert.Equal(2, Stock(product.Id));
    }

    [Fact]
    public void Stock_taking_session_is_started_counted_and_completed()
    {
        var warehouse = new WarehouseRepository(Db).AddWarehouse("i" + Tag(), "Склад", "Anbar");
        var product = Product(1m, 6);
        // 4 units move in, leaving 2 in warehouse 1.
        new WarehouseRepository(Db).TransferStock(1, warehouse.Id, product.Id, 4);
        var inventory = new InventoryRepository(Db);

        var session = inventory.StartSession(warehouse.Id);
        // A second session for the same warehouse is refused while the first is still open.
        Refused("SESSION_ALREADY_OPEN", () => inventory.StartSession(warehouse.Id));
        var item = inventory.GetItems(session).Single(x => x.ProductId == product.Id);
        Assert.Equal(4, item.SystemQuantity);
        inventory.SetCount(session, product.Id, 3);
        // Completing the session sets the counted warehouse to 3; warehouse 1 keeps its 2 units.
        inventory.CompleteSession(session);

        Assert.Equal(3, Stock(product.Id, warehouse.Id));
        Assert.Equal(2, Stock(product.Id));
        var summary = inventory.GetRecentSessions().Single(x => x.Id == session);
        // Differences is 1 for the one product whose count differed, and WarehouseName is the
        // third name given to AddWarehouse.
        Assert.Equal(("Completed", 1, "Anbar"), (summary.Status, summary.Differences, summary.WarehouseName));
        // A completed session can no longer be completed, because it is no longer found.
        Refused("SESSION_NOT_FOUND", () => inventory.CompleteSession(session));
    }

    [Fact]
    public void Excel_import_is_planned_executed_and_logged()
    {
        var tag = Tag();
        var existing = Product(3m, 1);
        var path = Path.Combine(TestSetup.Root, $"import-{tag}.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.Worksheets.Add("Goods");
            // The data rows are, in order: a valid new row whose price is text with a comma; a
            // barcode already in the catalogue; a row with no name; a blank row; a repeat of the
            // first barcode; and a row with no barcode.
            object[][] rows =
            [
                ["Name", "Barcode", "Price", "Cost", "Qty", "Category"],
                ["Apple " + tag, "A" + tag, "12,50", 8, 4, "Fruit " + tag],
                ["Known", existing.Barcode!, "3", "", "", ""],
                ["", "X" + tag, "1", "", "", ""],
                [],
                ["Copy", "A" + tag, "1", "", "", ""],
                ["Pear " + tag, "", "2", "", 1, ""],
            ];
            // Cells are 1-based. The empty array writes nothing, which leaves sheet row 5 blank.
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            workbook.SaveAs(path);
        }
        var repository = new ProductImportRepository(Db);

        var table = ExcelTableReader.Read(path, 0, firstRowIsHeader: true);
        // LoadCatalog supplies the existing barcodes, so the "Known" row counts as skipped instead
        // of added.
        var plan = ProductImportService.BuildPlan(table, ProductImportService.AutoMap(table.Headers), false, repository.LoadCatalog());

        // The blank row is not counted, giving 5 rows: 2 added (apple, pear), 1 skipped, and 2
        // errors (no name, duplicate barcode).
        Assert.Equal((5, 2, 1, 2), (plan.TotalRows, plan.ToAdd, plan.SkippedExisting, plan.ErrorCount));
        Assert.Equal(["Fruit " + tag], plan.NewCategories);
        var pear = plan.Rows.Single(x => x.Name == "Pear " + tag);
        Assert.True(pear.BarcodeGenerated);
        // The pear's barcode is generated as 13 digits that start with 2.
        Assert.Matches("^2[0-9]{12}$", pear.Barcode);

        var result = repository.Execute(plan, 1, new ImportLogInfo(Path.GetFileName(path), table.SheetName, false, null));

        Assert.Equal(new ProductImportResult(2, 0, 1, 2), result);
        var apple = new ProductRepository(Db).GetAllActive().Single(x => x.Name == "Apple " + tag);
        Assert.Equal((12.50m, 8m, 4, "Fruit " + tag), (apple.RetailPrice, apple.CostPrice, apple.Stock, apple.Category));
        var log = repository.GetHistory().Single(x => x.FileName == Path.GetFileName(path));
        // Pieces 4 + 1 = 5. Retail 4 × 12.50 + 1 × 2 = 52.00, or 5200 minor units. Purchase 4 × 8
        // = 32.00, or 3200, because the pear has no cost.
        Assert.Equal(("Goods", 5, 2, 5L, 5200L, 3200L), (log.SheetName, log.TotalRows, log.Added, log.Pieces, log.RetailMinor, log.PurchaseMinor));
        // Problem rows are sheet rows with the header as row 1. The duplicate's argument "2" is
        // the sheet row of the first use of that barcode.
        Assert.Equal([(4, "ProductImport.ErrName", null), (6, "ProductImport.ErrDuplicateBarcode", "2")],
            repository.GetProblems(log.Id).Select(x => (x.Row, x.Key, x.Arg)));
    }
}
