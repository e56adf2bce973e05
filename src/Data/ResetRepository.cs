using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

/// <summary>
/// Group data cleanup for the reset actions. Each method runs as one transaction
/// and returns the number of deleted rows so the UI can report how much was removed.
/// <see cref="ResetAll"/> keeps user accounts, customers, suppliers and warehouses.
/// </summary>
public sealed class ResetRepository
{
    private readonly DatabaseService _database;

    public ResetRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// All statements run on one connection inside a single transaction, so any failure rolls back
    /// the whole group. Only DELETE row counts are summed; UPDATE counts are excluded.
    /// </summary>
    private int Run(params string[] statements)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var changes = 0;
        foreach (var sql in statements)
        {
            command.CommandText = sql;
            var affected = command.ExecuteNonQuery();
            if (sql.TrimStart().StartsWith("DELETE", StringComparison.OrdinalIgnoreCase))
            {
                changes += affected;
            }
        }
        transaction.Commit();
        return changes;
    }

    public int ResetStock()
    {
        // Balances are zeroed, not deleted. Because the statement is an UPDATE, this always
        // returns 0.
        return Run("UPDATE StockBalances SET Quantity = 0, UpdatedAtUtc = CURRENT_TIMESTAMP;");
    }

    public int ResetSales()
    {
        // Order matters: child rows such as movements, return items and sale items are removed
        // before Sales. Customer debt is recomputed last, after sale and return ledger rows are
        // gone, so only the remaining manual entries are counted.
        return Run(
            // Keep bonus history but drop its receipt link to avoid a dangling reference
            // once the sales rows are removed.
            "UPDATE BonusTransactions SET SaleId = NULL WHERE SaleId IS NOT NULL;",
            "DELETE FROM InventoryMovements WHERE ReferenceType IN ('Sale','Return');",
            "DELETE FROM ReturnItems;",
            "DELETE FROM ReturnReceipts;",
            "DELETE FROM SaleItems;",
            "DELETE FROM CustomerDebtTransactions WHERE TypeCode IN ('Sale','Return');",
            "DELETE FROM Sales;",
            // Debt is recomputed as the ledger sum of the transactions that remain.
            @"UPDATE Customers
SET DebtMinor = COALESCE(
    (SELECT SUM(AmountMinor) FROM CustomerDebtTransactions WHERE CustomerId = Customers.Id), 0);");
    }

    public int ResetPurchases()
    {
        // Clears all purchase receipts, their items and all supplier payments,
        // without touching sales history.
        return Run(
            "DELETE FROM SupplierPayments;",
            "DELETE FROM InventoryMovements WHERE ReferenceType = 'PurchaseReceipt';",
            "DELETE FROM PurchaseReceiptItems;",
            "DELETE FROM PurchaseReceipts;");
    }

    public int ResetCashMovements()
    {
        // Shift references are nulled first so that deleting CashShifts leaves no rows pointing at
        // removed shifts. Movements are deleted before their shifts.
        return Run(
            // Unlink receipts/debt rows pointing at the shifts, then drop the movements.
            "UPDATE Sales SET CashShiftId = NULL WHERE CashShiftId IS NOT NULL;",
            "UPDATE ReturnReceipts SET CashShiftId = NULL WHERE CashShiftId IS NOT NULL;",
            "UPDATE CustomerDebtTransactions SET CashShiftId = NULL WHERE CashShiftId IS NOT NULL;",
            "DELETE FROM CashMovements;",
            "DELETE FROM CashShifts;");
    }

    public int ResetCustomerDebts()
    {
        return Run(
            "DELETE FROM CustomerDebtTransactions;",
            "UPDATE Customers SET DebtMinor = 0;");
    }

    /// <summary>
    /// Category ParentId is cleared before the delete so that parent and child categories do not
    /// block each other. The settings flag is upserted so that it works whether or not the key
    /// already exists.
    /// </summary>
    public int ResetAll()
    {
        // Wipes transactional data and the catalog. Ordered child-first.
        return Run(
            "DELETE FROM BonusTransactions;",
            "DELETE FROM SupplierPayments;",
            "DELETE FROM InventoryMovements;",
            "DELETE FROM ReturnItems;",
            "DELETE FROM ReturnReceipts;",
            "DELETE FROM SaleItems;",
            "DELETE FROM Sales;",
            "DELETE FROM PurchaseReceiptItems;",
            "DELETE FROM PurchaseReceipts;",
            "DELETE FROM CashMovements;",
            "DELETE FROM CashShifts;",
            "DELETE FROM CustomerDebtTransactions;",
            "DELETE FROM StockTransferItems;",
            "DELETE FROM StockTransfers;",
            "DELETE FROM InventorySessionItems;",
            "DELETE FROM InventorySessions;",
            "DELETE FROM Promotions;",
            "DELETE FROM Products;",
            "UPDATE Categories SET ParentId = NULL;",
            "DELETE FROM Categories;",
            "DELETE FROM Brands;",
            // Customer balances and bonus points are returned to zero.
            "UPDATE Customers SET DebtMinor = 0, BonusPoints = 0;",
            // The catalog is intentionally empty now; the flag keeps it from being
            // re-seeded on restart.
            "INSERT INTO AppSettings (Key, Value, UpdatedAtUtc) " +
            "VALUES ('catalog.seeded', '1', CURRENT_TIMESTAMP) " +
            "ON CONFLICT(Key) DO UPDATE SET Value = '1', UpdatedAtUtc = CURRENT_TIMESTAMP;");
    }
}
