/*
 * Edits the unit cost of one purchase journal line. It shows the line's details and recomputes the
 * line total as the user types. On save it asks PurchaseRepository.ChangeLineCost to apply the
 * cost and closes with DialogResult true only on Changed. Any other result keeps the window open
 * and shows a localized message, which the next edit of the cost box hides.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class PurchaseCostEditWindow : Window
{
    private readonly PurchaseRepository _repository = new(DatabaseService.Instance);
    /// <summary>
    /// The line supplies the ItemId passed to the repository and the Quantity used for the total.
    /// </summary>
    private readonly PurchaseJournalLine _line;

    public PurchaseCostEditWindow(PurchaseJournalLine line)
    {
        InitializeComponent();
        _line = line;

        ProductText.Text = line.ProductName;
        InfoText.Text = $"{line.DocumentNumber}  ·  {line.SupplierName}  ·  {line.DateText}  ·  {LocalizationService.Get("Purchases.JournalColQty")}: {line.Quantity}  ·  {LocalizationService.Get("Purchases.JournalColCost")}: {line.UnitCostText}";
        // Written with two decimals in the invariant culture, so TryReadCost reads it back
        // unchanged.
        CostBox.Text = line.UnitCost.ToString("0.00", CultureInfo.InvariantCulture);

        // Focus and selection wait for Loaded, and selecting all lets the first keystroke replace
        // the old cost.
        Loaded += (_, _) =>
        {
            CostBox.Focus();
            CostBox.SelectAll();
        };
        UpdateTotal();
    }

    /// <summary>Цена вводится в свободном формате — десятичная точка или запятая.</summary>
    private bool TryReadCost(out decimal cost)
        => decimal.TryParse((CostBox.Text ?? string.Empty).Trim().Replace(',', '.'),
               NumberStyles.Number, CultureInfo.InvariantCulture, out cost)
           && cost >= 0m;

    private void CostBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips text changes raised before the total text block is set.
        if (NewTotalText is null) return;
        ErrorBox.Visibility = Visibility.Collapsed;
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        // A cost that fails to parse or is negative shows a dash. Otherwise the total is cost
        // times quantity, so 2.50 × 4 gives 10.00 in CurrencyService format.
        NewTotalText.Text = TryReadCost(out var cost)
            ? CurrencyService.Format(cost * _line.Quantity)
            : "—";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadCost(out var cost))
        {
            ShowError("PurchaseCost.Invalid");
            return;
        }

        switch (_repository.ChangeLineCost(_line.ItemId, cost))
        {
            case PurchaseRepository.CostChangeResult.Changed:
                DialogResult = true;
                break;
            case PurchaseRepository.CostChangeResult.PaidFromCash:
                ShowError("PurchaseCost.PaidFromCash");
                break;
            case PurchaseRepository.CostChangeResult.PaidExceedsTotal:
                ShowError("PurchaseCost.PaidExceeds");
                break;
            case PurchaseRepository.CostChangeResult.NotFound:
                ShowError("PurchaseCost.NotFound");
                break;
            // Any result not listed above falls back to the invalid-cost message.
            default:
                ShowError("PurchaseCost.Invalid");
                break;
        }
    }

    private void ShowError(string key)
    {
        ErrorText.Text = LocalizationService.Get(key);
        ErrorBox.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
