/*
 * Lists, saves and deactivates customers, and records manual debt changes. GetAll joins each
 * customer to their sales to add a purchase count and a net spending total, with optional text
 * search and an option to hide inactive customers. Save writes the customer row, and
 * ApplyDebtAdjustment sets the debt and logs the difference in CustomerDebtTransactions inside the
 * same transaction, so the balance and its history commit or roll back together. Delete only marks
 * a customer inactive. Money crosses the boundary as decimals and is stored as whole minor units.
 */
using System.Globalization;
using QuaneZa.Models;

namespace QuaneZa.Data;

public sealed class CustomerRepository
{
    private readonly DatabaseService _database;

    public CustomerRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// The LEFT JOIN keeps customers with no sales, and COUNT(s.Id) then gives 0. PurchaseCount
    /// counts sales of every status, while TotalSpent adds only Completed, PartiallyReturned and
    /// Returned sales, net of returns. An empty or blank query matches everyone; otherwise the
    /// trimmed text is searched as a substring of name, phone, WhatsApp and email. Active customers
    /// come first, then names sorted ignoring case.
    /// </summary>
    public List<CustomerItem> GetAll(string? query = null, bool includeInactive = true)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.Id, c.Name, COALESCE(c.Phone, ''), COALESCE(c.WhatsApp, ''),
                   COALESCE(c.Email, ''), c.DiscountPercent, c.BonusPoints, c.DebtMinor,
                   COALESCE(c.Notes, ''), c.IsActive,
                   COUNT(s.Id) AS PurchaseCount,
                   COALESCE(SUM(CASE WHEN s.Status IN ('Completed','PartiallyReturned','Returned') THEN s.TotalMinor - s.ReturnedMinor ELSE 0 END), 0) AS TotalSpentMinor,
                   COALESCE(c.PriceMode, 'Retail') AS PriceMode
            FROM Customers c
            LEFT JOIN Sales s ON s.CustomerId = c.Id
            WHERE ($includeInactive = 1 OR c.IsActive = 1)
              AND ($query = '' OR c.Name LIKE $pattern OR COALESCE(c.Phone,'') LIKE $pattern OR COALESCE(c.WhatsApp,'') LIKE $pattern OR COALESCE(c.Email,'') LIKE $pattern)
            GROUP BY c.Id
            ORDER BY c.IsActive DESC, c.Name COLLATE NOCASE;
            """;

        var normalizedQuery = (query ?? string.Empty).Trim();
        command.Parameters.AddWithValue("$includeInactive", includeInactive ? 1 : 0);
        command.Parameters.AddWithValue("$query", normalizedQuery);
        command.Parameters.AddWithValue("$pattern", $"%{normalizedQuery}%");

        var customers = new List<CustomerItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // DiscountPercent is read as a floating-point value and converted to decimal.
            customers.Add(new CustomerItem
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Phone = reader.GetString(2),
                WhatsApp = reader.GetString(3),
                Email = reader.GetString(4),
                DiscountPercent = Convert.ToDecimal(reader.GetDouble(5), CultureInfo.InvariantCulture),
                BonusPoints = reader.GetInt32(6),
                Debt = reader.GetInt64(7) / 100m,
                Notes = reader.GetString(8),
                IsActive = reader.GetInt32(9) == 1,
                PurchaseCount = reader.GetInt32(10),
                TotalSpent = reader.GetInt64(11) / 100m,
                PriceMode = reader.GetString(12)
            });
        }

        return customers;
    }

    public List<CustomerItem> GetActive() => GetAll(includeInactive: false);

    /// <summary>
    /// Id 0 inserts a new customer; any other Id updates that row. originalDebt is the debt the
    /// caller started from, and leaving it null on an update keeps the stored debt unchanged. A
    /// blank name throws InvalidOperationException with NAME_REQUIRED before any connection is
    /// opened.
    /// </summary>
    public long Save(CustomerItem customer, decimal? originalDebt = null)
    {
        if (string.IsNullOrWhiteSpace(customer.Name))
        {
            throw new InvalidOperationException("NAME_REQUIRED");
        }

        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var isNew = customer.Id == 0;

        if (isNew)
        {
            // The insert returns the new Id through last_insert_rowid in the same command. This is
            // the only path that writes DebtMinor directly.
            command.CommandText = """
                INSERT INTO Customers
                    (Name, Phone, WhatsApp, Email, DiscountPercent, BonusPoints, DebtMinor, Notes, IsActive, PriceMode, CreatedAtUtc, UpdatedAtUtc)
                VALUES
                    ($name, $phone, $whatsApp, $email, $discount, $bonus, $debt, $notes, $active, $priceMode, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
                SELECT last_insert_rowid();
                """;
        }
        else
        {
            // The update does not set DebtMinor; a debt change for an existing customer goes
            // through ApplyDebtAdjustment. SELECT $id echoes the Id so both branches read their
            // result the same way.
            command.CommandText = """
                UPDATE Customers
                SET Name = $name, Phone = $phone, WhatsApp = $whatsApp, Email = $email,
                    DiscountPercent = $discount, BonusPoints = $bonus,
                    Notes = $notes, IsActive = $active, PriceMode = $priceMode, UpdatedAtUtc = CURRENT_TIMESTAMP
                WHERE Id = $id;
                SELECT $id;
                """;
            command.Parameters.AddWithValue("$id", customer.Id);
        }

        command.Parameters.AddWithValue("$name", customer.Name.Trim());
        command.Parameters.AddWithValue("$phone", NullIfBlank(customer.Phone));
        command.Parameters.AddWithValue("$whatsApp", NullIfBlank(customer.WhatsApp));
        command.Parameters.AddWithValue("$email", NullIfBlank(customer.Email));
        // Values are normalized before storage. Discount is clamped to 0..100, negative bonus
        // points are raised to 0, blank texts are stored as NULL, and the price mode is reduced to
        // Wholesale or Retail.
        command.Parameters.AddWithValue("$discount", Math.Clamp(customer.DiscountPercent, 0, 100));
        command.Parameters.AddWithValue("$bonus", Math.Max(0, customer.BonusPoints));
        if (isNew)
        {
            // $debt is bound only for inserts because only the insert text uses it. Negative debt
            // becomes 0.
            command.Parameters.AddWithValue("$debt", ToMinorUnits(Math.Max(0, customer.Debt)));
        }
        command.Parameters.AddWithValue("$notes", NullIfBlank(customer.Notes));
        command.Parameters.AddWithValue("$active", customer.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$priceMode", customer.UsesWholesalePrice ? "Wholesale" : "Retail");

        var customerId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        // Runs before Commit, so the debt row and its history entry belong to the same transaction
        // as the customer write.
        ApplyDebtAdjustment(connection, transaction, customerId, isNew, originalDebt, customer.Debt);

        transaction.Commit();
        return customerId;
    }

    /// <summary>
    /// For a new customer the insert already stored the debt, so only a history entry is added, and
    /// only when the debt is nonzero. For an existing customer nothing happens unless originalDebt
    /// was given and differs from the new debt. In that case the stored balance is read, replaced
    /// by the target and the difference logged. Example: stored 150.00 and a new value of 120.00
    /// give a target of 12000 and an Adjustment of -3000.
    /// </summary>
    private static void ApplyDebtAdjustment(Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction, long customerId, bool isNew,
        decimal? originalDebt, decimal newDebt)
    {
        var target = ToMinorUnits(Math.Max(0, newDebt));
        long delta;
        if (isNew)
        {
            delta = target;
        }
        else
        {
            if (originalDebt is null || ToMinorUnits(originalDebt.Value) == target)
            {
                return;
            }
            long current;
            using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT COALESCE(DebtMinor,0) FROM Customers WHERE Id=$id;";
                read.Parameters.AddWithValue("$id", customerId);
                current = Convert.ToInt64(read.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            // The delta is taken against the stored balance, not originalDebt. The history entry
            // therefore matches the change actually written, even if the balance moved since the
            // caller read it.
            delta = target - current;
            if (delta == 0)
            {
                return;
            }
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE Customers SET DebtMinor = $debt WHERE Id = $id;";
            update.Parameters.AddWithValue("$debt", target);
            update.Parameters.AddWithValue("$id", customerId);
            update.ExecuteNonQuery();
        }
        // Guards the new-customer path, where a zero initial debt writes no history entry.
        if (delta == 0)
        {
            return;
        }
        using var history = connection.CreateCommand();
        history.Transaction = transaction;
        history.CommandText = """
            INSERT INTO CustomerDebtTransactions (CustomerId, TypeCode, AmountMinor, Notes, CreatedAtUtc)
            VALUES ($customerId, 'Adjustment', $amount, $notes, CURRENT_TIMESTAMP);
            """;
        history.Parameters.AddWithValue("$customerId", customerId);
        history.Parameters.AddWithValue("$amount", delta);
        history.Parameters.AddWithValue("$notes", isNew ? "Initial debt" : "Manual correction");
        history.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the latest sales of any status with their net totals, newest first, with dates left
    /// in UTC. The limit is passed through unchanged.
    /// </summary>
    public List<CustomerPurchaseItem> GetPurchaseHistory(long customerId, int limit = 20)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT ReceiptNumber, CreatedAtUtc, TotalMinor - ReturnedMinor, COALESCE(PaymentMethod,''), Status
            FROM Sales
            WHERE CustomerId = $customerId
            ORDER BY Id DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$customerId", customerId);
        command.Parameters.AddWithValue("$limit", limit);

        var items = new List<CustomerPurchaseItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var createdAtUtc = DateTime.SpecifyKind(DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture), DateTimeKind.Utc);
            items.Add(new CustomerPurchaseItem(
                reader.GetString(0),
                createdAtUtc,
                reader.GetInt64(2) / 100m,
                reader.GetString(3),
                reader.GetString(4)));
        }

        return items;
    }

    /// <summary>
    /// Soft delete: the row stays, so its sales and debt history remain linked to it. GetAll still
    /// lists the customer when inactive customers are included.
    /// </summary>
    public void Delete(long customerId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE Customers SET IsActive=0, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE Id=$id;";
        command.Parameters.AddWithValue("$id", customerId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Blank input becomes DBNull.Value, so the column holds NULL. GetAll reads it back as empty
    /// text through COALESCE.
    /// </summary>
    private static object NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// Rounds half away from zero, so 12.345 becomes 1235 and -0.005 becomes -1.
    /// </summary>
    private static long ToMinorUnits(decimal value) => (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
}
