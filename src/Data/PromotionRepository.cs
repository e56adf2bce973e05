/*
 * Stores promotions in a SQLite Promotions table and picks the single largest discount for a set
 * of priced lines. Save checks and normalizes an item, then writes money as integer minor units
 * (hundredths) and the period as whole local days converted to UTC text. GetAll reads rows back
 * and converts them to decimals and local times. Evaluate loads promotions that are active, inside
 * their period, and either have no code or match the given code. It computes each one's discount
 * on the eligible lines and keeps the largest. Each public method opens its own connection from
 * DatabaseService.
 */
using System.Globalization;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class PromotionRepository
{
    private readonly DatabaseService _database;
    public PromotionRepository(DatabaseService database) => _database = database;

    /// <summary>
    /// With activeOnly false the $activeOnly = 0 test passes every row. Active rows come first,
    /// newest Id first. COALESCE turns NULL category and code into empty strings so GetString is
    /// safe on them, while ProductId stays nullable.
    /// </summary>
    public List<PromotionItem> GetAll(bool activeOnly = false)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT Id, NameRu, NameAz, PromotionType, ScopeCode, ProductId,
       COALESCE(CategoryText,''), COALESCE(PromoCode,''), PercentValue,
       FixedMinor, BuyQuantity, FreeQuantity, StartsAtUtc, EndsAtUtc, IsActive
FROM Promotions
WHERE ($activeOnly = 0 OR IsActive = 1)
ORDER BY IsActive DESC, Id DESC;
""";
        cmd.Parameters.AddWithValue("$activeOnly", activeOnly ? 1 : 0);
        var result = new List<PromotionItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // FixedMinor is divided by 100m, so 1250 becomes 12.50. Stored times are marked UTC by
            // ParseUtc before conversion to local time.
            result.Add(new PromotionItem
            {
                Id = reader.GetInt64(0),
                NameRu = reader.GetString(1),
                NameAz = reader.GetString(2),
                TypeCode = reader.GetString(3),
                ScopeCode = reader.GetString(4),
                ProductId = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                CategoryText = reader.GetString(6),
                PromoCode = reader.GetString(7),
                PercentValue = Convert.ToDecimal(reader.GetDouble(8), CultureInfo.InvariantCulture),
                FixedValue = reader.GetInt64(9) / 100m,
                BuyQuantity = reader.GetInt32(10),
                FreeQuantity = reader.GetInt32(11),
                StartsAt = ParseUtc(reader.GetString(12)).ToLocalTime(),
                EndsAt = ParseUtc(reader.GetString(13)).ToLocalTime(),
                IsActive = reader.GetInt32(14) == 1
            });
        }
        return result;
    }

    /// <summary>
    /// Both checks throw before any connection is opened. Only dates are compared, so a promotion
    /// that starts and ends on the same day is accepted.
    /// </summary>
    public long Save(PromotionItem item)
    {
        if (string.IsNullOrWhiteSpace(item.NameRu) || string.IsNullOrWhiteSpace(item.NameAz)) throw new InvalidOperationException("NAME_REQUIRED");
        if (item.EndsAt.Date < item.StartsAt.Date) throw new InvalidOperationException("INVALID_PERIOD");
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Id 0 means insert. Each batch ends with a SELECT so ExecuteScalar returns the row id:
        // the new rowid on insert, or the given id on update even if no row matched.
        if (item.Id == 0)
        {
            cmd.CommandText = """
INSERT INTO Promotions
    (NameRu, NameAz, PromotionType, ScopeCode, ProductId, CategoryText, PromoCode,
     PercentValue, FixedMinor, BuyQuantity, FreeQuantity, StartsAtUtc, EndsAtUtc, IsActive, CreatedAtUtc, UpdatedAtUtc)
VALUES
    ($nameRu, $nameAz, $type, $scope, $productId, $category, $code,
     $percent, $fixed, $buy, $free, $starts, $ends, $active, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
SELECT last_insert_rowid();
""";
        }
        else
        {
            cmd.CommandText = """
UPDATE Promotions SET
    NameRu=$nameRu, NameAz=$nameAz, PromotionType=$type, ScopeCode=$scope,
    ProductId=$productId, CategoryText=$category, PromoCode=$code, PercentValue=$percent,
    FixedMinor=$fixed, BuyQuantity=$buy, FreeQuantity=$free, StartsAtUtc=$starts,
    EndsAtUtc=$ends, IsActive=$active, UpdatedAtUtc=CURRENT_TIMESTAMP
WHERE Id=$id;
SELECT $id;
""";
            cmd.Parameters.AddWithValue("$id", item.Id);
        }
        cmd.Parameters.AddWithValue("$nameRu", item.NameRu.Trim());
        cmd.Parameters.AddWithValue("$nameAz", item.NameAz.Trim());
        cmd.Parameters.AddWithValue("$type", NormalizeType(item.TypeCode));
        cmd.Parameters.AddWithValue("$scope", NormalizeScope(item.ScopeCode));
        cmd.Parameters.AddWithValue("$productId", (object?)item.ProductId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$category", NullIfBlank(item.CategoryText));
        // The code is stored upper-case to match the UPPER comparison in Evaluate. A blank code
        // becomes NULL, which makes the promotion apply without a code.
        cmd.Parameters.AddWithValue("$code", NullIfBlank(item.PromoCode?.ToUpperInvariant()));
        cmd.Parameters.AddWithValue("$percent", Math.Clamp(item.PercentValue, 0, 100));
        cmd.Parameters.AddWithValue("$fixed", ToMinor(Math.Max(0, item.FixedValue)));
        // Buy and free quantities are floored at 1 here, while Evaluate accepts a free quantity of
        // 0 from older rows.
        cmd.Parameters.AddWithValue("$buy", Math.Max(1, item.BuyQuantity));
        cmd.Parameters.AddWithValue("$free", Math.Max(1, item.FreeQuantity));
        // The start is midnight of the start date, treated as local and stored as UTC. The end is
        // the last tick of the end date. The format drops fractions, so it is stored as 23:59:59
        // local converted to UTC.
        cmd.Parameters.AddWithValue("$starts", item.StartsAt.Date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$ends", item.EndsAt.Date.AddDays(1).AddTicks(-1).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$active", item.IsActive ? 1 : 0);
        long id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        AuditRepository.TryLog("PromotionSaved", "Promotion", id, item.NameRu);
        return id;
    }

    /// <summary>
    /// No existence check is made. The change is audited under the same action name as Save, with
    /// the state as the detail.
    /// </summary>
    public void SetActive(long id, bool active)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE Promotions SET IsActive=$active, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$active", active ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        AuditRepository.TryLog("PromotionSaved", "Promotion", id, active ? "Active" : "Inactive");
    }

    /// <summary>
    /// Without lines there is nothing to discount, so no connection is opened.
    /// </summary>
    public PromotionEvaluation Evaluate(IReadOnlyCollection<PricingLine> lines, string promoCode)
    {
        if (lines.Count == 0) return PromotionEvaluation.Empty;
        using var connection = _database.OpenConnection();
        var productInfo = LoadProductInfo(connection, lines.Select(x => x.ProductId).Distinct().ToArray());
        // An empty or null code still matches promotions whose code is blank.
        string code = (promoCode ?? string.Empty).Trim().ToUpperInvariant();
        // Now is formatted like the stored times, so the text comparisons in the query order the
        // same way as the instants do.
        string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT Id, NameRu, NameAz, PromotionType, ScopeCode, ProductId,
       COALESCE(CategoryText,''), COALESCE(PromoCode,''), PercentValue,
       FixedMinor, BuyQuantity, FreeQuantity
FROM Promotions
WHERE IsActive=1 AND StartsAtUtc <= $now AND EndsAtUtc >= $now
  AND (COALESCE(PromoCode,'')='' OR UPPER(PromoCode)=$code)
ORDER BY Id DESC;
""";
        cmd.Parameters.AddWithValue("$now", now);
        cmd.Parameters.AddWithValue("$code", code);
        // The subtotal is in minor units, rounded per line. It caps every discount so none can
        // exceed the whole basket.
        long subtotal = lines.Sum(x => ToMinor(x.UnitPrice * x.Quantity));
        var best = PromotionEvaluation.Empty;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            long id = reader.GetInt64(0);
            string nameRu = reader.GetString(1), nameAz = reader.GetString(2), type = reader.GetString(3), scope = reader.GetString(4);
            long? productId = reader.IsDBNull(5) ? null : reader.GetInt64(5);
            string category = reader.GetString(6), promoCodeText = reader.GetString(7);
            decimal percent = Convert.ToDecimal(reader.GetDouble(8), CultureInfo.InvariantCulture);
            long fixedMinor = reader.GetInt64(9);
            // buy is kept at least 1 so the group size is never zero.
            int buy = Math.Max(1, reader.GetInt32(10)), free = Math.Max(0, reader.GetInt32(11));
            var eligible = lines.Where(line => IsEligible(line.ProductId, scope, productId, category, productInfo)).ToArray();
            if (eligible.Length == 0) continue;
            // Any type other than Fixed or BuyXGetY is treated as percent. For example, 15% of
            // eligible lines worth 1999 minor gives 299.85, which rounds away from zero to 300.
            long discount;
            // A fixed amount cannot exceed the total of the eligible lines.
            if (type == "Fixed")
                discount = Math.Min(fixedMinor, eligible.Sum(x => ToMinor(x.UnitPrice * x.Quantity)));
            else if (type == "BuyXGetY")
            {
                discount = 0;
                int group = buy + free;
                if (free > 0 && group > 0)
                    foreach (var line in eligible)
                    {
                        // With buy 2 and free 1, a quantity of 7 forms 7/3 = 2 whole groups, so 2
                        // items are free. At 4.50 each that is 900 minor.
                        int freeQty = (line.Quantity / group) * free;
                        discount += ToMinor(line.UnitPrice * freeQty);
                    }
            }
            else
                discount = (long)decimal.Round(eligible.Sum(x => ToMinor(x.UnitPrice * x.Quantity)) * Math.Clamp(percent, 0m, 100m) / 100m, 0, MidpointRounding.AwayFromZero);
            discount = Math.Clamp(discount, 0, subtotal);
            // Only a strictly larger discount replaces the best. Rows arrive newest first, so on
            // ties the higher Id wins. The name follows the current language.
            if (discount > best.DiscountMinor)
                best = new PromotionEvaluation(id, LocalizationService.CurrentLanguage == "az-AZ" ? nameAz : nameRu, promoCodeText, discount);
        }
        return best;
    }

    /// <summary>
    /// One parameter per id ($id0, $id1, …) keeps the IN list parameterized. Ids that are absent
    /// from Products simply get no entry.
    /// </summary>
    private static Dictionary<long, (string Category, string Custom)> LoadProductInfo(SqliteConnection connection, IReadOnlyCollection<long> ids)
    {
        var result = new Dictionary<long, (string, string)>();
        if (ids.Count == 0) return result;
        using var cmd = connection.CreateCommand();
        string names = string.Join(",", ids.Select((_, i) => $"$id{i}"));
        cmd.CommandText = "SELECT Id, COALESCE(CategoryKey,''), COALESCE(CustomCategory,'') FROM Products WHERE Id IN (" + names + ");";
        var values = ids.ToArray();
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue($"$id{i}", values[i]);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result[reader.GetInt64(0)] = (reader.GetString(1), reader.GetString(2));
        return result;
    }

    /// <summary>
    /// Product scope needs an exact id match, so a null productId matches nothing. Category scope
    /// tries the category key (ordinal, ignoring case), then the custom category, then the
    /// localized label of the key. Every other scope matches all lines.
    /// </summary>
    private static bool IsEligible(long lineProductId, string scope, long? productId, string category, IReadOnlyDictionary<long, (string Category, string Custom)> productInfo)
    {
        if (scope == "Product") return productId == lineProductId;
        if (scope == "Category")
        {
            if (!productInfo.TryGetValue(lineProductId, out var info)) return false;
            return string.Equals(info.Category, category, StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.Custom, category, StringComparison.CurrentCultureIgnoreCase)
                || (!string.IsNullOrWhiteSpace(info.Category) && string.Equals(LocalizationService.Get(info.Category), category, StringComparison.CurrentCultureIgnoreCase));
        }
        return true;
    }

    /// <summary>
    /// Unknown values fall back to Percent and All, matching the defaults Evaluate applies.
    /// </summary>
    private static string NormalizeType(string value) => value is "Fixed" or "BuyXGetY" ? value : "Percent";
    private static string NormalizeScope(string value) => value is "Product" or "Category" ? value : "All";
    private static object NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    /// <summary>
    /// Rounds half away from zero, so 12.345 becomes 1234.5 and then 1235.
    /// </summary>
    private static long ToMinor(decimal value) => (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// SpecifyKind only labels the parsed value as UTC without shifting it, so the later
    /// ToLocalTime converts it correctly.
    /// </summary>
    private static DateTime ParseUtc(string value) => DateTime.SpecifyKind(DateTime.Parse(value, CultureInfo.InvariantCulture), DateTimeKind.Utc);
}

/// <summary>
/// Empty, with a null id and a zero discount, means no promotion applies. DiscountMinor is in
/// hundredths.
/// </summary>
public sealed record PromotionEvaluation(long? PromotionId, string Name, string PromoCode, long DiscountMinor)
{
    public static PromotionEvaluation Empty { get; } = new(null, string.Empty, string.Empty, 0);
}
