/*
 * Records completed sales and searches sale history in SQLite. CompleteSale first checks the lines
 * and prices them in minor units. It then applies the customer percentage discount, then the
 * promotion, then optional bonus spending. Inside one transaction it writes the sale, its items,
 * stock deductions, inventory movements, sales counts, bonus changes and any debt, and commits
 * only after every step succeeds. SearchSales reads sales joined with the customer, the cashier
 * and a packed item list, which FormatItemsPreview turns into display text. Money is held as long
 * hundredths and divided by 100 on the way back out.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using QuaneZa.Models;

namespace QuaneZa.Data;

public sealed class SalesRepository
{
    private readonly DatabaseService _database;

    public SalesRepository(DatabaseService database) => _database = database;

    /// <summary>
    /// Shorthand for a retail sale in the default warehouse, with no promo code and no bonus
    /// spending.
    /// </summary>
    public SaleResult CompleteSale(
        IReadOnlyCollection<SaleLineData> lines,
        string paymentMethod,
        long? customerId = null,
        decimal discountPercent = 0) => CompleteSale(lines, paymentMethod, warehouseId: DatabaseService.DefaultWarehouseId, "Retail", customerId, discountPercent);

    /// <summary>
    /// Rejections throw InvalidOperationException carrying a code string. Every check before the
    /// transaction opens throws before any sale row is written.
    /// </summary>
    public SaleResult CompleteSale(
        IReadOnlyCollection<SaleLineData> lines,
        string paymentMethod,
        long warehouseId,
        string saleType,
        long? customerId = null,
        decimal discountPercent = 0,
        string? promoCode = null,
        bool useMaximumBonus = false)
    {
        Services.LicenseService.RequireOperational();
        if (lines.Count == 0)
        {
            throw new InvalidOperationException("Sale is empty.");
        }

        if (lines.Any(x => x.Quantity <= 0))
        {
            throw new InvalidOperationException("INVALID_QUANTITY");
        }

        if (lines.Any(x => x.UnitPrice < 0))
        {
            throw new InvalidOperationException("INVALID_PRICE");
        }

        // Only these five payment codes are accepted. Debt also needs a customer, because its
        // amount is later added to that customer's debt.
        if (paymentMethod is not ("Cash" or "Card1" or "Card2" or "Card3" or "Debt"))
        {
            throw new InvalidOperationException("INVALID_PAYMENT_METHOD");
        }

        if (paymentMethod == "Debt" && customerId is null)
        {
            throw new InvalidOperationException("DEBT_REQUIRES_CUSTOMER");
        }

        var saleNumber = DatabaseService.NewNumber("S", true);
        // Each unit price is rounded to hundredths before it is multiplied by quantity. For
        // example, 1.005 becomes 101 minor units, and three of them give 303.
        var subtotalMinor = lines.Sum(x => ToMinorUnits(x.UnitPrice) * x.Quantity);
        discountPercent = Math.Clamp(discountPercent, 0m, 100m);
        // The customer discount is rounded half away from zero. For example, a subtotal of 303 at
        // 10% gives 30.3, which rounds to 30.
        var customerDiscountMinor = (long)decimal.Round(subtotalMinor * discountPercent / 100m, 0, MidpointRounding.AwayFromZero);
        var customerAmountMinor = Math.Max(0L, subtotalMinor - customerDiscountMinor);
        // The promotion is evaluated on the original decimal prices and quantities, independent of
        // the customer discount.
        var promotion = new PromotionRepository(_database).Evaluate(lines.Select(x => new PricingLine(x.ProductId, x.Quantity, x.UnitPrice)).ToArray(), promoCode);
        // The promotion discount is capped at what remains after the customer discount, so the two
        // together never exceed the subtotal.
        var promotionDiscountMinor = Math.Min(customerAmountMinor, promotion.DiscountMinor);
        var amountMinor = Math.Max(0L, customerAmountMinor - promotionDiscountMinor);
        var bonusSettings = new BonusRepository(_database);
        var bonusEarnPercent = bonusSettings.EarnPercent;
        var bonusMaxSpendPercent = bonusSettings.MaxSpendPercent;

        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var shiftCommand = connection.CreateCommand();
        shiftCommand.Transaction = transaction;
        // The sale is tied to the newest open cash shift, and it is refused when no shift is open.
        shiftCommand.CommandText = "SELECT Id FROM CashShifts WHERE Status='Open' ORDER BY Id DESC LIMIT 1;";
        var openShiftObject = shiftCommand.ExecuteScalar();
        var openShiftId = openShiftObject is null or DBNull ? (long?)null : Convert.ToInt64(openShiftObject, CultureInfo.InvariantCulture);
        if (openShiftId is null)
        {
            throw new InvalidOperationException("SHIFT_NOT_OPEN");
        }

        // Quantities are summed per product before the stock check. Lines of 3 and 4 for the same
        // product therefore need at least 7 in the warehouse. A missing balance row reads as 0 and
        // fails the check.
        foreach (var line in lines.GroupBy(x => x.ProductId).Select(g => new { ProductId = g.Key, Quantity = g.Sum(x => x.Quantity) }))
        {
            using var stock = connection.CreateCommand();
            stock.Transaction = transaction;
            stock.CommandText = "SELECT COALESCE(Quantity,0) FROM StockBalances WHERE ProductId=$productId AND WarehouseId=$warehouseId;";
            stock.Parameters.AddWithValue("$productId", line.ProductId);
            stock.Parameters.AddWithValue("$warehouseId", warehouseId);
            if (Convert.ToInt32(stock.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) < line.Quantity)
            {
                throw new InvalidOperationException("INSUFFICIENT_STOCK");
            }
        }

        var currentBonus = 0;
        // The bonus balance is read inside the same transaction that later updates it.
        if (customerId is { } lockedCustomerId)
        {
            using var balance = connection.CreateCommand();
            balance.Transaction = transaction;
            balance.CommandText = "SELECT COALESCE(BonusPoints,0) FROM Customers WHERE Id=$id;";
            balance.Parameters.AddWithValue("$id", lockedCustomerId);
            currentBonus = Convert.ToInt32(balance.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
        }
        // One bonus point offsets one minor unit. Spending is limited to MaxSpendPercent of the
        // post-discount amount; for example, 2700 at 50% allows 1350. The checked multiply throws
        // on overflow, and the result is capped at int.MaxValue.
        var allowedSpend = (int)Math.Min(int.MaxValue, decimal.Round(checked(amountMinor * bonusMaxSpendPercent) / 100m, 0, MidpointRounding.AwayFromZero));
        // Points are spent only when useMaximumBonus is set, and then the spend is the smaller of
        // the balance and the allowance. For example, a balance of 500 against an allowance of
        // 1350 spends 500.
        var bonusUsedPoints = useMaximumBonus ? Math.Max(0, Math.Min(currentBonus, allowedSpend)) : 0;
        var payableMinor = Math.Max(0L, amountMinor - bonusUsedPoints);
        // Points are earned only with a customer, as EarnPercent of the amount actually payable
        // after the bonus spend. For example, 2200 at 2% earns 44.
        var bonusEarnedPoints = customerId is null ? 0 : (int)Math.Min(int.MaxValue, decimal.Round(checked(payableMinor * bonusEarnPercent) / 100m, 0, MidpointRounding.AwayFromZero));
        // DiscountMinor adds all three reductions. Subtotal minus this total equals TotalMinor
        // unless the bonus spend exceeded the amount and the payable was floored at 0.
        var recordedDiscountMinor = customerDiscountMinor + promotionDiscountMinor + bonusUsedPoints;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The insert and last_insert_rowid() run in one command, so ExecuteScalar returns the new
        // sale Id that every child row references.
        command.CommandText = """
INSERT INTO Sales
    (ReceiptNumber, CustomerId, CashShiftId, UserId, WarehouseId, SaleType,
     SubtotalMinor, DiscountMinor, CustomerDiscountMinor, PromotionDiscountMinor,
     PromotionId, PromoCode, BonusUsedPoints, BonusEarnedPoints,
     TotalMinor, PaymentMethod, Status, CreatedAtUtc)
VALUES
    ($receipt, $customerId, $shiftId, $userId, $warehouseId, $saleType,
     $subtotal, $discount, $customerDiscount, $promotionDiscount,
     $promotionId, $promoCode, $bonusUsed, $bonusEarned,
     $total, $paymentMethod, 'Completed', CURRENT_TIMESTAMP);
SELECT last_insert_rowid();
""";
        command.Parameters.AddWithValue("$receipt", saleNumber);
        command.Parameters.AddWithValue("$customerId", customerId is null ? DBNull.Value : customerId.Value);
        command.Parameters.AddWithValue("$shiftId", openShiftId is null ? DBNull.Value : openShiftId.Value);
        command.Parameters.AddWithValue("$userId", DatabaseService.CurrentUserIdParameter());
        command.Parameters.AddWithValue("$warehouseId", warehouseId);
        // Any sale type other than Wholesale is stored as Retail.
        command.Parameters.AddWithValue("$saleType", saleType == "Wholesale" ? "Wholesale" : "Retail");
        command.Parameters.AddWithValue("$subtotal", subtotalMinor);
        command.Parameters.AddWithValue("$discount", recordedDiscountMinor);
        command.Parameters.AddWithValue("$customerDiscount", customerDiscountMinor);
        command.Parameters.AddWithValue("$promotionDiscount", promotionDiscountMinor);
        command.Parameters.AddWithValue("$promotionId", promotion.PromotionId is { } promoId ? promoId : DBNull.Value);
        // A blank promo code is stored as NULL; otherwise it is trimmed and upper-cased.
        command.Parameters.AddWithValue("$promoCode", string.IsNullOrWhiteSpace(promoCode) ? DBNull.Value : promoCode.Trim().ToUpperInvariant());
        command.Parameters.AddWithValue("$bonusUsed", bonusUsedPoints);
        command.Parameters.AddWithValue("$bonusEarned", bonusEarnedPoints);
        command.Parameters.AddWithValue("$total", payableMinor);
        command.Parameters.AddWithValue("$paymentMethod", paymentMethod);
        var saleId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);

        // Items are written per original line, unmerged, while the stock check above worked on
        // merged per-product totals.
        foreach (var line in lines)
        {
            using var itemCommand = connection.CreateCommand();
            itemCommand.Transaction = transaction;
            // UnitCostMinor snapshots the cost at sale time. It uses the product's cost price when
            // that is nonzero, otherwise the newest purchase receipt cost for the product,
            // otherwise 0.
            itemCommand.CommandText = """
INSERT INTO SaleItems (SaleId, ProductId, Quantity, UnitPriceMinor, LineTotalMinor, UnitCostMinor)
VALUES ($saleId, $productId, $quantity, $price, $lineTotal,
        COALESCE(NULLIF((SELECT CostPriceMinor FROM Products WHERE Id = $productId), 0),
                 (SELECT pri.UnitCostMinor FROM PurchaseReceiptItems pri
                  WHERE pri.ProductId = $productId ORDER BY pri.Id DESC LIMIT 1), 0));
""";
            itemCommand.Parameters.AddWithValue("$saleId", saleId);
            itemCommand.Parameters.AddWithValue("$productId", line.ProductId);
            var unitPriceMinor = ToMinorUnits(line.UnitPrice);
            itemCommand.Parameters.AddWithValue("$quantity", line.Quantity);
            itemCommand.Parameters.AddWithValue("$price", unitPriceMinor);
            // Line totals use the undiscounted unit price. All discounts appear only on the Sales
            // row.
            itemCommand.Parameters.AddWithValue("$lineTotal", unitPriceMinor * line.Quantity);
            itemCommand.ExecuteNonQuery();

            using var stock = connection.CreateCommand();
            stock.Transaction = transaction;
            // A missing balance row would make this update change nothing, but the earlier check
            // has already refused that case.
            stock.CommandText = "UPDATE StockBalances SET Quantity=Quantity-$quantity, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE ProductId=$productId AND WarehouseId=$warehouseId;";
            stock.Parameters.AddWithValue("$quantity", line.Quantity);
            stock.Parameters.AddWithValue("$productId", line.ProductId);
            stock.Parameters.AddWithValue("$warehouseId", warehouseId);
            stock.ExecuteNonQuery();

            using (var movement = connection.CreateCommand())
            {
                movement.Transaction = transaction;
                movement.CommandText = """
INSERT INTO InventoryMovements (ProductId, WarehouseId, QuantityDelta, MovementType, ReferenceType, ReferenceId, CreatedAtUtc)
VALUES ($productId, $warehouseId, $delta, 'Sale', 'Sale', $saleId, CURRENT_TIMESTAMP);
""";
                movement.Parameters.AddWithValue("$productId", line.ProductId);
                movement.Parameters.AddWithValue("$warehouseId", warehouseId);
                // Stock leaving for a sale is logged as a negative delta referencing the sale Id.
                movement.Parameters.AddWithValue("$delta", -line.Quantity);
                movement.Parameters.AddWithValue("$saleId", saleId);
                movement.ExecuteNonQuery();
            }

            using (var popularity = connection.CreateCommand())
            {
                popularity.Transaction = transaction;
                popularity.CommandText = "UPDATE Products SET SalesCount=SalesCount+$quantity, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE Id=$productId;";
                popularity.Parameters.AddWithValue("$quantity", line.Quantity);
                popularity.Parameters.AddWithValue("$productId", line.ProductId);
                popularity.ExecuteNonQuery();
            }
        }

        if (customerId is { } linkedCustomerId)
        {
            using var bonus = connection.CreateCommand();
            bonus.Transaction = transaction;
            // The spend is deducted before earned points are added, and MAX(0, …) keeps the
            // deducted balance from going below zero. For example, a balance of 500, with 500 used
            // and 44 earned, ends at 44.
            bonus.CommandText = "UPDATE Customers SET BonusPoints=MAX(0,BonusPoints-$used)+$earned, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE Id=$id;";
            bonus.Parameters.AddWithValue("$used", bonusUsedPoints);
            bonus.Parameters.AddWithValue("$earned", bonusEarnedPoints);
            bonus.Parameters.AddWithValue("$id", linkedCustomerId);
            bonus.ExecuteNonQuery();
            // Spending and earning become separate ledger rows, with the spend recorded as a
            // negative delta.
            if (bonusUsedPoints > 0) InsertBonusTransaction(connection, transaction, linkedCustomerId, saleId, -bonusUsedPoints, "Spend", saleNumber);
            if (bonusEarnedPoints > 0) InsertBonusTransaction(connection, transaction, linkedCustomerId, saleId, bonusEarnedPoints, "Earn", saleNumber);
        }

        if (paymentMethod == "Debt" && customerId is { } debtCustomerId)
        {
            // A fully discounted debt sale adds no debt and writes no debt transaction.
            if (payableMinor > 0)
            {
                using var debtCommand = connection.CreateCommand();
                debtCommand.Transaction = transaction;
                debtCommand.CommandText = "UPDATE Customers SET DebtMinor = DebtMinor + $amount, UpdatedAtUtc = CURRENT_TIMESTAMP WHERE Id = $id;";
                debtCommand.Parameters.AddWithValue("$amount", payableMinor);
                debtCommand.Parameters.AddWithValue("$id", debtCustomerId);
                debtCommand.ExecuteNonQuery();

                using var debtTransaction = connection.CreateCommand();
                debtTransaction.Transaction = transaction;
                debtTransaction.CommandText = """
INSERT INTO CustomerDebtTransactions (CustomerId, SaleId, TypeCode, AmountMinor, CashShiftId, Notes, CreatedAtUtc)
VALUES ($customerId, $saleId, 'Sale', $amount, $shiftId, $notes, CURRENT_TIMESTAMP);
""";
                debtTransaction.Parameters.AddWithValue("$customerId", debtCustomerId);
                debtTransaction.Parameters.AddWithValue("$saleId", saleId);
                debtTransaction.Parameters.AddWithValue("$amount", payableMinor);
                debtTransaction.Parameters.AddWithValue("$shiftId", openShiftId is null ? DBNull.Value : openShiftId.Value);
                debtTransaction.Parameters.AddWithValue("$notes", saleNumber);
                debtTransaction.ExecuteNonQuery();
            }
        }

        // Until this commit nothing is visible. An exception anywhere above disposes the
        // transaction uncommitted, which rolls back all the writes.
        transaction.Commit();
        // The returned time is the application's local clock, not the stored CURRENT_TIMESTAMP.
        return new SaleResult(saleNumber, payableMinor / 100m, paymentMethod, DateTime.Now)
        {
            CustomerDiscount = customerDiscountMinor / 100m,
            PromotionDiscount = promotionDiscountMinor / 100m,
            PromotionName = promotion.Name,
            BonusUsedPoints = bonusUsedPoints,
            BonusEarnedPoints = bonusEarnedPoints
        };
    }

    public List<SalesHistoryItem> SearchSales(
        DateTime fromDate,
        DateTime toDate,
        string query,
        string filterCode = "All")
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Sales are matched by the local calendar day of their UTC timestamp, inclusive at both
        // ends. An empty query skips text matching. The product-name match checks only CustomName,
        // so items named by localization key cannot be found by name. The Quantity column is net
        // of returned units.
        command.CommandText = """
SELECT s.Id, s.ReceiptNumber, s.CreatedAtUtc, COALESCE(c.Name,''),
       COALESCE(s.PaymentMethod,''), s.Status, s.TotalMinor, s.ReturnedMinor,
       COALESCE(SUM(si.Quantity-si.ReturnedQuantity),0),
       -- "name<US>qty" pieces joined by <RS>; '#' marks a localization key instead of a custom name.
       COALESCE(GROUP_CONCAT(CASE WHEN p.CustomName IS NULL THEN '#' || p.NameKey ELSE p.CustomName END
                             || char(31) || si.Quantity, char(30)), ''),
       COALESCE(u.DisplayName,'')
FROM Sales s
LEFT JOIN Customers c ON c.Id=s.CustomerId
LEFT JOIN AppUsers u ON u.Id=s.UserId
LEFT JOIN SaleItems si ON si.SaleId=s.Id
LEFT JOIN Products p ON p.Id=si.ProductId
WHERE date(s.CreatedAtUtc,'localtime') BETWEEN date($from) AND date($to)
  AND ($query='' OR s.ReceiptNumber LIKE $pattern OR COALESCE(c.Name,'') LIKE $pattern OR COALESCE(c.Phone,'') LIKE $pattern
       OR EXISTS (SELECT 1 FROM SaleItems si2 JOIN Products p2 ON p2.Id=si2.ProductId
                  WHERE si2.SaleId=s.Id AND COALESCE(p2.CustomName,'') LIKE $pattern))
  AND ($filter='All'
       OR ($filter='Cash' AND s.PaymentMethod='Cash')
       OR ($filter='Card' AND s.PaymentMethod IN ('Card1','Card2','Card3'))
       OR ($filter='Returned' AND s.ReturnedMinor>0))
GROUP BY s.Id
ORDER BY s.Id DESC;
""";
        // A null query is treated as empty, which disables text filtering.
        var trimmedQuery = (query ?? string.Empty).Trim();
        command.Parameters.AddWithValue("$from", fromDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$to", toDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$query", trimmedQuery);
        // The query is wrapped in % so it matches anywhere inside receipt numbers, customer names,
        // phone numbers and custom product names.
        command.Parameters.AddWithValue("$pattern", "%" + trimmedQuery + "%");
        // Any unknown filter code falls back to All.
        command.Parameters.AddWithValue("$filter", filterCode is "Cash" or "Card" or "Returned" ? filterCode : "All");
        var result = new List<SalesHistoryItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // CURRENT_TIMESTAMP stores UTC text with no zone marker, so the parsed value is marked
            // Utc before it is converted to local time.
            var createdUtc = DateTime.SpecifyKind(
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                DateTimeKind.Utc);
            var createdLocal = createdUtc.ToLocalTime();
            result.Add(new SalesHistoryItem
            {
                Id = reader.GetInt64(0),
                ReceiptNumber = reader.GetString(1),
                CreatedAt = createdLocal,
                CustomerName = reader.GetString(3),
                PaymentMethod = reader.GetString(4),
                Status = reader.GetString(5),
                Total = reader.GetInt64(6) / 100m,
                Returned = reader.GetInt64(7) / 100m,
                Quantity = Convert.ToInt32(reader.GetInt64(8), CultureInfo.InvariantCulture),
                ItemsPreview = FormatItemsPreview(reader.GetString(9)),
                CashierName = reader.GetString(10)
            });
        }

        return result;
    }

    private static string FormatItemsPreview(string packed)
    {
        if (string.IsNullOrEmpty(packed)) return string.Empty;
        return string.Join(
            "  •  ",
            packed.Split('\u001E').Select(piece =>
            {
                var part = piece.Split('\u001F');
                var name = part[0].StartsWith('#')
                    ? Services.LocalizationService.Get(part[0][1..])
                    : part[0];
                // A piece with no quantity part shows the name alone.
                return part.Length > 1 ? $"{name} × {part[1]}" : name;
            }));
    }

    /// <summary>
    /// Writes one signed BonusTransactions row on the caller's connection and transaction, so it
    /// commits or rolls back together with the sale.
    /// </summary>
    private static void InsertBonusTransaction(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long customerId,
        long saleId,
        int points,
        string reason,
        string receipt)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO BonusTransactions (CustomerId, SaleId, PointsDelta, ReasonCode, ReferenceNumber, CreatedAtUtc)
VALUES ($customerId,$saleId,$points,$reason,$receipt,CURRENT_TIMESTAMP);
""";
        command.Parameters.AddWithValue("$customerId", customerId);
        command.Parameters.AddWithValue("$saleId", saleId);
        command.Parameters.AddWithValue("$points", points);
        command.Parameters.AddWithValue("$reason", reason);
        command.Parameters.AddWithValue("$receipt", receipt);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rounds half away from zero to hundredths. For example, 2.345 becomes 235 and -0.005 becomes
    /// -1.
    /// </summary>
    private static long ToMinorUnits(decimal value) =>
        (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
}
