/*
 * Derives product categories from the Products table rather than a table of their own, and lets
 * them be listed, renamed and cleared. LoadProducts gives each product a category name: its custom
 * category if set, otherwise the localized text for its category key, otherwise the NoCategory
 * marker. GetAll, Rename and Delete all match on that derived name, trimmed and compared
 * case-insensitively in the current culture. Rename and Delete write back by giving each matching
 * product an explicit custom category and clearing its key inside one transaction, and Rename also
 * updates category-scoped promotions.
 */
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class CategoryRepository
{
    /// <summary>
    /// Marker for products with no category; IsNone treats it like a blank name, and Delete writes
    /// it as the custom category.
    /// </summary>
    public const string NoCategory = "—";
    /// <summary>
    /// Upper limit on a renamed category's length, counted after trimming.
    /// </summary>
    public const int MaxNameLength = 80;

    private readonly DatabaseService _database;

    public CategoryRepository(DatabaseService database)
    {
        _database = database;
    }

    public List<CategoryItem> GetAll()
    {
        using var connection = _database.OpenConnection();
        // Keyed case-insensitively, so "Drinks" and "drinks" share one entry; the tuple keeps the
        // spelling seen first, which is the one returned.
        var counts = new Dictionary<string, (string Name, int Count)>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var product in LoadProducts(connection))
        {
            // Inactive and uncategorized products are not counted, so a category whose products
            // are all inactive does not appear at all.
            if (!product.IsActive || IsNone(product.Name)) continue;

            // Example: active products named "Tea", "tea", "Tea" give one entry ("Tea", 3).
            counts[product.Name] = counts.TryGetValue(product.Name, out var current)
                ? (current.Name, current.Count + 1)
                : (product.Name, 1);
        }

        return counts.Values
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new CategoryItem
            {
                Name = x.Name,
                ProductCount = x.Count
            })
            .ToList();
    }

    public RenameResult Rename(string oldName, string newName)
    {
        newName = (newName ?? string.Empty).Trim();
        // Rejects blank names, names over MaxNameLength after trimming, and the NoCategory marker
        // itself; Invalid is returned before any connection is opened.
        if (newName.Length == 0 || newName.Length > MaxNameLength || IsNone(newName))
            return RenameResult.Invalid;

        using var connection = _database.OpenConnection();
        // Inactive products are matched too, so they move to the new name even though GetAll does
        // not count them.
        var ids = LoadProducts(connection)
            .Where(p => SameName(p.Name, oldName))
            .Select(p => p.Id)
            .ToList();
        if (ids.Count == 0)
            return RenameResult.NotFound;

        using var transaction = connection.BeginTransaction();
        SetCategory(connection, transaction, ids, newName);
        // Promotions are read inside the transaction, and only those whose category text matches
        // oldName under the same comparison are updated; if any update throws, Commit is not
        // reached and disposing the transaction rolls back the product changes too.
        foreach (var (promotionId, promotionCategory) in LoadCategoryPromotions(connection, transaction))
        {
            if (!SameName(promotionCategory, oldName)) continue;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE Promotions SET CategoryText=$name WHERE Id=$id;";
            command.Parameters.AddWithValue("$name", newName);
            command.Parameters.AddWithValue("$id", promotionId);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return RenameResult.Renamed;
    }

    public int Delete(string name)
    {
        using var connection = _database.OpenConnection();
        var ids = LoadProducts(connection)
            .Where(p => SameName(p.Name, name))
            .Select(p => p.Id)
            .ToList();
        if (ids.Count == 0) return 0;

        using var transaction = connection.BeginTransaction();
        // Products keep their rows but get the marker name, which LoadProducts then reports and
        // GetAll skips; promotions are not touched.
        SetCategory(connection, transaction, ids, NoCategory);
        transaction.Commit();
        // Returns how many products were cleared, or 0 when none matched.
        return ids.Count;
    }

    private static void SetCategory(SqliteConnection connection, SqliteTransaction transaction, List<long> ids, string name)
    {
        foreach (var id in ids)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Clearing CategoryKey leaves the custom name as the only source of these products'
            // display name.
            command.CommandText = """
                UPDATE Products
                SET CustomCategory=$name, CategoryKey='', UpdatedAtUtc=CURRENT_TIMESTAMP
                WHERE Id=$id;
                """;
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    private static List<ProductCategory> LoadProducts(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, COALESCE(CategoryKey,''), COALESCE(CustomCategory,''), IsActive
            FROM Products;
            """;

        var products = new List<ProductCategory>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var key = reader.GetString(1).Trim();
            var custom = reader.GetString(2).Trim();
            // Precedence is custom name, then localized key, then the marker; values that are only
            // whitespace trim to empty and fall through.
            var name = custom.Length > 0 ? custom : key.Length > 0 ? LocalizationService.Get(key) : NoCategory;
            products.Add(new ProductCategory(reader.GetInt64(0), name, reader.GetInt64(3) != 0));
        }
        return products;
    }

    private static List<(long Id, string Name)> LoadCategoryPromotions(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT Id, COALESCE(CategoryText,'') FROM Promotions WHERE ScopeCode='Category';";
        var values = new List<(long Id, string Name)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            values.Add((reader.GetInt64(0), reader.GetString(1)));
        return values;
    }

    private static bool IsNone(string name) =>
        string.IsNullOrWhiteSpace(name) || name.Trim() == NoCategory;

    private static bool SameName(string a, string b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase);

    private readonly record struct ProductCategory(long Id, string Name, bool IsActive);

    public enum RenameResult
    {
        Renamed,
        Invalid,
        NotFound
    }
}
