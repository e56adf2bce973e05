/*
 * Drives a stock-count screen where the user picks a warehouse, opens a counting session through
 * the inventory repository, adjusts counted quantities by button or by entering a code in the
 * search box, and then completes the session. Completing writes every count back and reloads the
 * shared product catalog. The nullable _activeSessionId gates most handlers. _allItems holds the
 * loaded count rows, and FilteredItems is the visible subset rebuilt by ApplyFilter. UpdateSummary
 * runs after each count change so the session text and the number of rows with a nonzero
 * Difference stay current.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class InventoryView
{
    private WarehouseItem? _selectedWarehouse;
    private long? _activeSessionId;
    public event EventHandler<string>? ToastRequested;

    public ObservableCollection<WarehouseItem> Warehouses { get; } = [];
    public ObservableCollection<InventoryCountItem> FilteredItems { get; } = [];
    public ObservableCollection<InventorySessionSummary> Sessions { get; } = [];
    private readonly InventoryRepository _repository = new(DatabaseService.Instance);
    private readonly WarehouseRepository _warehouseRepository = new(DatabaseService.Instance);
    private List<InventoryCountItem> _allItems = [];

    public InventoryView()
    {
        InitializeComponent();
        DataContext = this;
        Loaded += (_, _) =>
        {
            ReloadWarehouses();
            ReloadHistory();
            UpdateSummary();
        };
    }

    private void ReloadWarehouses()
    {
        Warehouses.Clear();
        foreach (var item in _warehouseRepository.GetWarehouses(true))
            Warehouses.Add(item);
        // The ??= keeps a warehouse the user already chose across reloads. Otherwise the default
        // warehouse is taken, falling back to the first one. It stays null when the list is empty,
        // which makes StartInventory_Click do nothing.
        _selectedWarehouse ??= Warehouses.FirstOrDefault(x => x.IsDefault) ?? Warehouses.FirstOrDefault();
    }

    private void ReloadHistory()
    {
        Sessions.Clear();
        foreach (var session in _repository.GetRecentSessions(20))
            Sessions.Add(session);
    }

    private void SelectWarehouse_Click(object sender, RoutedEventArgs e)
    {
        // Changing warehouse mid-session is refused because the open session was started for the
        // currently selected warehouse id.
        if (_activeSessionId is not null)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Inventory.FinishFirst"));
            return;
        }

        if (sender is Button { Tag: WarehouseItem warehouse })
        {
            _selectedWarehouse = warehouse;
            ToastRequested?.Invoke(this, LocalizationService.Format("Inventory.WarehouseSelected", warehouse.Name));
        }
    }

    private void StartInventory_Click(object sender, RoutedEventArgs e)
    {
        if (_activeSessionId is not null || _selectedWarehouse is null) return;

        // The repository signals an already-open session by throwing InvalidOperationException
        // with the message SESSION_ALREADY_OPEN. Only that case becomes a toast; any other
        // exception propagates.
        try
        {
            _activeSessionId = _repository.StartSession(_selectedWarehouse.Id);
        }
        catch (InvalidOperationException ex) when (ex.Message == "SESSION_ALREADY_OPEN")
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Inventory.FinishFirst"));
            return;
        }
        // Rows are loaded only once the session id is set. Clearing the search box before
        // ApplyFilter makes the full list visible.
        _allItems = _repository.GetItems(_activeSessionId.Value).ToList();
        CompleteButton.IsEnabled = true;
        StartButton.IsEnabled = false;
        SearchBox.Clear();
        ApplyFilter();
        UpdateSummary();
        ToastRequested?.Invoke(this, LocalizationService.Get("Inventory.Started"));
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _activeSessionId is null) return;
        var q = SearchBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(q)) return;

        // Lookup order is exact barcode, then exact SKU, then the first row whose name contains
        // the text. For example, entering a full barcode counts that item even if another item's
        // name also contains those characters.
        var exact = _allItems.FirstOrDefault(x => x.Barcode.Equals(q, StringComparison.OrdinalIgnoreCase))
            ?? _allItems.FirstOrDefault(x => x.Sku.Equals(q, StringComparison.OrdinalIgnoreCase))
            ?? _allItems.FirstOrDefault(x => x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase));
        if (exact is not null)
        {
            exact.CountedQuantity++;
            // Clearing raises TextChanged, which rebuilds FilteredItems with all rows.
            SearchBox.Clear();
            UpdateSummary();
        }
    }

    private void ApplyFilter()
    {
        // An empty or whitespace query matches every row. Otherwise the name uses a culture-aware
        // comparison and SKU and barcode use ordinal ones, all case-insensitive.
        var q = (SearchBox.Text ?? string.Empty).Trim();
        FilteredItems.Clear();
        foreach (var item in _allItems.Where(x =>
                     string.IsNullOrWhiteSpace(q)
                     || x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || x.Sku.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || x.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)))
            FilteredItems.Add(item);
    }

    private void IncreaseCount_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: InventoryCountItem item })
        {
            item.CountedQuantity++;
            UpdateSummary();
        }
    }

    private void DecreaseCount_Click(object sender, RoutedEventArgs e)
    {
        // The > 0 check keeps a count from going below zero.
        if (sender is Button { Tag: InventoryCountItem item } && item.CountedQuantity > 0)
        {
            item.CountedQuantity--;
            UpdateSummary();
        }
    }

    private void CompleteInventory_Click(object sender, RoutedEventArgs e)
    {
        // Permission is checked only here, at completion, not when starting or counting.
        if (!SecurityService.IsAllowed("Inventory"))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Security.AccessInventory"));
            return;
        }

        if (_activeSessionId is null) return;

        // Counts exist only in memory until this point. Every loaded row is saved, including
        // unchanged ones, before the session is closed.
        foreach (var item in _allItems)
            _repository.SetCount(_activeSessionId.Value, item.ProductId, item.CountedQuantity);

        _repository.CompleteSession(_activeSessionId.Value);
        _activeSessionId = null;
        _allItems.Clear();
        FilteredItems.Clear();
        CompleteButton.IsEnabled = false;
        StartButton.IsEnabled = true;
        ReloadHistory();
        UpdateSummary();
        ProductCatalogService.Instance.Reload();
        ToastRequested?.Invoke(this, LocalizationService.Get("Inventory.Completed"));
    }

    private void UpdateSummary()
    {
        if (SessionText == null || DifferenceSummaryText == null) return;

        SessionText.Text = _activeSessionId is null
            ? LocalizationService.Get("Inventory.NoActive")
            : LocalizationService.Format("Inventory.ActiveSession", _activeSessionId.Value);

        // Counts rows whose Difference is nonzero. With no session _allItems is empty, so the text
        // shows zero.
        var diffCount = _allItems.Count(x => x.Difference != 0);
        DifferenceSummaryText.Text = LocalizationService.Format("Inventory.DifferenceCount", diffCount);
    }
}
