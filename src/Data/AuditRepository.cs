/*
 * Records and reads an audit trail of user actions in the SQLite AuditLog table. Log inserts one
 * row per call, tagging it with the current session user, and GetRecent reads rows back newest
 * first, filtered by age, free text and an action group. TryLog wraps Log so that a failed audit
 * write is sent to the application log and never reaches the caller. Rows written without a user
 * come back from GetRecent under the name 'System'.
 */
using System;
using System.Collections.Generic;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class AuditRepository
{
    private readonly DatabaseService _database;

    public AuditRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Opens its own connection for each call and lets any database error propagate; TryLog is the
    /// variant that contains it.
    /// </summary>
    public void Log(
        string actionCode,
        string entityType = "",
        long? entityId = null,
        string? details = null)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = """
        INSERT INTO AuditLog (UserId, ActionCode, EntityType, EntityId, Details, CreatedAtUtc)
        VALUES ($userId, $action, $entityType, $entityId, $details, CURRENT_TIMESTAMP);
        """;

        // A missing session user or an Id of zero or less is stored as NULL, which GetRecent's
        // COALESCE later shows as 'System'.
        command.Parameters.AddWithValue(
            "$userId",
            UserSessionService.CurrentUser?.Id is > 0 ? UserSessionService.CurrentUser.Id : DBNull.Value);

        command.Parameters.AddWithValue("$action", actionCode);
        command.Parameters.AddWithValue("$entityType", entityType ?? string.Empty);
        command.Parameters.AddWithValue("$entityId", entityId is null ? DBNull.Value : entityId.Value);
        // Blank or whitespace-only details are stored as NULL; other text is trimmed first.
        command.Parameters.AddWithValue(
            "$details",
            string.IsNullOrWhiteSpace(details) ? DBNull.Value : details.Trim());

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// An unknown non-empty actionGroup matches none of the group branches, so the query returns no
    /// rows.
    /// </summary>
    public List<AuditLogItem> GetRecent(
        string? query = null,
        string? actionGroup = null,
        int days = 30,
        int limit = 300)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = """
        SELECT a.Id, a.CreatedAtUtc, COALESCE(u.DisplayName,'System'), a.ActionCode,
               COALESCE(a.EntityType,''), a.EntityId, COALESCE(a.Details,'')
        FROM AuditLog a
        LEFT JOIN AppUsers u ON u.Id=a.UserId
        WHERE a.CreatedAtUtc >= datetime('now', $days)
          AND ($query='' OR COALESCE(u.DisplayName,'System') LIKE $pattern OR a.ActionCode LIKE $pattern OR COALESCE(a.Details,'') LIKE $pattern)
          AND ($group='' OR
                ($group='Sales' AND a.ActionCode IN ('SaleCompleted','ReturnCompleted','BonusUsed')) OR
                ($group='Stock' AND a.ActionCode IN ('PurchasePosted','PurchaseCostChanged','InventoryCompleted','TransferPosted','ProductsImported')) OR
                ($group='Security' AND a.ActionCode IN ('Login','LoginFailed','AutoLock','UnlockSuccess','UnlockFailed','SecuritySettingsChanged')) OR
                ($group='Catalog' AND a.ActionCode IN ('ProductSaved','ProductPriceChanged','PromotionSaved')))
        ORDER BY a.Id DESC LIMIT $limit;
        """;

        // Builds a SQLite date modifier, e.g. days 7 gives '-7 days', so rows from the last week
        // pass; 0 is raised to 1 and anything above 3650 is capped.
        command.Parameters.AddWithValue("$days", $"-{Math.Clamp(days, 1, 3650)} days");
        var normalized = (query ?? string.Empty).Trim();
        // An empty trimmed query makes $query='' true, so the LIKE tests are skipped and every row
        // passes the text filter.
        command.Parameters.AddWithValue("$query", normalized);
        command.Parameters.AddWithValue("$pattern", $"%{normalized}%");
        command.Parameters.AddWithValue("$group", actionGroup ?? string.Empty);
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));

        var items = new List<AuditLogItem>();
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // CreatedAtUtc is filled by SQLite's CURRENT_TIMESTAMP, which is UTC text, so the
            // parsed value is marked Utc rather than local.
            var createdAt = DateTime.SpecifyKind(
                DateTime.Parse(reader.GetString(1), System.Globalization.CultureInfo.InvariantCulture),
                DateTimeKind.Utc);

            items.Add(new AuditLogItem
            {
                Id = reader.GetInt64(0),
                CreatedAt = createdAt,
                UserName = reader.GetString(2),
                ActionCode = reader.GetString(3),
                EntityType = reader.GetString(4),
                EntityId = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                Details = reader.GetString(6)
            });
        }

        return items;
    }

    public static void TryLog(
        string actionCode,
        string entityType = "",
        long? entityId = null,
        string? details = null)
    {
        try
        {
            // Builds a repository on the shared DatabaseService instance on each call.
            new AuditRepository(DatabaseService.Instance).Log(actionCode, entityType, entityId, details);
        }
        catch (Exception exception)
        {
            // The exception is written to the application log under "Audit" and is not rethrown.
            AppLog.Write("Audit", exception);
        }
    }
}
