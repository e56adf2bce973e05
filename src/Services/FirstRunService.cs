/*
 * Decides whether the first-run wizard is needed and applies its results. IsCompleted first checks
 * the persisted setup flag. It then falls back to probing the database for existing data, and if
 * it finds any it persists the flag itself so later checks take the quick path. Complete validates
 * the PIN and writes the store, warehouse, administrator and printer settings, then sets the
 * completion flag last.
 */
using QuaneZa.Data;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Reflection;

namespace QuaneZa.Services
{
    /// <summary>Tracks whether a clean installation still needs the first-run wizard.</summary>
    public sealed class FirstRunService
    {
        /// <summary>
        /// This is the single shared instance; its repositories are built on the shared database
        /// service at construction.
        /// </summary>
        public static FirstRunService Instance { get; } = new();
        private readonly AppSettingsRepository _settings = new(DatabaseService.Instance);
        private readonly UserRepository _users = new(DatabaseService.Instance);

        /// <summary>
        /// Reading this property can write settings, so it has side effects.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                if (_settings.GetBool("setup.completed", false))
                {
                    return true;
                }
                // An existing installation won: if any business data is present the wizard must
                // stay out of the way entirely.
                try
                {
                    using SqliteConnection connection = DatabaseService.Instance.OpenConnection();
                    using SqliteCommand command = connection.CreateCommand();
                    // Settings under the session. and setup. prefixes are excluded. Any other
                    // setting, or any row in the listed tables, counts as existing data.
                    command.CommandText = """
SELECT
    (SELECT COUNT(*) FROM AppSettings WHERE Key NOT LIKE 'session.%' AND Key NOT LIKE 'setup.%') +
    (SELECT COUNT(*) FROM Products) +
    (SELECT COUNT(*) FROM Sales) +
    (SELECT COUNT(*) FROM Customers) +
    (SELECT COUNT(*) FROM Suppliers) +
    (SELECT COUNT(*) FROM PurchaseReceipts);
""";
                    // A null scalar is treated as zero.
                    if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) > 0L)
                    {
                        _settings.SetBool("setup.completed", true);
                        _settings.SetBool("setup.migratedExistingInstall", true);
                        return true;
                    }
                }
                catch
                {
                    // Database still initialising or unreadable: run the wizard.
                }
                // This is reached when no data exists or when the query threw.
                return false;
            }
        }

        public void Complete(string storeName, string currency, string warehouseName,
            string adminName, string pin, string printerName, int receiptWidth)
        {
            // Blank or whitespace-only arguments fall back to defaults; other values are trimmed.
            storeName = string.IsNullOrWhiteSpace(storeName) ? "QUANEZA" : storeName.Trim();
            currency = string.IsNullOrWhiteSpace(currency) ? "₼" : currency.Trim();
            warehouseName = string.IsNullOrWhiteSpace(warehouseName)
                ? LocalizationService.Get("Setup.DefaultWarehouse") : warehouseName.Trim();
            adminName = string.IsNullOrWhiteSpace(adminName) ? "Admin" : adminName.Trim();

            // The PIN is checked before anything is written, so a PIN of fewer than four
            // characters leaves every setting unchanged.
            if (string.IsNullOrWhiteSpace(pin) || pin.Length < 4)
            {
                throw new InvalidOperationException("PIN_TOO_SHORT");
            }

            StoreSettings settings = StoreSettingsService.Instance.Load();
            settings.StoreName = storeName;
            settings.CurrencySymbol = currency;
            StoreSettingsService.Instance.Save(settings);

            using (SqliteConnection connection = DatabaseService.Instance.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Both name columns get the same value. Only the lowest-Id default warehouse is
                // renamed, and if none is marked default nothing changes.
                command.CommandText = """
UPDATE Warehouses
SET NameRu = $name, NameAz = $name
WHERE Id = (SELECT Id FROM Warehouses WHERE IsDefault = 1 ORDER BY Id LIMIT 1);
""";
                command.Parameters.AddWithValue("$name", warehouseName);
                command.ExecuteNonQuery();
            }

            _users.EnsureDefaultAdmin();
            // EnsureDefaultAdmin runs first so that an Admin-role user is expected to exist. The
            // first such user receives the entered name and PIN.
            UserAccount admin = _users.GetAll().FirstOrDefault(x => x.RoleCode == "Admin")
                ?? throw new InvalidOperationException("ADMIN_NOT_FOUND");
            _users.Update(admin.Id, adminName, "Admin", true, pin);

            PrintSettingsService.Instance.PrinterName = printerName ?? string.Empty;
            // Only 58 is kept; any other width, for example 72, becomes 80.
            PrintSettingsService.Instance.ReceiptWidthMm = receiptWidth == 58 ? 58 : 80;

            // This is written last, so an exception in any earlier step leaves the flag unset.
            _settings.SetBool("setup.completed", true);
            // The "O" format gives a round-trip ISO 8601 timestamp.
            _settings.Set("setup.completedAtUtc", DateTime.UtcNow.ToString("O"));
            // The value falls back to "1.0.0" when the assembly has no version.
            _settings.Set("setup.version", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0");
            AuditRepository.TryLog("FirstRunCompleted", "Setup", admin.Id, storeName);
        }
    }
}
