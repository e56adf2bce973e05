using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuaneZa.Services;

namespace QuaneZa.Models;

/// <summary>
/// One product line of a stock-taking session. The view changes CountedQuantity in place, so it
/// tells bound views about the count and the difference that follows from it.
/// </summary>
public sealed class InventoryCountItem : INotifyPropertyChanged
{
    private int _countedQuantity;

    public int ProductId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public int SystemQuantity { get; init; }

    public int CountedQuantity
    {
        get => _countedQuantity;
        set
        {
            if (_countedQuantity == value) return;
            _countedQuantity = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Difference));
        }
    }

    /// <summary>Counted minus the snapshot taken when the session started.</summary>
    public int Difference => CountedQuantity - SystemQuantity;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>A stock-taking session as the history lists it; StartedAt is UTC.</summary>
public sealed class InventorySessionSummary
{
    public long Id { get; init; }
    public string SessionNumber { get; init; } = string.Empty;
    public string WarehouseName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public int Differences { get; init; }

    public string DateText => StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string StatusText => LocalizationService.Get(Status == "Completed" ? "Inventory.StatusCompleted" : "Inventory.StatusDraft");
}
