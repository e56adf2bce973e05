using System.Globalization;
using System.Windows;
using QuaneZa.Data;
using QuaneZa.Views;

namespace QuaneZa.Services;

/// <summary>
/// Sets up the licence check for this machine and stands at the start: the program goes on only
/// with a valid key or a running trial. Every failure closes the gate.
/// </summary>
public static class LicenseGate
{
    private static LicenseService? _service;

    /// <summary>
    /// Registers the service, which also turns on SalesRepository's RequireOperational. Call after
    /// the database is initialised, since the trial start also looks at the earliest record.
    /// </summary>
    public static void Initialize()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        _service = new LicenseService(new LicenseOptions
        {
            MachineId = MachineIdentity.Read(),
            PublicKeyBase64 = LicensePublicKey.Base64,
            UtcNow = () => DateTime.UtcNow,
            ClockTolerance = TimeSpan.FromHours(1),
            TrialDays = 30,
            EarliestEvidenceUtc = EarliestRecordUtc,
            PrimaryFolder = Path.Combine(local, "QUANEZA"),
            SecondaryFolder = Path.Combine(common, "QUANEZA"),
            RegistrySubKey = @"Software\QUANEZA",
        });
        LicenseService.Enable(_service);
    }

    /// <summary>
    /// True only for a licensed program, or when the activation window closes with true and the
    /// status is then operational. No service, an exception or a refusal all give false.
    /// </summary>
    public static bool EnsureAtStartup()
    {
        try
        {
            if (_service is null) return false;
            var status = _service.Evaluate();
            if (status.State == LicenseState.Licensed) return true;

            var window = new ActivationWindow(_service, status)
            {
                // There is no owner yet at the start.
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            ThemeService.NormalizeVisualTree(window);
            return window.ShowDialog() == true && _service.Evaluate().IsOperational;
        }
        catch (Exception exception)
        {
            AppLog.Write("License.Startup", exception);
            return false;
        }
    }

    /// <summary>Opens activation from Settings; the caller re-reads the status afterwards.</summary>
    public static void ShowActivation(Window? owner)
    {
        if (_service is null) return;
        var window = new ActivationWindow(_service, _service.GetStatus(TimeSpan.Zero));
        if (owner is null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else
            window.Owner = owner;
        ThemeService.NormalizeVisualTree(window);
        window.ShowDialog();
    }

    /// <summary>
    /// The earliest time in sales and the audit log (product saves and other audited actions),
    /// so that clearing the trial records does not restart a trial on a database in use.
    /// </summary>
    private static DateTime? EarliestRecordUtc()
    {
        using var connection = DatabaseService.Instance.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT MIN(At) FROM (
    SELECT MIN(CreatedAtUtc) AS At FROM Sales
    UNION ALL
    SELECT MIN(CreatedAtUtc) FROM AuditLog);
""";
        return command.ExecuteScalar() is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
            ? at
            : null;
    }
}
