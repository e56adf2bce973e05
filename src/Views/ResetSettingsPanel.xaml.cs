/*
 * Runs destructive data resets chosen by button Tag, each guarded by a typed-word confirmation
 * dialog. The Tag selects the localized title and hint for `ResetConfirmDialog`. After
 * confirmation, it also selects the matching `ResetRepository` method. The product catalog is then
 * reloaded, and a toast message with the affected count is raised.
 */
using QuaneZa.Data;
using QuaneZa.Services;
using System.Windows;
using System.Windows.Controls;

namespace QuaneZa.Views;

public partial class ResetSettingsPanel : UserControl
{
    /// <summary>
    /// Carries the localized completion text after a successful reset.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    public ResetSettingsPanel()
    {
        InitializeComponent();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string tag })
            return;

        (string Title, string Hint, string Word) = tag switch
        {
            "stock" => (LocalizationService.Get("Reset.Stock"), LocalizationService.Get("Reset.StockHint"), LocalizationService.Get("Reset.ConfirmWord")),
            "sales" => (LocalizationService.Get("Reset.Sales"), LocalizationService.Get("Reset.SalesHint"), LocalizationService.Get("Reset.ConfirmWord")),
            "purchases" => (LocalizationService.Get("Reset.Purchases"), LocalizationService.Get("Reset.PurchasesHint"), LocalizationService.Get("Reset.ConfirmWord")),
            "cash" => (LocalizationService.Get("Reset.CashMovements"), LocalizationService.Get("Reset.CashMovementsHint"), LocalizationService.Get("Reset.ConfirmWord")),
            "debts" => (LocalizationService.Get("Reset.CustomerDebts"), LocalizationService.Get("Reset.CustomerDebtsHint"), LocalizationService.Get("Reset.ConfirmWord")),
            "full" => (LocalizationService.Get("Reset.Full"), LocalizationService.Get("Reset.FullHint"), LocalizationService.Get("Reset.ConfirmWord")),
            _ => (string.Empty, string.Empty, string.Empty)
        };

        // An unknown Tag yields an empty title, so no dialog opens and nothing is reset.
        if (string.IsNullOrEmpty(Title))
            return;

        var dialog = new ResetConfirmDialog(Title, Hint, Word)
        {
            Owner = Window.GetWindow(this)
        };

        // Only an explicit confirm goes on; closing or cancelling the dialog leaves the data
        // untouched.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var repository = new ResetRepository(DatabaseService.Instance);
            // The same Tag picks the reset to run. Its returned count goes into the completion
            // message.
            int affected = tag switch
            {
                "stock" => repository.ResetStock(),
                "sales" => repository.ResetSales(),
                "purchases" => repository.ResetPurchases(),
                "cash" => repository.ResetCashMovements(),
                "debts" => repository.ResetCustomerDebts(),
                "full" => repository.ResetAll(),
                _ => 0
            };

            // Reloads the shared product catalog after the reset and before the toast is raised.
            ProductCatalogService.Instance.Reload();
            ToastRequested?.Invoke(this, LocalizationService.Format("Reset.Done", affected));
        }
        catch (Exception ex)
        {
            // Errors from the reset or the reload are logged and their message is shown; no toast
            // is raised.
            AppLog.Write("ResetSettingsPanel", ex);
            System.Windows.MessageBox.Show(ex.Message, LocalizationService.Get("Reset.ErrorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
