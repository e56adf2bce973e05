/*
 * Code-behind for a customer list screen with three overlay panels: the customer editor, a debt
 * payment panel and a delete confirmation. Reload queries customers with the search text, then
 * refreshes the list and the totals. Each overlay opens when its layer is made visible and closes
 * when the layer is collapsed. The editor and the payment panel share _editing and _originalDebt,
 * so a payment made while the editor is open updates what a later save compares against. Outcomes
 * are reported as localized messages through ToastRequested.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneZa.Views;

public partial class CustomersView : UserControl
{
    /// <summary>
    /// Customer shown in the editor: a fresh CustomerItem with Id 0 when adding, or the list item
    /// itself when editing, so saving writes into that same object.
    /// </summary>
    private CustomerItem? _editing;
    private CustomerItem? _deletingCustomer;
    /// <summary>
    /// Debt at the time the editor opened, or after the last payment; a changed debt needs
    /// permission and this value is also passed to the repository on save.
    /// </summary>
    private decimal _originalDebt;
    private readonly CustomerRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Holds "Retail" or "Wholesale"; SetPriceMode_Click maps every other tag to "Retail".
    /// </summary>
    private string _editingPriceMode = "Retail";
    /// <summary>
    /// Code of the chosen payment method, "Cash" or "Card1" to "Card3"; reset to "Cash" each time
    /// the payment panel opens.
    /// </summary>
    private string _debtMethod = "Cash";
    private readonly CustomerDebtRepository _debtRepository = new(DatabaseService.Instance);
    /// <summary>
    /// Raised with an already localized message; whoever hosts the view decides how to show it.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    public CustomersView()
    {
        InitializeComponent();
        // The list is read on Loaded, so it is read again each time the control is loaded.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        // Both totals are summed over the returned, search-filtered list, so they describe only
        // the customers shown.
        var customers = _repository.GetAll(SearchBox?.Text, true);
        CustomersList.ItemsSource = customers;
        TotalCustomersText.Text = customers.Count.ToString(CultureInfo.CurrentCulture);
        TotalSpentText.Text = CurrencyService.Format(customers.Sum(static x => x.TotalSpent));
        TotalDebtText.Text = CurrencyService.Format(customers.Sum(static x => x.Debt));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every text change runs a new repository query through Reload.
        SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        Reload();
    }

    private void AddCustomer_Click(object sender, RoutedEventArgs e)
    {
        _editing = new CustomerItem();
        FillEditor(_editing, false);
    }

    private void EditCustomer_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their CustomerItem in Tag; a click from any other sender is ignored.
        if (sender is not Button { Tag: CustomerItem customer }) return;
        _editing = customer;
        FillEditor(customer, true);
    }

    private void InfoCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CustomerItem customer }) return;
        // ShowDialog blocks until the window closes, and the list is not reloaded afterwards.
        var window = new CustomerInfoWindow(customer) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void FillEditor(CustomerItem customer, bool edit)
    {
        // A resource reference is used instead of a fixed string, so the title follows later
        // changes to the resource.
        EditorTitle.SetResourceReference(TextBlock.TextProperty, edit ? "Customers.EditTitle" : "Customers.NewTitle");
        NameBox.Text = customer.Name;
        PhoneBox.Text = customer.Phone;
        WhatsAppBox.Text = customer.WhatsApp;
        EmailBox.Text = customer.Email;
        // Shown in the current culture, while ParseDecimal turns a comma into a dot before
        // parsing, so "12,5" round-trips as 12.5.
        DiscountBox.Text = customer.DiscountPercent.ToString("0.##", CultureInfo.CurrentCulture);
        BonusBox.Text = customer.BonusPoints.ToString(CultureInfo.CurrentCulture);
        DebtBox.Text = customer.Debt.ToString("0.00", CultureInfo.CurrentCulture);
        _originalDebt = customer.Debt;
        // Only stored customers can take payments; OpenDebtPayment_Click checks the Id again.
        DebtPaymentButton.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        NotesBox.Text = customer.Notes;
        _editingPriceMode = customer.UsesWholesalePrice ? "Wholesale" : "Retail";
        UpdatePriceModeVisuals();
        if (edit && customer.PurchaseCount > 0)
        {
            EditorPurchaseSummaryText.Text = LocalizationService.Format("Customers.PurchaseSummary", customer.PurchaseCount, customer.TotalSpentText);
            EditorPurchaseSummaryPanel.Visibility = Visibility.Visible;
        }
        else
        {
            EditorPurchaseSummaryPanel.Visibility = Visibility.Collapsed;
        }

        HistoryPanel.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        // Up to 20 past purchases, and only for an existing customer.
        HistoryList.ItemsSource = edit ? _repository.GetPurchaseHistory(customer.Id, 20) : null;
        EditorLayer.Visibility = Visibility.Visible;
        NameBox.Focus();
    }

    private void CloseEditor_Click(object sender, RoutedEventArgs e)
    {
        EditorLayer.Visibility = Visibility.Collapsed;
    }

    private void SaveCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Customers.NameRequired"));
            return;
        }

        // An unparsable or negative debt becomes 0, for example "-5" gives 0.
        var newDebt = Math.Max(0, ParseDecimal(DebtBox.Text));
        // The permission check applies only to stored customers whose debt differs from the
        // opening value, for example 100 changed to 80. A new customer may start with any debt.
        if (_editing.Id != 0 && newDebt != _originalDebt && !SecurityService.IsAllowed("DebtChange"))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Security.AccessDebtChange"));
            return;
        }

        // The fields are written before Save runs, which for an edit changes the list item even if
        // the save then fails.
        _editing.Name = NameBox.Text.Trim();
        _editing.Phone = PhoneBox.Text.Trim();
        _editing.WhatsApp = WhatsAppBox.Text.Trim();
        _editing.Email = EmailBox.Text.Trim();
        _editing.Notes = NotesBox.Text.Trim();
        _editing.DiscountPercent = ParseDecimal(DiscountBox.Text);
        _editing.BonusPoints = Math.Max(0, ParseInt(BonusBox.Text));
        _editing.Debt = newDebt;
        _editing.PriceMode = _editingPriceMode;
        try
        {
            // Save receives the old debt alongside the item and returns the Id, which is the newly
            // assigned one for a new customer.
            _editing.Id = _repository.Save(_editing, _originalDebt);
            EditorLayer.Visibility = Visibility.Collapsed;
            Reload();
            ToastRequested?.Invoke(this, LocalizationService.Get("Customers.Saved"));
        }
        catch (Exception ex)
        {
            AppLog.Write("Customers.Save", ex);
            // The edited item was changed before the save; the list is read again so it shows
            // what is stored.
            Reload();
            ToastRequested?.Invoke(this, LocalizationService.Get("Customers.SaveError"));
        }
    }


    private void OpenDebtPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null || _editing.Id == 0) return;
        // The debt is read fresh from the debt repository, so an unsaved value typed into DebtBox
        // plays no part here.
        var debt = _debtRepository.GetDebt(_editing.Id);
        if (debt <= 0)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("CustomerDebt.NoDebt"));
            return;
        }
        DebtPaymentCustomerText.Text = _editing.Name;
        DebtPaymentDebtText.Text = LocalizationService.Format("Debts.CurrentDebt", CurrencyService.Format(debt));
        // Invariant "0.00" so ParseDecimal reads it back exactly, for example 250.5 becomes
        // "250.50".
        DebtPaymentAmountBox.Text = debt.ToString("0.00", CultureInfo.InvariantCulture);
        DebtPaymentNotesBox.Clear();
        _debtMethod = "Cash";
        // Rebuilt on every opening, so card methods that were enabled or disabled since last time
        // are picked up.
        BuildDebtMethodButtons();
        DebtHistoryList.ItemsSource = _debtRepository.GetHistory(_editing.Id, 30);
        DebtPaymentLayer.Visibility = Visibility.Visible;
        DebtPaymentAmountBox.Focus();
        DebtPaymentAmountBox.SelectAll();
    }

    private void CloseDebtPayment_Click(object sender, RoutedEventArgs e)
    {
        DebtPaymentLayer.Visibility = Visibility.Collapsed;
    }

    private void BuildDebtMethodButtons()
    {
        DebtMethodPanel.Children.Clear();
        AddDebtMethodButton("Cash", LocalizationService.Get("Sales.Cash"));
        // "Cash" always comes first, followed by each of Card1 to Card3 that PaymentMethodService
        // reports as enabled.
        for (var index = 1; index <= 3; index++)
        {
            var code = $"Card{index}";
            if (PaymentMethodService.IsEnabled(code))
                AddDebtMethodButton(code, PaymentMethodService.GetCardName(index));
        }
        UpdateDebtMethodVisuals();
    }

    private void AddDebtMethodButton(string method, string label)
    {
        // Tag holds the method code that DebtMethod_Click and UpdateDebtMethodVisuals compare with
        // _debtMethod.
        var button = new Button
        {
            Content = label,
            Height = 44,
            MinWidth = 104,
            Margin = new Thickness(0,0,10,10),
            Padding = new Thickness(14,0,14,0),
            Tag = method,
            Style = (Style)FindResource("HyperButton")
        };
        button.Click += DebtMethod_Click;
        DebtMethodPanel.Children.Add(button);
    }

    private void DebtMethod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string method })
        {
            _debtMethod = method;
            UpdateDebtMethodVisuals();
        }
    }

    private void UpdateDebtMethodVisuals()
    {
        var selected = (Brush)FindResource("PrimaryGradientBrush");
        var normal = (Brush)FindResource("ControlSurfaceBrush");
        var ink = (Brush)FindResource("InkBrush");
        // The button whose code equals _debtMethod gets the gradient and white text; all others
        // get the surface brush and ink.
        foreach (var child in DebtMethodPanel.Children)
        {
            if (child is not Button button || button.Tag is not string method) continue;
            var active = method == _debtMethod;
            button.Background = active ? selected : normal;
            button.Foreground = active ? Brushes.White : ink;
        }
    }

    private void SaveDebtPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null || _editing.Id == 0) return;
        var amount = ParseDecimal(DebtPaymentAmountBox.Text);
        // Zero, negative and unparsable amounts are all rejected here, since ParseDecimal returns
        // 0 on failure.
        if (amount <= 0)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Debts.InvalidAmount"));
            return;
        }
        try
        {
            // The repository reports rule breaks as InvalidOperationException with a code message.
            // Each code is matched exactly and turned into its own toast.
            _debtRepository.AddPayment(_editing.Id, amount, _debtMethod, DebtPaymentNotesBox.Text);
        }
        catch (InvalidOperationException ex) when (ex.Message == "PAYMENT_EXCEEDS_DEBT")
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Debts.ExceedsDebt"));
            return;
        }
        catch (InvalidOperationException ex) when (ex.Message == "SHIFT_NOT_OPEN")
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.ShiftRequired"));
            return;
        }
        catch (Exception ex)
        {
            AppLog.Write("Customers.DebtPayment", ex);
            ToastRequested?.Invoke(this, LocalizationService.Get("Customers.SaveError"));
            return;
        }

        // Both _editing.Debt and _originalDebt take the new debt, so a later editor save does not
        // see a change that needs permission. For example, a debt of 100 with a payment of 40
        // leaves 60 in both fields and in DebtBox.
        var debt = _debtRepository.GetDebt(_editing.Id);
        _editing.Debt = debt;
        _originalDebt = debt;
        DebtBox.Text = debt.ToString("0.00", CultureInfo.CurrentCulture);
        DebtPaymentLayer.Visibility = Visibility.Collapsed;
        Reload();
        ToastRequested?.Invoke(this, LocalizationService.Get("Debts.PaymentSaved"));
    }

    private void SetPriceMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string mode })
        {
            _editingPriceMode = mode == "Wholesale" ? "Wholesale" : "Retail";
            UpdatePriceModeVisuals();
        }
    }

    private void UpdatePriceModeVisuals()
    {
        // Does nothing while either button does not exist yet.
        if (RetailPriceButton is null || WholesalePriceButton is null) return;
        var selected = (Brush)FindResource("PrimaryGradientBrush");
        var normal = (Brush)FindResource("ControlSurfaceBrush");
        var ink = (Brush)FindResource("InkBrush");
        RetailPriceButton.Background = _editingPriceMode == "Retail" ? selected : normal;
        RetailPriceButton.Foreground = _editingPriceMode == "Retail" ? Brushes.White : ink;
        WholesalePriceButton.Background = _editingPriceMode == "Wholesale" ? selected : normal;
        WholesalePriceButton.Foreground = _editingPriceMode == "Wholesale" ? Brushes.White : ink;
    }


    private void DeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CustomerItem customer }) return;
        _deletingCustomer = customer;
        CustomerDeleteNameText.Text = customer.Name;
        // The word the user must type is itself localized and is inserted into the label text.
        CustomerDeleteConfirmLabel.Text = LocalizationService.Format("Customers.DeleteConfirmLabel", LocalizationService.Get("Customers.DeleteConfirmWord"));
        CustomerDeleteConfirmBox.Clear();
        ConfirmDeleteCustomerButton.IsEnabled = false;
        CustomerDeleteLayer.Visibility = Visibility.Visible;
        CustomerDeleteConfirmBox.Focus();
    }

    private void CustomerDeleteConfirmBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var confirmation = LocalizationService.Get("Customers.DeleteConfirmWord");
        // Compared ignoring case in the current culture but without trimming, so a trailing space
        // keeps the button disabled.
        ConfirmDeleteCustomerButton.IsEnabled = CustomerDeleteConfirmBox.Text.Equals(confirmation, StringComparison.CurrentCultureIgnoreCase);
    }

    private void ConfirmDeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (_deletingCustomer is null) return;
        // Deletes by Id, using the customer stored when the confirmation panel opened.
        _repository.Delete(_deletingCustomer.Id);
        CustomerDeleteLayer.Visibility = Visibility.Collapsed;
        Reload();
        ToastRequested?.Invoke(this, LocalizationService.Get("Customers.Deleted"));
    }

    private void CancelDeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        CustomerDeleteLayer.Visibility = Visibility.Collapsed;
    }

    private static decimal ParseDecimal(string? value)
    {
        // Commas become dots before an invariant parse, so "1,5" gives 1.5. "1.234,5" becomes
        // "1.234.5", which fails and yields 0.
        return decimal.TryParse((value ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : 0;
    }

    private static int ParseInt(string? value)
    {
        // Parsed in the current culture with no comma replacement; failure gives 0, and the caller
        // clamps negative values to 0.
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, CultureInfo.CurrentCulture, out var result) ? result : 0;
    }
}
