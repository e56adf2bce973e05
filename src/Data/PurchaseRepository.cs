/*
 * Posts supplier purchase receipts into a SQLite database and reads them back, keeping every
 * amount as whole hundredths in 64-bit integers. PostReceipt runs inside one transaction: it
 * writes the receipt header, then for each line writes the item row, the product's
 * weighted-average cost and supplier, the stock-balance upsert and an inventory movement, and
 * finally, if asked, a cash-drawer expense. The summary and journal queries turn stored hundredths
 * back into decimals. ChangeLineCost edits a posted line's price and recomputes the receipt
 * totals. It recognises cash-paid receipts only by the note text PostReceipt writes, so that text
 * format must stay the same in both methods.
 */
using System.Globalization;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

/// <summary>
/// Holds no state beyond the database service; every method opens and disposes its own connection.
/// </summary>
public sealed class PurchaseRepository
{
    private readonly DatabaseService _database;

    public PurchaseRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Posts to the default warehouse as fully paid, not drawn from cash, so the stored paid amount
    /// equals the receipt total.
    /// </summary>
    public string PostReceipt(int supplierId, IEnumerable<PurchaseLineItem> lines)
        => PostReceipt(supplierId, lines, DatabaseService.DefaultWarehouseId, "Paid", null);

    /// <summary>
    /// Callers pass lines with non-negative quantities. Any status other than "Debt" or "Partial"
    /// is treated as "Paid". Returns the generated document number once the transaction commits.
    /// </summary>
    public string PostReceipt(int supplierId, IEnumerable<PurchaseLineItem> lines, long warehouseId,
        string paymentStatus, decimal? paidAmount, bool paidFromCash = false)
    {
        // Materialised once because the lines are counted, summed and looped over, and a lazy
        // sequence would otherwise be enumerated three times.
        var rows = lines.ToList();
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("Receipt is empty.");
        }

        var documentNumber = DatabaseService.NewNumber("PR", true);
        // Each line total is rounded to hundredths on its own before summing, e.g. 12.345 becomes
        // 1235.
        var total = rows.Sum(x => ToMinorUnits(x.LineTotal));
        // A null status also fails the pattern and becomes "Paid".
        if (paymentStatus is not ("Debt" or "Partial")) paymentStatus = "Paid";
        // The clamp keeps the partial amount in the range 0 to total. With a total of 5000 and a
        // paid amount of 60.00, 6000 becomes 5000, which the next check then rejects.
        var paidMinor = paymentStatus switch
        {
            "Debt" => 0,
            "Partial" => Math.Clamp(ToMinorUnits(paidAmount ?? 0), 0, total),
            _ => total,
        };
        // A partial payment must be strictly between zero and the total. This throws before any
        // connection opens, so nothing is written.
        if (paymentStatus == "Partial" && (paidMinor <= 0 || paidMinor >= total))
        {
            throw new InvalidOperationException("INVALID_PARTIAL_PAYMENT");
        }
        using var connection = _database.OpenConnection();
        // Every write below shares this transaction. An exception before Commit disposes it
        // uncommitted, which rolls back the rows already inserted.
        using var transaction = connection.BeginTransaction();

        using var receiptCommand = connection.CreateCommand();
        receiptCommand.Transaction = transaction;
        // The header status is fixed as 'Posted', which is the only status the queries below read.
        // The trailing SELECT returns the new header's row id.
        receiptCommand.CommandText = """
            INSERT INTO PurchaseReceipts
                (DocumentNumber, SupplierId, WarehouseId, TotalMinor, PaidMinor, PaymentStatus, Status, CreatedAtUtc)
            VALUES
                ($number, $supplierId, $warehouseId, $total, $paid, $paymentStatus, 'Posted', CURRENT_TIMESTAMP);
            SELECT last_insert_rowid();
            """;
        receiptCommand.Parameters.AddWithValue("$number", documentNumber);
        receiptCommand.Parameters.AddWithValue("$supplierId", supplierId);
        receiptCommand.Parameters.AddWithValue("$warehouseId", warehouseId);
        receiptCommand.Parameters.AddWithValue("$total", total);
        receiptCommand.Parameters.AddWithValue("$paid", paidMinor);
        receiptCommand.Parameters.AddWithValue("$paymentStatus", paymentStatus);
        var receiptId = Convert.ToInt64(receiptCommand.ExecuteScalar(), CultureInfo.InvariantCulture);

        // For each line the order is: item row, average cost, supplier, stock balance, then
        // movement. The cost step must run before the balance upsert so that it reads the
        // pre-receipt stock.
        foreach (var line in rows)
        {
            using (var itemCommand = connection.CreateCommand())
            {
                itemCommand.Transaction = transaction;
                itemCommand.CommandText = """
                    INSERT INTO PurchaseReceiptItems
                        (PurchaseReceiptId, ProductId, Quantity, UnitCostMinor)
                    VALUES ($receiptId, $productId, $quantity, $unitCost);
                    """;
                itemCommand.Parameters.AddWithValue("$receiptId", receiptId);
                itemCommand.Parameters.AddWithValue("$productId", line.ProductId);
                itemCommand.Parameters.AddWithValue("$quantity", line.Quantity);
                itemCommand.Parameters.AddWithValue("$unitCost", ToMinorUnits(line.UnitCost));
                itemCommand.ExecuteNonQuery();
            }

            // Weighted-average cost. Stock is still the pre-receipt quantity
            // here because the balance upsert happens just below.
            if (line.UnitCost > 0)
            {
                // Both values stay 0 when the product row does not exist, so the new cost is used
                // as-is.
                var oldQty = 0L;
                var oldCost = 0L;
                using (var query = connection.CreateCommand())
                {
                    query.Transaction = transaction;
                    // Stock is summed across all warehouses, not only the receiving one. COALESCE
                    // yields 0 when the product has no balance rows.
                    query.CommandText = "SELECT COALESCE((SELECT SUM(Quantity) FROM StockBalances WHERE ProductId = p.Id), 0),\n       COALESCE(p.CostPriceMinor, 0)\nFROM Products p\nWHERE p.Id = $productId;";
                    query.Parameters.AddWithValue("$productId", line.ProductId);
                    using var reader = query.ExecuteReader();
                    if (reader.Read())
                    {
                        // Negative stock counts as zero, so an oversold product takes the new cost
                        // unchanged.
                        oldQty = Math.Max(0, reader.GetInt64(0));
                        oldCost = reader.GetInt64(1);
                    }
                }
                var newCost = ToMinorUnits(line.UnitCost);
                var totalQty = oldQty + line.Quantity;
                // Example: 10 units held at 200 plus 5 bought at 350 gives (2000 + 1750) / 15 =
                // 250. With no old stock or no old cost, the new cost replaces the old one. Halves
                // round away from zero.
                var avg = totalQty <= 0 || oldQty <= 0 || oldCost <= 0
                    ? newCost
                    : (long)decimal.Round(((decimal)oldQty * oldCost + (decimal)line.Quantity * newCost)
                        / totalQty, 0, MidpointRounding.AwayFromZero);
                using var avgCommand = connection.CreateCommand();
                avgCommand.Transaction = transaction;
                avgCommand.CommandText = "UPDATE Products SET CostPriceMinor = $avg WHERE Id = $productId;";
                avgCommand.Parameters.AddWithValue("$productId", line.ProductId);
                avgCommand.Parameters.AddWithValue("$avg", avg);
                avgCommand.ExecuteNonQuery();
            }

            // The product's supplier is overwritten by the supplier on this receipt.
            using (var productCommand = connection.CreateCommand())
            {
                productCommand.Transaction = transaction;
                productCommand.CommandText = """
                    UPDATE Products SET SupplierId = $supplierId WHERE Id = $productId;
                    """;
                productCommand.Parameters.AddWithValue("$productId", line.ProductId);
                productCommand.Parameters.AddWithValue("$supplierId", supplierId);
                productCommand.ExecuteNonQuery();
            }

            // The ON CONFLICT target needs a unique constraint on (ProductId, WarehouseId). An
            // existing row has the quantity added to it; otherwise a new row is created.
            using (var balanceCommand = connection.CreateCommand())
            {
                balanceCommand.Transaction = transaction;
                balanceCommand.CommandText = """
                    INSERT INTO StockBalances (ProductId, WarehouseId, Quantity, UpdatedAtUtc)
                    VALUES ($productId, $warehouseId, $quantity, CURRENT_TIMESTAMP)
                    ON CONFLICT(ProductId, WarehouseId)
                    DO UPDATE SET
                        Quantity = StockBalances.Quantity + excluded.Quantity,
                        UpdatedAtUtc = CURRENT_TIMESTAMP;
                    """;
                balanceCommand.Parameters.AddWithValue("$productId", line.ProductId);
                balanceCommand.Parameters.AddWithValue("$warehouseId", warehouseId);
                balanceCommand.Parameters.AddWithValue("$quantity", line.Quantity);
                balanceCommand.ExecuteNonQuery();
            }

            // Records the positive delta and links it to the receipt header by id.
            using var movement = connection.CreateCommand();
            movement.Transaction = transaction;
            movement.CommandText = """
                INSERT INTO InventoryMovements
                    (ProductId, WarehouseId, QuantityDelta, MovementType, ReferenceType, ReferenceId, CreatedAtUtc)
                VALUES
                    ($productId, $warehouseId, $quantity, 'Purchase', 'PurchaseReceipt', $receiptId, CURRENT_TIMESTAMP);
                """;
            movement.Parameters.AddWithValue("$productId", line.ProductId);
            movement.Parameters.AddWithValue("$warehouseId", warehouseId);
            movement.Parameters.AddWithValue("$quantity", line.Quantity);
            movement.Parameters.AddWithValue("$receiptId", receiptId);
            movement.ExecuteNonQuery();
        }

        // A Paid/Partial-paid receipt bought from the cash drawer draws it down.
        if (paidFromCash && paidMinor > 0)
        {
            // A Debt receipt has paidMinor 0, so it never creates a cash entry even when
            // paidFromCash is set.
            long? shiftId;
            using (var shq = connection.CreateCommand())
            {
                shq.Transaction = transaction;
                // When more than one shift is open, the one with the highest Id is charged.
                shq.CommandText = "SELECT Id FROM CashShifts WHERE Status = 'Open' ORDER BY Id DESC LIMIT 1;";
                var r = shq.ExecuteScalar();
                shiftId = r is null || r is DBNull ? null : Convert.ToInt64(r, CultureInfo.InvariantCulture);
            }
            // Throwing here, before Commit, discards the whole receipt, including its stock and
            // cost changes.
            if (shiftId is null) throw new InvalidOperationException("SHIFT_NOT_OPEN");

            using var mv = connection.CreateCommand();
            mv.Transaction = transaction;
            mv.CommandText =
                "INSERT INTO CashMovements (CashShiftId, MovementType, AmountMinor, Notes, CreatedAtUtc)\nVALUES ($shiftId, 'Expense', $amount, $notes, CURRENT_TIMESTAMP);";
            mv.Parameters.AddWithValue("$shiftId", shiftId.Value);
            mv.Parameters.AddWithValue("$amount", paidMinor);
            // ChangeLineCost searches for this exact note to refuse edits on cash-paid receipts.
            mv.Parameters.AddWithValue("$notes", "Supplier payment " + documentNumber);
            mv.ExecuteNonQuery();
        }

        transaction.Commit();
        return documentNumber;
    }

    /// <summary>Today's posted purchase receipts: count and total spent (localized day).</summary>
    public (int Count, decimal Total) GetTodaySummary()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // CURRENT_TIMESTAMP stores UTC text. Converting both sides with 'localtime' compares local
        // calendar days.
        command.CommandText = """
            SELECT COUNT(*), COALESCE(SUM(TotalMinor), 0)
            FROM PurchaseReceipts
            WHERE Status = 'Posted'
              AND date(CreatedAtUtc, 'localtime') = date('now', 'localtime');
            """;
        using var reader = command.ExecuteReader();
        // Totals are stored in hundredths, so dividing by 100 gives currency units.
        return reader.Read()
            ? (reader.GetInt32(0), reader.GetInt64(1) / 100m)
            : (0, 0m);
    }

    /// <summary>One line per purchased item (joined with its receipt and product), filtered
    /// by the receipt's UTC time window and an optional text query. Newest first.</summary>
    public List<PurchaseJournalLine> GetJournal(DateTime fromUtc, DateTime toUtc, string? query = null, int limit = 500)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // A query that is null, empty or only whitespace disables text filtering.
        var filter = !string.IsNullOrWhiteSpace(query);
        // Only fixed SQL is concatenated; the user's text is bound through $q. The time window is
        // half-open, from inclusive and to exclusive. A product is searched by its custom name, or
        // by its name key when no custom name is set. Rows are sorted by newest receipt first,
        // with items in insertion order within a receipt.
        command.CommandText = "SELECT pr.DocumentNumber, pr.CreatedAtUtc, COALESCE(s.Name,''),\n       p.NameKey, p.CustomName, pri.Quantity, pri.UnitCostMinor, p.RetailPriceMinor, pri.Id\nFROM PurchaseReceiptItems pri\nJOIN PurchaseReceipts pr ON pr.Id = pri.PurchaseReceiptId\nJOIN Products p ON p.Id = pri.ProductId\nLEFT JOIN Suppliers s ON s.Id = pr.SupplierId\nWHERE pr.Status = 'Posted'\n  AND pr.CreatedAtUtc >= $from\n  AND pr.CreatedAtUtc < $to\n  " + (filter ? "AND (LOWER(COALESCE(p.CustomName, p.NameKey)) LIKE '%' || LOWER($q) || '%' OR pr.DocumentNumber LIKE '%' || $q || '%' OR LOWER(COALESCE(s.Name,'')) LIKE '%' || LOWER($q) || '%')" : "") + "\nORDER BY pr.Id DESC, pri.Id\nLIMIT $limit;";
        // The format matches the text CURRENT_TIMESTAMP stores, so string comparison orders
        // chronologically. ToString does no conversion, so callers must pass UTC values.
        command.Parameters.AddWithValue("$from", fromUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$to", toUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        if (filter) command.Parameters.AddWithValue("$q", query!.Trim());
        command.Parameters.AddWithValue("$limit", limit);
        var lines = new List<PurchaseJournalLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A custom name takes precedence. Otherwise the stored name key is passed to
            // LocalizationService.Get.
            var custom = reader.IsDBNull(4) ? null : reader.GetString(4);
            lines.Add(new PurchaseJournalLine
            {
                ItemId = reader.GetInt64(8),
                DocumentNumber = reader.GetString(0),
                CreatedAt = DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var t) ? t.ToUniversalTime() : DateTime.UtcNow,
                SupplierName = reader.GetString(2),
                ProductName = custom ?? LocalizationService.Get(reader.GetString(3)),
                Quantity = reader.GetInt32(5),
                UnitCost = reader.GetInt64(6) / 100m,
                RetailPrice = reader.GetInt64(7) / 100m,
            });
        }
        return lines;
    }

    /// <summary>Every posted purchase line from one supplier, newest first.</summary>
    public List<PurchaseJournalLine> GetSupplierJournal(int supplierId, int limit = 5000)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The selected column order is identical to GetJournal's, so the reader mapping below must
        // stay in step with it.
        command.CommandText = "SELECT pr.DocumentNumber, pr.CreatedAtUtc, COALESCE(s.Name,''),\n       p.NameKey, p.CustomName, pri.Quantity, pri.UnitCostMinor, p.RetailPriceMinor, pri.Id\nFROM PurchaseReceiptItems pri\nJOIN PurchaseReceipts pr ON pr.Id = pri.PurchaseReceiptId\nJOIN Products p ON p.Id = pri.ProductId\nLEFT JOIN Suppliers s ON s.Id = pr.SupplierId\nWHERE pr.Status = 'Posted' AND pr.SupplierId = $supplierId\nORDER BY pr.Id DESC, pri.Id\nLIMIT $limit;";
        command.Parameters.AddWithValue("$supplierId", supplierId);
        command.Parameters.AddWithValue("$limit", limit);
        var lines = new List<PurchaseJournalLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var custom = reader.IsDBNull(4) ? null : reader.GetString(4);
            lines.Add(new PurchaseJournalLine
            {
                ItemId = reader.GetInt64(8),
                DocumentNumber = reader.GetString(0),
                CreatedAt = DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var t) ? t.ToUniversalTime() : DateTime.UtcNow,
                SupplierName = reader.GetString(2),
                ProductName = custom ?? LocalizationService.Get(reader.GetString(3)),
                Quantity = reader.GetInt32(5),
                UnitCost = reader.GetInt64(6) / 100m,
                RetailPrice = reader.GetInt64(7) / 100m,
            });
        }
        return lines;
    }

    /// <summary>
    /// Outcomes of ChangeLineCost. PaidFromCash means a cash-drawer expense exists for the receipt.
    /// PaidExceedsTotal means a partial payment would no longer be below the recomputed total.
    /// </summary>
    public enum CostChangeResult
    {
        Changed, NotFound, InvalidCost, PaidFromCash, PaidExceedsTotal
    }

    /// <summary>Corrects the purchase price of one already-posted receipt line.
    /// Refused when the receipt was paid (even partially) out of the
    /// cash drawer — its expense amount was journaled at posting time and
    /// silently editing the cost afterwards would desynchronise the books.</summary>
    public CostChangeResult ChangeLineCost(long itemId, decimal newUnitCost)
    {
        // Rounding happens before validation, so -0.004 becomes 0 and is accepted, while -0.005
        // becomes -1 and is rejected.
        var newMinor = ToMinorUnits(newUnitCost);
        if (newMinor < 0) return CostChangeResult.InvalidCost;

        using var connection = _database.OpenConnection();
        using var tx = connection.BeginTransaction();

        long receiptId;
        long qty;
        long oldCost;
        long paidMinor;
        string docNumber;
        string paymentStatus;
        using (var q = connection.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = @"SELECT pr.Id, pri.Quantity, pri.UnitCostMinor, pr.PaidMinor, pr.DocumentNumber, pr.PaymentStatus
FROM PurchaseReceiptItems pri
JOIN PurchaseReceipts pr ON pr.Id = pri.PurchaseReceiptId
WHERE pri.Id = $itemId AND pr.Status = 'Posted';";
            q.Parameters.AddWithValue("$itemId", itemId);
            using var r = q.ExecuteReader();
            // The item must exist and belong to a posted receipt. Returning here disposes the
            // transaction uncommitted.
            if (!r.Read()) return CostChangeResult.NotFound;
            receiptId = r.GetInt64(0);
            qty = r.GetInt64(1);
            oldCost = r.GetInt64(2);
            paidMinor = r.GetInt64(3);
            docNumber = r.GetString(4);
            paymentStatus = r.GetString(5);
        }

        // An unchanged price counts as success without any write or audit row.
        if (newMinor == oldCost) return CostChangeResult.Changed;

        using (var refCheck = connection.CreateCommand())
        {
            refCheck.Transaction = tx;
            // Matches the note text written by PostReceipt when a receipt is paid from cash.
            refCheck.CommandText = "SELECT COUNT(*) FROM CashMovements WHERE Notes = $notes;";
            refCheck.Parameters.AddWithValue("$notes", "Supplier payment " + docNumber);
            var count = Convert.ToInt64(refCheck.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (count > 0) return CostChangeResult.PaidFromCash;
        }

        using (var upd = connection.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "UPDATE PurchaseReceiptItems SET UnitCostMinor = $cost WHERE Id = $itemId;";
            upd.Parameters.AddWithValue("$cost", newMinor);
            upd.Parameters.AddWithValue("$itemId", itemId);
            upd.ExecuteNonQuery();
        }

        // Product.CostPriceMinor is left unchanged.
        long newTotal;
        using (var sum = connection.CreateCommand())
        {
            sum.Transaction = tx;
            // The total is recomputed as quantity times unit cost over all items of the receipt,
            // not from the line totals used at posting. An item with quantity 10 at 250
            // contributes 2500.
            sum.CommandText = "SELECT COALESCE(SUM(Quantity * UnitCostMinor), 0) FROM PurchaseReceiptItems WHERE PurchaseReceiptId = $receiptId;";
            sum.Parameters.AddWithValue("$receiptId", receiptId);
            newTotal = Convert.ToInt64(sum.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // Paid receipts follow the new total and Debt stays at zero. Partial keeps its amount,
        // which must remain strictly below the total. For example, 3000 paid against a new total
        // of 3000 is refused and nothing is saved.
        var newPaid = paymentStatus switch { "Paid" => newTotal, "Debt" => 0, _ => paidMinor };
        if (paymentStatus == "Partial" && newPaid >= newTotal) return CostChangeResult.PaidExceedsTotal;

        using (var rec = connection.CreateCommand())
        {
            rec.Transaction = tx;
            rec.CommandText = "UPDATE PurchaseReceipts SET TotalMinor = $total, PaidMinor = $paid WHERE Id = $receiptId;";
            rec.Parameters.AddWithValue("$total", newTotal);
            rec.Parameters.AddWithValue("$paid", newPaid);
            rec.Parameters.AddWithValue("$receiptId", receiptId);
            rec.ExecuteNonQuery();
        }

        using (var audit = connection.CreateCommand())
        {
            audit.Transaction = tx;
            // The user id comes from the session setting, and an empty value is stored as NULL
            // through NULLIF.
            audit.CommandText = @"INSERT INTO AuditLog (UserId, ActionCode, EntityType, EntityId, Details, CreatedAtUtc)
VALUES (CAST(NULLIF((SELECT Value FROM AppSettings WHERE Key = 'session.currentUserId' LIMIT 1), '') AS INTEGER),
        'PurchaseCostChanged', 'Purchase', $receiptId, $details, CURRENT_TIMESTAMP);";
            audit.Parameters.AddWithValue("$receiptId", receiptId);
            audit.Parameters.AddWithValue("$details",
                string.Create(CultureInfo.InvariantCulture, $"{docNumber}: {oldCost / 100m:0.00} -> {newMinor / 100m:0.00} x {qty}"));
            audit.ExecuteNonQuery();
        }

        tx.Commit();
        return CostChangeResult.Changed;
    }

    /// <summary>
    /// Converts to hundredths, rounding halves away from zero: 1.005 becomes 101 and -0.005 becomes
    /// -1. The cast to long throws OverflowException for values outside its range.
    /// </summary>
    private static long ToMinorUnits(decimal value)
    {
        return (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
    }
}
