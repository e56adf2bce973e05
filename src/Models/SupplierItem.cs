/*
 * Models one supplier for data binding. Contact fields and the active flag are set in the
 * constructor and later replaced as a whole through Update, while stock totals arrive separately
 * through SetStock. Each mutator raises PropertyChanged for every field it writes and for the
 * derived text properties built from them, because those computed getters raise no notification of
 * their own. RefreshLocalization re-raises the texts built from localized strings, so bound views
 * re-read them after a language change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class SupplierItem : INotifyPropertyChanged
{
    public int Id { get; }
    public string Name { get; private set; }
    public string ContactPerson { get; private set; }
    public string Phone { get; private set; }
    public string WhatsApp { get; private set; }
    public string Email { get; private set; }
    public string TaxId { get; private set; }
    public string Address { get; private set; }
    public string Notes { get; private set; }
    public bool IsActive { get; private set; }
    public string StatusText => LocalizationService.Get(IsActive ? "Suppliers.StatusActive" : "Suppliers.StatusInactive");
    public int StockProducts { get; private set; }
    public int StockUnits { get; private set; }
    public decimal StockCost { get; private set; }
    public string StockCostText => CurrencyService.Format(StockCost);
    /// <summary>
    /// Fills the localized format with units as argument 0 and products as argument 1. For example,
    /// 12 units over 3 products passes 12, then 3.
    /// </summary>
    public string StockDetailText => string.Format(LocalizationService.Get("Suppliers.StockDetail"), StockUnits, StockProducts);

    /// <summary>
    /// Stores the totals as given, without checks. The extra notifications for StockCostText and
    /// StockDetailText keep bound views showing the derived strings in step.
    /// </summary>
    public void SetStock(int products, int units, decimal cost)
    {
        StockProducts = products;
        StockUnits = units;
        StockCost = cost;
        OnPropertyChanged(nameof(StockProducts));
        OnPropertyChanged(nameof(StockUnits));
        OnPropertyChanged(nameof(StockCost));
        OnPropertyChanged(nameof(StockCostText));
        OnPropertyChanged(nameof(StockDetailText));
    }

    public SupplierItem(int id, string name, string contactPerson, string phone, string whatsApp, string email, string taxId, string address, string notes, bool isActive)
    {
        Id = id;
        Name = name;
        ContactPerson = contactPerson;
        Phone = phone;
        WhatsApp = whatsApp;
        Email = email;
        TaxId = taxId;
        Address = address;
        Notes = notes;
        IsActive = isActive;
    }

    /// <summary>
    /// Id stays fixed and every other field is overwritten, so callers must pass the current values
    /// for fields they are not changing.
    /// </summary>
    internal void Update(string name, string contactPerson, string phone, string whatsApp, string email, string taxId, string address, string notes, bool isActive)
    {
        Name = name;
        ContactPerson = contactPerson;
        Phone = phone;
        WhatsApp = whatsApp;
        Email = email;
        TaxId = taxId;
        Address = address;
        Notes = notes;
        IsActive = isActive;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(ContactPerson));
        OnPropertyChanged(nameof(Phone));
        OnPropertyChanged(nameof(WhatsApp));
        OnPropertyChanged(nameof(Email));
        OnPropertyChanged(nameof(TaxId));
        OnPropertyChanged(nameof(Address));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// StockCostText is not re-raised here, so changes in currency formatting are not pushed by
    /// this call.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StockDetailText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
