/*
 * Builds read-only report rowsets from SQLite for the report builder: per-product sales totals and
 * per-line posted purchase items, both filtered by a local date range and an optional supplier,
 * plus a CSV file writer. Each query method converts its bounds to UTC text, opens its own
 * connection through DatabaseService, binds $from, $to and $supplierId, and maps each row to a
 * model record. Money comes back as integer minor units and is divided by 100. Category names come
 * from the custom category when it is non-blank, otherwise from the localized category key.
 * ExportCsv writes the header and lines exactly as given, and EscapeCsv is a separate helper for
 * quoting single fields.
 */
using Microsoft.Data.Sqlite;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Data;

/// <summary>
/// Data layer for the user report builder: reports over sales by product and
/// over purchases, plus CSV export. All queries are read-only.
/// </summary>
public sealed class ReportBuilderRepository
{
    private readonly DatabaseService _database;

    public ReportBuilderRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Returns one row per product sold in the half-open range [fromLocal, toLocal), ordered by net
    /// revenue, highest first. supplierId null means every product, 0 means products with no
    /// supplier, and any other value matches that supplier only.
    /// </summary>
    public List<ReportBuilderProductRow> GetProductsReport(
        DateTime fromLocal, DateTime toLocal, int? supplierId)
    {
        // The fixed-width, invariant-culture text sorts in time order, which the text comparison
        // against CreatedAtUtc depends on.
        var fromUtc = fromLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        var toUtc = toLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);

        // The product name falls back from CustomName to NameKey to Sku, with empty strings
        // treated as missing. For the revenue formula, take a line of 3 units with 1 returned at
        // price 500, on a receipt with subtotal 2000 and total 1800: 2 * 500 * 0.9 gives 900 minor
        // units. Cost uses the line's own UnitCostMinor unless it is NULL or 0. Otherwise it uses
        // the cost from the highest-Id purchase receipt for that product created no later than the
        // sale, and then 0.
        const string sql = @"
SELECT p.Id,
       COALESCE(NULLIF(p.CustomName,''), NULLIF(p.NameKey,''), p.Sku) AS Name,
       p.CategoryKey, p.CustomCategory,
       p.SupplierId, COALESCE(sup.Name,'') AS SupplierName,
       COALESCE(SUM(si.Quantity - si.ReturnedQuantity),0) AS Qty,
       -- Net revenue: the line price scaled by the receipt's discount ratio, counting
       -- only units the customer kept. LineTotalMinor is pre-discount and ignores
       -- returns, so it cannot be used here.
       CAST(ROUND(COALESCE(SUM((si.Quantity - si.ReturnedQuantity) * si.UnitPriceMinor *
           CASE WHEN s.SubtotalMinor > 0 THEN (s.TotalMinor * 1.0 / s.SubtotalMinor) ELSE 1 END),0)) AS INTEGER) AS RevenueMinor,
       COALESCE(SUM((si.Quantity-si.ReturnedQuantity) *
           COALESCE(NULLIF(si.UnitCostMinor, 0),
               (SELECT pri.UnitCostMinor FROM PurchaseReceiptItems pri
                JOIN PurchaseReceipts pr ON pr.Id=pri.PurchaseReceiptId
                WHERE pri.ProductId=si.ProductId AND pr.CreatedAtUtc<=s.CreatedAtUtc
                ORDER BY pr.Id DESC LIMIT 1), 0)),0) AS CostMinor
FROM SaleItems si
JOIN Sales s ON s.Id = si.SaleId
JOIN Products p ON p.Id = si.ProductId
LEFT JOIN Suppliers sup ON sup.Id = p.SupplierId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
  AND ($supplierId IS NULL OR
       (($supplierId = 0 AND p.SupplierId IS NULL) OR p.SupplierId = $supplierId))
GROUP BY p.Id
ORDER BY RevenueMinor DESC;";

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$from", fromUtc);
        command.Parameters.AddWithValue("$to", toUtc);
        // A null supplierId is bound as DBNull, so "$supplierId IS NULL" is true and the supplier
        // filter passes every row.
        command.Parameters.AddWithValue("$supplierId", (object?)supplierId ?? DBNull.Value);

        var rows = new List<ReportBuilderProductRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var categoryKey = reader.GetString(2);
            var custom = reader.IsDBNull(3) ? null : reader.GetString(3);
            var categoryName = !string.IsNullOrWhiteSpace(custom)
                ? custom
                : LocalizationService.Get(categoryKey);
            // Id and quantity are read as Int64 and narrowed to int. Revenue and cost are divided
            // into currency units, so 900 becomes 9.00.
            rows.Add(new ReportBuilderProductRow(
                (int)reader.GetInt64(0),
                reader.GetString(1),
                categoryName,
                reader.IsDBNull(4) ? null : reader.GetInt32(4),
                reader.GetString(5),
                (int)reader.GetInt64(6),
                reader.GetInt64(7) / 100m,
                reader.GetInt64(8) / 100m));
        }
        return rows;
    }

    /// <summary>
    /// Returns one row per item of a Posted purchase receipt in [fromLocal, toLocal), with the
    /// newest receipt first and items in insertion order. Here supplierId is a plain equality
    /// filter, so 0 has no "no supplier" meaning, unlike in GetProductsReport.
    /// </summary>
    public List<ReportBuilderPurchaseRow> GetPurchasesReport(
        DateTime fromLocal, DateTime toLocal, int? supplierId)
    {
        var fromUtc = fromLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        var toUtc = toLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);

        const string sql = @"
SELECT pr.DocumentNumber, pr.CreatedAtUtc, pr.SupplierId, COALESCE(s.Name,''),
       p.Id, COALESCE(NULLIF(p.CustomName,''), NULLIF(p.NameKey,''), p.Sku),
       p.CategoryKey, p.CustomCategory,
       pri.Quantity, pri.UnitCostMinor
FROM PurchaseReceiptItems pri
JOIN PurchaseReceipts pr ON pr.Id = pri.PurchaseReceiptId
JOIN Products p ON p.Id = pri.ProductId
LEFT JOIN Suppliers s ON s.Id = pr.SupplierId
WHERE pr.Status = 'Posted'
  AND pr.CreatedAtUtc >= $from AND pr.CreatedAtUtc < $to
  AND ($supplierId IS NULL OR pr.SupplierId = $supplierId)
ORDER BY pr.Id DESC, pri.Id;";

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$from", fromUtc);
        command.Parameters.AddWithValue("$to", toUtc);
        command.Parameters.AddWithValue("$supplierId", (object?)supplierId ?? DBNull.Value);

        var rows = new List<ReportBuilderPurchaseRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The stored timestamp text is read as UTC because of AssumeUniversal, and the result
            // is normalized to a UTC DateTime.
            var created = DateTime.TryParse(reader.GetString(1),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed.ToUniversalTime() : DateTime.UtcNow;
            var categoryKey = reader.GetString(6);
            var custom = reader.IsDBNull(7) ? null : reader.GetString(7);
            var categoryName = !string.IsNullOrWhiteSpace(custom)
                ? custom
                : LocalizationService.Get(categoryKey);
            // UnitCostMinor is converted from minor units, and quantity is narrowed from Int64 to
            // int.
            rows.Add(new ReportBuilderPurchaseRow(
                reader.GetString(0),
                created,
                (int)reader.GetInt64(2),
                reader.GetString(3),
                (int)reader.GetInt64(4),
                reader.GetString(5),
                categoryName,
                (int)reader.GetInt64(8),
                reader.GetInt64(9) / 100m));
        }
        return rows;
    }

    /// <summary>Exports a report rowset as UTF-8 CSV (with BOM, Excel-friendly) into the exports folder.</summary>
    public string ExportCsv(string reportType, string header, IEnumerable<string> lines)
    {
        // Exports go into a fixed folder under the user's local application data. CreateDirectory
        // makes any missing levels and does nothing when the folder already exists.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QUANEZA", "Exports");
        Directory.CreateDirectory(folder);
        // The file name is stamped with local time down to the second, for example
        // extra-products-yyyyMMdd-HHmmss.csv.
        var path = Path.Combine(folder, $"extra-{reportType}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(header);
        foreach (var line in lines) sb.AppendLine(line);
        // The whole text is built in memory and written in one call, which replaces any existing
        // file at the path. The UTF-8 encoder is told to emit the byte order mark.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return path;
    }

    /// <summary>
    /// Every value is wrapped in quotes, and inner quotes are doubled, so He said "hi" becomes "He
    /// said ""hi""".
    /// </summary>
    public static string EscapeCsv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
