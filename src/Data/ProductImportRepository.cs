/*
 * Reads the current product catalog into lookup tables, applies a prepared import plan to the
 * SQLite database, and writes and reads back an import journal. LoadCatalog builds the SKU and
 * barcode indexes and the category list. Execute walks the plan rows inside one transaction,
 * reusing commands that are prepared once and whose parameter values are reassigned for each row.
 * When journal info is given, the journal row is written through the same connection and
 * transaction before commit. Error rows are stored as tab-separated lines, produced by WriteLog
 * with Clean and parsed back by GetProblems, and money goes through ToMinorUnits.
 */
using QuaneZa.Models;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;


namespace QuaneZa.Data;

/// <summary>
/// Операции импорта товаров. Один проход создаёт и обновляет товары,
/// штрихкоды и остатки в одной транзакции.
/// </summary>
public sealed class ProductImportRepository
{
    /// <summary>Предел позиций в журнале одного импорта.</summary>
    public const int MaxLoggedProblems = 1000;

    /// <summary>
    /// Source of connections; each public method opens and disposes its own connection rather than
    /// holding one.
    /// </summary>
    private readonly DatabaseService _database;

    public ProductImportRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Текущий каталог целиком: артикулы, штрихкоды и категории.
    /// </summary>
    public ExistingCatalog LoadCatalog()
    {
        var catalog = new ExistingCatalog();

        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // Один запрос на товар и штрихкод сразу: по нему строим индексы
            // «артикул → товар» и «штрихкод → товар».
            command.CommandText =
                @"SELECT p.Id, p.Sku, p.IsActive, pb.Barcode
FROM Products p
LEFT JOIN ProductBarcodes pb ON pb.ProductId = p.Id;";

            using var reader = command.ExecuteReader();
            // A product with several barcodes comes back on several rows, so its SKU is written
            // repeatedly with the same id; if two active products share a SKU, or two products
            // share a barcode, the last row read wins.
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                // The flag is an integer column, so any nonzero value counts as active.
                var isActive = reader.GetInt64(2) != 0;

                // Для поиска по артикулу берём только активные товары.
                if (isActive)
                    catalog.ActiveSkus[reader.GetString(1)] = id;

                // Products without barcodes still produce one row with NULL here because of the
                // LEFT JOIN; empty-string barcodes are skipped as well.
                if (!reader.IsDBNull(3))
                {
                    var barcode = reader.GetString(3);

                    // Unlike SKUs, barcodes of inactive products are indexed too, tagged with
                    // their active flag.
                    if (barcode.Length > 0)
                        catalog.Barcodes[barcode] = (id, isActive);
                }
            }
        }

        // Categories are read through a second connection, opened only after the first one has
        // been disposed.
        foreach (CategoryItem category in new CategoryRepository(_database).GetAll())
            catalog.Categories.Add(category.Name);

        return catalog;
    }

    /// <summary>
    /// Выполняет план в одной транзакции: создаёт новые товары со штрихкодом
    /// и остатком, обновляет существующие. Строки с ошибкой пропускаются.
    /// Запись журнала (<see cref="WriteLog"/>) пишется в том же соединении и
    /// в той же транзакции, что и сами изменения.
    /// </summary>
    public ProductImportResult Execute(ProductImportPlan plan, long warehouseId = DatabaseService.DefaultWarehouseId, ImportLogInfo log = null)
    {
        // These count only rows actually written here; skipped and error counts come from the plan
        // itself.
        int added = 0;
        int updated = 0;

        using var connection = _database.OpenConnection();
        // Nothing is committed until the end, so an exception on any row disposes the uncommitted
        // transaction and rolls back every row and the journal.
        using var transaction = connection.BeginTransaction();

        using var insertProduct = connection.CreateCommand();
        insertProduct.Transaction = transaction;
        // The batch inserts the product and then selects its new row id, so one ExecuteScalar call
        // gives the id. Key columns are left empty, the custom text columns carry the values, the
        // wholesale minimum is fixed at 5, and the product starts active.
        insertProduct.CommandText =
            @"INSERT INTO Products
    (NameKey, CustomName, Sku, CategoryKey, CustomCategory, VariantKey, CustomVariant,
     RetailPriceMinor, WholesalePriceMinor, WholesaleMinQuantity, CostPriceMinor, IsFavorite, SalesCount, IsActive, UpdatedAtUtc)
VALUES
    ('', $name, $sku, '', $category, '', $variant,
     $retail, $wholesale, 5, $cost, 0, 0, 1, CURRENT_TIMESTAMP);
SELECT last_insert_rowid();";
        // Parameters are created once; the loop only reassigns their Value.
        SqliteParameter nameParameter = insertProduct.Parameters.Add("$name", SqliteType.Text);
        SqliteParameter skuParameter = insertProduct.Parameters.Add("$sku", SqliteType.Text);
        SqliteParameter categoryParameter = insertProduct.Parameters.Add("$category", SqliteType.Text);
        SqliteParameter variantParameter = insertProduct.Parameters.Add("$variant", SqliteType.Text);
        SqliteParameter retailParameter = insertProduct.Parameters.Add("$retail", SqliteType.Integer);
        SqliteParameter wholesaleParameter = insertProduct.Parameters.Add("$wholesale", SqliteType.Integer);
        SqliteParameter costParameter = insertProduct.Parameters.Add("$cost", SqliteType.Integer);

        using var insertBarcode = connection.CreateCommand();
        insertBarcode.Transaction = transaction;
        insertBarcode.CommandText =
            @"INSERT INTO ProductBarcodes (ProductId, Barcode, IsPrimary) VALUES ($productId, $barcode, 1);";
        SqliteParameter productIdParameter = insertBarcode.Parameters.Add("$productId", SqliteType.Integer);
        SqliteParameter barcodeParameter = insertBarcode.Parameters.Add("$barcode", SqliteType.Text);

        // Освобождение штрихкода удалённого товара — непосредственно перед
        // привязкой нового: один DELETE.
        using var releaseBarcode = connection.CreateCommand();
        releaseBarcode.Transaction = transaction;
        releaseBarcode.CommandText =
            @"DELETE FROM ProductBarcodes
WHERE Barcode = $barcode
  AND ProductId IN (SELECT Id FROM Products WHERE IsActive = 0);";
        // The DELETE matches only rows of inactive products, so a barcode held by an active
        // product is never removed.
        SqliteParameter releaseBarcodeParameter = releaseBarcode.Parameters.Add("$barcode", SqliteType.Text);

        using var setStock = connection.CreateCommand();
        setStock.Transaction = transaction;
        // An upsert that replaces the quantity rather than adding to it, so importing the same row
        // twice leaves the same stock.
        setStock.CommandText =
            @"INSERT INTO StockBalances (ProductId, WarehouseId, Quantity, UpdatedAtUtc)
VALUES ($productId, $warehouseId, $quantity, CURRENT_TIMESTAMP)
ON CONFLICT(ProductId, WarehouseId)
DO UPDATE SET Quantity = excluded.Quantity, UpdatedAtUtc = CURRENT_TIMESTAMP;";
        SqliteParameter stockProductParameter = setStock.Parameters.Add("$productId", SqliteType.Integer);
        SqliteParameter warehouseParameter = setStock.Parameters.Add("$warehouseId", SqliteType.Integer);
        SqliteParameter quantityParameter = setStock.Parameters.Add("$quantity", SqliteType.Integer);
        // The warehouse is the same for the whole run, so it is set once, outside the loop.
        warehouseParameter.Value = warehouseId;

        using var updateProduct = connection.CreateCommand();
        updateProduct.Transaction = transaction;
        // Необязательные поля обновляются, только если пришли в файле
        updateProduct.CommandText =
            @"UPDATE Products
SET CustomCategory = COALESCE($category, CustomCategory),
    CategoryKey = CASE WHEN $category IS NULL THEN CategoryKey ELSE '' END,
    CustomVariant = COALESCE($variant, CustomVariant),
    VariantKey = CASE WHEN $variant IS NULL THEN VariantKey ELSE '' END,
    RetailPriceMinor = $retail,
    WholesalePriceMinor = COALESCE($wholesale, WholesalePriceMinor),
    CostPriceMinor = COALESCE($cost, CostPriceMinor),
    UpdatedAtUtc = CURRENT_TIMESTAMP
WHERE Id = $id;";

        SqliteParameter updateCategoryParameter = updateProduct.Parameters.Add("$category", SqliteType.Text);
        SqliteParameter updateVariantParameter = updateProduct.Parameters.Add("$variant", SqliteType.Text);
        SqliteParameter updateRetailParameter = updateProduct.Parameters.Add("$retail", SqliteType.Integer);
        SqliteParameter updateWholesaleParameter = updateProduct.Parameters.Add("$wholesale", SqliteType.Integer);
        SqliteParameter updateCostParameter = updateProduct.Parameters.Add("$cost", SqliteType.Integer);
        SqliteParameter updateIdParameter = updateProduct.Parameters.Add("$id", SqliteType.Integer);

        foreach (ImportRowPlan row in plan.Rows)
        {
            if (row.Action == ImportRowAction.Add)
            {
                // Runs before the barcode insert below, so the inactive product's row for this
                // barcode is gone by the time the new one is added.
                if (row.ReleaseDeletedBarcode)
                {
                    releaseBarcodeParameter.Value = row.Barcode;
                    releaseBarcode.ExecuteNonQuery();
                }

                nameParameter.Value = row.Name;
                skuParameter.Value = row.Sku;
                // On insert, a missing category or variant becomes "—", whereas on update a
                // missing value means "keep the old one".
                categoryParameter.Value = row.Category ?? "—";
                variantParameter.Value = row.Variant ?? "—";
                retailParameter.Value = ToMinorUnits(row.RetailPrice);
                // Wholesale defaults to retail and cost defaults to zero; for example, retail
                // 12.50 with no wholesale stores 1250 in both columns.
                wholesaleParameter.Value = ToMinorUnits(row.WholesalePrice ?? row.RetailPrice);
                costParameter.Value = ToMinorUnits(row.CostPrice ?? 0);

                // ExecuteScalar returns the value from the trailing SELECT, which is then used for
                // both the barcode and the stock row.
                long productId = Convert.ToInt64(insertProduct.ExecuteScalar(), CultureInfo.InvariantCulture);

                productIdParameter.Value = productId;
                barcodeParameter.Value = row.Barcode;
                insertBarcode.ExecuteNonQuery();

                stockProductParameter.Value = productId;
                quantityParameter.Value = row.Quantity;
                setStock.ExecuteNonQuery();

                added++;
                continue;
            }

            // Rows with any other action, and update rows without an existing id, are passed over
            // and not counted.
            if (row.Action != ImportRowAction.Update || row.ExistingId is null)
                continue;

            // The casts to object? let ?? mix a string with DBNull; DBNull makes the SQL COALESCE
            // keep the stored value.
            updateCategoryParameter.Value = (object?)row.Category ?? DBNull.Value;
            updateVariantParameter.Value = (object?)row.Variant ?? DBNull.Value;
            updateRetailParameter.Value = ToMinorUnits(row.RetailPrice);
            // Same NULL-means-keep rule for the optional prices; only a present value is converted
            // to minor units.
            updateWholesaleParameter.Value = row.WholesalePrice is { } wholesale
                ? ToMinorUnits(wholesale)
                : DBNull.Value;
            updateCostParameter.Value = row.CostPrice is { } cost
                ? ToMinorUnits(cost)
                : DBNull.Value;
            updateIdParameter.Value = row.ExistingId.Value;
            updateProduct.ExecuteNonQuery();

            updated++;
        }

        // Written before Commit so that the journal entry and the data changes succeed or fail
        // together.
        if (log is not null)
            WriteLog(connection, transaction, plan, log, added, updated);

        transaction.Commit();

        // Added and updated reflect executed rows, while skipped and errors are echoed from the
        // plan.
        return new ProductImportResult(
            added,
            updated,
            plan.SkippedExisting,
            plan.ErrorCount);
    }

    /// <summary>
    /// Записывает запись журнала в той же транзакции, что и сами изменения
    /// учётных данных: либо файл импортирован и записан, либо всё откатилось.
    /// </summary>
    private static void WriteLog(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ProductImportPlan plan,
        ImportLogInfo log,
        int added,
        int updated)
    {
        var problems = new StringBuilder();

        // Only the first MaxLoggedProblems error rows are kept. Each becomes "row, tab, key, tab,
        // argument, newline", so row 14 with key K and no argument gives "14\tK\t\n".
        foreach (ImportRowPlan row in plan.Rows.Where(r => r.Action == ImportRowAction.Error).Take(MaxLoggedProblems))
        {
            problems.Append(row.RowNumber.ToString(CultureInfo.InvariantCulture))
                .Append('\t')
                .Append(Clean(row.ErrorKey))
                .Append('\t')
                .Append(Clean(row.ErrorArg))
                .Append('\n');
        }

        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"INSERT INTO ProductImports
    (UserId, FileName, SheetName, UpdateExisting, TotalRows, AddedCount, UpdatedCount, SkippedCount,
     ErrorCount, Pieces, PurchaseMinor, RetailMinor, NewCategories, ProblemsText)
VALUES
    ($userId, $file, $sheet, $update, $total, $added, $updated, $skipped,
     $errors, $pieces, $purchase, $retail, $categories, $problems);";
        // A null user is stored as NULL; GetHistory's LEFT JOIN then finds no user and shows an
        // empty name.
        command.Parameters.AddWithValue("$userId", (object?)log.UserId ?? DBNull.Value);
        command.Parameters.AddWithValue("$file", log.FileName ?? string.Empty);
        command.Parameters.AddWithValue("$sheet", log.SheetName ?? string.Empty);
        command.Parameters.AddWithValue("$update", log.UpdateExisting ? 1 : 0);
        command.Parameters.AddWithValue("$total", plan.TotalRows);
        command.Parameters.AddWithValue("$added", added);
        command.Parameters.AddWithValue("$updated", updated);
        command.Parameters.AddWithValue("$skipped", plan.SkippedExisting);
        command.Parameters.AddWithValue("$errors", plan.ErrorCount);
        command.Parameters.AddWithValue("$pieces", plan.Pieces);
        // Purchase total is NULL when the plan has no cost data, and GetHistory reads it back as
        // null rather than zero.
        command.Parameters.AddWithValue("$purchase", plan.HasCost ? ToMinorUnits(plan.PurchaseTotal) : DBNull.Value);
        command.Parameters.AddWithValue("$retail", ToMinorUnits(plan.RetailTotal));
        // New category names are flattened into one comma-separated string; GetHistory returns it
        // as-is.
        command.Parameters.AddWithValue("$categories", string.Join(", ", plan.NewCategories));
        command.Parameters.AddWithValue("$problems", problems.ToString());
        command.ExecuteNonQuery();
    }

    private static string Clean(string value)
    {
        // Tabs and line breaks are the field and record separators of the problems text, so they
        // are replaced with spaces to keep one value from splitting a record. Null becomes an
        // empty string, which GetProblems turns back into null for the argument.
        return (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>Журнал загрузок, последние сверху.</summary>
    public List<ProductImportLogItem> GetHistory(int limit = 200)
    {
        var result = new List<ProductImportLogItem>();

        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // Ordering by Id descending with LIMIT returns the newest entries first, at most limit
            // of them.
            command.CommandText =
                @"SELECT i.Id, i.CreatedAtUtc, COALESCE(u.DisplayName, ''), i.FileName, i.SheetName, i.UpdateExisting,
       i.TotalRows, i.AddedCount, i.UpdatedCount, i.SkippedCount, i.ErrorCount,
       i.Pieces, i.PurchaseMinor, i.RetailMinor, i.NewCategories
FROM ProductImports i
LEFT JOIN AppUsers u ON u.Id = i.UserId
ORDER BY i.Id DESC
LIMIT $limit;";
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The stored timestamp text carries no zone, so it is parsed, marked as UTC and
                // then converted to local time for display.
                DateTime createdAt = DateTime.SpecifyKind(
                    DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                    DateTimeKind.Utc).ToLocalTime();

                result.Add(new ProductImportLogItem
                {
                    Id = reader.GetInt64(0),
                    CreatedAt = createdAt,
                    UserName = reader.GetString(2),
                    FileName = reader.GetString(3),
                    SheetName = reader.GetString(4),
                    UpdateExisting = reader.GetInt64(5) != 0,
                    TotalRows = (int)reader.GetInt64(6),
                    Added = (int)reader.GetInt64(7),
                    Updated = (int)reader.GetInt64(8),
                    Skipped = (int)reader.GetInt64(9),
                    Errors = (int)reader.GetInt64(10),
                    Pieces = reader.GetInt64(11),
                    PurchaseMinor = reader.IsDBNull(12) ? null : reader.GetInt64(12),
                    RetailMinor = reader.GetInt64(13),
                    NewCategories = reader.GetString(14)
                });
            }
        }

        return result;
    }

    /// <summary>Журнал ошибок одного импорта: номер строки, ключ ошибки и
    /// необязательный параметр.</summary>
    public List<ImportLogProblem> GetProblems(long importId)
    {
        string storedText;

        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ProblemsText FROM ProductImports WHERE Id = $id;";
            command.Parameters.AddWithValue("$id", importId);
            // An unknown id or a NULL column both end up as an empty string, which yields an empty
            // list.
            storedText = command.ExecuteScalar() as string ?? string.Empty;
        }

        var result = new List<ImportLogProblem>();

        foreach (string line in storedText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = line.Split('\t');

            // Lines with fewer than two fields or a non-numeric row number are skipped rather than
            // failing the whole read.
            if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rowNumber))
                continue;

            // An empty third field means no argument: "14\tK\t" splits into "14", "K" and "",
            // giving a null argument.
            string argument = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
            result.Add(new ImportLogProblem(rowNumber, parts[1], argument));
        }

        return result;
    }

    private static long ToMinorUnits(decimal value)
    {
        // Multiplies by 100 and rounds halves away from zero: 12.345 becomes 1234.5 and then 1235,
        // and -0.005 becomes -1.
        return (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
    }

}
