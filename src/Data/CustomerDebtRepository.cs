/*
 * Reads and records customer debt, kept in minor units (hundredths) on the customer row alongside
 * a history of debt transactions. CustomerDebtOperation turns one history row into display text,
 * while GetDebt and GetHistory read stored values and divide by 100. AddPayment validates its
 * input, then in one transaction checks the current debt, finds the open cash shift, lowers the
 * debt, writes a negative history entry and, for cash, records a matching deposit among the
 * shift's cash movements. Failures are reported as InvalidOperationException carrying a code
 * string as the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed record CustomerDebtOperation(
    DateTime CreatedAt, string TypeCode, decimal Amount, string PaymentMethod, string Notes)
{
    /// <summary>
    /// CreatedAt is expected in UTC, as GetHistory marks it, so ToLocalTime shifts it to the
    /// machine's time zone.
    /// </summary>
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string TypeText => LocalizationService.Get("CustomerDebt.Type." + TypeCode);
    /// <summary>
    /// Only positive amounts get an explicit plus; payments are stored negative, so they show
    /// without one.
    /// </summary>
    public string AmountText => (Amount > 0m ? "+" : string.Empty) + CurrencyService.Format(Amount);
    /// <summary>
    /// Rows with no payment method show a dash instead of a display name.
    /// </summary>
    public string MethodText => string.IsNullOrEmpty(PaymentMethod) ?
        "—" : PaymentMethodService.GetDisplayName(PaymentMethod);
}

public sealed class CustomerDebtRepository
{
    private readonly DatabaseService _database;

    public CustomerDebtRepository(DatabaseService database) => _database = database;

    public decimal GetDebt(long customerId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(DebtMinor,0) FROM Customers WHERE Id=$id;";
        command.Parameters.AddWithValue("$id", customerId);
        // A missing customer makes ExecuteScalar return null, which becomes 0; a stored 12345
        // comes back as 123.45.
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture) / 100m;
    }

    public List<CustomerDebtOperation> GetHistory(long customerId, int limit = 30)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Newest entries first by Id, capped at limit rows.
        command.CommandText = """
            SELECT CreatedAtUtc, TypeCode, AmountMinor, COALESCE(PaymentMethod,''), COALESCE(Notes,'')
            FROM CustomerDebtTransactions
            WHERE CustomerId=$id
            ORDER BY Id DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$id", customerId);
        command.Parameters.AddWithValue("$limit", limit);
        var results = new List<CustomerDebtOperation>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The stored timestamp text carries no zone, so SpecifyKind marks the parsed value as
            // UTC before it is handed on.
            var raw = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
            results.Add(new CustomerDebtOperation(DateTime.SpecifyKind(raw, DateTimeKind.Utc),
                reader.GetString(1), reader.GetInt64(2) / 100m,
                reader.GetString(3), reader.GetString(4)));
        }
        return results;
    }

    public void AddPayment(long customerId, decimal amount, string method, string notes)
    {
        // Rounds to whole minor units away from zero: 10.005 gives 1001, so the checks against zero
        // and against the debt use the same value that is written.
        var amountMinor = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
        // Amounts that round to zero, such as 0.004, are rejected along with negatives, before the
        // database is opened.
        if (amountMinor <= 0) throw new InvalidOperationException("INVALID_AMOUNT");
        // Only these five method codes pass, compared case-sensitively.
        if (method is not "Cash" and not "Card" and not "Card1" and not "Card2" and not "Card3")
            throw new InvalidOperationException("INVALID_PAYMENT_METHOD");
        using var connection = _database.OpenConnection();
        // Every read and write below shares this transaction; an exception before Commit leaves it
        // uncommitted, and disposing it undoes any partial writes.
        using var transaction = connection.BeginTransaction();
        long debtMinor;
        string customerName;
        using (var q = connection.CreateCommand())
        {
            q.Transaction = transaction;
            q.CommandText = "SELECT COALESCE(DebtMinor,0), Name FROM Customers WHERE Id=$id;";
            q.Parameters.AddWithValue("$id", customerId);
            using var r = q.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("CUSTOMER_NOT_FOUND");
            debtMinor = r.GetInt64(0); customerName = r.GetString(1);
        }
        // Paying exactly the full debt is allowed; example: debt 5000 and payment 20.00 (2000)
        // passes and leaves 3000.
        if (amountMinor > debtMinor) throw new InvalidOperationException("PAYMENT_EXCEEDS_DEBT");
        long? shiftId = null;
        using (var q = connection.CreateCommand())
        {
            q.Transaction = transaction;
            // Takes the highest-numbered open shift; the history entry and any cash deposit are
            // tied to it, and without one the payment is refused.
            q.CommandText = "SELECT Id FROM CashShifts WHERE Status = 'Open' ORDER BY Id DESC LIMIT 1;";
            if (q.ExecuteScalar() is { } v and not DBNull)
                shiftId = Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
        if (shiftId is null) throw new InvalidOperationException("SHIFT_NOT_OPEN");
        using (var debtUpdate = connection.CreateCommand())
        {
            debtUpdate.Transaction = transaction;
            debtUpdate.CommandText = "UPDATE Customers SET DebtMinor = DebtMinor - $amount, UpdatedAtUtc = CURRENT_TIMESTAMP WHERE Id = $id;";
            debtUpdate.Parameters.AddWithValue("$amount", amountMinor);
            debtUpdate.Parameters.AddWithValue("$id", customerId);
            debtUpdate.ExecuteNonQuery();
        }
        using (var history = connection.CreateCommand())
        {
            history.Transaction = transaction;
            history.CommandText = """
                INSERT INTO CustomerDebtTransactions (CustomerId, TypeCode, AmountMinor, PaymentMethod, CashShiftId, Notes, CreatedAtUtc)
                VALUES ($customerId, 'Payment', $amount, $method, $shiftId, $notes, CURRENT_TIMESTAMP);
                """;
            history.Parameters.AddWithValue("$customerId", customerId);
            // Stored negative so the history lists payments as reductions of the debt.
            history.Parameters.AddWithValue("$amount", -amountMinor);
            history.Parameters.AddWithValue("$method", method);
            history.Parameters.AddWithValue("$shiftId", shiftId.Value);
            // Blank notes are stored as NULL, which GetHistory reads back as an empty string.
            history.Parameters.AddWithValue("$notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : notes.Trim());
            history.ExecuteNonQuery();
        }
        // Only cash payments add a deposit to the shift's cash movements, with the positive amount
        // and the customer's name in its notes; other methods leave cash movements unchanged.
        if (method == "Cash")
        {
            using var cashDeposit = connection.CreateCommand();
            cashDeposit.Transaction = transaction;
            cashDeposit.CommandText = """
                INSERT INTO CashMovements (CashShiftId, MovementType, AmountMinor, Notes, PaymentMethod, CreatedAtUtc)
                VALUES ($shiftId, 'Deposit', $amount, $notes, 'Cash', CURRENT_TIMESTAMP);
                """;
            cashDeposit.Parameters.AddWithValue("$shiftId", shiftId.Value);
            cashDeposit.Parameters.AddWithValue("$amount", amountMinor);
            cashDeposit.Parameters.AddWithValue("$notes", "Customer debt payment: " + customerName);
            cashDeposit.ExecuteNonQuery();
        }
        transaction.Commit();
    }
}
