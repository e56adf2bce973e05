using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>
/// Returns page: finds a sale of the chosen period, returns part or all of it the way SalesView's
/// receipt card does, and shows the return totals and the latest returns.
/// </summary>
public partial class ReturnsView : UserControl
{
    private readonly ReturnsRepository _repository = new(DatabaseService.Instance);
    private readonly ProductCatalogService _catalog = ProductCatalogService.Instance;

    /// <summary>
    /// Holds a period button's Tag: "Today", "Week" or "Month".
    /// </summary>
    private string _period = "Today";
    private ReturnSaleInfo? _sale;
    private string _refundMethod = "Cash";

    public event EventHandler<string>? ToastRequested;

    public ReturnsView()
    {
        InitializeComponent();
        Loaded += ReturnsView_Loaded;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void ReturnsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so the handler is removed before it is added.
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        RefreshAll();
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e) => RefreshAll();

    private void RefreshAll()
    {
        var totals = _repository.GetTotals();
        TodayTotalText.Text = CurrencyService.Format(totals.TodayTotal);
        TodayCountText.Text = LocalizationService.Format("Dashboard.ReturnsCountHint", totals.TodayCount);
        AllTotalText.Text = CurrencyService.Format(totals.AllTotal);
        AllCountText.Text = LocalizationService.Format("Dashboard.ReturnsCountHint", totals.AllCount);
        RecentList.ItemsSource = _repository.GetRecent();
        ReloadSales();
    }

    private void ReloadSales()
    {
        // Periods count today as a day: "Week" starts six days back and "Month" 29, as the report
        // views do.
        var to = DateTime.Today;
        var from = _period switch
        {
            "Week" => to.AddDays(-6),
            "Month" => to.AddDays(-29),
            _ => to
        };
        SalesList.ItemsSource = _repository.GetSalesForReturn(from, to, SearchBox.Text);
        UpdatePeriodButtons();
    }

    private void Period_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string period })
        {
            _period = period;
            ReloadSales();
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (IsLoaded)
            ReloadSales();
    }

    private void UpdatePeriodButtons()
    {
        foreach (var button in new[] { TodayButton, WeekButton, MonthButton })
            Mark(button, Equals(button.Tag, _period));
    }

    /// <summary>Draws a period or refund choice as chosen or not, in the theme's colours.</summary>
    private void Mark(Button button, bool active)
    {
        button.Background = (Brush)FindResource(active ? "InfoSurfaceStrongBrush" : "SurfaceMutedBrush");
        button.BorderBrush = (Brush)FindResource(active ? "PrimaryBrush" : "InputBorderBrush");
    }

    private void SaleRow_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SaleListItem { CanReturn: true } item })
            OpenSale(item.SaleId);
    }

    private void OpenSale(long saleId)
    {
        var sale = _repository.FindSaleById(saleId);
        if (sale is null || !sale.CanReturn)
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get(sale is null ? "Returns.NotFound" : "Returns.NothingToReturn"));
            return;
        }

        // Handlers on the previous sale's lines are removed, so stale lines no longer move the
        // return total.
        if (_sale is not null)
        {
            foreach (var oldLine in _sale.Lines)
                oldLine.PropertyChanged -= Line_PropertyChanged;
        }

        _sale = sale;
        foreach (var line in sale.Lines)
            line.PropertyChanged += Line_PropertyChanged;

        DetailReceiptRun.Text = sale.ReceiptNumber;
        DetailInfoText.Text = string.Join("   •   ", sale.DateText, sale.CustomerText, sale.PaymentText, sale.TotalText);
        DetailLines.ItemsSource = sale.Lines;
        DebtHint.Visibility = sale.PaymentMethod == "Debt" ? Visibility.Visible : Visibility.Collapsed;
        // The refund goes back the way the sale was paid unless the cashier picks otherwise.
        _refundMethod = PaymentMethodService.IsCard(sale.PaymentMethod) ? "Card" : "Cash";
        UpdateRefundVisuals();
        UpdateReturnTotal();

        ChooseSaleText.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;
    }

    private void Line_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReturnLineItem.ReturnQuantity))
            UpdateReturnTotal();
    }

    private void Increase_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ReturnLineItem line })
            line.ReturnQuantity++;
    }

    private void Decrease_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ReturnLineItem line })
            line.ReturnQuantity--;
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ReturnLineItem line })
            line.ReturnQuantity = line.ReturnQuantity == line.MaxReturnable ? 0 : line.MaxReturnable;
    }

    private void RefundMethod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string method })
        {
            _refundMethod = method;
            UpdateRefundVisuals();
        }
    }

    private void UpdateRefundVisuals()
    {
        Mark(CashRefundButton, _refundMethod == "Cash");
        Mark(CardRefundButton, _refundMethod == "Card");
    }

    private void UpdateReturnTotal()
    {
        ReturnTotalText.Text = CurrencyService.Format(_sale?.Lines.Sum(x => x.LineTotal) ?? 0m);
        CompleteReturnButton.IsEnabled = _sale?.Lines.Any(x => x.ReturnQuantity > 0) == true;
    }

    private void CompleteReturn_Click(object sender, RoutedEventArgs e)
    {
        if (_sale is null)
            return;

        // The Return permission is checked at confirm time, as SalesView does.
        if (!SecurityService.IsAllowed("Return"))
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Security.AccessReturn"));
            return;
        }

        if (!_sale.Lines.Any(x => x.ReturnQuantity > 0))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Returns.SelectItems"));
            return;
        }

        try
        {
            var number = _repository.CreateReturn(_sale, _refundMethod, null);

            SoundService.PlaySuccess();
            ToastRequested?.Invoke(this, LocalizationService.Format("Returns.Completed", number));
            // Returned units are back in stock, so the till's catalogue is re-read.
            _catalog.Reload();
            CloseSale();
            RefreshAll();
        }
        catch (InvalidOperationException ex) when (ex.Message == "SHIFT_NOT_OPEN")
        {
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Sales.ShiftRequired"));
        }
        catch (Exception ex)
        {
            AppLog.Write("Returns.Complete", ex);
            SoundService.PlayError();
            ToastRequested?.Invoke(this, LocalizationService.Get("Returns.Error"));
        }
    }

    /// <summary>
    /// Empties the panel after a return; the fresh list shows what is left of the sale.
    /// </summary>
    private void CloseSale()
    {
        foreach (var line in _sale?.Lines ?? [])
            line.PropertyChanged -= Line_PropertyChanged;
        _sale = null;
        DetailPanel.Visibility = Visibility.Collapsed;
        ChooseSaleText.Visibility = Visibility.Visible;
    }
}
