/*
 * Reads and changes warehouses, per-warehouse stock balances and their movement history, each call
 * on a short-lived connection from DatabaseService. TransferStock is the one method here that
 * writes stock. Inside one transaction it checks the source balance and records a transfer header
 * and item. It then calls AdjustBalance and AddMovement once for each side, so balances and the
 * movement log change together. GetStock and GetRecentMovements read per-warehouse views of the
 * same tables. GetRecentTransfers lists transfers with warehouse names in the current UI language.
 */
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Globalization;

namespace QuaneZa.Data;

public sealed class WarehouseRepository
{
    readonly DatabaseService _database;
    public WarehouseRepository(DatabaseService database) { _database = database; }

    /// <summary>
    /// The IsActive filter is appended only for activeOnly. The default warehouse is listed first,
    /// then the rest by id.
    /// </summary>
    public IReadOnlyList<WarehouseItem> GetWarehouses(bool activeOnly = true)
    {
        using var c = _database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, Code, NameRu, NameAz, IsDefault, IsActive FROM Warehouses " + (activeOnly ? "WHERE IsActive = 1" : string.Empty) + " ORDER BY IsDefault DESC, Id;";
        var items = new List<WarehouseItem>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) items.Add(new WarehouseItem
        {
            Id = r.GetInt64(0), Code = r.GetString(1), NameRu = r.GetString(2), NameAz = r.GetString(3),
            IsDefault = r.GetInt64(4) != 0, IsActive = r.GetInt64(5) != 0
        });
        return items;
    }

    /// <summary>
    /// The code is trimmed and upper-cased, so " main " is stored as MAIN. New warehouses are
    /// active and not default. The returned item repeats the same normalisation instead of
    /// rereading the row.
    /// </summary>
    public WarehouseItem AddWarehouse(string code, string nameRu, string nameAz)
    {
        using var c = _database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO Warehouses (Code, NameRu, NameAz, IsDefault, IsActive) VALUES ($code, $ru, $az, 0, 1); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$code", code.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$ru", nameRu.Trim());
        cmd.Parameters.AddWithValue("$az", nameAz.Trim());
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        return new WarehouseItem { Id = id, Code = code.Trim().ToUpperInvariant(), NameRu = nameRu.Trim(), NameAz = nameAz.Trim(), IsActive = true };
    }

    /// <summary>
    /// Lists active products with their quantity in one warehouse. A product with no StockBalances
    /// row there shows 0, and one without a primary barcode shows an empty barcode. For supplierId,
    /// null means every supplier, 0 means products with no supplier, and a positive value matches
    /// that supplier.
    /// </summary>
    public IReadOnlyList<StockRecord> GetStock(long warehouseId = DatabaseService.DefaultWarehouseId, int? supplierId = null)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT p.Id, p.NameKey, p.CustomName, p.Sku,
                   COALESCE(pb.Barcode, ''), COALESCE(sb.Quantity, 0),
                   p.RetailPriceMinor, p.WholesalePriceMinor,
                   p.CategoryKey, p.CustomCategory,
                   p.CostPriceMinor, p.SupplierId, COALESCE(sup.Name, '')
            FROM Products p
            LEFT JOIN ProductBarcodes pb ON pb.ProductId = p.Id AND pb.IsPrimary = 1
            LEFT JOIN StockBalances sb ON sb.ProductId = p.Id AND sb.WarehouseId = $warehouseId
            LEFT JOIN Suppliers sup ON sup.Id = p.SupplierId
            WHERE p.IsActive = 1
            """ +
            (supplierId.HasValue ? (supplierId == 0 ? " AND p.SupplierId IS NULL" : " AND p.SupplierId = $supplierId") : string.Empty) +
            """
            
            ORDER BY COALESCE(p.CustomName, p.NameKey) COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue("$warehouseId", warehouseId);
        if (supplierId.HasValue && supplierId.Value > 0) command.Parameters.AddWithValue("$supplierId", supplierId.Value);
        var items = new List<StockRecord>();
        using var reader = command.ExecuteReader();
        // Prices are stored as integer minor units, so a RetailPriceMinor of 1250 reads as 12.50.
        // A null CustomName or CustomCategory stays null.
        while (reader.Read())
            items.Add(new StockRecord
            {
                ProductId = reader.GetInt32(0), NameKey = reader.GetString(1),
                CustomName = reader.IsDBNull(2) ? null : reader.GetString(2),
                Sku = reader.GetString(3), Barcode = reader.GetString(4),
                Quantity = reader.GetInt32(5),
                RetailPrice = reader.GetInt64(6) / 100m, WholesalePrice = reader.GetInt64(7) / 100m,
                CategoryKey = reader.GetString(8),
                CustomCategory = reader.IsDBNull(9) ? null : reader.GetString(9),
                CostPrice = reader.GetInt64(10) / 100m,
                SupplierId = reader.IsDBNull(11) ? null : reader.GetInt32(11),
                SupplierName = reader.GetString(12)
            });
        return items;
    }


    /// <summary>
    /// Returns one warehouse's movements, newest first by id and capped at limit rows.
    /// </summary>
    public IReadOnlyList<StockMovementRecord> GetRecentMovements(long warehouseId = DatabaseService.DefaultWarehouseId, int limit = 40)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT p.NameKey, p.CustomName, p.Sku, m.QuantityDelta, m.MovementType, m.CreatedAtUtc
            FROM InventoryMovements m
            INNER JOIN Products p ON p.Id = m.ProductId
            WHERE m.WarehouseId = $warehouseId
            ORDER BY m.Id DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$warehouseId", warehouseId);
        command.Parameters.AddWithValue("$limit", limit);
        var items = new List<StockMovementRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A product without a custom name shows its NameKey translated through
            // LocalizationService.
            var name = reader.IsDBNull(1) ? LocalizationService.Get(reader.GetString(0)) : reader.GetString(1);
            // The stored text is only marked as UTC, not converted. Unparseable text gives the
            // current UTC time.
            var created = DateTime.TryParse(reader.GetString(5), out var utc)
                ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : DateTime.UtcNow;
            items.Add(new StockMovementRecord
            {
                ProductName = name, Sku = reader.GetString(2), QuantityDelta = reader.GetInt32(3),
                MovementType = reader.GetString(4), CreatedAt = created
            });
        }
        return items;
    }

    /// <summary>
    /// Rejects transfers within one warehouse and quantities of zero or less before touching the
    /// database. The transfer number is made up front and returned after commit. An exception
    /// before Commit leaves the transaction uncommitted, and disposing it rolls everything back.
    /// </summary>
    public string TransferStock(long fromWarehouseId, long toWarehouseId, int productId, int quantity)
    {
        if (fromWarehouseId == toWarehouseId || quantity <= 0) throw new InvalidOperationException("INVALID_TRANSFER");
        var number = DatabaseService.NewNumber("TR", true);
        using var connection = _database.OpenConnection();
        using var tx = connection.BeginTransaction();
        using (var check = connection.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText = "SELECT COALESCE(Quantity, 0) FROM StockBalances WHERE ProductId=$p AND WarehouseId=$w;";
            check.Parameters.AddWithValue("$p", productId); check.Parameters.AddWithValue("$w", fromWarehouseId);
            // When the source warehouse has no balance row, ExecuteScalar yields null and ?? 0
            // counts it as zero stock. Example: a balance of 3 with a quantity of 5 throws
            // INSUFFICIENT_STOCK.
            if (Convert.ToInt32(check.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) < quantity) throw new InvalidOperationException("INSUFFICIENT_STOCK");
        }
        // The header is inserted directly as Posted, and its row id links the item row and both
        // movements.
        using var header = connection.CreateCommand();
        header.Transaction = tx;
        header.CommandText = "INSERT INTO StockTransfers (TransferNumber, FromWarehouseId, ToWarehouseId, Status, CreatedAtUtc) VALUES ($n, $from, $to, 'Posted', CURRENT_TIMESTAMP); SELECT last_insert_rowid();";
        header.Parameters.AddWithValue("$n", number); header.Parameters.AddWithValue("$from", fromWarehouseId); header.Parameters.AddWithValue("$to", toWarehouseId);
        var transferId = Convert.ToInt64(header.ExecuteScalar(), CultureInfo.InvariantCulture);
        using (var item = connection.CreateCommand())
        {
            item.Transaction = tx;
            item.CommandText = "INSERT INTO StockTransferItems (StockTransferId, ProductId, Quantity) VALUES ($t,$p,$q);";
            item.Parameters.AddWithValue("$t", transferId); item.Parameters.AddWithValue("$p", productId); item.Parameters.AddWithValue("$q", quantity);
            item.ExecuteNonQuery();
        }
        // Both sides go through the same upsert, so the destination gets a balance row on its
        // first receipt. Moving 4 writes -4 as TransferOut at the source and +4 as TransferIn at
        // the destination.
        AdjustBalance(connection, tx, productId, fromWarehouseId, -quantity);
        AdjustBalance(connection, tx, productId, toWarehouseId, quantity);
        AddMovement(connection, tx, productId, fromWarehouseId, -quantity, "TransferOut", transferId);
        AddMovement(connection, tx, productId, toWarehouseId, quantity, "TransferIn", transferId);
        // Other connections see none of these rows until this commit.
        tx.Commit();
        return number;
    }

    /// <summary>
    /// Units sums the item quantities of each transfer; a transfer without items shows 0.
    /// </summary>
    public IReadOnlyList<StockTransferRecord> GetRecentTransfers(int limit = 30)
    {
        using var c = _database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT t.Id, t.TransferNumber, wf.NameRu, wf.NameAz, wt.NameRu, wt.NameAz, COALESCE(SUM(i.Quantity), 0), t.CreatedAtUtc FROM StockTransfers t JOIN Warehouses wf ON wf.Id=t.FromWarehouseId JOIN Warehouses wt ON wt.Id=t.ToWarehouseId LEFT JOIN StockTransferItems i ON i.StockTransferId=t.Id GROUP BY t.Id ORDER BY t.Id DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);
        // Any language code starting with az picks the NameAz columns, and every other language
        // the NameRu ones.
        bool az = LocalizationService.CurrentLanguage.StartsWith("az", StringComparison.OrdinalIgnoreCase);
        var items = new List<StockTransferRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) items.Add(new StockTransferRecord { Id = r.GetInt64(0), TransferNumber = r.GetString(1), FromWarehouse = r.GetString(az ? 3 : 2), ToWarehouse = r.GetString(az ? 5 : 4), Units = Convert.ToInt32(r.GetInt64(6), CultureInfo.InvariantCulture), CreatedAt = DateTime.TryParse(r.GetString(7), out var d) ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : DateTime.UtcNow });
        return items;
    }

    /// <summary>
    /// Adds delta to the existing balance, or inserts delta as the first quantity when the pair has
    /// no row yet. ON CONFLICT needs a unique key on (ProductId, WarehouseId). The command runs on
    /// the caller's transaction, so it commits or rolls back with it.
    /// </summary>
    static void AdjustBalance(SqliteConnection connection, SqliteTransaction transaction, int productId, long warehouseId, int delta)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO StockBalances(ProductId,WarehouseId,Quantity,UpdatedAtUtc) VALUES($p,$w,$q,CURRENT_TIMESTAMP) ON CONFLICT(ProductId,WarehouseId) DO UPDATE SET Quantity=StockBalances.Quantity + excluded.Quantity, UpdatedAtUtc=CURRENT_TIMESTAMP;";
        command.Parameters.AddWithValue("$p", productId); command.Parameters.AddWithValue("$w", warehouseId); command.Parameters.AddWithValue("$q", delta);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Every movement written here is tagged with ReferenceType StockTransfer, and referenceId
    /// holds the transfer id.
    /// </summary>
    static void AddMovement(SqliteConnection connection, SqliteTransaction transaction, int productId, long warehouseId, int delta, string type, long referenceId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO InventoryMovements(ProductId,WarehouseId,QuantityDelta,MovementType,ReferenceType,ReferenceId,CreatedAtUtc) VALUES($p,$w,$q,$type,'StockTransfer',$r,CURRENT_TIMESTAMP);";
        command.Parameters.AddWithValue("$p", productId); command.Parameters.AddWithValue("$w", warehouseId); command.Parameters.AddWithValue("$q", delta); command.Parameters.AddWithValue("$type", type); command.Parameters.AddWithValue("$r", referenceId);
        command.ExecuteNonQuery();
    }
}
