/*
 * Tracks what is owed to active suppliers and records payments against that balance. Money is
 * stored as integer minor units and turned into decimals by dividing by 100. GetDebts adds up
 * posted purchase receipts and separate supplier payments for each supplier. AddPayment works out
 * the outstanding balance again inside a transaction, refuses overpayments and inserts the
 * payment; when asked, it also books a cash-drawer expense against the newest open shift in that
 * same transaction. GetRecentPayments lists the latest payments with their supplier names, and
 * each method opens and disposes its own connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using QuaneZa.Models;

namespace QuaneZa.Data;

public sealed class SupplierDebtRepository
{
    private readonly DatabaseService _database;

    public SupplierDebtRepository(DatabaseService database)
    {
        _database = database;
    }

    public IReadOnlyList<SupplierDebtItem> GetDebts()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The payments total comes from a correlated subquery rather than a join, so each payment
        // is counted once and not once per receipt row. The LEFT JOIN keeps suppliers with no
        // receipts, and receipts that are not posted add 0. Rows are sorted by balance, largest
        // first: purchases 50000, initial paid 20000 and extra 10000 give 30000.
        command.CommandText =
            """
            SELECT s.Id,s.Name,
                   COALESCE(SUM(CASE WHEN pr.Status='Posted' THEN pr.TotalMinor ELSE 0 END),0) AS Purchases,
                   COALESCE(SUM(CASE WHEN pr.Status='Posted' THEN pr.PaidMinor ELSE 0 END),0) AS InitialPaid,
                   COALESCE((SELECT SUM(sp.AmountMinor) FROM SupplierPayments sp WHERE sp.SupplierId=s.Id),0) AS ExtraPaid
            FROM Suppliers s
            LEFT JOIN PurchaseReceipts pr ON pr.SupplierId=s.Id
            WHERE s.IsActive=1
            GROUP BY s.Id,s.Name
            ORDER BY (Purchases-InitialPaid-ExtraPaid) DESC,s.Name COLLATE NOCASE;
            """;

        var results = new List<SupplierDebtItem>();
        using var reader = command.ExecuteReader();
        // PaidTotal adds amounts paid on the receipts themselves to later supplier payments, the
        // same two terms the query subtracts when sorting.
        while (reader.Read())
            results.Add(new SupplierDebtItem
            {
                SupplierId = reader.GetInt32(0),
                SupplierName = reader.GetString(1),
                PurchasesTotal = reader.GetInt64(2) / 100m,
                PaidTotal = (reader.GetInt64(3) + reader.GetInt64(4)) / 100m
            });
        return results;
    }

    public void AddPayment(int supplierId, decimal amount, string? notes, bool fromCash = false)
    {
        // Amounts that round to zero minor units or below are rejected before any database work is
        // done.
        if (ToMinorUnits(amount) <= 0) throw new InvalidOperationException("INVALID_AMOUNT");

        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // The balance is read through the transaction that will write the payment, with the same
        // formula as GetDebts: posted TotalMinor minus PaidMinor, minus all recorded payments. A
        // supplier with no activity gets 0 because of COALESCE.
        long due;
        using (var debt = connection.CreateCommand())
        {
            debt.Transaction = transaction;
            debt.CommandText =
                """
                SELECT COALESCE((SELECT SUM(TotalMinor - PaidMinor) FROM PurchaseReceipts WHERE SupplierId=$id AND Status='Posted'),0)
                     - COALESCE((SELECT SUM(AmountMinor) FROM SupplierPayments WHERE SupplierId=$id),0);
                """;
            debt.Parameters.AddWithValue("$id", supplierId);
            due = Convert.ToInt64(debt.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // Paying the exact balance is allowed. With due 30000, an amount of 300.00 becomes 30000
        // and passes, while 300.01 becomes 30001 and is rejected. A balance of zero or less
        // rejects every positive amount.
        if (ToMinorUnits(amount) > due) throw new InvalidOperationException("PAYMENT_EXCEEDS_DEBT");

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO SupplierPayments(SupplierId,PurchaseReceiptId,AmountMinor,Notes,CreatedAtUtc)
            VALUES($supplierId,NULL,$amount,$notes,CURRENT_TIMESTAMP);
            """;
        command.Parameters.AddWithValue("$supplierId", supplierId);
        command.Parameters.AddWithValue("$amount", ToMinorUnits(amount));
        // Blank notes are stored as NULL, and GetRecentPayments reads them back as empty strings.
        command.Parameters.AddWithValue("$notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : notes.Trim());
        command.ExecuteNonQuery();

        // When the payment is taken out of the open cash drawer, record the cash-out so the
        // drawer reconciliation matches reality.
        if (fromCash)
        {
            // The open shift with the highest Id is chosen. If none is open, the exception leaves
            // the transaction uncommitted, so disposing it rolls back the payment inserted above.
            long? shiftId = null;
            using (var shiftCommand = connection.CreateCommand())
            {
                shiftCommand.Transaction = transaction;
                shiftCommand.CommandText = "SELECT Id FROM CashShifts WHERE Status = 'Open' ORDER BY Id DESC LIMIT 1;";
                var value = shiftCommand.ExecuteScalar();
                if (value is not null and not DBNull)
                    shiftId = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }

            if (shiftId is null)
                throw new InvalidOperationException("SHIFT_NOT_OPEN");

            using var cashCommand = connection.CreateCommand();
            cashCommand.Transaction = transaction;
            cashCommand.CommandText =
                """
                INSERT INTO CashMovements (CashShiftId, MovementType, AmountMinor, Notes, CreatedAtUtc)
                VALUES ($shiftId, 'Expense', $amount, $notes, CURRENT_TIMESTAMP);
                """;
            cashCommand.Parameters.AddWithValue("$shiftId", shiftId.Value);
            cashCommand.Parameters.AddWithValue("$amount", ToMinorUnits(amount));
            // The cash movement note is never empty: it is a fixed label, with the trimmed user
            // note added after a colon when one is given.
            cashCommand.Parameters.AddWithValue("$notes", string.IsNullOrWhiteSpace(notes) ? "Supplier payment" : $"Supplier payment: {notes.Trim()}");
            cashCommand.ExecuteNonQuery();
        }

        // Committing only here keeps the payment and its cash movement together: either both rows
        // persist or neither does.
        transaction.Commit();
    }

    /// <summary>
    /// Results come newest first by insertion Id, and at most limit rows are returned.
    /// </summary>
    public IReadOnlyList<SupplierPaymentItem> GetRecentPayments(int limit = 40)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT sp.Id,s.Name,sp.AmountMinor,COALESCE(sp.Notes,''),sp.CreatedAtUtc
            FROM SupplierPayments sp
            JOIN Suppliers s ON s.Id=sp.SupplierId
            ORDER BY sp.Id DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$limit", limit);

        var results = new List<SupplierPaymentItem>();
        using var reader = command.ExecuteReader();
        // CreatedAtUtc text is parsed and marked as UTC without shifting it; text that cannot be
        // parsed falls back to the current UTC time.
        while (reader.Read())
            results.Add(new SupplierPaymentItem
            {
                Id = reader.GetInt64(0),
                SupplierName = reader.GetString(1),
                Amount = reader.GetInt64(2) / 100m,
                Notes = reader.GetString(3),
                CreatedAt = DateTime.TryParse(reader.GetString(4), out var parsed)
                    ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                    : DateTime.UtcNow
            });
        return results;
    }

    /// <summary>
    /// Turns a decimal into whole minor units, rounding halves away from zero: 12.345 becomes
    /// 1234.5 and then 1235; 0.004 becomes 0, which AddPayment rejects.
    /// </summary>
    private static long ToMinorUnits(decimal value) => (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
}
