/*
 * Reads and maintains supplier records and adds stock and posted-receipt figures to them. GetAll
 * loads every supplier, active ones first and then by name regardless of case. It then calls
 * AttachStock on the same connection to fill in stock values for suppliers that have stock on
 * hand. TryDelete removes a supplier only when no receipts or payments refer to it, detaching its
 * products first, all in one transaction. Add and Update write the row and then build or change
 * the in-memory SupplierItem, so callers keep matching state without reloading.
 */
using Microsoft.Data.Sqlite;
using QuaneZa.Models;

namespace QuaneZa.Data;

public sealed class SupplierRepository
{
    private readonly DatabaseService _database;

    public SupplierRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Optional text columns are turned into empty strings in SQL, so GetString never meets NULL.
    /// IsActive is stored as an integer and read as true when it is non-zero.
    /// </summary>
    public IReadOnlyList<SupplierItem> GetAll()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Id, Name,
                   COALESCE(ContactPerson, ''), COALESCE(Phone, ''), COALESCE(WhatsApp, ''),
                   COALESCE(Email, ''), COALESCE(TaxId, ''), COALESCE(Address, ''),
                   COALESCE(Notes, ''), IsActive
            FROM Suppliers
            ORDER BY IsActive DESC, Name COLLATE NOCASE;
            """;

        var results = new List<SupplierItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new SupplierItem(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetInt64(9) != 0));
        }

        // Suppliers with no stock row keep whatever stock values SupplierItem starts with, because
        // SetStock is only called for matches.
        AttachStock(connection, results);
        return results;
    }

    /// <summary>
    /// The inner subquery adds up StockBalances per product and keeps only products with a positive
    /// total. The outer query then groups active products with a supplier into per-supplier counts.
    /// Example: product A has quantity 3 at cost 250 and product B has quantity 2 at cost 1000.
    /// That gives Catalog 2, Units 5 and Cost (750 + 2000) / 100 = 27.50.
    /// </summary>
    private static void AttachStock(SqliteConnection connection, List<SupplierItem> suppliers)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT p.SupplierId,
                   COUNT(DISTINCT p.Id),
                   COALESCE(SUM(on_hand.Qty), 0),
                   COALESCE(SUM(on_hand.Qty * p.CostPriceMinor), 0)
            FROM Products p
            JOIN (SELECT ProductId, SUM(Quantity) AS Qty FROM StockBalances GROUP BY ProductId HAVING SUM(Quantity) > 0) on_hand
                 ON on_hand.ProductId = p.Id
            WHERE p.IsActive = 1 AND p.SupplierId IS NOT NULL
            GROUP BY p.SupplierId;
            """;

        // The dictionary is keyed by supplier Id, and GROUP BY yields at most one row per
        // supplier. Convert.ToInt32 throws OverflowException if a count or unit total exceeds the
        // int range.
        var stock = new Dictionary<int, (int Catalog, int Units, decimal Cost)>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                stock[reader.GetInt32(0)] = (
                    Convert.ToInt32(reader.GetInt64(1)),
                    Convert.ToInt32(reader.GetInt64(2)),
                    reader.GetInt64(3) / 100m);

        foreach (var supplier in suppliers)
            if (stock.TryGetValue(supplier.Id, out var row))
                supplier.SetStock(row.Catalog, row.Units, row.Cost);
    }

    /// <summary>
    /// Only posted receipts are counted. A supplier with none yields (0, 0.00) through COUNT and
    /// COALESCE.
    /// </summary>
    public (int Count, decimal Total) GetReceiptTotals(int supplierId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT COUNT(*), COALESCE(SUM(TotalMinor), 0)
            FROM PurchaseReceipts
            WHERE SupplierId = $id AND Status = 'Posted';
            """;
        command.Parameters.AddWithValue("$id", supplierId);

        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (Convert.ToInt32(reader.GetInt64(0)), reader.GetInt64(1) / 100m)
            : (0, 0m);
    }

    // Deletes a supplier only if it never generated purchase activity or payments.
    // Products keep their catalog rows; their supplier reference is released.
    public bool TryDelete(int supplierId)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // This check counts receipts of any status, not only posted ones, plus payments. Returning
        // false here leaves the transaction uncommitted, so disposal rolls it back and nothing
        // changes.
        using (var check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText =
                """
                SELECT (SELECT COUNT(*) FROM PurchaseReceipts WHERE SupplierId = $id)
                     + (SELECT COUNT(*) FROM SupplierPayments WHERE SupplierId = $id);
                """;
            check.Parameters.AddWithValue("$id", supplierId);
            if (Convert.ToInt64(check.ExecuteScalar()) > 0)
                return false;
        }

        // Products are detached before the delete, so no product still points at the removed
        // supplier's Id. The product rows themselves stay in the catalog.
        using (var release = connection.CreateCommand())
        {
            release.Transaction = transaction;
            release.CommandText = "UPDATE Products SET SupplierId = NULL WHERE SupplierId = $id;";
            release.Parameters.AddWithValue("$id", supplierId);
            release.ExecuteNonQuery();
        }

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM Suppliers WHERE Id = $id;";
            delete.Parameters.AddWithValue("$id", supplierId);
            delete.ExecuteNonQuery();
        }

        // The check, the product release and the delete become visible together or not at all.
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// The INSERT and last_insert_rowid run as one command on one connection. ExecuteScalar
    /// therefore returns the Id of the row just inserted, and that Id is used to build the returned
    /// item.
    /// </summary>
    public SupplierItem Add(string name, string contactPerson, string phone, string whatsApp, string email,
        string taxId, string address, string notes, bool isActive)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO Suppliers
                (Name, ContactPerson, Phone, WhatsApp, Email, TaxId, Address, Notes, IsActive, CreatedAtUtc)
            VALUES
                ($name, $contactPerson, $phone, $whatsApp, $email, $taxId, $address, $notes, $isActive, CURRENT_TIMESTAMP);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$contactPerson", contactPerson);
        command.Parameters.AddWithValue("$phone", phone);
        command.Parameters.AddWithValue("$whatsApp", whatsApp);
        command.Parameters.AddWithValue("$email", email);
        command.Parameters.AddWithValue("$taxId", taxId);
        command.Parameters.AddWithValue("$address", address);
        command.Parameters.AddWithValue("$notes", notes);
        command.Parameters.AddWithValue("$isActive", isActive ? 1 : 0);

        var id = Convert.ToInt32(command.ExecuteScalar());
        return new SupplierItem(id, name, contactPerson, phone, whatsApp, email, taxId, address, notes, isActive);
    }

    /// <summary>
    /// The row is matched by supplier.Id. If no row matches, the UPDATE changes nothing, yet the
    /// in-memory item below is still updated.
    /// </summary>
    public void Update(SupplierItem supplier, string name, string contactPerson, string phone, string whatsApp,
        string email, string taxId, string address, string notes, bool isActive)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE Suppliers
            SET Name = $name,
                ContactPerson = $contactPerson,
                Phone = $phone,
                WhatsApp = $whatsApp,
                Email = $email,
                TaxId = $taxId,
                Address = $address,
                Notes = $notes,
                IsActive = $isActive
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$id", supplier.Id);
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$contactPerson", contactPerson);
        command.Parameters.AddWithValue("$phone", phone);
        command.Parameters.AddWithValue("$whatsApp", whatsApp);
        command.Parameters.AddWithValue("$email", email);
        command.Parameters.AddWithValue("$taxId", taxId);
        command.Parameters.AddWithValue("$address", address);
        command.Parameters.AddWithValue("$notes", notes);
        command.Parameters.AddWithValue("$isActive", isActive ? 1 : 0);
        command.ExecuteNonQuery();

        // The in-memory item changes only after the SQL has run without throwing, so a failed
        // write leaves it as it was.
        supplier.Update(name, contactPerson, phone, whatsApp, email, taxId, address, notes, isActive);
    }
}
