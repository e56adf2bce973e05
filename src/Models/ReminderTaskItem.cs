/*
 * Carries one reminder task as init-only data and derives display text from it. Completion comes
 * from the Status string, overdue from DueAt, and each label is looked up through
 * LocalizationService every time it is read.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class ReminderTaskItem
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    public DateTime? DueAt { get; init; }
    public string Priority { get; init; } = "Normal";
    public long? AssignedUserId { get; init; }
    public string AssignedUserName { get; init; } = string.Empty;
    public string Status { get; init; } = "Open";
    public DateTime CreatedAt { get; init; }
    public bool IsCompleted => Status == "Completed";
    /// <summary>
    /// Checked against DateTime.Now on every read, so the value can change with no change
    /// notification. Completed or undated tasks are never overdue.
    /// </summary>
    public bool IsOverdue => !IsCompleted && DueAt is { } d && d < DateTime.Now;
    public string DueText => DueAt is null ? LocalizationService.Get("Tasks.NoDueDate") : DueAt.Value.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Any priority other than High or Low, including unknown strings, shows the normal label.
    /// </summary>
    public string PriorityText => Priority switch { "High" => LocalizationService.Get("Tasks.PriorityHigh"), "Low" => LocalizationService.Get("Tasks.PriorityLow"), _ => LocalizationService.Get("Tasks.PriorityNormal") };
    public string StatusText => LocalizationService.Get(IsCompleted ? "Tasks.StatusCompleted" : IsOverdue ? "Tasks.StatusOverdue" : "Tasks.StatusOpen");
}
