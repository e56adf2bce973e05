/*
 * Looks up sales in a SQLite database so they can be returned, and records returns against them.
 * Stored money is kept as integer minor units and turned into decimals by dividing by 100. A
 * sale's overall discount is spread across its lines by scaling each unit price by total/subtotal.
 * The lookup methods and the return-writing method both use that formula, so the prices a user
 * sees match the prices that are refunded. Creating a return re-reads the sale inside one
 * transaction and caps the refund at what is still returnable. It then writes the receipt, items,
 * stock, debt and bonus changes before committing. Each public method opens its own connection
 * from the injected DatabaseService.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Data;

/// <summary>
/// Stateless apart from the database service, so one instance can serve every call; no connection
/// or transaction outlives a single method.
/// </summary>
public sealed class ReturnsRepository
{
    /// <summary>
    /// Source of connections. Every method disposes the connection it opens before returning.
    /// </summary>
    private readonly DatabaseService _database;

    public ReturnsRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Returns null for a blank receipt or no match. Otherwise it passes the found id to
    /// FindSaleById, so both lookups build the same ReturnSaleInfo.
    /// </summary>
    public ReturnSaleInfo? FindSale(string receiptNumber)
    {
        if (string.IsNullOrWhiteSpace(receiptNumber))
            return null;

        using var conn = _database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Matching ignores case and surrounding spaces, so " r-12 " finds "R-12". Only the first
        // matching row is used.
        cmd.CommandText = "SELECT Id FROM Sales WHERE ReceiptNumber = $r COLLATE NOCASE LIMIT 1;";
        cmd.Parameters.AddWithValue("$r", receiptNumber.Trim());
        var idObj = cmd.ExecuteScalar();
        // ExecuteScalar yields null when no row matches, which becomes a null result here.
        return idObj is null ? null : FindSaleById(Convert.ToInt64(idObj, CultureInfo.InvariantCulture));
    }

    public ReturnSaleInfo? FindSaleById(long saleId)
    {
        using var conn = _database.OpenConnection();

        using var cmd = conn.CreateCommand();
        // COALESCE fills missing optional columns with defaults: warehouse 1, sale type 'Retail',
        // 0 points or discounts, or an empty string. This lets the typed getters below run without
        // null checks. Receipt, timestamp, totals, subtotal and discount are read without such
        // defaults.
        cmd.CommandText = """
SELECT s.Id, s.ReceiptNumber, s.CreatedAtUtc, COALESCE(s.PaymentMethod,''), s.TotalMinor,
       s.ReturnedMinor, COALESCE(c.Name,''), COALESCE(s.WarehouseId, 1),
       s.SubtotalMinor, s.DiscountMinor, COALESCE(s.CustomerDiscountMinor,0), COALESCE(s.PromotionDiscountMinor,0),
       COALESCE(s.BonusUsedPoints,0), COALESCE(s.BonusEarnedPoints,0), COALESCE(u.DisplayName,''),
       COALESCE(s.SaleType,'Retail'), COALESCE(cs.ShiftNumber,''), COALESCE(s.PromoCode,'')
FROM Sales s
LEFT JOIN Customers c ON c.Id = s.CustomerId
LEFT JOIN AppUsers u ON u.Id = s.UserId
LEFT JOIN CashShifts cs ON cs.Id = s.CashShiftId
WHERE s.Id = $id
LIMIT 1;
""";

        cmd.Parameters.AddWithValue("$id", saleId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;

        var receipt = reader.GetString(1);
        var createdAt = ParseUtc(reader.GetString(2));
        var payment = reader.GetString(3);
        // Minor units become major units, e.g. 12345 becomes 123.45.
        var total = reader.GetInt64(4) / 100m;
        var returned = reader.GetInt64(5) / 100m;
        var customer = reader.GetString(6);
        var warehouseId = reader.GetInt64(7);
        
        var subtotal = reader.GetInt64(8) / 100m;          // SubtotalMinor
        var discount = reader.GetInt64(9) / 100m;             // DiscountMinor
        var customerDiscount = reader.GetInt64(10) / 100m; // CustomerDiscountMinor
        var promotionDiscount = reader.GetInt64(11) / 100m; // PromotionDiscountMinor
        
        // Bonus points are whole numbers read as Int32, unlike the Int64 money columns.
        var bonusUsed = reader.GetInt32(12);
        var bonusEarned = reader.GetInt32(13);
        var cashier = reader.GetString(14);

        var saleType = reader.GetString(15);
        var shiftNumber = reader.GetString(16);
        var promoCode = reader.GetString(17);

        var lines = new List<ReturnLineItem>();
        using var itemCmd = conn.CreateCommand();
        // The inner join to Products drops any sale item whose product row no longer exists.
        // Ordering by item id keeps lines in the order they were sold.
        itemCmd.CommandText = """
SELECT si.Id, si.ProductId, p.NameKey, p.CustomName, p.VariantKey, p.CustomVariant,
       si.Quantity, si.ReturnedQuantity, si.UnitPriceMinor, COALESCE(p.Sku,'')
FROM SaleItems si
JOIN Sales s ON s.Id = si.SaleId
JOIN Products p ON p.Id = si.ProductId
WHERE si.SaleId = $saleId
ORDER BY si.Id;
""";
        itemCmd.Parameters.AddWithValue("$saleId", saleId);
        using var itemReader = itemCmd.ExecuteReader();
        while (itemReader.Read())
        {
            // A custom product name or variant, when present, wins over the localized text looked
            // up by key.
            var custName = itemReader.IsDBNull(3) ? null : itemReader.GetString(3);
            var custVariant = itemReader.IsDBNull(5) ? null : itemReader.GetString(5);
            var originalUnitPriceMinor = itemReader.GetInt64(8);
            // Effective price = unit price × (total / subtotal), rounded half away from zero. For
            // example, with subtotal 200.00, total 180.00 and price 1005 minor, 1005 × 0.9 = 904.5
            // gives 905. A subtotal of zero or less keeps the original price and avoids dividing
            // by zero.
            var effectiveUnitPriceMinor = subtotal > 0m
                ? (long)decimal.Round(originalUnitPriceMinor * (total / subtotal), 0, MidpointRounding.AwayFromZero)
                : originalUnitPriceMinor;

            lines.Add(new ReturnLineItem
            {
                SaleItemId = itemReader.GetInt64(0),
                ProductId  = itemReader.GetInt64(1),
                ProductName = custName ?? LocalizationService.Get(itemReader.GetString(2)),
                Variant     = custVariant ?? LocalizationService.Get(itemReader.GetString(4)),
                Sku = itemReader.GetString(9),
                SoldQuantity = itemReader.GetInt32(6),
                AlreadyReturnedQuantity = itemReader.GetInt32(7),
                UnitPrice = effectiveUnitPriceMinor / 100m,
                OriginalUnitPrice = originalUnitPriceMinor / 100m
            });
        }

        return new ReturnSaleInfo
        {
            SaleId = saleId, ReceiptNumber = receipt, CreatedAt = createdAt, PaymentMethod = payment,
            Subtotal = subtotal,
            Discount = discount,
            CustomerDiscount = customerDiscount,
            PromotionDiscount = promotionDiscount,
            BonusUsedPoints = bonusUsed, BonusEarnedPoints = bonusEarned, Total = total,
            AlreadyReturned = returned, CustomerName = customer, CashierName = cashier, SaleType = saleType,
            ShiftNumber = shiftNumber, PromoCode = promoCode, WarehouseId = warehouseId, Lines = lines
        };
    }

    /// <summary>
    /// Lists up to 300 sales, newest id first, that are Completed or PartiallyReturned. A sale is
    /// included when its local-time creation day falls within the calendar days of fromUtc and
    /// toUtc, both inclusive. An empty query matches every sale in range.
    /// </summary>
    public List<SaleListItem> GetSalesForReturn(DateTime fromUtc, DateTime toUtc, string? query = null)
    {
        using var conn = _database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT s.Id, s.ReceiptNumber, s.CreatedAtUtc, COALESCE(c.Name,''),
       s.TotalMinor, s.ReturnedMinor, COALESCE(s.PaymentMethod,'')
FROM Sales s
LEFT JOIN Customers c ON c.Id = s.CustomerId
WHERE s.Status IN ('Completed','PartiallyReturned')
  AND date(s.CreatedAtUtc,'localtime') BETWEEN date($from) AND date($to)
  AND ($query = '' OR s.ReceiptNumber LIKE $pattern OR COALESCE(c.Name,'') LIKE $pattern)
ORDER BY s.Id DESC
LIMIT 300;
""";
        // The trimmed text is matched as a substring of the receipt number or the customer name.
        // SQLite's LIKE ignores ASCII letter case by default.
        var q = (query ?? string.Empty).Trim();
        // Only the date part is sent, formatted with the invariant culture so SQLite's date() can
        // read it. No time-zone conversion is applied to the passed values.
        cmd.Parameters.AddWithValue("$from", fromUtc.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", toUtc.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$query", q);
        cmd.Parameters.AddWithValue("$pattern", $"%{q}%");

        var list = new List<SaleListItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new SaleListItem
            {
                SaleId = reader.GetInt64(0), ReceiptNumber = reader.GetString(1),
                CreatedAt = ParseUtc(reader.GetString(2)), CustomerName = reader.GetString(3),
                Total = reader.GetInt64(4) / 100m, AlreadyReturned = reader.GetInt64(5) / 100m,
                PaymentMethod = reader.GetString(6)
            });
        }
        return list;
    }

    /// <summary>
    /// Records a return and gives back its new number. Failures throw InvalidOperationException
    /// whose message is a code such as NO_RETURN_ITEMS, RETURN_QTY_INVALID, REFUND_METHOD_INVALID
    /// or SHIFT_NOT_OPEN. Only lines with a positive ReturnQuantity take part, and all checks on
    /// the passed object happen before any connection is opened.
    /// </summary>
    public string CreateReturn(ReturnSaleInfo sale, string refundMethod, string? notes)
    {
        var lines = sale.Lines.Where(x => x.ReturnQuantity > 0).ToArray();
        if (lines.Length == 0)
            throw new InvalidOperationException("NO_RETURN_ITEMS");
        if (lines.Any(x => x.ReturnQuantity > x.MaxReturnable))
            throw new InvalidOperationException("RETURN_QTY_INVALID");
        if (refundMethod is not ("Cash" or "Card" or "Card1" or "Card2" or "Card3"))
            throw new InvalidOperationException("REFUND_METHOD_INVALID");
        // The number is created before the transaction. It becomes the receipt's ReturnNumber and
        // the reference text on debt and bonus ledger rows.
        var number = DatabaseService.NewNumber("R", true);

        using var connection = _database.OpenConnection();
        // Every write below shares this transaction. An exception before Commit disposes it
        // uncommitted, and Microsoft.Data.Sqlite rolls it back, so no partial return is stored.
        using var transaction = connection.BeginTransaction();

        long? shiftId;
        using (var shiftCommand = connection.CreateCommand())
        {
            shiftCommand.Transaction = transaction;
            // The newest open cash shift takes the return. With no open shift the return is
            // refused.
            shiftCommand.CommandText = "SELECT Id FROM CashShifts WHERE Status='Open' ORDER BY Id DESC LIMIT 1;";
            var shiftValue = shiftCommand.ExecuteScalar();
            shiftId = shiftValue is null or DBNull ? null : Convert.ToInt64(shiftValue, CultureInfo.InvariantCulture);
        }

        if (!shiftId.HasValue)
            throw new InvalidOperationException("SHIFT_NOT_OPEN");

        long? customerId = null;
        var originalTotal = 0L;
        var originalBonusUsed = 0;
        var originalBonusEarned = 0;
        var originalSubtotal = 0L;
        var alreadyReturned = 0L;
        // Overwritten by the sale read below; COALESCE there also falls back to warehouse 1.
        long warehouseId = DatabaseService.DefaultWarehouseId;
        var salePaymentMethod = string.Empty;
        using (var get = connection.CreateCommand())
        {
            get.Transaction = transaction;
            // Totals, points and payment method are re-read inside the transaction rather than
            // taken from the caller's object. A sale id that no longer exists is reported as
            // RETURN_QTY_INVALID.
            get.CommandText = "SELECT CustomerId, TotalMinor, COALESCE(BonusUsedPoints,0), COALESCE(BonusEarnedPoints,0), SubtotalMinor, ReturnedMinor, COALESCE(WarehouseId,1), COALESCE(PaymentMethod,'') FROM Sales WHERE Id=$id;";
            get.Parameters.AddWithValue("$id", sale.SaleId);
            using var read = get.ExecuteReader();
            if (!read.Read()) throw new InvalidOperationException("RETURN_QTY_INVALID");
            customerId = read.IsDBNull(0) ? null : read.GetInt64(0);
            originalTotal = read.GetInt64(1);
            originalBonusUsed = read.GetInt32(2);
            originalBonusEarned = read.GetInt32(3);
            originalSubtotal = read.GetInt64(4);
            alreadyReturned = read.GetInt64(5);
            warehouseId = read.GetInt64(6);
            salePaymentMethod = read.GetString(7);
        }
        // A refund "to card" goes back to the card the sale was paid with, so that card's shift
        // balance drops by it.
        if (refundMethod == "Card" && PaymentMethodService.IsCard(salePaymentMethod))
            refundMethod = salePaymentMethod;

        // Each line's product and price come from the database. The SaleId filter rejects a sale
        // item that belongs to another sale.
        var lineValues = new List<(ReturnLineItem Line, long ProductId, long Price, int Quantity)>();
        foreach (var line in lines)
        {
            using var itemQuery = connection.CreateCommand();
            itemQuery.Transaction = transaction;
            itemQuery.CommandText = "SELECT ProductId, UnitPriceMinor FROM SaleItems WHERE Id=$id AND SaleId=$saleId;";
            itemQuery.Parameters.AddWithValue("$id", line.SaleItemId);
            itemQuery.Parameters.AddWithValue("$saleId", sale.SaleId);
            using var itemReader = itemQuery.ExecuteReader();
            if (!itemReader.Read())
                throw new InvalidOperationException("RETURN_QTY_INVALID");
            var priceAtSaleMinor = itemReader.GetInt64(1);
            // Same discount-spreading formula as FindSaleById, on integer minor values. For
            // example, subtotal 10000, total 9000 and price 2500 give 2250.
            var effectivePriceMinor = originalSubtotal > 0m
                ? (long)decimal.Round(priceAtSaleMinor * (originalTotal / (decimal)originalSubtotal), 0, MidpointRounding.AwayFromZero)
                : priceAtSaleMinor;
            lineValues.Add((line, itemReader.GetInt64(0), effectivePriceMinor, line.ReturnQuantity));
        }

        // The amount still refundable on the sale, never below zero.
        var returnable = Math.Max(0L, originalTotal - alreadyReturned);
        var lineTotals = lineValues.Select(x => x.Price * x.Quantity).ToArray();
        var requestedTotal = lineTotals.Sum();
        using (var remainingQuery = connection.CreateCommand())
        {
            remainingQuery.Transaction = transaction;
            remainingQuery.CommandText = "SELECT COALESCE(SUM(Quantity-ReturnedQuantity),0) FROM SaleItems WHERE SaleId=$id;";
            remainingQuery.Parameters.AddWithValue("$id", sale.SaleId);
            var remaining = Convert.ToInt64(remainingQuery.ExecuteScalar(), CultureInfo.InvariantCulture);
            // When this return takes every remaining unit, or asks for more than is returnable,
            // the last line absorbs the difference so the lines sum exactly to returnable. For
            // example, with total 10000 and three units priced 3333, returning all three gives
            // 9999, so the last line gains 1. A request of 5000 against 4000 returnable loses 1000
            // on the last line.
            if (remaining - lineValues.Sum(x => x.Quantity) <= 0L || requestedTotal > returnable)
            {
                // Indexing from the end is valid because lines was checked to be non-empty.
                lineTotals[^1] += returnable - requestedTotal;
                requestedTotal = returnable;
            }
        }
        // The adjustment can push the last line below zero, e.g. two lines of 1000 against 0
        // returnable, and such a return is rejected.
        if (lineTotals.Any(x => x < 0)) throw new InvalidOperationException("RETURN_QTY_INVALID");

        long debtOffset = 0;
        // For a sale paid on debt, the refund first pays down the customer's current debt, e.g.
        // refund 5000 against debt 3000 offsets 3000. Negative debt counts as zero.
        if (salePaymentMethod == "Debt" && customerId.HasValue)
        {
            var activeCustomerId = customerId.GetValueOrDefault();
            long currentDebt;
            using (var debtQuery = connection.CreateCommand())
            {
                debtQuery.Transaction = transaction;
                debtQuery.CommandText = "SELECT COALESCE(DebtMinor,0) FROM Customers WHERE Id=$id;";
                debtQuery.Parameters.AddWithValue("$id", activeCustomerId);
                currentDebt = Convert.ToInt64(debtQuery.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            debtOffset = Math.Min(requestedTotal, Math.Max(0L, currentDebt));
        }

        long returnId;
        using (var header = connection.CreateCommand())
        {
            header.Transaction = transaction;
            // Insert and last_insert_rowid run in one command on the same connection, so the id
            // returned is the new receipt's. The stored total is the capped amount, and the method
            // may have been replaced by the sale's own card method.
            header.CommandText = """
INSERT INTO ReturnReceipts (ReturnNumber, SaleId, CashShiftId, UserId, TotalMinor, RefundMethod, Notes, DebtOffsetMinor, CreatedAtUtc)
VALUES ($number, $saleId, $shiftId, $userId, $total, $method, $notes, $debtOffset, CURRENT_TIMESTAMP);
SELECT last_insert_rowid();
""";
            header.Parameters.AddWithValue("$userId", DatabaseService.CurrentUserIdParameter());
            header.Parameters.AddWithValue("$number", number);
            header.Parameters.AddWithValue("$saleId", sale.SaleId);
            header.Parameters.AddWithValue("$shiftId", shiftId is null ? DBNull.Value : shiftId.Value);
            header.Parameters.AddWithValue("$total", requestedTotal);
            header.Parameters.AddWithValue("$debtOffset", debtOffset);
            header.Parameters.AddWithValue("$method", refundMethod);
            // Blank notes are stored as NULL and others are trimmed.
            header.Parameters.AddWithValue("$notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : notes.Trim());
            returnId = Convert.ToInt64(header.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // The customer's debt drops by the offset, and a matching negative 'Return' entry goes to
        // the debt ledger, tagged with the return number.
        if (debtOffset > 0 && customerId.HasValue)
        {
            var activeCustomerId = customerId.GetValueOrDefault();
            using (var debt = connection.CreateCommand())
            {
                debt.Transaction = transaction;
                debt.CommandText = "UPDATE Customers SET DebtMinor = DebtMinor - $amount, UpdatedAtUtc = CURRENT_TIMESTAMP WHERE Id = $id;";
                debt.Parameters.AddWithValue("$amount", debtOffset);
                debt.Parameters.AddWithValue("$id", activeCustomerId);
                debt.ExecuteNonQuery();
            }

            using var ledger = connection.CreateCommand();
            ledger.Transaction = transaction;
            ledger.CommandText = """
INSERT INTO CustomerDebtTransactions (CustomerId, SaleId, ReturnReceiptId, TypeCode, AmountMinor, CashShiftId, Notes, CreatedAtUtc)
VALUES ($customerId, $saleId, $returnId, 'Return', $amount, $shiftId, $notes, CURRENT_TIMESTAMP);
""";
            ledger.Parameters.AddWithValue("$customerId", activeCustomerId);
            ledger.Parameters.AddWithValue("$saleId", sale.SaleId);
            ledger.Parameters.AddWithValue("$returnId", returnId);
            ledger.Parameters.AddWithValue("$amount", -debtOffset);
            ledger.Parameters.AddWithValue("$shiftId", shiftId is null ? DBNull.Value : shiftId.Value);
            ledger.Parameters.AddWithValue("$notes", number);
            ledger.ExecuteNonQuery();
        }

        // lineValues and lineTotals share indexes, so each item row gets the possibly adjusted
        // total for its own line.
        for (var index = 0; index < lineValues.Count; index++)
        {
            var (line, productId, price, quantity) = lineValues[index];
            var lineTotal = lineTotals[index];
            using var item = connection.CreateCommand();
            item.Transaction = transaction;
            item.CommandText = """
INSERT INTO ReturnItems (ReturnReceiptId, SaleItemId, ProductId, Quantity, UnitPriceMinor, LineTotalMinor)
VALUES ($returnId, $saleItemId, $productId, $quantity, $price, $total);
""";
            item.Parameters.AddWithValue("$returnId", returnId);
            item.Parameters.AddWithValue("$saleItemId", line.SaleItemId);
            item.Parameters.AddWithValue("$productId", productId);
            item.Parameters.AddWithValue("$quantity", quantity);
            item.Parameters.AddWithValue("$price", price);
            item.Parameters.AddWithValue("$total", lineTotal);
            item.ExecuteNonQuery();

            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // The WHERE clause allows the increment only while returned quantity stays within sold
            // quantity. Zero affected rows, from an over-return or a missing item, throws and
            // rolls back the whole return, including the receipt already inserted.
            update.CommandText = "UPDATE SaleItems SET ReturnedQuantity = ReturnedQuantity + $qty WHERE Id = $id AND ReturnedQuantity + $qty <= Quantity;";
            update.Parameters.AddWithValue("$qty", quantity);
            update.Parameters.AddWithValue("$id", line.SaleItemId);
            if (update.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("RETURN_QTY_INVALID");

            using (var balance = connection.CreateCommand())
            {
                balance.Transaction = transaction;
                // Returned units go back into the warehouse the sale came from. The row is created
                // if that product has no balance there yet, and otherwise its quantity is
                // increased.
                balance.CommandText = """
INSERT INTO StockBalances (ProductId, WarehouseId, Quantity, UpdatedAtUtc)
VALUES ($productId, $warehouseId, $qty, CURRENT_TIMESTAMP)
ON CONFLICT(ProductId, WarehouseId)
DO UPDATE SET Quantity = Quantity + excluded.Quantity, UpdatedAtUtc = CURRENT_TIMESTAMP;
""";
                balance.Parameters.AddWithValue("$productId", productId);
                balance.Parameters.AddWithValue("$warehouseId", warehouseId);
                balance.Parameters.AddWithValue("$qty", quantity);
                balance.ExecuteNonQuery();
            }

            using (var movement = connection.CreateCommand())
            {
                movement.Transaction = transaction;
                // A positive movement is logged per line and linked to the return receipt id.
                movement.CommandText = """
INSERT INTO InventoryMovements (ProductId, WarehouseId, QuantityDelta, MovementType, ReferenceType, ReferenceId, CreatedAtUtc)
VALUES ($productId, $warehouseId, $qty, 'Return', 'Return', $returnId, CURRENT_TIMESTAMP);
""";
                movement.Parameters.AddWithValue("$productId", productId);
                movement.Parameters.AddWithValue("$warehouseId", warehouseId);
                movement.Parameters.AddWithValue("$qty", quantity);
                movement.Parameters.AddWithValue("$returnId", returnId);
                movement.ExecuteNonQuery();
            }

            using (var sales = connection.CreateCommand())
            {
                sales.Transaction = transaction;
                // The product's sales counter drops by the returned quantity but never below zero.
                sales.CommandText = "UPDATE Products SET SalesCount = MAX(0, SalesCount - $qty), UpdatedAtUtc = CURRENT_TIMESTAMP WHERE Id = $productId;";
                sales.Parameters.AddWithValue("$qty", quantity);
                sales.Parameters.AddWithValue("$productId", productId);
                sales.ExecuteNonQuery();
            }
        }

        using (var saleUpd = connection.CreateCommand())
        {
            saleUpd.Transaction = transaction;
            // SET expressions read the row's old values, so the CASE compares old ReturnedMinor
            // plus this refund to the total. Reaching or passing the total marks the sale
            // Returned; anything less marks it PartiallyReturned.
            saleUpd.CommandText = """
UPDATE Sales
SET ReturnedMinor = ReturnedMinor + $returned,
    Status = CASE WHEN ReturnedMinor + $returned >= TotalMinor THEN 'Returned' ELSE 'PartiallyReturned' END
WHERE Id = $saleId;
""";
            saleUpd.Parameters.AddWithValue("$returned", requestedTotal);
            saleUpd.Parameters.AddWithValue("$saleId", sale.SaleId);
            saleUpd.ExecuteNonQuery();
        }

        // Bonus points move in proportion to the refunded share of the original total, clamped to
        // 0..1. For example, refunding 2500 of 10000 with 40 points used and 12 earned gives a
        // ratio of 0.25, so 10 points are restored and 3 reversed.
        if (customerId.HasValue)
        {
            var activeCustomerId = customerId.GetValueOrDefault();
            if (originalTotal > 0)
            {
                var ratio = Math.Clamp((decimal)requestedTotal / originalTotal, 0m, 1m);
                var restoreBonus = (int)decimal.Round(originalBonusUsed * ratio, 0, MidpointRounding.AwayFromZero);
                var reverseBonus = (int)decimal.Round(originalBonusEarned * ratio, 0, MidpointRounding.AwayFromZero);
                using (var bonusUpdate = connection.CreateCommand())
                {
                    bonusUpdate.Transaction = transaction;
                    // The reversal is floored at zero before the restore is added. With 2 points,
                    // a reversal of 3 and a restore of 10, the balance ends at 10.
                    bonusUpdate.CommandText = "UPDATE Customers SET BonusPoints=MAX(0,BonusPoints-$reverse)+$restore, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE Id=$id;";
                    bonusUpdate.Parameters.AddWithValue("$reverse", reverseBonus);
                    bonusUpdate.Parameters.AddWithValue("$restore", restoreBonus);
                    bonusUpdate.Parameters.AddWithValue("$id", activeCustomerId);
                    bonusUpdate.ExecuteNonQuery();
                }
                // Ledger rows are written only for nonzero amounts: restored points are positive
                // and reversed points negative.
                if (restoreBonus > 0)
                    InsertBonus(connection, transaction, activeCustomerId, sale.SaleId, restoreBonus, "ReturnSpendRestore", number);
                if (reverseBonus > 0)
                    InsertBonus(connection, transaction, activeCustomerId, sale.SaleId, -reverseBonus, "ReturnEarnReversal", number);
            }
        }

        // Only after commit does the new number reach the caller.
        transaction.Commit();
        return number;
    }

    /// <summary>
    /// Returns the most recent returns, newest id first, up to limit. The inner join leaves out any
    /// receipt whose sale row is missing.
    /// </summary>
    public List<ReturnHistoryItem> GetRecent(int limit = 20)
    {
        using var conn = _database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT r.ReturnNumber, s.ReceiptNumber, r.CreatedAtUtc, r.TotalMinor, r.RefundMethod
FROM ReturnReceipts r
JOIN Sales s ON s.Id = r.SaleId
ORDER BY r.Id DESC
LIMIT $limit;
""";
        cmd.Parameters.AddWithValue("$limit", limit);
        var list = new List<ReturnHistoryItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new ReturnHistoryItem(reader.GetString(0), reader.GetString(1), ParseUtc(reader.GetString(2)), reader.GetInt64(3) / 100m, reader.GetString(4)));
        return list;
    }

    /// <summary>
    /// Gives today's count and sum, judged by local calendar day, then the all-time count and sum.
    /// An aggregate query always yields one row, so the single Read finds data even with no
    /// receipts.
    /// </summary>
    public ReturnTotals GetTotals()
    {
        using var conn = _database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT COALESCE(SUM(CASE WHEN date(CreatedAtUtc,'localtime')=date('now','localtime') THEN 1 ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN date(CreatedAtUtc,'localtime')=date('now','localtime') THEN TotalMinor ELSE 0 END),0),
       COUNT(*),
       COALESCE(SUM(TotalMinor),0)
FROM ReturnReceipts;
""";
        using var reader = cmd.ExecuteReader();
        reader.Read();
        return new ReturnTotals(Convert.ToInt32(reader.GetInt64(0), CultureInfo.InvariantCulture), reader.GetInt64(1) / 100m, Convert.ToInt32(reader.GetInt64(2), CultureInfo.InvariantCulture), reader.GetInt64(3) / 100m);
    }

    /// <summary>
    /// Writes one bonus ledger row inside the caller's transaction. Points are signed, positive
    /// adding and negative removing.
    /// </summary>
    private static void InsertBonus(SqliteConnection connection, SqliteTransaction transaction, long customerId, long saleId, int points, string reason, string reference)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
INSERT INTO BonusTransactions (CustomerId, SaleId, PointsDelta, ReasonCode, ReferenceNumber, CreatedAtUtc)
VALUES ($customerId,$saleId,$points,$reason,$reference,CURRENT_TIMESTAMP);
""";
        cmd.Parameters.AddWithValue("$customerId", customerId);
        cmd.Parameters.AddWithValue("$saleId", saleId);
        cmd.Parameters.AddWithValue("$points", points);
        cmd.Parameters.AddWithValue("$reason", reason);
        cmd.Parameters.AddWithValue("$reference", reference);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Parses stored text with the invariant culture and labels the result UTC without shifting its
    /// clock value, since the database stores UTC timestamps.
    /// </summary>
    private static DateTime ParseUtc(string text)
        => DateTime.SpecifyKind(DateTime.Parse(text, CultureInfo.InvariantCulture), DateTimeKind.Utc);
}
