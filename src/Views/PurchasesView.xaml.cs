/*
 * Builds and posts a purchase receipt. The user searches the shared product catalog to fill a list
 * of lines, picks an active supplier and a warehouse, and chooses a payment mode, then the
 * purchase repository records the receipt. The control is its own DataContext, so XAML binds
 * straight to its observable collections. Lines added here get a PropertyChanged handler that
 * recomputes the totals. After a successful post the catalog is reloaded and the form resets to a
 * blank paid receipt. All user messages go to the host through ToastRequested.
 */
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaneZa.Views
{
    public partial class PurchasesView : UserControl
    {
        private readonly SupplierRepository _supplierRepository = new(DatabaseService.Instance);
        private readonly PurchaseRepository _purchaseRepository = new(DatabaseService.Instance);
        private readonly ProductCatalogService _catalog = ProductCatalogService.Instance;
        private readonly WarehouseRepository _warehouseRepository = new(DatabaseService.Instance);

        public ObservableCollection<ProductItem> ProductResults { get; } = new();
        public ObservableCollection<SupplierItem> SupplierResults { get; } = new();
        public ObservableCollection<PurchaseLineItem> Lines { get; } = new();
        private SupplierItem? _selectedSupplier;
        /// <summary>
        /// Holds the active suppliers from the last reload; SupplierResults is the filtered view of
        /// this list, rebuilt by ApplySupplierFilter.
        /// </summary>
        private System.Collections.Generic.List<SupplierItem> _suppliers = new();
        private System.Collections.Generic.List<WarehouseItem> _warehouses = new();
        /// <summary>
        /// Starts at the default warehouse id. ReloadWarehouses keeps it if it is still listed,
        /// otherwise it falls back to the warehouse flagged IsDefault, then to the first one.
        /// </summary>
        private long _selectedWarehouseId = DatabaseService.DefaultWarehouseId;
        /// <summary>
        /// Holds "Paid", "Partial" or "Debt". SetPaymentMode turns any other value into "Paid".
        /// </summary>
        private string _paymentStatus = "Paid";
        /// <summary>
        /// The control shows no messages itself; the host turns these localized strings into
        /// toasts.
        /// </summary>
        public event EventHandler<string>? ToastRequested;

        public PurchasesView()
        {
            InitializeComponent();
            DataContext = this;
            Loaded += PurchasesView_Loaded;
            Unloaded += PurchasesView_Unloaded;
        }

        private void PurchasesView_Loaded(object? sender, RoutedEventArgs e)
        {
            // The handler is removed before it is added, so repeated Loaded events never attach it
            // twice. Unloaded detaches it again, so the static event does not keep the control
            // alive.
            LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
            LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
            ReloadSuppliers();
            ReloadWarehouses();
            UpdateSelectedSupplierText();
            // Each load resets the payment mode to Paid, dropping any earlier choice.
            SetPaymentMode("Paid");
            UpdateSummary();
            UpdateTotals();
        }

        private void PurchasesView_Unloaded(object? sender, RoutedEventArgs e)
        {
            LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        }

        private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
        {
            // Refreshes the localized text of every catalog product, which the search results
            // point to. The supplier label is set in code rather than bound, so it is fetched
            // again here.
            foreach (var product in _catalog.Products)
                product.RefreshLocalization();
            UpdateSelectedSupplierText();
        }

        private void ReloadWarehouses()
        {
            // With an empty list the method returns early, leaving the selected id and the label
            // unchanged.
            _warehouses = _warehouseRepository.GetWarehouses(true).ToList();
            if (_warehouses.Count == 0) return;
            var selected = _warehouses.FirstOrDefault(x => x.Id == _selectedWarehouseId)
                ?? _warehouses.FirstOrDefault(x => x.IsDefault)
                ?? _warehouses[0];
            _selectedWarehouseId = selected.Id;
            if (PurchaseWarehouseText is not null) PurchaseWarehouseText.Text = selected.Name;
        }

        private void PurchaseWarehouseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_warehouses.Count <= 1)
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Purchases.SingleWarehouse"));
                return;
            }
            var index = _warehouses.FindIndex(x => x.Id == _selectedWarehouseId);
            // Steps to the next warehouse and wraps around. With three warehouses and index 2,
            // (2+1+3)%3 gives 0. If the id is not found, FindIndex returns -1, which also lands on
            // the first warehouse.
            var selected = _warehouses[(index + 1 + _warehouses.Count) % _warehouses.Count];
            _selectedWarehouseId = selected.Id;
            PurchaseWarehouseText.Text = selected.Name;
        }

        private void PaymentMode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string mode) SetPaymentMode(mode);
        }

        private void SetPaymentMode(string mode)
        {
            // Any tag other than Debt or Partial falls back to Paid.
            _paymentStatus = mode is "Debt" or "Partial" ? mode : "Paid";
            if (PaidAmountPanel is not null)
                PaidAmountPanel.Visibility = _paymentStatus == "Partial" ? Visibility.Visible : Visibility.Collapsed;
            if (PaidButton is null || PartialButton is null || DebtButton is null) return;
            foreach (var button in new[] { PaidButton, PartialButton, DebtButton })
            {
                // The button Tags must equal the status strings exactly, or no button is
                // highlighted.
                var active = Equals(button.Tag, _paymentStatus);
                button.Background = active
                    ? (System.Windows.Media.Brush)FindResource("PrimaryGradientBrush")
                    : (System.Windows.Media.Brush)FindResource("ControlSurfaceBrush");
                button.Foreground = active
                    ? System.Windows.Media.Brushes.White
                    : (System.Windows.Media.Brush)FindResource("InkBrush");
            }
        }

        private void ReloadSuppliers()
        {
            // Inactive suppliers are left out. Opening the picker calls this again, so the list is
            // refreshed each time.
            _suppliers = _supplierRepository.GetAll().Where(x => x.IsActive).ToList();
            ApplySupplierFilter();
        }

        private void ProductSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ProductSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(ProductSearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            var q = ProductSearchBox.Text.Trim();
            ProductResults.Clear();
            if (string.IsNullOrWhiteSpace(q)) return;
            // Name and SKU are compared with case-insensitive current-culture rules, and barcode
            // with case-insensitive ordinal rules. At most 20 matches are shown; a blank query
            // leaves the results empty.
            foreach (var product in _catalog.Products.Where(x => x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.Sku.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(20))
                ProductResults.Add(product);
        }

        private void AddProduct_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: ProductItem product }) return;
            // Keeps at most one line per product id; adding the same product again raises that
            // line's quantity.
            var line = Lines.FirstOrDefault(x => x.ProductId == product.Id);
            if (line is null)
            {
                line = new PurchaseLineItem(product);
                // Edits made through bindings, such as quantity or cost, recompute the totals
                // through this handler.
                line.PropertyChanged += (_, _) => UpdateTotals();
                Lines.Add(line);
            }
            else line.Quantity++;
            // Clearing the box fires TextChanged, which empties ProductResults.
            ProductSearchBox.Clear();
            UpdateTotals();
        }

        private void IncreaseLine_Click(object sender, RoutedEventArgs e)
        {
            // Totals are not updated here directly; this relies on the PropertyChanged handler
            // attached in AddProduct_Click.
            if (sender is Button { Tag: PurchaseLineItem line }) line.Quantity++;
        }

        private void DecreaseLine_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: PurchaseLineItem line }) return;
            // A line at quantity 1 or less is removed rather than reduced to zero.
            if (line.Quantity <= 1) Lines.Remove(line);
            else line.Quantity--;
            UpdateTotals();
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: PurchaseLineItem line })
            {
                Lines.Remove(line);
                UpdateTotals();
            }
        }

        /// <summary>
        /// Recomputes the totals from the lines' current values whenever a cost box changes.
        /// </summary>
        private void LineCost_TextChanged(object sender, TextChangedEventArgs e) => UpdateTotals();

        private void QtyBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box) box.SelectAll();
        }

        private void QtyBox_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The first click only focuses the box and swallows the mouse press. Without this, the
            // caret placed by the click would undo the SelectAll from QtyBox_GotFocus.
            if (sender is TextBox box && !box.IsKeyboardFocused)
            {
                box.Focus();
                e.Handled = true;
            }
        }

        private void OpenSupplierPicker_Click(object sender, RoutedEventArgs e)
        {
            ReloadSuppliers();
            SupplierPicker.Visibility = Visibility.Visible;
            SupplierSearchBox.Clear();
            SupplierSearchBox.Focus();
        }

        private void CloseSupplierPicker_Click(object sender, RoutedEventArgs e) =>
            SupplierPicker.Visibility = Visibility.Collapsed;

        private void SupplierSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SupplierSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SupplierSearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            ApplySupplierFilter();
        }

        private void ApplySupplierFilter()
        {
            // Returns early while the search box does not exist yet.
            if (SupplierSearchBox is null) return;
            var q = SupplierSearchBox.Text.Trim();
            SupplierResults.Clear();
            // A blank query matches every supplier; otherwise name, phone or tax id must contain
            // it.
            foreach (var item in _suppliers.Where(x =>
                         string.IsNullOrWhiteSpace(q) ||
                         x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                         x.Phone.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                         x.TaxId.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
                SupplierResults.Add(item);
        }

        private void SelectSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: SupplierItem supplier }) return;
            _selectedSupplier = supplier;
            UpdateSelectedSupplierText();
            SupplierPicker.Visibility = Visibility.Collapsed;
        }

        private void UpdateSelectedSupplierText()
        {
            // Shows a localized prompt when no supplier is chosen.
            SelectedSupplierText.Text = _selectedSupplier?.Name ?? LocalizationService.Get("Purchases.SelectSupplier");
        }

        private void PostReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSupplier is null)
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Purchases.SupplierRequired"));
                return;
            }
            if (Lines.Count == 0)
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Purchases.ItemsRequired"));
                return;
            }
            // Stays null for Paid and Debt; only Partial sends an amount.
            decimal? paidAmount = null;
            if (_paymentStatus == "Partial")
            {
                // A comma is swapped for a dot and the text is parsed with the invariant culture,
                // so "12,5" becomes 12.5. Text that won't parse, zero and negative amounts are all
                // rejected before posting.
                if (!decimal.TryParse((PaidAmountBox.Text ?? string.Empty).Trim().Replace(',', '.'),
                        System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount)
                    || amount <= 0)
                {
                    ToastRequested?.Invoke(this, LocalizationService.Get("Purchases.InvalidPaidAmount"));
                    return;
                }
                paidAmount = amount;
            }
            string number;
            try
            {
                // The cash-box flag is sent as true only when it is checked and the status is not
                // Debt.
                number = _purchaseRepository.PostReceipt(
                    _selectedSupplier.Id,
                    Lines,
                    _selectedWarehouseId,
                    _paymentStatus,
                    paidAmount,
                    PaidFromCashBox.IsChecked == true && _paymentStatus != "Debt");
            }
            catch (InvalidOperationException ex) when (ex.Message == "SHIFT_NOT_OPEN")
            {
                // The repository reports a closed shift and a bad partial payment through exact
                // exception messages; these filters match those strings.
                ToastRequested?.Invoke(this, LocalizationService.Get("Sales.ShiftRequired"));
                return;
            }
            catch (InvalidOperationException ex) when (ex.Message == "INVALID_PARTIAL_PAYMENT")
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Purchases.InvalidPartialPayment"));
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and a generic error shown. The form is left as it
                // was, so the user can try again.
                AppLog.Write("Purchases.PostReceipt", ex);
                ToastRequested?.Invoke(this, LocalizationService.Get("Sales.SaleError"));
                return;
            }
            // Reloads the catalog so the products shown reflect the database after the receipt is
            // posted.
            _catalog.Reload();
            Lines.Clear();
            _selectedSupplier = null;
            UpdateSelectedSupplierText();
            PaidAmountBox.Clear();
            PaidFromCashBox.IsChecked = false;
            SetPaymentMode("Paid");
            UpdateTotals();
            UpdateSummary();
            ToastRequested?.Invoke(this, LocalizationService.Format("Purchases.Posted", number));
        }

        private void UpdateTotals()
        {
            if (ItemsText is null || TotalText is null) return;
            // Shows the sum of quantities, not the number of lines: lines of 3 and 2 give 5.
            ItemsText.Text = Lines.Sum(x => x.Quantity).ToString();
            TotalText.Text = CurrencyService.Format(Lines.Sum(x => x.LineTotal));
        }

        private void UpdateSummary()
        {
            // Today's receipt count and total come from the repository. This runs on load, after a
            // post and after the journal closes.
            var (count, total) = _purchaseRepository.GetTodaySummary();
            TodayCountText.Text = count.ToString();
            TodayTotalText.Text = CurrencyService.Format(total);
        }

        private void OpenJournal_Click(object sender, RoutedEventArgs e)
        {
            // Opens the journal as a modal dialog owned by this control's window; execution waits
            // here until it closes.
            new PurchaseJournalWindow
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
            // A cost corrected in the journal changes today's total.
            UpdateSummary();
        }
    }
}
