/*
 * Reads one customer's sales, debt and bonus data for display and writes nothing. Each query
 * method opens its own connection from the shared DatabaseService. The summary, line list and
 * receipt list count only sales whose status is Completed, PartiallyReturned or Returned, so all
 * three agree on which sales exist. GetReceipts can take the lines already loaded by
 * GetPurchaseLines to build its item previews. The static helpers group those same lines into
 * category and product choices in memory. Money is stored in minor units and divided by 100 on the
 * way out.
 */
using System.Globalization;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

/// <summary>
/// Read-only queries behind the "Customer Info" card: aggregated statistics, the flat list of
/// purchased article lines (grouped by category and by product on the client) and the
/// detail-level receipt list. Sales are filtered to the completed-like statuses used elsewhere.
/// </summary>
public sealed class CustomerInfoRepository
{
    private readonly DatabaseService _database;

    public CustomerInfoRepository(DatabaseService database) => _database = database;

    /// <summary>
    /// Runs three queries on one connection: sale aggregates, the customer's stored debt and bonus
    /// balance, and the sum of debt payments. A missing customer row leaves debt and bonus at zero
    /// rather than failing.
    /// </summary>
    public CustomerSummary GetSummary(long customerId)
    {
        using var connection = _database.OpenConnection();

        int purchaseCount;
        long spentMinor, returnedMinor;
        DateTime? first = null, last = null;
        using (var command = connection.CreateCommand())
        {
            // An aggregate without GROUP BY always yields one row, so the unchecked Read finds a
            // row even with no sales. COUNT is then 0, the sums fall back to 0 through COALESCE,
            // and MIN/MAX are NULL, which leaves both dates null. Spent is net of returns: a 50.00
            // sale with 12.00 returned adds 3800 minor units.
            command.CommandText = """
                SELECT COUNT(*), COALESCE(SUM(TotalMinor - ReturnedMinor), 0), COALESCE(SUM(ReturnedMinor), 0),
                       MIN(CreatedAtUtc), MAX(CreatedAtUtc)
                FROM Sales
                WHERE CustomerId = $id AND Status IN ('Completed','PartiallyReturned','Returned');
                """;
            command.Parameters.AddWithValue("$id", customerId);
            using var reader = command.ExecuteReader();
            reader.Read();
            purchaseCount = (int)reader.GetInt64(0);
            spentMinor = reader.GetInt64(1);
            returnedMinor = reader.GetInt64(2);
            if (!reader.IsDBNull(3)) first = ParseLocal(reader.GetString(3));
            if (!reader.IsDBNull(4)) last = ParseLocal(reader.GetString(4));
        }

        long debtMinor = 0, paidMinor = 0;
        int bonusPoints = 0;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT COALESCE(DebtMinor,0), COALESCE(BonusPoints,0) FROM Customers WHERE Id=$id;";
            command.Parameters.AddWithValue("$id", customerId);
            using var reader = command.ExecuteReader();
            if (reader.Read()) { debtMinor = reader.GetInt64(0); bonusPoints = (int)reader.GetInt64(1); }
        }
        using (var command = connection.CreateCommand())
        {
            // Amounts are negated before summing, so a Payment entry stored as -2500 counts as
            // 25.00 paid. With no payments the sum is 0.
            command.CommandText = """
                SELECT COALESCE(SUM(-AmountMinor), 0)
                FROM CustomerDebtTransactions
                WHERE CustomerId = $id AND TypeCode = 'Payment';
                """;
            command.Parameters.AddWithValue("$id", customerId);
            paidMinor = Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
        }

        return new CustomerSummary
        {
            PurchaseCount = purchaseCount,
            TotalSpent = spentMinor / 100m,
            ReturnedTotal = returnedMinor / 100m,
            FirstPurchase = first,
            LastPurchase = last,
            Debt = debtMinor / 100m,
            DebtPaid = paidMinor / 100m,
            BonusPoints = bonusPoints
        };
    }

    /// <summary>
    /// Returns one row per sold article line, newest sale first and items in Id order within a
    /// sale. This order decides which line ProductsOf picks for each product.
    /// </summary>
    public List<CustomerPurchaseLine> GetPurchaseLines(long customerId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The barcode subquery prefers a primary barcode, then the lowest barcode Id, and yields
        // '' when the product has none. The inner joins drop lines whose product row is missing.
        command.CommandText = """
            SELECT s.Id, s.ReceiptNumber, s.CreatedAtUtc, COALESCE(s.PaymentMethod,''),
                   si.ProductId, p.CustomName, p.NameKey, COALESCE(p.Sku,''),
                   COALESCE((SELECT b.Barcode FROM ProductBarcodes b WHERE b.ProductId = p.Id ORDER BY b.IsPrimary DESC, b.Id LIMIT 1), ''),
                   p.CustomCategory, p.CategoryKey, p.CustomVariant, p.VariantKey,
                   si.Quantity, si.ReturnedQuantity, si.UnitPriceMinor
            FROM Sales s
            JOIN SaleItems si ON si.SaleId = s.Id
            JOIN Products p ON p.Id = si.ProductId
            WHERE s.CustomerId = $id AND s.Status IN ('Completed','PartiallyReturned','Returned')
            ORDER BY s.Id DESC, si.Id;
            """;
        command.Parameters.AddWithValue("$id", customerId);

        var rows = new List<CustomerPurchaseLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Names, categories and variants go through Resolve. A category with neither override
            // nor key shows as "—", while names and variants fall back to empty text. Quantity
            // keeps the sold count, and returns are reported separately rather than subtracted.
            rows.Add(new CustomerPurchaseLine
            {
                SaleId = reader.GetInt64(0),
                ReceiptNumber = reader.GetString(1),
                CreatedAt = ParseLocal(reader.GetString(2)),
                PaymentMethod = reader.GetString(3),
                ProductId = reader.GetInt64(4),
                ProductName = Resolve(reader, 5, 6, string.Empty),
                Sku = reader.GetString(7),
                Barcode = reader.GetString(8),
                Category = Resolve(reader, 9, 10, "—"),
                Variant = Resolve(reader, 11, 12, string.Empty),
                Quantity = (int)reader.GetInt64(13),
                ReturnedQuantity = (int)reader.GetInt64(14),
                UnitPrice = reader.GetInt64(15) / 100m
            });
        }
        return rows;
    }

    /// <summary>
    /// Pass the lines from an earlier GetPurchaseLines call to avoid querying them twice; when
    /// omitted they are loaded here. Each preview joins at most three "name × quantity" entries
    /// with bullets and adds an ellipsis when the sale has more lines. For example, five lines give
    /// the first three plus "  …".
    /// </summary>
    public List<CustomerReceiptItem> GetReceipts(long customerId, IReadOnlyList<CustomerPurchaseLine>? lines = null)
    {
        lines ??= GetPurchaseLines(customerId);
        var previews = lines.GroupBy(l => l.SaleId).ToDictionary(g => g.Key,
            g => string.Join("  •  ", g.Take(3).Select(l => $"{l.ProductName} × {l.Quantity}")) + (g.Count() > 3 ? "  …" : string.Empty));

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Units is what the customer still holds: sold minus returned quantities summed over the
        // sale, or 0 for a sale with no item rows. Total and Returned are reported as stored, not
        // netted.
        command.CommandText = """
            SELECT s.Id, s.ReceiptNumber, s.CreatedAtUtc, COALESCE(s.PaymentMethod,''), s.TotalMinor, s.ReturnedMinor,
                   COALESCE((SELECT SUM(si.Quantity - si.ReturnedQuantity) FROM SaleItems si WHERE si.SaleId = s.Id), 0)
            FROM Sales s
            WHERE s.CustomerId = $id AND s.Status IN ('Completed','PartiallyReturned','Returned')
            ORDER BY s.Id DESC;
            """;
        command.Parameters.AddWithValue("$id", customerId);

        var rows = new List<CustomerReceiptItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A sale with no entry in previews gets an empty preview.
            var saleId = reader.GetInt64(0);
            rows.Add(new CustomerReceiptItem
            {
                SaleId = saleId,
                ReceiptNumber = reader.GetString(1),
                CreatedAt = ParseLocal(reader.GetString(2)),
                PaymentMethod = reader.GetString(3),
                Total = reader.GetInt64(4) / 100m,
                Returned = reader.GetInt64(5) / 100m,
                Units = (int)reader.GetInt64(6),
                ItemsPreview = previews.TryGetValue(saleId, out var preview) ? preview : string.Empty
            });
        }
        return rows;
    }

    /// <summary>
    /// The limit is clamped to 1..2000, so 0 or a negative value still returns the newest entry,
    /// and 5000 returns at most 2000.
    /// </summary>
    public List<BonusTransactionItem> GetBonusHistory(long customerId, int limit = 300)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT b.Id, b.PointsDelta, b.ReasonCode, COALESCE(b.ReferenceNumber,''), b.CreatedAtUtc
            FROM BonusTransactions b
            WHERE b.CustomerId = $id
            ORDER BY b.Id DESC LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$id", customerId);
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 2000));

        var rows = new List<BonusTransactionItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Unlike the other methods, CreatedAt here is marked UTC but not converted to local
            // time.
            rows.Add(new BonusTransactionItem
            {
                Id = reader.GetInt64(0),
                CustomerId = customerId,
                PointsDelta = (int)reader.GetInt64(1),
                ReasonCode = reader.GetString(2),
                ReferenceNumber = reader.GetString(3),
                CreatedAt = DateTime.SpecifyKind(DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture), DateTimeKind.Utc)
            });
        }
        return rows;
    }

    /// <summary>
    /// Categories are de-duplicated and sorted ignoring case under the current culture. "Drinks"
    /// and "drinks" appear once, in the spelling of whichever comes first.
    /// </summary>
    public static List<string> CategoriesOf(IEnumerable<CustomerPurchaseLine> lines) =>
        lines.Select(l => l.Category).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// A null or empty category set means no filter. Each product appears once and takes its name
    /// and category from its first line in the input. When the lines come from GetPurchaseLines,
    /// that is the most recent sale.
    /// </summary>
    public static List<CustomerProductOption> ProductsOf(IEnumerable<CustomerPurchaseLine> lines, IReadOnlyCollection<string>? categories = null) =>
        lines.Where(l => categories is null || categories.Count == 0 || categories.Contains(l.Category, StringComparer.CurrentCultureIgnoreCase))
            .GroupBy(l => l.ProductId).Select(g => g.First())
            .Select(l => new CustomerProductOption(l.ProductId, l.ProductName, l.Category))
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Column 1 is a custom override; column 2 a (possibly empty) localization key.</summary>
    private static string Resolve(SqliteDataReader reader, int customIndex, int keyIndex, string fallback)
    {
        // A non-blank override wins and is trimmed. Otherwise a non-blank key is looked up through
        // LocalizationService. The fallback is used only when both are blank or NULL.
        var custom = reader.IsDBNull(customIndex) ? null : reader.GetString(customIndex);
        if (!string.IsNullOrWhiteSpace(custom)) return custom.Trim();
        var key = reader.IsDBNull(keyIndex) ? null : reader.GetString(keyIndex);
        return !string.IsNullOrWhiteSpace(key) ? LocalizationService.Get(key) : fallback;
    }

    /// <summary>
    /// The stored text is parsed invariantly, declared UTC and then shifted to the machine's local
    /// time.
    /// </summary>
    private static DateTime ParseLocal(string utcText) =>
        DateTime.SpecifyKind(DateTime.Parse(utcText, CultureInfo.InvariantCulture), DateTimeKind.Utc).ToLocalTime();
}
