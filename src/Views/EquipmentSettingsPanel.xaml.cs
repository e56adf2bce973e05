/*
 * Edits the receipt printer settings: printer name, receipt width and auto-print. On Loaded the
 * values are copied from the shared print settings into fields, the buttons change only those
 * fields, and Save or Test print writes them back; both of these require the equipment permission.
 * UpdateVisuals runs after every change so the buttons mirror the pending fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class EquipmentSettingsPanel : UserControl
{
    /// <summary>
    /// These pending values differ from the stored settings until Save or Test print writes them.
    /// </summary>
    private string _printer = string.Empty;
    private int _width = 80;
    private bool _autoPrint;

    public event EventHandler<string>? ToastRequested;

    public EquipmentSettingsPanel()
    {
        InitializeComponent();
        // Each Loaded rereads the stored settings, discarding unsaved edits.
        Loaded += (_, _) => LoadState();
    }

    private void LoadState()
    {
        var settings = PrintSettingsService.Instance;
        _printer = settings.PrinterName;
        _width = settings.ReceiptWidthMm;
        _autoPrint = settings.AutoPrintReceipt;
        LoadPrinters();
        UpdateVisuals();
    }

    private void LoadPrinters()
    {
        // Printer buttons carry the name in Tag; reloading leaves _printer unchanged even if that
        // printer is no longer listed.
        PrinterList.ItemsSource = PrintSettingsService.Instance.GetInstalledPrinters();
    }

    private void Printer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string printer })
        {
            _printer = printer;
            UpdateVisuals();
        }
    }

    private void ReloadPrinters_Click(object sender, RoutedEventArgs e)
    {
        LoadPrinters();
        ToastRequested?.Invoke(this, LocalizationService.Get("Equipment.PrintersReloaded"));
    }

    private void Width_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string raw } && int.TryParse(raw, out var width))
        {
            // Any width other than 58 becomes 80, so a tag of "76" selects 80 mm; a tag that isn't
            // a number is ignored.
            _width = width == 58 ? 58 : 80;
            UpdateVisuals();
        }
    }

    private void AutoPrint_Click(object sender, RoutedEventArgs e)
    {
        // Only toggles the pending value; nothing is stored until Save or Test print.
        _autoPrint = !_autoPrint;
        UpdateVisuals();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saving and test printing check the equipment permission; the edit buttons stay usable
        // without it.
        if (!UserSessionService.CanManageEquipment)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.AccessDenied"));
            return;
        }

        var settings = PrintSettingsService.Instance;
        settings.PrinterName = _printer;
        settings.ReceiptWidthMm = _width;
        settings.AutoPrintReceipt = _autoPrint;
        ToastRequested?.Invoke(this, LocalizationService.Get("Equipment.Saved"));
    }

    private void TestPrint_Click(object sender, RoutedEventArgs e)
    {
        // Test print writes the pending values into the settings, so they stay in effect even if
        // Save is never pressed; it needs the same permission as Save.
        if (!UserSessionService.CanManageEquipment)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.AccessDenied"));
            return;
        }

        var settings = PrintSettingsService.Instance;
        settings.PrinterName = _printer;
        settings.ReceiptWidthMm = _width;
        settings.AutoPrintReceipt = _autoPrint;

        // Prints with the values just stored; on failure the error text, or a generic message when
        // it is null, goes into the toast.
        if (ReceiptPrintService.PrintTestReceipt(out var error))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Equipment.TestPrinted"));
            return;
        }

        ToastRequested?.Invoke(this, LocalizationService.Format("Print.Failed", error ?? LocalizationService.Get("Print.UnknownError")));
    }

    private void UpdateVisuals()
    {
        SelectedPrinterText.Text = string.IsNullOrWhiteSpace(_printer)
            ? LocalizationService.Get("Equipment.NotSelected")
            : _printer;

        // Only 58 and 80 are highlighted; a stored width of any other value leaves both buttons
        // unselected.
        ApplyChoice(Width58, _width == 58);
        ApplyChoice(Width80, _width == 80);

        AutoPrintButton.Content = LocalizationService.Get(_autoPrint ? "Common.Enabled" : "Common.Disabled");
        // Brushes are looked up by resource key, so each key must be reachable from this panel or
        // FindResource throws.
        AutoPrintButton.Background = _autoPrint ? (Brush)FindResource("SuccessSurfaceBrush") : (Brush)FindResource("SurfaceMutedBrush");
        AutoPrintButton.Foreground = _autoPrint ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("InkBrush");
    }

    private void ApplyChoice(Button button, bool selected)
    {
        button.Background = selected ? (Brush)FindResource("PrimaryGradientBrush") : (Brush)FindResource("ControlSurfaceBrush");
        button.Foreground = selected ? Brushes.White : (Brush)FindResource("InkBrush");
    }
}
