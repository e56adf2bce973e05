/*
 * Shows an activation dialog for a license service and reports through DialogResult whether
 * startup may continue. The constructor takes the service and its current status, and on Loaded
 * the dialog fills in the machine code and status text and focuses the key box. Activate_Click
 * replaces the stored status with the one the service returns. It then either closes with true or
 * shows an error and redraws the status through Refresh. Continue and Exit close the dialog with
 * true and false.
 */
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Services;

namespace QuaneZa.Views;

/// <summary>
/// Екран за активация. <see cref="Window.DialogResult"/>:
/// <c>true</c> — може да се продължи (лиценз валиден или приемане на демо);
/// <c>false</c> — потребителят изрично иска да се откаже.
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly LicenseService _service;
    /// <summary>
    /// Not readonly, because each activation attempt replaces it so that Refresh shows the latest
    /// state.
    /// </summary>
    private LicenseStatus _status;

    public ActivationWindow(LicenseService service, LicenseStatus status)
    {
        InitializeComponent();
        _service = service;
        _status = status;

        Loaded += (_, _) =>
        {
            MachineCodeBox.Text = _service.MachineCode;
            Refresh();
            KeyBox.Focus();
        };
    }

    private void Refresh()
    {
        StatusText.Text = _status.State switch
        {
            LicenseState.Licensed => _status.ExpiresUtc is { } exp
                ? LocalizationService.Format("License.StateLicensedUntil", exp.ToString("dd.MM.yyyy"), CustomerSuffix())
                : LocalizationService.Format("License.StateLicensed", CustomerSuffix()),
            LicenseState.Trial => LocalizationService.Format("License.StateTrial", _status.DaysLeft),
            LicenseState.TrialExpired => LocalizationService.Get("License.StateTrialExpired"),
            LicenseState.LicenseExpired => LocalizationService.Format("License.StateLicenseExpired",
                _status.ExpiresUtc?.ToString("dd.MM.yyyy") ?? "—"),
            LicenseState.ClockTampered => LocalizationService.Get("License.StateClock"),
            LicenseState.RecordsTampered => LocalizationService.Get("License.StateRecords"),
            _ => LocalizationService.Get("License.StateNotConfigured"),
        };

        // A status that is not operational gets danger brushes and offers only Exit; otherwise
        // only Continue is shown. SetResourceReference keeps the brushes tied to resources, so a
        // theme change recolors them.
        var blocked = !_status.IsOperational;
        StatusBox.SetResourceReference(Border.BackgroundProperty,
            blocked ? "DangerSurfaceBrush" : "InfoSurfaceBrush");
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            blocked ? "DangerBrush" : "InkBrush");

        ExitButton.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
        ContinueButton.Visibility = blocked ? Visibility.Collapsed : Visibility.Visible;
        // Continue shows the demo prompt only in Trial, and every other operational state uses the
        // close text.
        ContinueButton.Content = LocalizationService.Get(_status.State == LicenseState.Trial ? "License.ContinueDemo" : "License.Close");
    }

    private string CustomerSuffix()
    {
        return string.IsNullOrWhiteSpace(_status.Customer) ? string.Empty : " · " + _status.Customer;
    }

    private void KeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Whitespace-only input keeps Activate disabled, and any edit hides the previous error.
        ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(KeyBox.Text);
        ErrorBox.Visibility = Visibility.Collapsed;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw when another process holds the clipboard, so the failure is
        // only logged and the dialog stays open.
        try
        {
            Clipboard.SetText(_service.MachineCode);
        }
        catch (Exception exception)
        {
            AppLog.Write("License.Copy", exception);
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var result = _service.Activate(KeyBox.Text, out var status);
        _status = status;
        // Valid alone is not enough: the returned status must also be operational. Otherwise the
        // attempt falls through and is shown as an error.
        if (result == LicenseKeyResult.Valid && status.IsOperational)
        {
            MessageBox.Show(this, LocalizationService.Get("License.Activated"),
                LocalizationService.Get("License.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the dialog, and true tells the caller it may continue.
            DialogResult = true;
            return;
        }

        // Any result not listed here, including Valid with a blocked status, is reported as an
        // invalid key.
        ErrorText.Text = LocalizationService.Get(result switch
        {
            LicenseKeyResult.Malformed => "License.ErrMalformed",
            LicenseKeyResult.WrongMachine => "License.ErrWrongMachine",
            LicenseKeyResult.Expired => "License.ErrExpired",
            _ => "License.ErrInvalid",
        });
        ErrorBox.Visibility = Visibility.Visible;
        // Refresh uses the status returned by the failed attempt, so the state text and buttons
        // change if that attempt altered the state.
        Refresh();
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
