/*
 * Runs a cash-register shift screen. It shows whether a shift is open, the expected cash and
 * per-card balances, the open shift's movements and recent shifts, and one shared dialog that
 * handles opening, closing, deposits, withdrawals and expenses. Reload pulls every displayed value
 * from the repository; it runs on load and after each successful confirm. OpenDialog records the
 * mode in _dialogMode and sets which inputs are visible, and ConfirmDialog_Click dispatches on
 * that stored mode. The insufficient-funds check and the confirm path share the selected payment
 * method and the open-shift snapshot, which is refetched before amounts are compared with expected
 * cash.
 */
using System.Globalization;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneZa.Views;

public partial class CashShiftView : UserControl
{
    private readonly CashShiftRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// Null when no shift is open; refreshed by Reload, by OpenDialog in Close mode and inside
    /// ConfirmDialog_Click.
    /// </summary>
    private CashShiftSummary? _openShift;
    /// <summary>
    /// Holds the mode last passed to OpenDialog; ConfirmDialog_Click and ExceedsAvailableCash read
    /// it after the dialog is shown.
    /// </summary>
    private string _dialogMode = string.Empty;
    /// <summary>
    /// Either "Cash" or "Card1".."Card3"; BuildPaymentMethodButtons resets it to "Cash" each time
    /// it runs.
    /// </summary>
    private string _selectedPaymentMethod = "Cash";

    /// <summary>
    /// Carries localized messages to the host; this view only raises it.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    public CashShiftView()
    {
        InitializeComponent();
        // Loaded can fire again when the control re-enters the visual tree, so the data is
        // refreshed each time the view is shown.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        _openShift = _repository.GetOpenShift();
        // Recent shifts are fetched whether or not a shift is open.
        RecentShifts.ItemsSource = _repository.GetRecent(12);
        if (_openShift is null)
        {
            ShiftTitle.Text = LocalizationService.Get("CashShift.ClosedTitle");
            ShiftSubtitle.Text = LocalizationService.Get("CashShift.ClosedHint");
            MainShiftButton.Content = LocalizationService.Get("CashShift.Open");
            // Without a shift the tiles still appear with zero values, so the layout matches the
            // open state.
            BalanceTiles.ItemsSource = BuildBalanceTiles(null);
            MovementList.ItemsSource = null;
        }
        else
        {
            ShiftTitle.Text = $"{LocalizationService.Get("CashShift.OpenTitle")} · {_openShift.ShiftNumber}";
            ShiftSubtitle.Text = LocalizationService.Format("CashShift.OpenedAt", _openShift.OpenedText);
            MainShiftButton.Content = LocalizationService.Get("CashShift.Close");
            BalanceTiles.ItemsSource = BuildBalanceTiles(_openShift);
            MovementList.ItemsSource = _repository.GetMovements(_openShift.Id);
        }
    }

    /// <summary>
    /// The cash tile always comes first, followed by one tile per enabled card slot. For example,
    /// with only Card2 enabled the list is cash, then Card2's configured name.
    /// </summary>
    private List<BalanceTile> BuildBalanceTiles(CashShiftSummary? shift)
    {
        var tiles = new List<BalanceTile> { new(LocalizationService.Get("Sales.Cash"), CurrencyService.Format(shift?.ExpectedCash ?? 0)) };
        for (var i = 1; i <= 3; i++)
        {
            var method = $"Card{i}";
            if (!PaymentMethodService.IsEnabled(method))
                continue;
            // Each card balance is a separate repository query; zero is used when there is no
            // shift.
            var balance = shift != null ? _repository.GetCardBalance(shift.Id, method) : 0;
            tiles.Add(new BalanceTile(PaymentMethodService.GetCardName(i), CurrencyService.Format(balance)));
        }
        return tiles;
    }

    private void MainShiftButton_Click(object sender, RoutedEventArgs e)
    {
        if (_openShift is null)
            OpenDialog("Open");
        else
            OpenDialog("Close");
    }

    private void OpenMovement_Click(object sender, RoutedEventArgs e)
    {
        if (_openShift is null)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("CashShift.OpenFirst"));
            return;
        }

        // Movement buttons carry their mode in Tag; a sender without a string Tag does nothing.
        if (sender is Button { Tag: string mode })
            OpenDialog(mode);
    }

    /// <summary>
    /// Rebuilt on every dialog opening so the buttons follow the currently enabled cards.
    /// </summary>
    private void BuildPaymentMethodButtons()
    {
        PaymentMethodPanel.Children.Clear();
        AddPaymentMethodBtn("Cash", LocalizationService.Get("Sales.Cash"));
        for (var i = 1; i <= 3; i++)
        {
            var method = $"Card{i}";
            if (!PaymentMethodService.IsEnabled(method)) continue;
            AddPaymentMethodBtn(method, PaymentMethodService.GetCardName(i));
        }
        _selectedPaymentMethod = "Cash";
        UpdatePaymentMethodVisuals();
    }

    private void AddPaymentMethodBtn(string method, string label)
    {
        var btn = new Button
        {
            Content = label,
            Height = 40,
            MinWidth = 90,
            Margin = new Thickness(0, 0, 8, 0),
            Tag = method,
            Style = (Style)FindResource("HyperButton")
        };
        btn.Click += PaymentMethod_Click;
        PaymentMethodPanel.Children.Add(btn);
    }

    private void PaymentMethod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string method })
        {
            _selectedPaymentMethod = method;
            UpdatePaymentMethodVisuals();
            UpdateInsufficientFundsWarning();
        }
    }

    private void UpdatePaymentMethodVisuals()
    {
        if (PaymentMethodPanel == null) return;
        var activeBg = (Brush)FindResource("InfoSurfaceBrush");
        var inactiveBg = (Brush)FindResource("ControlSurfaceBrush");
        var activeFg = (Brush)FindResource("PrimaryBrush");
        var inactiveFg = (Brush)FindResource("MutedBrush");

        // The foreach cast assumes every child is a Button, which holds because only
        // AddPaymentMethodBtn adds children.
        foreach (Button btn in PaymentMethodPanel.Children)
        {
            var isActive = (btn.Tag as string) == _selectedPaymentMethod;
            btn.Background = isActive ? activeBg : inactiveBg;
            btn.Foreground = isActive ? activeFg : inactiveFg;
        }
    }

    private void OpenDialog(string mode)
    {
        _dialogMode = mode;
        AmountBox.Clear();
        NotesBox.Clear();
        InsufficientFundsWarning.Visibility = Visibility.Collapsed;
        // Open and Close take only an amount, so the notes field is hidden for them.
        NotesLabel.Visibility = mode is "Open" or "Close" ? Visibility.Collapsed : Visibility.Visible;
        NotesBox.Visibility = mode is "Open" or "Close" ? Visibility.Collapsed : Visibility.Visible;
        var showCategory = mode is "Withdrawal" or "Expense";
        CategoryLabel.Visibility = showCategory ? Visibility.Visible : Visibility.Collapsed;
        CategoryCombo.Visibility = showCategory ? Visibility.Visible : Visibility.Collapsed;
        if (showCategory)
        {
            // Options pair each category code with its localized label, and the first one is
            // preselected.
            CategoryCombo.ItemsSource = CashMovementCategories.Codes
                .Select(c => new CategoryOption(c, LocalizationService.Get($"CashShift.Category.{c}"))).ToList();
            CategoryCombo.SelectedIndex = 0;
        }

        var showPaymentMethods = mode is "Deposit" or "Withdrawal" or "Expense";
        PaymentMethodLabel.Visibility = showPaymentMethods ? Visibility.Visible : Visibility.Collapsed;
        PaymentMethodPanel.Visibility = showPaymentMethods ? Visibility.Visible : Visibility.Collapsed;
        if (showPaymentMethods)
        {
            BuildPaymentMethodButtons();
        }

        // Prefills the opening cash with the last closed balance when it is positive. Invariant
        // "0.##" turns 150.50 into "150.5" and 150 into "150", text that ParseDecimal reads back.
        if (mode == "Open")
        {
            var lastBalance = _repository.GetLastClosedBalance();
            if (lastBalance > 0)
                AmountBox.Text = lastBalance.ToString("0.##", CultureInfo.InvariantCulture);
        }

        if (mode == "Close" && _openShift != null)
        {
            // Refetched so the counted-cash prefill reflects movements added since the last
            // Reload.
            _openShift = _repository.GetOpenShift();
            if (_openShift != null && _openShift.ExpectedCash > 0)
                AmountBox.Text = _openShift.ExpectedCash.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // Any mode not listed falls through to the Expense title.
        DialogTitle.Text = LocalizationService.Get(mode switch
        {
            "Open" => "CashShift.OpenDialog",
            "Close" => "CashShift.CloseDialog",
            "Deposit" => "CashShift.Deposit",
            "Withdrawal" => "CashShift.Withdrawal",
            _ => "CashShift.Expense"
        });
        AmountLabel.Text = LocalizationService.Get(mode == "Close" ? "CashShift.CountedCash" : mode == "Open" ? "CashShift.OpeningCash" : "CashShift.Amount");
        DialogLayer.Visibility = Visibility.Visible;
        AmountBox.Focus();
    }

    private void CloseDialog_Click(object sender, RoutedEventArgs e) => DialogLayer.Visibility = Visibility.Collapsed;

    private void AmountBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateInsufficientFundsWarning();

    /// <summary>
    /// Only cash withdrawals and expenses are checked against expected cash. With 100 expected, a
    /// 120 cash withdrawal returns true, while the same amount on Card1, or any deposit, returns
    /// false.
    /// </summary>
    private bool ExceedsAvailableCash(decimal amount) =>
        _dialogMode is "Withdrawal" or "Expense" &&
        _selectedPaymentMethod == "Cash" &&
        _openShift != null &&
        amount > _openShift.ExpectedCash;

    private void UpdateInsufficientFundsWarning()
    {
        // Empty or unparseable text yields 0, which always hides the warning.
        var amount = ParseDecimal(AmountBox.Text);
        if (amount > 0 && ExceedsAvailableCash(amount))
        {
            InsufficientFundsText.Text = LocalizationService.Format("CashShift.InsufficientFunds", _openShift!.ExpectedCashText);
            InsufficientFundsWarning.Visibility = Visibility.Visible;
        }
        else
        {
            InsufficientFundsWarning.Visibility = Visibility.Collapsed;
        }
    }

    private void ConfirmDialog_Click(object sender, RoutedEventArgs e)
    {
        // The amount is parsed once and used by every branch.
        var amount = ParseDecimal(AmountBox.Text);
        try
        {
            switch (_dialogMode)
            {
                case "Open":
                    // Negative input is clamped to 0 for opening and closing.
                    _repository.Open(Math.Max(0, amount));
                    ToastRequested?.Invoke(this, LocalizationService.Get("CashShift.Opened"));
                    break;
                // If no shift is open, Close falls to the default branch, which returns at its
                // first check.
                case "Close" when _openShift is not null:
                    _repository.Close(_openShift.Id, Math.Max(0, amount));
                    ToastRequested?.Invoke(this, LocalizationService.Get("CashShift.Closed"));
                    break;
                default:
                    if (_openShift is null) return;
                    if (amount <= 0)
                    {
                        ToastRequested?.Invoke(this, LocalizationService.Get("CashShift.AmountRequired"));
                        return;
                    }
                    // Refetched so the funds check uses the latest expected cash rather than the
                    // snapshot taken when the dialog opened.
                    _openShift = _repository.GetOpenShift();
                    if (_openShift is null) return;
                    if (ExceedsAvailableCash(amount))
                    {
                        UpdateInsufficientFundsWarning();
                        ToastRequested?.Invoke(this, LocalizationService.Format("CashShift.InsufficientFunds", _openShift.ExpectedCashText));
                        return;
                    }
                    // Deposits never send a category.
                    var category = _dialogMode is "Withdrawal" or "Expense" ? CategoryCombo.SelectedValue as string : null;
                    _repository.AddMovement(_openShift.Id, _dialogMode, amount, NotesBox.Text, category, _selectedPaymentMethod);
                    ToastRequested?.Invoke(this, LocalizationService.Get("CashShift.OperationSaved"));
                    break;
            }
            // Only reached on success; the early returns leave the dialog open with its input
            // intact.
            DialogLayer.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (InvalidOperationException ex) when (ex.Message == "SHIFT_ALREADY_OPEN")
        {
            // The repository reports this condition through the exception message, so the filter
            // matches the exact text.
            ToastRequested?.Invoke(this, LocalizationService.Get("CashShift.AlreadyOpen"));
        }
        catch (InvalidOperationException ex) when (ex.Message == "INSUFFICIENT_FUNDS")
        {
            // Refetched because expected cash may have changed; if the shift is gone, the message
            // shows a formatted zero.
            _openShift = _repository.GetOpenShift();
            var cashText = _openShift?.ExpectedCashText ?? CurrencyService.Format(0);
            ToastRequested?.Invoke(this, LocalizationService.Format("CashShift.InsufficientFunds", cashText));
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the dialog stays open.
            AppLog.Write("CashShift", ex);
            ToastRequested?.Invoke(this, LocalizationService.Get("CashShift.Error"));
        }
    }

    /// <summary>
    /// Commas become dots before invariant parsing, so "1,5" gives 1.5 and " 12.30 " gives 12.30;
    /// null, empty or failed input gives 0.
    /// </summary>
    private static decimal ParseDecimal(string? value) => decimal.TryParse((value ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : 0;

    /// <summary>
    /// Display-only pair bound to the balance tiles.
    /// </summary>
    private sealed record BalanceTile(string Label, string ValueText);
    private sealed record CategoryOption(string Code, string Display)
    {
        /// <summary>
        /// Overridden so the combo box shows the localized label instead of the record's default
        /// text.
        /// </summary>
        public override string ToString() => Display;
    }
}
