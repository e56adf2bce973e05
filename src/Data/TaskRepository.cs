/*
 * Stores reminder tasks and reads them back filtered and ordered, keeping due times as UTC text
 * and returning them in local time. Add cleans up its input, records the current session user as
 * creator and writes an audit entry. ToggleCompleted switches the status, sets or clears the
 * completion time and audits that too. GetAll's overdue filter and CountOverdue use the same test:
 * the task is open, has a due time, and that time is earlier than SQLite's current UTC time.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Data;

public sealed class TaskRepository
{
    private readonly DatabaseService _database;

    public TaskRepository(DatabaseService database)
    {
        _database = database;
    }

    public IReadOnlyList<ReminderTaskItem> GetAll(string filter = "Open")
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The filter is applied in SQL, so an unrecognised value matches no rows and gives an
        // empty list. Open tasks sort first, then priority High, Normal and anything else, then
        // earliest due time. Tasks with no due time sort after dated ones through the far-future
        // fallback, and newest Id breaks ties.
        command.CommandText =
            """
            SELECT t.Id,t.Title,COALESCE(t.Details,''),t.DueAtUtc,t.Priority,t.AssignedUserId,
                   COALESCE(u.DisplayName,''),t.Status,t.CreatedAtUtc
            FROM TaskItems t
            LEFT JOIN AppUsers u ON u.Id=t.AssignedUserId
            WHERE ($filter='All')
               OR ($filter='Open' AND t.Status='Open')
               OR ($filter='Completed' AND t.Status='Completed')
               OR ($filter='Overdue' AND t.Status='Open' AND t.DueAtUtc IS NOT NULL AND datetime(t.DueAtUtc)<datetime('now'))
            ORDER BY CASE WHEN t.Status='Open' THEN 0 ELSE 1 END,
                     CASE t.Priority WHEN 'High' THEN 0 WHEN 'Normal' THEN 1 ELSE 2 END,
                     COALESCE(t.DueAtUtc,'9999-12-31'), t.Id DESC;
            """;
        command.Parameters.AddWithValue("$filter", filter);

        var result = new List<ReminderTaskItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new ReminderTaskItem
            {
                Id = reader.GetInt64(0),
                Title = reader.GetString(1),
                Details = reader.GetString(2),
                DueAt = reader.IsDBNull(3) ? null : ParseUtc(reader.GetString(3)),
                Priority = reader.GetString(4),
                AssignedUserId = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                AssignedUserName = reader.GetString(6),
                Status = reader.GetString(7),
                CreatedAt = ParseUtc(reader.GetString(8))
            });
        return result;
    }

    public long Add(string title, string details, DateTime? dueAt, string priority, long? assignedUserId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO TaskItems(Title,Details,DueAtUtc,Priority,AssignedUserId,CreatedByUserId,Status,CreatedAtUtc)
            VALUES($title,$details,$due,$priority,$assigned,$createdBy,'Open',CURRENT_TIMESTAMP);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$title", title.Trim());
        command.Parameters.AddWithValue("$details", string.IsNullOrWhiteSpace(details) ? DBNull.Value : details.Trim());
        // Due times are converted to UTC and formatted the same way as CURRENT_TIMESTAMP, so the
        // datetime() comparisons in the overdue checks work on matching text.
        command.Parameters.AddWithValue("$due", dueAt.HasValue ? dueAt.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : DBNull.Value);
        // Any priority other than exactly High or Low is stored as Normal; the match is
        // case-sensitive, so "high" or "Urgent" becomes Normal.
        command.Parameters.AddWithValue("$priority", priority is "High" or "Low" ? priority : "Normal");
        command.Parameters.AddWithValue("$assigned", assignedUserId.HasValue ? assignedUserId.Value : DBNull.Value);
        // With no signed-in user, the creator is stored as NULL.
        command.Parameters.AddWithValue("$createdBy", UserSessionService.CurrentUser?.Id ?? (object)DBNull.Value);
        var id = Convert.ToInt64(command.ExecuteScalar());
        // The audit entry is written after the insert, so it carries the new Id; it logs the title
        // as passed in, untrimmed.
        AuditRepository.TryLog("TaskCreated", "Task", id, title);
        return id;
    }

    public void ToggleCompleted(long id, bool completed)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = completed
            ? "UPDATE TaskItems SET Status='Completed',CompletedAtUtc=CURRENT_TIMESTAMP WHERE Id=$id;"
            : "UPDATE TaskItems SET Status='Open',CompletedAtUtc=NULL WHERE Id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        AuditRepository.TryLog(completed ? "TaskCompleted" : "TaskReopened", "Task", id, null);
    }

    public int CountOverdue()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM TaskItems WHERE Status='Open' AND DueAtUtc IS NOT NULL AND datetime(DueAtUtc)<datetime('now');";
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// The text is treated as UTC and converted to local time. Unlike the payment list's fallback,
    /// text that cannot be parsed throws FormatException here.
    /// </summary>
    private static DateTime ParseUtc(string value)
        => DateTime.Parse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
}
