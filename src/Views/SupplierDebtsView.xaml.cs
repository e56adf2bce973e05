/*
 * Lists suppliers with an open debt along with recent payments, and records a payment against one
 * supplier through a popup layer. OpenPayment_Click fills the popup and keeps the chosen row in
 * _selected, and SavePayment_Click checks the amount and passes it to the repository. After a
 * successful save, it closes the popup and reloads both lists and the total.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class SupplierDebtsView : UserControl
{
    private readonly SupplierDebtRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Set by OpenPayment_Click and cleared when the popup closes; SavePayment_Click does nothing
    /// while it is null.
    /// </summary>
    private SupplierDebtItem? _selected;
    public ObservableCollection<SupplierDebtItem> Debts { get; } = [];
    public ObservableCollection<SupplierPaymentItem> Payments { get; } = [];
    public event EventHandler<string>? ToastRequested;
    public SupplierDebtsView()
    {
        InitializeComponent(); DataContext = this;
        Loaded += (_, _) => Reload();
    }
    private void Reload()
    {
        Debts.Clear();
        // Rows of 0.005 or less are left out, so a debt of 0.004 is hidden while 0.006 stays in
        // the list.
        foreach (var row in _repository.GetDebts().Where(x => x.Debt > 0.005m)) Debts.Add(row);
        Payments.Clear();
        foreach (var row in _repository.GetRecentPayments(40)) Payments.Add(row);
        // The total is summed only over the listed rows, so the tiny debts left out above are not
        // counted.
        TotalDebtText.Text = CurrencyService.Format(Debts.Sum(x => x.Debt));
    }
    private void OpenPayment_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its SupplierDebtItem in Tag, which tells the handler which
        // supplier to pay.
        if (sender is not Button button || button.Tag is not SupplierDebtItem item) return;
        _selected = item;
        PaymentSupplierText.Text = item.SupplierName;
        PaymentDebtText.Text = LocalizationService.Format("Debts.CurrentDebt", item.DebtText);
        // The full debt is filled in with invariant formatting, so 125.5 shows as "125.50".
        PaymentAmountBox.Text = item.Debt.ToString("0.00", CultureInfo.InvariantCulture);
        PaymentNotesBox.Clear(); PaymentFromCashBox.IsChecked = false;
        PaymentLayer.Visibility = Visibility.Visible;
        PaymentAmountBox.Focus(); PaymentAmountBox.SelectAll();
    }
    private void ClosePayment_Click(object sender, RoutedEventArgs e) { PaymentLayer.Visibility = Visibility.Collapsed; _selected = null; }
    private void SavePayment_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // Commas become dots so "12,50" parses as 12.50, but "1,234.50" becomes "1.234.50" and
        // fails; zero or negative amounts are refused too.
        if (!decimal.TryParse((PaymentAmountBox.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        { ToastRequested?.Invoke(this, LocalizationService.Get("Debts.InvalidAmount")); return; }
        // The repository reports these two cases by exception message, and the popup then stays
        // open with _selected kept so the amount can be corrected; other exceptions are not caught
        // here.
        try { _repository.AddPayment(_selected.SupplierId, amount, PaymentNotesBox.Text, PaymentFromCashBox.IsChecked == true); }
        catch (InvalidOperationException ex) when (ex.Message == "SHIFT_NOT_OPEN") { ToastRequested?.Invoke(this, LocalizationService.Get("Sales.ShiftRequired")); return; }
        catch (InvalidOperationException ex) when (ex.Message == "PAYMENT_EXCEEDS_DEBT") { ToastRequested?.Invoke(this, LocalizationService.Get("Debts.ExceedsDebt")); return; }
        PaymentLayer.Visibility = Visibility.Collapsed; _selected = null; Reload();
        ToastRequested?.Invoke(this, LocalizationService.Get("Debts.PaymentSaved"));
    }
}
