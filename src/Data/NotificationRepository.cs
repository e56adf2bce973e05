/*
 * Builds the app's notification list from live database checks and remembers per notification
 * whether the user has read it. BuildNotifications runs a fixed set of queries, such as low stock,
 * supplier debt, missing prices or barcodes, long-open shifts, ending promotions, overdue tasks
 * and a stale backup, and turns each non-zero result into an item. GetCurrent then matches each
 * item against its NotificationState row by key and writes the resulting read flag and current
 * value back. That write is what creates the rows MarkRead and MarkAllRead later update. The read
 * flag holds only while the measured value stays the same.
 */
using System.Globalization;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class NotificationRepository
{
    private readonly DatabaseService _database;

    public NotificationRepository(DatabaseService database) => _database = database;

    /// <summary>
    /// Each call writes state for every current item, so even GetUnreadCount has side effects on
    /// NotificationState.
    /// </summary>
    public IReadOnlyList<AppNotificationItem> GetCurrent(bool unreadOnly = false)
    {
        List<AppNotificationItem> current = BuildNotifications();
        using SqliteConnection connection = _database.OpenConnection();

        foreach (AppNotificationItem notification in current)
        {
            using SqliteCommand stateCommand = connection.CreateCommand();
            stateCommand.CommandText = "SELECT IsRead, LastSeenValue FROM NotificationState WHERE NotificationKey=$key LIMIT 1;";
            stateCommand.Parameters.AddWithValue("$key", notification.Key);
            using SqliteDataReader reader = stateCommand.ExecuteReader();

            // A notification with no stored state starts unread.
            bool storedRead = false;
            string storedValue = string.Empty;
            if (reader.Read())
            {
                storedRead = reader.GetInt64(0) != 0;
                storedValue = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            }
            // The reader is closed explicitly so the upsert below can run on the same connection.
            reader.Close();

            // The item's SortValue acts as its fingerprint: read state survives only while it
            // matches, so a low-stock count going from 3 to 4 shows the item as unread again.
            string currentValue = notification.SortValue.ToString(CultureInfo.InvariantCulture);
            // A resolved item is removed from the current list. If the same
            // problem appears again later with a different value, it becomes
            // unread again automatically.
            notification.IsRead = storedRead && storedValue == currentValue;

            using SqliteCommand save = connection.CreateCommand();
            // Writes back the effective read flag, so a stale read mark is cleared and the new
            // value recorded.
            save.CommandText = @"INSERT INTO NotificationState(NotificationKey, IsRead, LastSeenValue, UpdatedAtUtc)
VALUES($key,$read,$value,CURRENT_TIMESTAMP)
ON CONFLICT(NotificationKey) DO UPDATE SET
    IsRead=$read,
    LastSeenValue=$value,
    UpdatedAtUtc=CURRENT_TIMESTAMP;";
            save.Parameters.AddWithValue("$key", notification.Key);
            save.Parameters.AddWithValue("$read", notification.IsRead ? 1 : 0);
            save.Parameters.AddWithValue("$value", currentValue);
            save.ExecuteNonQuery();
        }

        // Orders Critical first, then Warning, then all others, and within each group by SortValue
        // descending; unreadOnly drops read items before sorting.
        return current
            .Where(x => !unreadOnly || !x.IsRead)
            .OrderByDescending(x => x.Severity == "Critical")
            .ThenByDescending(x => x.Severity == "Warning")
            .ThenByDescending(x => x.SortValue)
            .ToList();
    }

    public int GetUnreadCount() => GetCurrent(unreadOnly: true).Count;

    /// <summary>
    /// Updates only an existing state row, so it only works on keys that GetCurrent has already
    /// stored.
    /// </summary>
    public void MarkRead(string key)
    {
        using SqliteConnection connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE NotificationState SET IsRead=1, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE NotificationKey=$key;";
        command.Parameters.AddWithValue("$key", key);
        command.ExecuteNonQuery();
    }

    public void MarkAllRead()
    {
        using SqliteConnection connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE NotificationState SET IsRead=1, UpdatedAtUtc=CURRENT_TIMESTAMP;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Every check uses its own scalar query on one connection, and an item is added only when its
    /// threshold is met.
    /// </summary>
    private List<AppNotificationItem> BuildNotifications()
    {
        using SqliteConnection connection = _database.OpenConnection();

        long Scalar(string sql)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // A null scalar, as from an aggregate over no rows, becomes 0.
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
        }

        List<AppNotificationItem> result = [];

        // Low stock means a balance of 5 or less for an active product in any warehouse, counted
        // once per product.
        long lowStock = Scalar("SELECT COUNT(DISTINCT sb.ProductId) FROM StockBalances sb JOIN Products p ON p.Id=sb.ProductId WHERE p.IsActive=1 AND sb.Quantity<=5;");
        if (lowStock > 0)
            result.Add(new() { Key = "low-stock", Severity = "Warning", TitleKey = "Notifications.LowStockTitle", Message = LocalizationService.Format("Notifications.LowStockMessage", lowStock), ActionPage = "warehouse", SortValue = lowStock });

        // MAX with two arguments works per row, so an overpaid receipt contributes 0 instead of
        // reducing the total; amounts are in minor units and divided by 100 only for display.
        long debt = Scalar("SELECT COALESCE(SUM(MAX(TotalMinor-PaidMinor,0)),0) FROM PurchaseReceipts WHERE Status='Posted';");
        if (debt > 0)
            result.Add(new() { Key = "supplier-debt", Severity = "Warning", TitleKey = "Notifications.SupplierDebtTitle", Message = LocalizationService.Format("Notifications.SupplierDebtMessage", CurrencyService.Format(debt / 100m)), ActionPage = "debts", SortValue = debt });

        long missingPrice = Scalar("SELECT COUNT(*) FROM Products WHERE IsActive=1 AND RetailPriceMinor<=0;");
        if (missingPrice > 0)
            result.Add(new() { Key = "missing-price", Severity = "Critical", TitleKey = "Notifications.MissingPriceTitle", Message = LocalizationService.Format("Notifications.MissingPriceMessage", missingPrice), ActionPage = "products", SortValue = missingPrice });

        long missingBarcode = Scalar("SELECT COUNT(*) FROM Products p WHERE p.IsActive=1 AND NOT EXISTS(SELECT 1 FROM ProductBarcodes b WHERE b.ProductId=p.Id); ");
        if (missingBarcode > 0)
            result.Add(new() { Key = "missing-barcode", Severity = "Warning", TitleKey = "Notifications.MissingBarcodeTitle", Message = LocalizationService.Format("Notifications.MissingBarcodeMessage", missingBarcode), ActionPage = "products", SortValue = missingBarcode });

        // Whole hours since the earliest open shift was opened, truncated; with no open shift it
        // is 0, and it is reported from 12 hours on.
        long openHours = Scalar("SELECT COALESCE(CAST((julianday('now')-julianday(MIN(OpenedAtUtc)))*24 AS INTEGER),0) FROM CashShifts WHERE Status='Open';");
        if (openHours >= 12)
            result.Add(new() { Key = "open-shift", Severity = "Warning", TitleKey = "Notifications.OpenShiftTitle", Message = LocalizationService.Format("Notifications.OpenShiftMessage", openHours), ActionPage = "cashshift", SortValue = openHours });

        // Counts active promotions ending between now and three days from now.
        long endingPromotions = Scalar("SELECT COUNT(*) FROM Promotions WHERE IsActive=1 AND datetime(EndsAtUtc)>=datetime('now') AND datetime(EndsAtUtc)<=datetime('now','+3 days');");
        if (endingPromotions > 0)
            result.Add(new() { Key = "promotions-ending", Severity = "Info", TitleKey = "Notifications.PromotionsEndingTitle", Message = LocalizationService.Format("Notifications.PromotionsEndingMessage", endingPromotions), ActionPage = "promotions", SortValue = endingPromotions });

        long overdueTasks = Scalar("SELECT COUNT(*) FROM TaskItems WHERE Status='Open' AND DueAtUtc IS NOT NULL AND datetime(DueAtUtc)<datetime('now');");
        if (overdueTasks > 0)
            result.Add(new() { Key = "overdue-tasks", Severity = "Critical", TitleKey = "Notifications.OverdueTasksTitle", Message = LocalizationService.Format("Notifications.OverdueTasksMessage", overdueTasks), ActionPage = "tasks", SortValue = overdueTasks });

        using (SqliteCommand backup = connection.CreateCommand())
        {
            backup.CommandText = "SELECT MAX(CreatedAtUtc) FROM BackupHistory;";
            string? value = backup.ExecuteScalar() as string;
            // A backup is stale when none is recorded, its time cannot be parsed, or the newest
            // one is more than seven days old.
            if (string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime at) || at.ToUniversalTime() < DateTime.UtcNow.AddDays(-7))
                result.Add(new() { Key = "backup-stale", Severity = "Warning", TitleKey = "Notifications.BackupTitle", Message = LocalizationService.Get("Notifications.BackupMessage"), ActionPage = "settings", SortValue = 1 });
        }

        // The all-good item appears only when no other check produced anything.
        if (result.Count == 0)
            result.Add(new() { Key = "all-good", Severity = "Info", TitleKey = "Notifications.AllGoodTitle", Message = LocalizationService.Get("Notifications.AllGoodMessage"), ActionPage = "dashboard", SortValue = 0 });

        return result;
    }
}
