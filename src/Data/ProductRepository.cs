/*
 * Stores and reads a product catalog in SQLite. Each public method opens its own connection from
 * the shared DatabaseService. The write methods put a product row, its primary barcode row and its
 * stock row for one warehouse into one transaction, so they commit or roll back together. Prices
 * are decimals in the API and whole hundredths in the database, converted by ToMinorUnits and
 * FromMinorUnits. Reads return only active products joined with their primary barcode, stock and
 * supplier name, and deleting only clears the active flag.
 */
using System.Globalization;
using QuaneZa.Models;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class ProductRepository
{
    /// <summary>
    /// Source of connections. Nothing else is kept between calls, so each method works on a fresh
    /// connection that it disposes before returning.
    /// </summary>
    private readonly DatabaseService _database;

    public ProductRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Reads the catalog.seeded setting and returns at once when it is the text "1"; otherwise it
    /// writes that flag, so later calls take the early return.
    /// </summary>
    public void EnsureSeedData()
    {
        // The using declaration disposes the connection when the method ends, including on the
        // early return.
        using var connection = _database.OpenConnection();

        using (var seedCheck = connection.CreateCommand())
        {
            seedCheck.CommandText = "SELECT Value FROM AppSettings WHERE Key = 'catalog.seeded' LIMIT 1;";
            // The pattern match succeeds only for the string "1". A missing row makes
            // ExecuteScalar return null, which falls through to writing the flag.
            if (seedCheck.ExecuteScalar() is "1")
            {
                return;
            }
        }

        MarkSeeded(connection, null);
    }

    private sealed record Seed(
        string NameKey,
        string Sku,
        string Barcode,
        string CategoryKey,
        string VariantKey,
        decimal RetailPrice,
        decimal WholesalePrice,
        int Stock,
        bool IsFavorite,
        int SalesCount);

    /// <summary>
    /// Upserts the flag so repeated calls do not fail on an existing key: an existing row is
    /// overwritten with '1' and a fresh timestamp. The transaction may be null, and then the
    /// command runs on its own outside any transaction.
    /// </summary>
    private static void MarkSeeded(SqliteConnection connection, SqliteTransaction? transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO AppSettings (Key, Value, UpdatedAtUtc)
            VALUES ('catalog.seeded', '1', CURRENT_TIMESTAMP)
            ON CONFLICT(Key) DO UPDATE SET Value = '1', UpdatedAtUtc = CURRENT_TIMESTAMP;
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists active products in Id order, with stock from one warehouse. The left joins keep
    /// products that lack a primary barcode, a stock row for that warehouse or a supplier. COALESCE
    /// turns those gaps into an empty barcode, a quantity of 0 and an empty supplier name instead
    /// of nulls.
    /// </summary>
    public IReadOnlyList<ProductItem> GetAllActive(long warehouseId = DatabaseService.DefaultWarehouseId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT
                p.Id,
                p.NameKey,
                p.CustomName,
                p.Sku,
                COALESCE(pb.Barcode, ''),
                p.CategoryKey,
                p.CustomCategory,
                p.VariantKey,
                p.CustomVariant,
                p.RetailPriceMinor,
                p.WholesalePriceMinor,
                COALESCE(sb.Quantity, 0),
                p.IsFavorite,
                p.SalesCount,
                p.WholesaleMinQuantity,
                p.CostPriceMinor,
                p.SupplierId,
                COALESCE(sup.Name, '')
            FROM Products p
            LEFT JOIN ProductBarcodes pb
                ON pb.ProductId = p.Id AND pb.IsPrimary = 1
            LEFT JOIN StockBalances sb
                ON sb.ProductId = p.Id AND sb.WarehouseId = $warehouseId
            LEFT JOIN Suppliers sup
                ON sup.Id = p.SupplierId
            WHERE p.IsActive = 1
            ORDER BY p.Id;
            """;
        command.Parameters.AddWithValue("$warehouseId", warehouseId);

        var products = new List<ProductItem>();
        using var reader = command.ExecuteReader();
        // Reader ordinals must match the SELECT list. Columns 9, 10 and 15 are converted from
        // hundredths back to decimals, and IsFavorite counts as true for any nonzero value.
        // Because the supplier name is coalesced, column 17 gives an empty string rather than null
        // when there is no supplier.
        while (reader.Read())
        {
            products.Add(new ProductItem(
                (int)reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                FromMinorUnits(reader.GetInt64(9)),
                FromMinorUnits(reader.GetInt64(10)),
                reader.GetInt32(11),
                reader.GetInt64(12) != 0,
                reader.GetInt32(13),
                reader.GetInt32(14),
                FromMinorUnits(reader.GetInt64(15)),
                reader.IsDBNull(16) ? null : reader.GetInt32(16),
                reader.IsDBNull(17) ? null : reader.GetString(17)));
        }

        return products;
    }

    /// <summary>
    /// Creates a user-defined product. The key columns are stored as empty strings, the given text
    /// goes into the Custom columns, and the favourite flag and sales count start at 0. The
    /// product, barcode and stock inserts share one transaction, so if any step throws, the
    /// uncommitted transaction is disposed and nothing is kept.
    /// </summary>
    public ProductItem AddCustom(string name, string sku, string barcode, string category, string variant, decimal retailPrice, decimal wholesalePrice, int stock,
                                 int wholesaleMinQuantity = 5, decimal costPrice = 0m, long warehouseId = DatabaseService.DefaultWarehouseId)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        long id;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO Products
                    (NameKey, CustomName, Sku, CategoryKey, CustomCategory, VariantKey, CustomVariant,
                     RetailPriceMinor, WholesalePriceMinor, WholesaleMinQuantity, CostPriceMinor, IsFavorite, SalesCount, IsActive, UpdatedAtUtc)
                VALUES
                    ('', $name, $sku, '', $category, '', $variant,
                     $retailPrice, $wholesalePrice, $wholesaleMin, $costPrice, 0, 0, 1, CURRENT_TIMESTAMP);
                SELECT last_insert_rowid();
                """;
            // Negative cost prices are clamped to zero. The wholesale minimum below is raised to
            // at least 1 in the same way, so 0 or -3 is stored as 1.
            command.Parameters.AddWithValue("$costPrice", ToMinorUnits(Math.Max(0m, costPrice)));
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$sku", sku);
            command.Parameters.AddWithValue("$category", category);
            command.Parameters.AddWithValue("$variant", variant);
            command.Parameters.AddWithValue("$retailPrice", ToMinorUnits(retailPrice));
            command.Parameters.AddWithValue("$wholesalePrice", ToMinorUnits(wholesalePrice));
            command.Parameters.AddWithValue("$wholesaleMin", Math.Max(1, wholesaleMinQuantity));
            // The trailing SELECT last_insert_rowid() in the batch returns the new product Id on
            // this connection. The barcode and stock rows below need that Id to reference the
            // product.
            id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        InsertBarcode(connection, transaction, id, barcode);
        UpsertStock(connection, transaction, id, stock, warehouseId);
        transaction.Commit();

        // The returned item is built from the arguments, not read back, and uses the same clamped
        // values that were stored. Prices keep their full precision here while the database holds
        // them rounded to hundredths: 9.999 is returned as 9.999, but a later read gives 10.00.
        return new ProductItem((int)id, string.Empty, name, sku, barcode, string.Empty, category, string.Empty, variant, retailPrice, wholesalePrice, stock,
                               false, 0, Math.Max(1, wholesaleMinQuantity), Math.Max(0m, costPrice), null, null);
    }

    /// <summary>
    /// Overwrites a product with custom values and clears its key columns. In the same transaction
    /// it sets the primary barcode and the absolute stock for one warehouse. Only product.Id is
    /// read from the passed item.
    /// </summary>
    public void UpdateCustom(ProductItem product, string name, string sku, string barcode, string category, string variant, decimal retailPrice, decimal wholesalePrice, int stock,
                             int wholesaleMinQuantity = 5, decimal? costPrice = null, long warehouseId = DatabaseService.DefaultWarehouseId)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        using (var productCommand = connection.CreateCommand())
        {
            productCommand.Transaction = transaction;
            productCommand.CommandText =
                """
                UPDATE Products
                SET NameKey = '',
                    CustomName = $name,
                    Sku = $sku,
                    CategoryKey = '',
                    CustomCategory = $category,
                    VariantKey = '',
                    CustomVariant = $variant,
                    RetailPriceMinor = $retailPrice,
                    WholesalePriceMinor = $wholesalePrice,
                    WholesaleMinQuantity = $wholesaleMin,
                    CostPriceMinor = COALESCE($costPrice, CostPriceMinor),
                    UpdatedAtUtc = CURRENT_TIMESTAMP
                WHERE Id = $id;
                """;
            // A null costPrice is sent as DBNull, so COALESCE keeps the stored cost. A given value
            // is clamped to zero and converted, so 4.5 becomes 450.
            productCommand.Parameters.AddWithValue("$costPrice", costPrice.HasValue ? ToMinorUnits(Math.Max(0m, costPrice.Value)) : DBNull.Value);
            productCommand.Parameters.AddWithValue("$id", product.Id);
            productCommand.Parameters.AddWithValue("$name", name);
            productCommand.Parameters.AddWithValue("$sku", sku);
            productCommand.Parameters.AddWithValue("$category", category);
            productCommand.Parameters.AddWithValue("$variant", variant);
            productCommand.Parameters.AddWithValue("$retailPrice", ToMinorUnits(retailPrice));
            productCommand.Parameters.AddWithValue("$wholesalePrice", ToMinorUnits(wholesalePrice));
            productCommand.Parameters.AddWithValue("$wholesaleMin", Math.Max(1, wholesaleMinQuantity));
            productCommand.ExecuteNonQuery();
        }

        using (var barcodeCommand = connection.CreateCommand())
        {
            barcodeCommand.Transaction = transaction;
            barcodeCommand.CommandText =
                """
                UPDATE ProductBarcodes
                SET Barcode = $barcode
                WHERE ProductId = $productId AND IsPrimary = 1;
                """;
            barcodeCommand.Parameters.AddWithValue("$productId", product.Id);
            barcodeCommand.Parameters.AddWithValue("$barcode", barcode);

            // Zero rows updated means the product had no primary barcode row yet, so one is
            // inserted, and the product has a primary barcode after the call.
            if (barcodeCommand.ExecuteNonQuery() == 0)
            {
                InsertBarcode(connection, transaction, product.Id, barcode);
            }
        }

        // Stock is set to the given quantity, not adjusted by it: an existing row for the
        // warehouse is overwritten.
        UpsertStock(connection, transaction, product.Id, stock, warehouseId);
        transaction.Commit();
    }

    /// <summary>
    /// Sets a product's primary barcode unless another product already has the same barcode, and
    /// returns false in that case. The check and the write share one transaction. On the early
    /// return the transaction is disposed without a commit, so nothing changes.
    /// </summary>
    public bool TryReplacePrimaryBarcode(int productId, string barcode)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        using (var checkCommand = connection.CreateCommand())
        {
            checkCommand.Transaction = transaction;
            // Any barcode row of another product counts, primary or not. Rows of this same product
            // are ignored, so giving a product its own current barcode again succeeds.
            checkCommand.CommandText =
                "SELECT COUNT(*) FROM ProductBarcodes WHERE Barcode = $barcode AND ProductId <> $productId;";
            checkCommand.Parameters.AddWithValue("$barcode", barcode);
            checkCommand.Parameters.AddWithValue("$productId", productId);
            if (Convert.ToInt64(checkCommand.ExecuteScalar(), CultureInfo.InvariantCulture) > 0L)
            {
                return false;
            }
        }

        using (var updateCommand = connection.CreateCommand())
        {
            updateCommand.Transaction = transaction;
            updateCommand.CommandText =
                "UPDATE ProductBarcodes SET Barcode = $barcode WHERE ProductId = $productId AND IsPrimary = 1;";
            updateCommand.Parameters.AddWithValue("$barcode", barcode);
            updateCommand.Parameters.AddWithValue("$productId", productId);
            // As in UpdateCustom, a product with no primary barcode row gets one inserted.
            if (updateCommand.ExecuteNonQuery() == 0)
            {
                InsertBarcode(connection, transaction, productId, barcode);
            }
        }

        transaction.Commit();
        return true;
    }

    private static void InsertSeed(SqliteConnection connection, SqliteTransaction transaction, Seed seed)
    {
        long id;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO Products
                    (NameKey, CustomName, Sku, CategoryKey, CustomCategory, VariantKey, CustomVariant,
                     RetailPriceMinor, WholesalePriceMinor, IsFavorite, SalesCount, IsActive, UpdatedAtUtc)
                VALUES
                    ($nameKey, NULL, $sku, $categoryKey, NULL, $variantKey, NULL,
                     $retailPrice, $wholesalePrice, $isFavorite, $salesCount, 1, CURRENT_TIMESTAMP);
                SELECT last_insert_rowid();
                """;
            command.Parameters.AddWithValue("$nameKey", seed.NameKey);
            command.Parameters.AddWithValue("$sku", seed.Sku);
            command.Parameters.AddWithValue("$categoryKey", seed.CategoryKey);
            command.Parameters.AddWithValue("$variantKey", seed.VariantKey);
            command.Parameters.AddWithValue("$retailPrice", ToMinorUnits(seed.RetailPrice));
            command.Parameters.AddWithValue("$wholesalePrice", ToMinorUnits(seed.WholesalePrice));
            command.Parameters.AddWithValue("$isFavorite", seed.IsFavorite ? 1 : 0);
            command.Parameters.AddWithValue("$salesCount", seed.SalesCount);
            id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        InsertBarcode(connection, transaction, id, seed.Barcode);
        UpsertStock(connection, transaction, id, seed.Stock);
    }

    /// <summary>
    /// Adds a barcode row flagged as primary inside the caller's transaction. It does not look for
    /// an existing primary row, which is why the update paths try an UPDATE first and call this
    /// only when that changes nothing.
    /// </summary>
    private static void InsertBarcode(SqliteConnection connection,
                                      SqliteTransaction transaction,
                                      long productId,
                                      string barcode)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO ProductBarcodes (ProductId, Barcode, IsPrimary)
            VALUES ($productId, $barcode, 1);
            """;
        command.Parameters.AddWithValue("$productId", productId);
        command.Parameters.AddWithValue("$barcode", barcode);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts the quantity for one product and warehouse. SQLite accepts the ON CONFLICT target
    /// only if (ProductId, WarehouseId) has a unique constraint. On a conflict, excluded.Quantity
    /// is the newly supplied value, so it replaces the old quantity.
    /// </summary>
    private static void UpsertStock(SqliteConnection connection,
                                    SqliteTransaction transaction,
                                    long productId,
                                    int stock,
                                    long warehouseId = DatabaseService.DefaultWarehouseId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO StockBalances (ProductId, WarehouseId, Quantity, UpdatedAtUtc)
            VALUES ($productId, $warehouseId, $quantity, CURRENT_TIMESTAMP)
            ON CONFLICT(ProductId, WarehouseId)
            DO UPDATE SET
                Quantity = excluded.Quantity,
                UpdatedAtUtc = CURRENT_TIMESTAMP;
            """;
        command.Parameters.AddWithValue("$productId", productId);
        command.Parameters.AddWithValue("$warehouseId", warehouseId);
        command.Parameters.AddWithValue("$quantity", stock);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Barcode and stock rows are left in place. GetAllActive stops returning the product because
    /// it filters on IsActive = 1. An unknown Id updates nothing and raises no error.
    /// </summary>
    public void Delete(int productId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Soft-delete: the product is only marked inactive.
        command.CommandText = "UPDATE Products SET IsActive=0, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE Id=$id;";
        command.Parameters.AddWithValue("$id", productId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Converts to hundredths, rounding halves away from zero: 12.345 gives 1234.5 and then 1235,
    /// and -0.005 gives -1. If the hundredths fall outside the long range, the cast throws an
    /// OverflowException.
    /// </summary>
    private static long ToMinorUnits(decimal value)
    {
        return (long)decimal.Round(value * 100m, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Decimal division is exact for this scale, so 1235 becomes 12.35 with no binary rounding
    /// error.
    /// </summary>
    private static decimal FromMinorUnits(long value)
    {
        return value / 100m;
    }
}
