/*
 * Builds an aggregated sales report for a local date range from SQLite, exports it to CSV, and
 * summarises stock per supplier. Get converts both bounds to UTC text, opens one connection, and
 * runs scalar totals and breakdown queries on it; each private helper receives that same
 * connection and the two formatted bounds. Sales queries share a half-open range (from inclusive,
 * to exclusive) and the statuses Completed, PartiallyReturned and Returned. Money is read as
 * integer minor units and divided by 100 into decimals.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Data;

public sealed class AdvancedReportRepository
{
    // Net turnover: the receipt total is allocated with the sale's own
    // promotion/discount multiplier, then previously returned amounts are
    // removed line by line.
    private const string NetRevenueMinor = """
CAST(ROUND(COALESCE(SUM((si.Quantity - si.ReturnedQuantity) * si.UnitPriceMinor *
    CASE WHEN s.SubtotalMinor > 0 THEN (s.TotalMinor * 1.0 / s.SubtotalMinor) ELSE 1 END),0)) AS INTEGER)
""";

    private readonly DatabaseService _database;

    public AdvancedReportRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// The range filters compare CreatedAtUtc as text against "yyyy-MM-dd HH:mm:ss" strings, so
    /// they depend on stored timestamps using the same sortable layout. toLocal is exclusive: a
    /// range ending at midnight leaves out sales at exactly that instant.
    /// </summary>
    public AdvancedReportSnapshot Get(DateTime fromLocal, DateTime toLocal)
    {
        var from = fromLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var to = toLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The snapshot initializer below runs every breakdown query before Get returns, so the
        // connection is still open for them and is disposed afterwards.
        using var connection = _database.OpenConnection();

        // Binds both bounds on every call; the ?? covers a null from ExecuteScalar, while each
        // query's COALESCE already turns a SUM over zero rows into 0.
        long Scalar(string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$from", from);
            command.Parameters.AddWithValue("$to", to);
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        }

        // Net sales per receipt are TotalMinor minus ReturnedMinor; for example 5000 with 1200
        // returned contributes 3800, shown as 38.00.
        var sales = Scalar("""
            SELECT COALESCE(SUM(TotalMinor-ReturnedMinor),0) FROM Sales WHERE CreatedAtUtc >= $from AND CreatedAtUtc < $to AND Status IN ('Completed','PartiallyReturned','Returned');
            """);
        // Discounts are summed as recorded on each sale, without reduction for later returns.
        var discounts = Scalar("""
            SELECT COALESCE(SUM(DiscountMinor),0) FROM Sales WHERE CreatedAtUtc >= $from AND CreatedAtUtc < $to AND Status IN ('Completed','PartiallyReturned','Returned');
            """);
        // Returns are selected by the return receipt's own date, whereas the sales totals use the
        // sale's date.
        var returns = Scalar("""
            SELECT COALESCE(SUM(TotalMinor),0) FROM ReturnReceipts WHERE CreatedAtUtc >= $from AND CreatedAtUtc < $to;
            """);
        // Bonus points are kept as a count; the snapshot does not divide them by 100.
        var bonuses = Scalar("""
            SELECT COALESCE(SUM(BonusUsedPoints),0) FROM Sales WHERE CreatedAtUtc >= $from AND CreatedAtUtc < $to AND Status IN ('Completed','PartiallyReturned','Returned');
            """);
        // Supplier debt covers all time because no range parameters are bound. Outstanding posted
        // receipt balances minus all supplier payments are clamped at zero, so 10000 owed against
        // 12000 paid gives 0 rather than -2000.
        using var supplierDebtCommand = connection.CreateCommand();
        supplierDebtCommand.CommandText = """
SELECT MAX(
    COALESCE((SELECT SUM(TotalMinor-PaidMinor) FROM PurchaseReceipts WHERE Status='Posted'),0)
    - COALESCE((SELECT SUM(AmountMinor) FROM SupplierPayments),0), 0);
""";
        var supplierDebt = Convert.ToInt64(supplierDebtCommand.ExecuteScalar() ?? 0L);

        // Purchase cost: each sold item keeps the cost captured at sale
        // time (UnitCostMinor). Items recorded before cost capture existed fall
        // back to the latest posted receipt unit cost on or before the sale date.
        var cost = Scalar("""
SELECT COALESCE(SUM((si.Quantity-si.ReturnedQuantity) *
    COALESCE(NULLIF(si.UnitCostMinor, 0),
        (SELECT pri.UnitCostMinor FROM PurchaseReceiptItems pri
         JOIN PurchaseReceipts pr ON pr.Id=pri.PurchaseReceiptId
         WHERE pri.ProductId=si.ProductId AND pr.Status='Posted' AND pr.CreatedAtUtc<=s.CreatedAtUtc
         ORDER BY pr.Id DESC LIMIT 1), 0)),0)
FROM SaleItems si JOIN Sales s ON s.Id=si.SaleId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned');
""");

        // Margin is net sales minus cost, e.g. 38.00 against 25.00 cost gives 13.00. Warehouse
        // names come from NameAz or NameRu via $az, with sales lacking a warehouse under '—'.
        // Employees are found through the SaleCompleted audit entry; sales without one fall under
        // 'System' (user id 0) and receipts are counted distinctly. Category and brand rows use
        // the NetRevenueMinor allocation, count net units, prefer a custom category over the key,
        // and keep the top 20.
        return new AdvancedReportSnapshot
        {
            Sales = sales / 100m,
            Margin = (sales - cost) / 100m,
            Discounts = discounts / 100m,
            Returns = returns / 100m,
            Bonuses = bonuses,
            SupplierDebt = supplierDebt / 100m,
            ByWarehouse = Breakdown(connection, """
SELECT COALESCE(CASE WHEN $az=1 THEN w.NameAz ELSE w.NameRu END,'—'), COALESCE(SUM(s.TotalMinor-s.ReturnedMinor),0), COUNT(*)
FROM Sales s LEFT JOIN Warehouses w ON w.Id=s.WarehouseId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY s.WarehouseId ORDER BY 2 DESC;
""", from, to),
            ByEmployee = Breakdown(connection, """
SELECT COALESCE(u.DisplayName,'System'), COALESCE(SUM(s.TotalMinor-s.ReturnedMinor),0), COUNT(DISTINCT s.Id)
FROM Sales s
LEFT JOIN AuditLog a ON a.EntityType='Sale' AND a.EntityId=s.Id AND a.ActionCode='SaleCompleted'
LEFT JOIN AppUsers u ON u.Id=a.UserId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY COALESCE(u.Id,0) ORDER BY 2 DESC;
""", from, to),
            ByCategory = Breakdown(connection, $"""
SELECT COALESCE(NULLIF(p.CustomCategory,''), NULLIF(p.CategoryKey,''), '—'), {NetRevenueMinor}, SUM(si.Quantity-si.ReturnedQuantity)
FROM SaleItems si JOIN Sales s ON s.Id=si.SaleId JOIN Products p ON p.Id=si.ProductId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY 1 ORDER BY 2 DESC LIMIT 20;
""", from, to),
            ByBrand = Breakdown(connection, $"""
SELECT COALESCE(NULLIF(b.Name,''), '—'), {NetRevenueMinor}, SUM(si.Quantity-si.ReturnedQuantity)
FROM SaleItems si JOIN Sales s ON s.Id=si.SaleId JOIN Products p ON p.Id=si.ProductId
LEFT JOIN Brands b ON b.Id=p.BrandId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY 1 ORDER BY 2 DESC LIMIT 20;
""", from, to),
            BySupplier = GetBySupplier(connection, from, to),
            ByPeriod = GetByPeriod(connection, from, to),
            DiscountBreakdown = GetDiscountBreakdown(connection, from, to),
            Abc = GetAbc(connection, from, to)
        };
    }

    /// <summary>
    /// Groups sold items by product supplier, unassigned products under id 0, in descending revenue
    /// order. Revenue scales by receipt total over subtotal: subtotal 10000 and total 9000 give
    /// 0.9, so 3 units at 2000 with 1 returned contribute 2 × 2000 × 0.9 = 3600, i.e. 36.00. Cost
    /// uses the captured UnitCostMinor, treating 0 as missing, then the posted receipt with the
    /// highest Id dated on or before the sale, then 0.
    /// </summary>
    private static List<SupplierSalesRow> GetBySupplier(SqliteConnection connection, string from, string to)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT COALESCE(p.SupplierId,0) AS SupplierIdOrZero,
       sup.Name AS SupplierName,
       CAST(ROUND(COALESCE(SUM((si.Quantity - si.ReturnedQuantity) * si.UnitPriceMinor *
    CASE WHEN s.SubtotalMinor > 0 THEN (s.TotalMinor * 1.0 / s.SubtotalMinor) ELSE 1 END),0)) AS INTEGER) AS SalesMinor,
       COALESCE(SUM((si.Quantity-si.ReturnedQuantity) *
           COALESCE(NULLIF(si.UnitCostMinor, 0),
               (SELECT pri.UnitCostMinor FROM PurchaseReceiptItems pri
                JOIN PurchaseReceipts pr ON pr.Id=pri.PurchaseReceiptId
                WHERE pri.ProductId=si.ProductId AND pr.Status='Posted' AND pr.CreatedAtUtc<=s.CreatedAtUtc
                ORDER BY pr.Id DESC LIMIT 1), 0)),0) AS CostMinor,
       COALESCE(SUM(si.Quantity-si.ReturnedQuantity),0) AS Qty
FROM SaleItems si
JOIN Sales s ON s.Id=si.SaleId
JOIN Products p ON p.Id=si.ProductId
LEFT JOIN Suppliers sup ON sup.Id=p.SupplierId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY SupplierIdOrZero
ORDER BY SalesMinor DESC;
""";
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        var rows = new List<SupplierSalesRow>();
        using var reader = cmd.ExecuteReader();
        var noSupplierLabel = LocalizationService.Get("Warehouse.NoSupplier");
        while (reader.Read())
        {
            // Id 0 is the same no-supplier marker that GetSupplierStockSummary accepts.
            var supplierId = Convert.ToInt32(reader.GetInt64(0));
            var supplierName = reader.IsDBNull(1) || string.IsNullOrWhiteSpace(reader.GetString(1))
                ? noSupplierLabel : reader.GetString(1);
            rows.Add(new SupplierSalesRow(
                supplierId,
                supplierName,
                reader.GetInt64(2) / 100m,
                reader.GetInt64(3) / 100m,
                Convert.ToInt32(reader.GetInt64(4))));
        }
        return rows;
    }

    /// <summary>Per-supplier stock snapshot: distinct products, total qty, cost value (at cost) and sales value (at retail price).</summary>
    public SupplierStockSummary GetSupplierStockSummary(int supplierId)
    {
        // Independent of Get: opens its own connection and uses no date range.
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Only active products count, and passing 0 selects products with no supplier. The LEFT
        // JOIN keeps products without stock rows in the distinct count while adding nothing to the
        // sums; quantities and values are summed across all StockBalances rows of each product.
        cmd.CommandText = """
SELECT COUNT(DISTINCT p.Id),
       COALESCE(SUM(sb.Quantity),0),
       COALESCE(SUM(sb.Quantity * p.CostPriceMinor),0),
       COALESCE(SUM(sb.Quantity * p.RetailPriceMinor),0)
FROM Products p
LEFT JOIN StockBalances sb ON sb.ProductId = p.Id
WHERE p.IsActive = 1
  AND (($supplierId = 0 AND p.SupplierId IS NULL) OR p.SupplierId = $supplierId);
""";
        cmd.Parameters.AddWithValue("$supplierId", supplierId);
        using var reader = cmd.ExecuteReader();
        // An aggregate without GROUP BY yields one row, so this zero summary is reached only if
        // Read returns false.
        if (!reader.Read()) return new SupplierStockSummary(0, 0, 0m, 0m);
        return new SupplierStockSummary(
            Convert.ToInt32(reader.GetInt64(0)),
            Convert.ToInt32(reader.GetInt64(1)),
            reader.GetInt64(2) / 100m,
            reader.GetInt64(3) / 100m);
    }

    /// <summary>
    /// Buckets sales by the calendar day of CreatedAtUtc converted with SQLite's 'localtime', i.e.
    /// the machine's time zone, in ascending order; days without sales produce no row.
    /// </summary>
    private static List<DailySalesReportItem> GetByPeriod(SqliteConnection connection, string from, string to)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT date(s.CreatedAtUtc,'localtime') AS Day,
       COALESCE(SUM(s.TotalMinor - s.ReturnedMinor),0), COUNT(*)
FROM Sales s
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY Day ORDER BY Day;
""";
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        var rows = new List<DailySalesReportItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var day = DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            rows.Add(new DailySalesReportItem(day, reader.GetInt64(1) / 100m, reader.GetInt32(2)));
        }
        return rows;
    }

    /// <summary>
    /// Returns three labelled rows in fixed order (customer, promotion, bonus) from a single
    /// aggregate, each sum divided by 100.
    /// </summary>
    private static List<AdvancedBreakdownRow> GetDiscountBreakdown(SqliteConnection connection, string from, string to)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT COALESCE(SUM(CustomerDiscountMinor),0), COALESCE(SUM(PromotionDiscountMinor),0), COALESCE(SUM(BonusUsedPoints),0)
FROM Sales
WHERE CreatedAtUtc >= $from AND CreatedAtUtc < $to
  AND Status IN ('Completed','PartiallyReturned','Returned');
""";
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return [];
        return
        [
            new AdvancedBreakdownRow { Name = LocalizationService.Get("AdvancedReports.DiscountCustomer"), Amount = reader.GetInt64(0) / 100m },
            new AdvancedBreakdownRow { Name = LocalizationService.Get("AdvancedReports.DiscountPromotion"), Amount = reader.GetInt64(1) / 100m },
            new AdvancedBreakdownRow { Name = LocalizationService.Get("AdvancedReports.DiscountBonus"), Amount = reader.GetInt64(2) / 100m }
        ];
    }

    /// <summary>
    /// Writes a semicolon-separated file under LocalApplicationData/QUANEZA/Exports named by local
    /// time to the second, so a second export in the same second overwrites the first; returns the
    /// full path. Supplier rows put the margin text in the Class column and discount rows leave
    /// Count empty. Amounts use the current culture, so the decimal separator may be a comma, which
    /// does not collide with ';'.
    /// </summary>
    public string ExportCsv(AdvancedReportSnapshot snapshot)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Exports");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"advanced-report-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var sb = new StringBuilder();
        sb.AppendLine("Section;Name;Amount;Count;Class");
        foreach (var row in snapshot.ByWarehouse) sb.AppendLine($"Warehouse;{Esc(row.Name)};{row.Amount:0.00};{row.Count};");
        foreach (var row in snapshot.ByEmployee) sb.AppendLine($"Employee;{Esc(row.Name)};{row.Amount:0.00};{row.Count};");
        foreach (var row in snapshot.ByCategory) sb.AppendLine($"Category;{Esc(row.Name)};{row.Amount:0.00};{row.Count};");
        foreach (var row in snapshot.ByBrand) sb.AppendLine($"Brand;{Esc(row.Name)};{row.Amount:0.00};{row.Count};");
        foreach (var row in snapshot.BySupplier) sb.AppendLine($"Supplier;{Esc(row.Name)};{row.Sales:0.00};{row.Quantity};Margin={row.Margin:0.00}");
        foreach (var row in snapshot.ByPeriod) sb.AppendLine($"Period;{row.DateText};{row.Revenue:0.00};{row.ReceiptCount};");
        foreach (var row in snapshot.DiscountBreakdown) sb.AppendLine($"Discount;{Esc(row.Name)};{row.Amount:0.00};;");
        foreach (var row in snapshot.Abc) sb.AppendLine($"ABC;{Esc(row.Name)};{row.Revenue:0.00};{row.Quantity};{row.ClassCode}");
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// Runs a three-column query (name, amount in minor units, count) with both bounds and $az,
    /// which is 1 when the current language code starts with "az". Names starting with "Category."
    /// are treated as localization keys and translated.
    /// </summary>
    private static List<AdvancedBreakdownRow> Breakdown(SqliteConnection connection, string sql, string from, string to)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        cmd.Parameters.AddWithValue("$az", LocalizationService.CurrentLanguage.StartsWith("az", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        var rows = new List<AdvancedBreakdownRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var name = reader.GetString(0);
            if (name.StartsWith("Category.", StringComparison.OrdinalIgnoreCase))
                name = LocalizationService.Get(name);
            rows.Add(new AdvancedBreakdownRow
            {
                Name = name,
                Amount = reader.GetInt64(1) / 100m,
                Count = Convert.ToInt32(reader.GetInt64(2))
            });
        }
        return rows;
    }

    /// <summary>
    /// Classifies products by cumulative share of net revenue, highest first: A while the running
    /// share is at most 0.80, B up to 0.95, else C. Revenues 600, 250, 100 and 50 (total 1000) give
    /// shares 0.60, 0.85, 0.95 and 1.00, so A, B, B, C. Names fall back from custom name to name
    /// key to SKU.
    /// </summary>
    private static List<AbcProductRow> GetAbc(SqliteConnection connection, string from, string to)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT COALESCE(NULLIF(p.CustomName,''), NULLIF(p.NameKey,''), p.Sku), SUM(si.Quantity-si.ReturnedQuantity), CAST(ROUND(COALESCE(SUM((si.Quantity - si.ReturnedQuantity) * si.UnitPriceMinor *
    CASE WHEN s.SubtotalMinor > 0 THEN (s.TotalMinor * 1.0 / s.SubtotalMinor) ELSE 1 END),0)) AS INTEGER)
FROM SaleItems si JOIN Sales s ON s.Id=si.SaleId JOIN Products p ON p.Id=si.ProductId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY p.Id ORDER BY 3 DESC;
""";
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        var raw = new List<(string Name, int Qty, long Amount)>();
        using (var r = cmd.ExecuteReader())
            while (r.Read()) raw.Add((r.GetString(0), Convert.ToInt32(r.GetInt64(1)), r.GetInt64(2)));
        // The full total is needed before classifying, because each share divides the running sum
        // by it.
        var total = raw.Sum(x => x.Amount);
        var running = 0L;
        var rows = new List<AbcProductRow>();
        foreach (var item in raw)
        {
            running += item.Amount;
            // If total revenue is zero or negative, share is fixed at 1, so every product becomes
            // C.
            var share = total <= 0 ? 1m : (decimal)running / total;
            var cls = share <= 0.80m ? "A" : share <= 0.95m ? "B" : "C";
            rows.Add(new AbcProductRow { Name = item.Name, Quantity = item.Qty, Revenue = item.Amount / 100m, ClassCode = cls });
        }
        return rows;
    }

    /// <summary>
    /// Quotes the value and doubles embedded quotes, so a"b becomes "a""b", keeping semicolons
    /// inside names from splitting columns.
    /// </summary>
    private static string Esc(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
