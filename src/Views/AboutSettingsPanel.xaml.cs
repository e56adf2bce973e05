/*
 * Fills a settings panel with read-only application details and the license state, and opens the
 * data, backup and application folders in Explorer. Each Loaded event reruns LoadInfo, which reads
 * current values from the database, theme, localization and license services, so the panel is up
 * to date whenever it is shown again. LoadLicense also runs again after the activation dialog
 * closes, so a new activation shows without reloading the panel.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class AboutSettingsPanel : UserControl
{
    public AboutSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadInfo();
    }

    private void LoadInfo()
    {
        var asm = Assembly.GetExecutingAssembly();
        VersionText.Text = asm.GetName().Version?.ToString(3) ?? "1.0.0";
        SchemaText.Text = $"v{DatabaseService.CurrentSchemaVersion}";
        ThemeText.Text = ThemeService.Mode.ToString();
        LanguageText.Text = LocalizationService.CurrentLanguage;
        OsText.Text = Environment.OSVersion.VersionString;
        DatabasePathText.Text = DatabaseService.Instance.DatabasePath;
        LoadLicense();
        // The build time is the assembly file's last write time, and any failure to read it shows
        // a dash instead of breaking the panel.
        try
        {
            BuildText.Text = File.GetLastWriteTime(asm.Location).ToString("dd.MM.yyyy HH:mm");
        }
        catch
        {
            BuildText.Text = "—";
        }
    }

    /// <summary>Лиценз статус + машинен код. Пробен/изтекъл → бутонът отваря активацията.</summary>
    private void LoadLicense()
    {
        var service = LicenseService.Current;
        // Without a license service the panel shows the development-mode text and hides the
        // license button, since there is nothing to activate.
        if (service is null)
        {
            LicenseStatusText.Text = LocalizationService.Get("License.DevMode");
            LicenseMachineText.Text = "—";
            LicenseButton.Visibility = Visibility.Collapsed;
            return;
        }

        var status = service.GetStatus(TimeSpan.Zero);
        LicenseMachineText.Text = status.MachineCode;
        // The customer name is appended after a separator only when it is present, e.g. " · Name";
        // otherwise nothing is added to the status text.
        var who = string.IsNullOrWhiteSpace(status.Customer) ? string.Empty : " · " + status.Customer;
        LicenseStatusText.Text = status.State switch
        {
            LicenseState.Licensed => status.ExpiresUtc is { } exp
                ? LocalizationService.Format("License.StateLicensedUntil", exp.ToString("dd.MM.yyyy"), who)
                : LocalizationService.Format("License.StateLicensed", who),
            LicenseState.Trial => LocalizationService.Format("License.StateTrial", status.DaysLeft),
            LicenseState.TrialExpired => LocalizationService.Get("License.StateTrialExpired"),
            LicenseState.LicenseExpired => LocalizationService.Format("License.StateLicenseExpired",
                status.ExpiresUtc?.ToString("dd.MM.yyyy") ?? "—"),
            LicenseState.ClockTampered => LocalizationService.Get("License.StateClock"),
            LicenseState.RecordsTampered => LocalizationService.Get("License.StateRecords"),
            _ => LocalizationService.Get("License.StateNotConfigured"),
        };
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        LicenseGate.ShowActivation(Window.GetWindow(this));
        LoadLicense(); // след евентуална активация веднага да личи новото състояние
    }

    /// <summary>Отваря папка в Windows Explorer.</summary>
    private static void OpenFolder(string path)
    {
        // Creating the folder first lets Explorer open it even on first use; the call does nothing
        // if the folder already exists.
        Directory.CreateDirectory(path);
        // The path is quoted so that a folder name with spaces reaches Explorer as one argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"")
        {
            UseShellExecute = true,
        });
    }

    private void OpenData_Click(object sender, RoutedEventArgs e) =>
        OpenFolder(DatabaseService.Instance.DataDirectory);

    private void OpenBackup_Click(object sender, RoutedEventArgs e) =>
        OpenFolder(BackupService.Instance.BackupDirectory);

    private void OpenApp_Click(object sender, RoutedEventArgs e) =>
        OpenFolder(AppContext.BaseDirectory);
}
