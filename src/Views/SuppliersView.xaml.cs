/*
 * Lists suppliers with a search filter, an overlay editor for adding and editing, a delete
 * confirmation overlay and a modal info window. Reload copies every supplier from the repository
 * into _all, then rebuilds the bound FilteredSuppliers list and recounts the summary. A successful
 * save or delete calls Reload. The editor keeps its state in _editing, where null means add, and
 * in _editIsActive, which the status button flips and Save writes. Outcomes are reported through
 * ToastRequested. While the control is loaded, language changes re-localize the cached suppliers
 * and the status button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>Supplier records with add/edit/delete.</summary>
public partial class SuppliersView : UserControl
{
    private readonly SupplierRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Holds the full unfiltered list, which both the search filter and the summary counts read.
    /// </summary>
    private readonly List<SupplierItem> _all = [];
    /// <summary>
    /// Null makes Save add a new supplier; otherwise Save updates this one.
    /// </summary>
    private SupplierItem? _editing;
    private SupplierItem? _deleting;
    /// <summary>
    /// Holds the status chosen in the editor, which is stored with the record on Save; new
    /// suppliers start active.
    /// </summary>
    private bool _editIsActive = true;

    /// <summary>
    /// Cleared and refilled in place, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<SupplierItem> FilteredSuppliers { get; } = [];

    public event EventHandler<string>? ToastRequested;

    public SuppliersView()
    {
        InitializeComponent();
        // Bindings resolve against this control, which is how the view reaches FilteredSuppliers.
        DataContext = this;
        Loaded += (_, _) => Reload();
        // The static event is subscribed on Loaded and released on Unloaded, so the event doesn't
        // keep this control referenced after it is unloaded.
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void Reload()
    {
        _all.Clear();
        _all.AddRange(_repository.GetAll());
        ApplyFilter();
        UpdateSummary();
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        // Cached items hold localized text, so each item is refreshed. The status button is
        // refreshed too, because its text comes from LocalizationService.Get and not from a
        // resource reference.
        foreach (SupplierItem supplier in _all)
            supplier.RefreshLocalization();

        UpdateStatusButton();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Returns without change when the named search box field is not set yet.
        if (SearchBox == null)
            return;

        string q = SearchBox.Text.Trim();
        FilteredSuppliers.Clear();

        // An empty or whitespace query keeps every supplier. Otherwise the query matches
        // case-insensitively, as a substring, on name, contact, phone or tax id. For example,
        // "acme" matches "ACME Ltd". Email, WhatsApp and address are not searched.
        foreach (SupplierItem supplier in _all.Where(s =>
                     string.IsNullOrWhiteSpace(q)
                     || s.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || s.ContactPerson.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || s.Phone.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || s.TaxId.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            FilteredSuppliers.Add(supplier);
    }

    private void UpdateSummary()
    {
        TotalText.Text = _all.Count.ToString();
        ActiveText.Text = _all.Count(x => x.IsActive).ToString();
    }

    private void AddSupplier_Click(object sender, RoutedEventArgs e)
    {
        // A null _editing switches Save to the add path.
        _editing = null;
        _editIsActive = true;
        ClearEditor();
        // A resource reference keeps the title in step with later language changes.
        EditorTitle.SetResourceReference(TextBlock.TextProperty, "Suppliers.AddTitle");
        UpdateStatusButton();
        EditorLayer.Visibility = Visibility.Visible;
        NameBox.Focus();
    }

    private void EditSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SupplierItem supplier })
            return;

        _editing = supplier;
        // The editor opens with the supplier's current status. Toggling changes only _editIsActive
        // until Save.
        _editIsActive = supplier.IsActive;
        NameBox.Text = supplier.Name;
        ContactBox.Text = supplier.ContactPerson;
        PhoneBox.Text = supplier.Phone;
        WhatsAppBox.Text = supplier.WhatsApp;
        EmailBox.Text = supplier.Email;
        TaxIdBox.Text = supplier.TaxId;
        AddressBox.Text = supplier.Address;
        NotesBox.Text = supplier.Notes;
        EditorTitle.SetResourceReference(TextBlock.TextProperty, "Suppliers.EditTitle");
        UpdateStatusButton();
        EditorLayer.Visibility = Visibility.Visible;
    }

    private void InfoSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SupplierItem supplier })
            return;

        var window = new SupplierInfoWindow(supplier)
        {
            Owner = Window.GetWindow(this)
        };
        // The dialog is modal, and the list is not reloaded after it closes.
        window.ShowDialog();
    }

    private void DeleteSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SupplierItem supplier })
            return;

        _deleting = supplier;
        // Nothing is deleted yet. The supplier waits in _deleting until the user confirms or
        // cancels, and the question template takes the name as its first argument.
        DeleteText.Text = string.Format(LocalizationService.Get("Suppliers.DeleteQuestion"), supplier.Name);
        DeleteLayer.Visibility = Visibility.Visible;
    }

    private void CancelDelete_Click(object sender, RoutedEventArgs e)
    {
        _deleting = null;
        DeleteLayer.Visibility = Visibility.Collapsed;
    }

    private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
    {
        // The pending supplier is taken and cleared first, so a repeated confirm finds null and
        // does nothing.
        SupplierItem? toDelete = _deleting;
        _deleting = null;
        DeleteLayer.Visibility = Visibility.Collapsed;

        if (toDelete == null)
            return;

        // When TryDelete returns false, the list is kept unchanged and the blocked message is
        // shown.
        if (_repository.TryDelete(toDelete.Id))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Suppliers.Deleted"));
            Reload();
        }
        else
            ToastRequested?.Invoke(this, LocalizationService.Get("Suppliers.DeleteBlocked"));
    }

    private void SaveSupplier_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // Name is the only required field. The other fields are saved trimmed and may be empty.
        if (string.IsNullOrWhiteSpace(name))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Suppliers.ValidationError"));
            NameBox.Focus();
            return;
        }

        if (_editing == null)
        {
            _repository.Add(
                name,
                ContactBox.Text.Trim(),
                PhoneBox.Text.Trim(),
                WhatsAppBox.Text.Trim(),
                EmailBox.Text.Trim(),
                TaxIdBox.Text.Trim(),
                AddressBox.Text.Trim(),
                NotesBox.Text.Trim(),
                _editIsActive);
            ToastRequested?.Invoke(this, LocalizationService.Get("Suppliers.Saved"));
        }
        else
        {
            _repository.Update(
                _editing,
                name,
                ContactBox.Text.Trim(),
                PhoneBox.Text.Trim(),
                WhatsAppBox.Text.Trim(),
                EmailBox.Text.Trim(),
                TaxIdBox.Text.Trim(),
                AddressBox.Text.Trim(),
                NotesBox.Text.Trim(),
                _editIsActive);
            ToastRequested?.Invoke(this, LocalizationService.Get("Suppliers.Updated"));
        }

        // Reloading shows the saved changes under the current search. _editing is left set, but
        // every path that opens the editor sets it again.
        EditorLayer.Visibility = Visibility.Collapsed;
        Reload();
    }

    /// <summary>
    /// Unsaved input is discarded here. The boxes are cleared or refilled the next time the editor
    /// opens.
    /// </summary>
    private void CloseEditor_Click(object sender, RoutedEventArgs e) =>
        EditorLayer.Visibility = Visibility.Collapsed;

    private void ToggleStatus_Click(object sender, RoutedEventArgs e)
    {
        _editIsActive = !_editIsActive;
        UpdateStatusButton();
    }

    private void UpdateStatusButton()
    {
        // Returns without change when the named status button field is not set yet.
        if (StatusButton == null)
            return;

        StatusButton.Content = LocalizationService.Get(_editIsActive ? "Suppliers.StatusActive" : "Suppliers.StatusInactive");
        StatusButton.Background = (Brush)FindResource(_editIsActive ? "SuccessSurfaceBrush" : "DangerSurfaceBrush");
    }

    private void ClearEditor()
    {
        NameBox.Clear();
        ContactBox.Clear();
        PhoneBox.Clear();
        WhatsAppBox.Clear();
        EmailBox.Clear();
        TaxIdBox.Clear();
        AddressBox.Clear();
        NotesBox.Clear();
    }
}
