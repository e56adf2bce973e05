/*
 * Shows one supplier's contact details, stock figures, receipt totals and purchase journal in a
 * dialog. All figures are read in LoadData once the window has loaded. LoadData runs again
 * whenever a cost edit is confirmed, so the journal and totals show the saved change.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>Supplier details with purchase journal and cost editing.</summary>
public partial class SupplierInfoWindow : Window
{
    private readonly SupplierItem _supplier;
    private const string Dash = "—";

    public SupplierInfoWindow(SupplierItem supplier)
    {
        InitializeComponent();
        _supplier = supplier;
        // Data is read only after the window has loaded, so the named text fields already exist
        // when they are filled.
        Loaded += (_, _) => LoadData();
    }

    private void LoadData()
    {
        NameText.Text = _supplier.Name;
        StatusText.Text = _supplier.StatusText;
        ContactText.Text = OrDash(_supplier.ContactPerson);
        PhoneText.Text = OrDash(_supplier.Phone);
        WhatsAppText.Text = OrDash(_supplier.WhatsApp);
        EmailText.Text = OrDash(_supplier.Email);
        AddressText.Text = OrDash(_supplier.Address);
        TaxIdText.Text = OrDash(_supplier.TaxId);

        StockUnitsText.Text = _supplier.StockUnits.ToString();
        StockCostText.Text = _supplier.StockCostText;

        var repo = new SupplierRepository(DatabaseService.Instance);
        (int receiptCount, decimal receivedTotal) = repo.GetReceiptTotals(_supplier.Id);
        ReceiptsText.Text = receiptCount.ToString();
        ReceivedTotalText.Text = CurrencyService.Format(receivedTotal);

        // The journal summary below sums only the rows returned by this call, so the row count and
        // totals describe this list and nothing beyond it.
        var journal = new PurchaseRepository(DatabaseService.Instance).GetSupplierJournal(_supplier.Id, 5000);
        HistoryList.ItemsSource = journal;
        EmptyText.Visibility = journal.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        SummaryRowsText.Text = journal.Count.ToString();
        // Each line adds cost times quantity: a line with UnitCost 2.50 and Quantity 4 adds 10.00.
        // An empty journal gives a total of 0.
        SummaryCostText.Text = CurrencyService.Format(journal.Sum(x => x.UnitCost * x.Quantity));
        SummaryRetailText.Text = CurrencyService.Format(journal.Sum(x => x.RetailPrice * x.Quantity));
    }

    /// <summary>
    /// A null, empty or whitespace-only value shows as the em dash, so missing details never leave
    /// a blank field.
    /// </summary>
    private static string OrDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Dash : value;

    private void EditCost_Click(object sender, RoutedEventArgs e)
    {
        // Only a button whose Tag holds a journal line opens the editor. Any other sender is
        // ignored.
        if (sender is not Button { Tag: PurchaseJournalLine line })
            return;

        var window = new PurchaseCostEditWindow(line)
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool, and only an explicit true triggers a reload.
        // Cancelling or closing the editor leaves the window as it is.
        if (window.ShowDialog() == true)
            LoadData();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
