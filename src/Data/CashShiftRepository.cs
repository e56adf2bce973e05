/*
 * Records cash register shifts and their money movements in SQLite, storing every amount as a
 * whole number of hundredths and dividing by 100 when reading it back. Each public method opens
 * its own connection through the shared DatabaseService, so no connection or transaction spans two
 * calls. A shift is created by Open, receives deposits, withdrawals and expenses through
 * AddMovement, and is ended by Close, which writes the expected cash that GetSummary computes at
 * that moment. GetSummary is the central aggregation: AddMovement, Close, GetOpenShift and
 * GetRecent all depend on it. GetCardBalance gives the per-card figure that AddMovement checks
 * card outflows against, and the two report methods filter rows by UTC timestamp text.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using QuaneZa.Models;

namespace QuaneZa.Data;

public sealed class CashShiftRepository
{
    /// <summary>
    /// Supplies a new connection for each call; the repository keeps no connection of its own
    /// between calls.
    /// </summary>
    private readonly DatabaseService _database;

    public CashShiftRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Returns the Id of an open shift, or null when none exists; if several rows are Open, the
    /// highest Id wins.
    /// </summary>
    public long? GetOpenShiftId()
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id FROM CashShifts WHERE Status = 'Open' ORDER BY Id DESC LIMIT 1;";
        var value = cmd.ExecuteScalar();
        // ExecuteScalar yields null when the query returns no row, and DBNull is handled as well,
        // so both give null.
        return value == null || value is DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    public CashShiftSummary? GetOpenShift()
    {
        var id = GetOpenShiftId();
        return id.HasValue ? GetSummary(id.Value) : null;
    }

    /// <summary>
    /// Returns the counted closing cash of the closed shift with the highest Id, or 0 when no shift
    /// has closed; for example, a stored 12345 becomes 123.45.
    /// </summary>
    public decimal GetLastClosedBalance()
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT ClosingCashMinor FROM CashShifts WHERE Status = 'Closed' ORDER BY Id DESC LIMIT 1;";
        var value = cmd.ExecuteScalar();
        return value == null || value is DBNull ? 0m : Convert.ToInt64(value, CultureInfo.InvariantCulture) / 100m;
    }

    /// <summary>
    /// Creates a new open shift and returns its row Id. The guard check and the insert share one
    /// transaction, so the insert is committed only after the check has passed.
    /// </summary>
    public long Open(decimal openingCash)
    {
        var number = DatabaseService.NewNumber("SH", false);
        using var connection = _database.OpenConnection();
        using var tx = connection.BeginTransaction();

        using (var guard = connection.CreateCommand())
        {
            guard.Transaction = tx;
            guard.CommandText = "SELECT COUNT(*) FROM CashShifts WHERE Status='Open';";
            // Any existing open shift blocks a second one, whoever opened it.
            if (Convert.ToInt64(guard.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                throw new InvalidOperationException("SHIFT_ALREADY_OPEN");
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // The trailing SELECT returns the Id of the row just inserted, which ExecuteScalar reads
        // below.
        cmd.CommandText = """
INSERT INTO CashShifts (ShiftNumber, OpeningCashMinor, OpenedByUserId, Status, OpenedAtUtc)
VALUES ($number, $opening, $userId, 'Open', CURRENT_TIMESTAMP);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$userId", DatabaseService.CurrentUserIdParameter());
        cmd.Parameters.AddWithValue("$number", number);
        cmd.Parameters.AddWithValue("$opening", ToMinorUnits(openingCash));
        // If an exception ends the method before Commit, disposing the transaction rolls back the
        // insert.
        try
        {
            var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            tx.Commit();
            return id;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // A SQLite constraint failure on the insert is reported with the same
            // SHIFT_ALREADY_OPEN error as the guard above.
            throw new InvalidOperationException("SHIFT_ALREADY_OPEN", ex);
        }
    }

    /// <summary>
    /// Validates and records one movement. Zero or negative amounts and unknown movement types are
    /// rejected. An unrecognised payment method is stored as Cash instead of being rejected.
    /// </summary>
    public void AddMovement(long shiftId, string movementType, decimal amount, string notes,
        string? category = null, string paymentMethod = "Cash")
    {
        if (amount <= 0m)
            throw new InvalidOperationException("AMOUNT_REQUIRED");
        if (movementType is not ("Deposit" or "Withdrawal" or "Expense"))
            throw new InvalidOperationException("INVALID_MOVEMENT_TYPE");
        if (paymentMethod is not ("Cash" or "Card1" or "Card2" or "Card3"))
            paymentMethod = "Cash";

        // No overdraft: an outgoing movement may not exceed the affected source's balance.
        if (movementType is "Withdrawal" or "Expense")
        {
            // Cash outflows are limited to the shift's ExpectedCash, and the comparison is strict.
            // With 50.00 expected, 50.00 is accepted and 50.01 fails. If the shift Id matches no
            // row, the summary is null and no limit is applied.
            if (paymentMethod == "Cash")
            {
                var summary = GetSummary(shiftId);
                if (summary != null && amount > summary.ExpectedCash)
                    throw new InvalidOperationException("INSUFFICIENT_FUNDS");
            }
            else if (amount > GetCardBalance(shiftId, paymentMethod))
            {
                throw new InvalidOperationException("INSUFFICIENT_FUNDS");
            }
        }

        // Deposits always store a null category; only withdrawals and expenses pass theirs through
        // CashMovementCategories.Normalize.
        var normalizedCategory = movementType == "Deposit"
            ? null
            : CashMovementCategories.Normalize(category);

        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO CashMovements (CashShiftId, MovementType, AmountMinor, Notes, Category, PaymentMethod, CreatedByUserId, CreatedAtUtc)
VALUES ($shiftId, $type, $amount, $notes, $category, $paymentMethod, $userId, CURRENT_TIMESTAMP);
""";
        cmd.Parameters.AddWithValue("$shiftId", shiftId);
        cmd.Parameters.AddWithValue("$type", movementType);
        cmd.Parameters.AddWithValue("$amount", ToMinorUnits(amount));
        // Null, empty or whitespace-only notes are stored as NULL; other notes are trimmed.
        cmd.Parameters.AddWithValue("$notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : notes.Trim());
        cmd.Parameters.AddWithValue("$category", normalizedCategory ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$paymentMethod", paymentMethod);
        cmd.Parameters.AddWithValue("$userId", DatabaseService.CurrentUserIdParameter());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes an open shift with the counted cash and returns the refreshed summary. The summary is
    /// read first because its ExpectedCash is written into the row.
    /// </summary>
    public CashShiftSummary? Close(long shiftId, decimal countedCash)
    {
        var summary = GetSummary(shiftId) ?? throw new InvalidOperationException("SHIFT_NOT_FOUND");
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // closedByUserId captures the cashier who closed the shift (may differ from who opened it).
        cmd.CommandText = """
UPDATE CashShifts
SET ClosedAtUtc = CURRENT_TIMESTAMP,
    ClosingCashMinor = $closing,
    ExpectedCashMinor = $expected,
    ClosedByUserId = $userId,
    Status = 'Closed'
WHERE Id = $id AND Status = 'Open';
""";
        cmd.Parameters.AddWithValue("$userId", DatabaseService.CurrentUserIdParameter());
        cmd.Parameters.AddWithValue("$closing", ToMinorUnits(countedCash));
        // The expected figure is stored in the row at closing time, so reports read it back from
        // ExpectedCashMinor.
        cmd.Parameters.AddWithValue("$expected", ToMinorUnits(summary.ExpectedCash));
        cmd.Parameters.AddWithValue("$id", shiftId);
        // The update matches only while the row is still Open. Closing an already closed shift, or
        // an Id that disappeared after the summary read, changes no rows and raises
        // SHIFT_NOT_OPEN.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("SHIFT_NOT_OPEN");
        return GetSummary(shiftId);
    }

    /// <summary>
    /// Collects up to limit shift Ids, newest first, then builds each summary with a separate
    /// GetSummary call on its own connection. Ids whose summary comes back null are dropped.
    /// </summary>
    public List<CashShiftSummary> GetRecent(int limit = 12)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id FROM CashShifts ORDER BY Id DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);
        var ids = new List<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            ids.Add(reader.GetInt64(0));
        return ids.Select(id => GetSummary(id)).Where(x => x != null).Cast<CashShiftSummary>().ToList();
    }

    /// <summary>
    /// Lists one shift's movements, newest first by Id. A missing note, category or user name
    /// becomes an empty string, and a missing payment method reads as Cash.
    /// </summary>
    public List<CashMovementItem> GetMovements(long shiftId)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT m.CreatedAtUtc, m.MovementType, m.AmountMinor, COALESCE(m.Notes,''), COALESCE(m.Category,''),
       COALESCE(u.DisplayName,''), COALESCE(m.PaymentMethod,'Cash')
FROM CashMovements m
LEFT JOIN AppUsers u ON u.Id = m.CreatedByUserId
WHERE m.CashShiftId = $id
ORDER BY m.Id DESC;
""";
        cmd.Parameters.AddWithValue("$id", shiftId);
        var list = new List<CashMovementItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Stored timestamps carry no zone, so the parsed value is labelled UTC without being
            // shifted.
            var date = DateTime.SpecifyKind(
                DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture),
                DateTimeKind.Utc);
            list.Add(new CashMovementItem(
                date, reader.GetString(1), reader.GetInt64(2) / 100m, reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetString(6)));
        }
        return list;
    }

    /// <summary>All shifts whose opening falls in the range, with their movements aggregated.</summary>
    public List<CashShiftReportRow> GetShiftsReport(DateTime from, DateTime to)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT cs.Id, cs.ShiftNumber, cs.OpenedAtUtc, cs.ClosedAtUtc, cs.OpeningCashMinor,
       cs.ClosingCashMinor, cs.ExpectedCashMinor, cs.Status,
       COALESCE(ou.DisplayName,''), COALESCE(cu.DisplayName,'')
FROM CashShifts cs
LEFT JOIN AppUsers ou ON ou.Id = cs.OpenedByUserId
LEFT JOIN AppUsers cu ON cu.Id = cs.ClosedByUserId
WHERE cs.OpenedAtUtc >= $from AND cs.OpenedAtUtc < $to
ORDER BY cs.Id DESC;
""";
        // Both bounds are converted to UTC and formatted like SQLite's CURRENT_TIMESTAMP text, so
        // the text comparison in the query orders them correctly. The range includes from and
        // excludes to. A DateTime of Unspecified kind is treated as local time by ToUniversalTime.
        cmd.Parameters.AddWithValue("$from", from.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", to.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        var list = new List<CashShiftReportRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new CashShiftReportRow(
                reader.GetInt64(0),
                reader.GetString(1),
                ParseUtc(reader.GetString(2)),
                reader.IsDBNull(3) ? null : ParseUtc(reader.GetString(3)),
                reader.GetInt64(4) / 100m,
                reader.IsDBNull(5) ? null : reader.GetInt64(5) / 100m,
                reader.IsDBNull(6) ? null : reader.GetInt64(6) / 100m,
                reader.GetString(7),
                reader.GetString(8),
                reader.GetString(9)));
        }
        return list;
    }

    /// <summary>All cash movements in a date range (across all shifts), with shift number.</summary>
    public List<CashMovementReportRow> GetMovementsReport(DateTime from, DateTime to)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT m.CreatedAtUtc, cs.ShiftNumber, m.MovementType, COALESCE(m.Category,''), m.AmountMinor,
       COALESCE(m.Notes,''), COALESCE(u.DisplayName,'')
FROM CashMovements m
JOIN CashShifts cs ON cs.Id = m.CashShiftId
LEFT JOIN AppUsers u ON u.Id = m.CreatedByUserId
WHERE m.CreatedAtUtc >= $from AND m.CreatedAtUtc < $to
ORDER BY m.Id DESC;
""";
        cmd.Parameters.AddWithValue("$from", from.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", to.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        var list = new List<CashMovementReportRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var date = DateTime.SpecifyKind(
                DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture),
                DateTimeKind.Utc);
            list.Add(new CashMovementReportRow(
                date, reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetInt64(4) / 100m, reader.GetString(5), reader.GetString(6)));
        }
        return list;
    }

    /// <summary>
    /// Loads one shift and aggregates everything booked against it in a single query, or returns
    /// null when the Id is unknown. CardSales is card sales, minus card refunds, plus customer debt
    /// payments made by card. Debt payment amounts are sign-flipped with SUM(-AmountMinor). Refunds
    /// count only TotalMinor minus DebtOffsetMinor, the part not set against customer debt. Card
    /// refund and payment filters also accept the plain 'Card' value. Every subquery is wrapped in
    /// COALESCE, so a shift with no activity yields zeros.
    /// </summary>
    public CashShiftSummary? GetSummary(long id)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT cs.Id, cs.ShiftNumber, cs.OpenedAtUtc, cs.ClosedAtUtc, cs.OpeningCashMinor,
       cs.ClosingCashMinor, cs.Status,
       COALESCE((SELECT SUM(TotalMinor) FROM Sales WHERE CashShiftId = cs.Id AND PaymentMethod='Cash'),0) AS CashSales,
       COALESCE((SELECT SUM(TotalMinor) FROM Sales WHERE CashShiftId = cs.Id AND PaymentMethod IN ('Card1','Card2','Card3')),0)
       - COALESCE((SELECT SUM(TotalMinor - DebtOffsetMinor) FROM ReturnReceipts WHERE CashShiftId = cs.Id AND RefundMethod IN ('Card','Card1','Card2','Card3')),0)
       + COALESCE((SELECT SUM(-AmountMinor) FROM CustomerDebtTransactions WHERE CashShiftId = cs.Id AND TypeCode='Payment' AND PaymentMethod IN ('Card','Card1','Card2','Card3')),0) AS CardSales,
       COALESCE((SELECT SUM(TotalMinor - DebtOffsetMinor) FROM ReturnReceipts WHERE CashShiftId = cs.Id AND RefundMethod='Cash'),0) AS CashRefunds,
       COALESCE((SELECT SUM(AmountMinor) FROM CashMovements WHERE CashShiftId = cs.Id AND MovementType='Deposit'    AND PaymentMethod='Cash'),0) AS CashDeposits,
       COALESCE((SELECT SUM(AmountMinor) FROM CashMovements WHERE CashShiftId = cs.Id AND MovementType='Withdrawal' AND PaymentMethod='Cash'),0) AS CashWithdrawals,
       COALESCE((SELECT SUM(AmountMinor) FROM CashMovements WHERE CashShiftId = cs.Id AND MovementType='Expense'    AND PaymentMethod='Cash'),0) AS CashExpenses,
       COALESCE((SELECT SUM(AmountMinor) FROM CashMovements WHERE CashShiftId = cs.Id AND MovementType='Deposit'    AND PaymentMethod<>'Cash'),0) AS CardDeposits,
       COALESCE((SELECT SUM(AmountMinor) FROM CashMovements WHERE CashShiftId = cs.Id AND MovementType='Withdrawal' AND PaymentMethod<>'Cash'),0) AS CardWithdrawals,
       COALESCE((SELECT SUM(AmountMinor) FROM CashMovements WHERE CashShiftId = cs.Id AND MovementType='Expense'    AND PaymentMethod<>'Cash'),0) AS CardExpenses
FROM CashShifts cs
WHERE cs.Id = $id;
""";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;

        var opening = reader.GetInt64(4) / 100m;
        var cashSales = reader.GetInt64(7) / 100m;
        var cardSales = reader.GetInt64(8) / 100m;
        var cashRefunds = reader.GetInt64(9) / 100m;
        var cashDep = reader.GetInt64(10) / 100m;
        var cashWdr = reader.GetInt64(11) / 100m;
        var cashExp = reader.GetInt64(12) / 100m;
        var cardDep = reader.GetInt64(13) / 100m;
        var cardWdr = reader.GetInt64(14) / 100m;
        var cardExp = reader.GetInt64(15) / 100m;
        // The reported Deposits, Withdrawals and Expenses combine cash and card, but ExpectedCash
        // below uses only the cash parts.
        var deposits = cashDep + cardDep;
        var withdrawals = cashWdr + cardWdr;
        var expenses = cashExp + cardExp;

        return new CashShiftSummary
        {
            Id = reader.GetInt64(0),
            ShiftNumber = reader.GetString(1),
            OpenedAt = ParseUtc(reader.GetString(2)),
            ClosedAt = reader.IsDBNull(3) ? null : ParseUtc(reader.GetString(3)),
            OpeningCash = opening,
            ClosingCash = reader.IsDBNull(5) ? null : reader.GetInt64(5) / 100m,
            Status = reader.GetString(6),
            CashSales = cashSales,
            CardSales = cardSales,
            CashRefunds = cashRefunds,
            Deposits = deposits,
            Withdrawals = withdrawals,
            Expenses = expenses,
            // Opening cash + cash sales + cash deposits - cash refunds - cash withdrawals - cash expenses
            ExpectedCash = opening + cashSales - cashRefunds + cashDep - cashWdr - cashExp,
        };
    }

    /// <summary>
    /// Per-card bookkeeping balance for a shift: card sales minus returns refunded on that card
    /// plus card deposits minus card withdrawals/expenses plus debt payments made on that card.
    /// </summary>
    public decimal GetCardBalance(long shiftId, string cardKey)
    {
        // Runs five scalar queries on one shared connection. The card key must match the stored
        // value exactly. Example: sales 200.00, refunds 30.00, deposits 10.00, outflows 50.00,
        // debt payments 20.00 gives 150.00.
        using var conn = _database.OpenConnection();
        var sales = ScalarMinor(conn,
            "SELECT COALESCE(SUM(TotalMinor),0) FROM Sales WHERE CashShiftId=$id AND PaymentMethod=$card;", shiftId, cardKey);
        var cardRefunds = ScalarMinor(conn,
            "SELECT COALESCE(SUM(TotalMinor-DebtOffsetMinor),0) FROM ReturnReceipts WHERE CashShiftId=$id AND RefundMethod=$card;", shiftId, cardKey);
        var deposits = ScalarMinor(conn,
            "SELECT COALESCE(SUM(AmountMinor),0) FROM CashMovements WHERE CashShiftId=$id AND MovementType='Deposit' AND PaymentMethod=$card;", shiftId, cardKey);
        var outflows = ScalarMinor(conn,
            "SELECT COALESCE(SUM(AmountMinor),0) FROM CashMovements WHERE CashShiftId=$id AND (MovementType='Withdrawal' OR MovementType='Expense') AND PaymentMethod=$card;", shiftId, cardKey);
        var debtPayments = ScalarMinor(conn,
            "SELECT COALESCE(SUM(-AmountMinor),0) FROM CustomerDebtTransactions WHERE CashShiftId=$id AND TypeCode='Payment' AND PaymentMethod=$card;", shiftId, cardKey);

        return (sales - cardRefunds + deposits - outflows + debtPayments) / 100m;
    }

    /// <summary>
    /// Runs one aggregate that takes $id and $card and returns its value in minor units. Each query
    /// already applies COALESCE, and ?? 0 also covers a null result.
    /// </summary>
    private static long ScalarMinor(SqliteConnection conn, string sql, long shiftId, string card)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", shiftId);
        cmd.Parameters.AddWithValue("$card", card);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses a stored timestamp using the invariant culture and marks it as UTC without converting
    /// it.
    /// </summary>
    private static DateTime ParseUtc(string text)
    {
        return DateTime.SpecifyKind(
            DateTime.Parse(text, CultureInfo.InvariantCulture),
            DateTimeKind.Utc);
    }

    private static long ToMinorUnits(decimal value)
    {
        // Rounds half away from zero, so 12.345 becomes 1235 and -0.005 becomes -1. A value
        // outside the long range throws OverflowException on the cast.
        return (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
    }
}
