/*
 * Lists update packages from UpdateService and lets the user pick one. If the session may manage
 * users, the package is handed to PrepareAndLaunch and the application then shuts down. _selected
 * holds the chosen package across reloads, and RefreshSelected shows its name and version and
 * enables Install only while a package is selected.
 */
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class UpdateSettingsPanel : UserControl
{
    public event EventHandler<string>? ToastRequested;
    private UpdatePackageInfo? _selected;

    public UpdateSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        CurrentVersionText.Text = UpdateService.Instance.CurrentVersion;

        var packages = UpdateService.Instance.GetPackages();
        PackageList.ItemsSource = packages;

        // Finds the selection again by file path, ignoring case, because the reload returns new
        // objects. If no package in the fresh list has that path, _selected becomes null.
        _selected = packages.FirstOrDefault(x =>
            string.Equals(x.FilePath, _selected?.FilePath, StringComparison.OrdinalIgnoreCase));

        RefreshSelected();
    }

    private void Package_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is UpdatePackageInfo package)
        {
            _selected = package;
            RefreshSelected();
        }
    }

    private void RefreshSelected()
    {
        if (_selected == null)
        {
            SelectedPackageText.Text = LocalizationService.Get("Update.NotSelected");
            InstallButton.IsEnabled = false;
            return;
        }

        // A package without a version shows only its file name; otherwise the name and a localized
        // version line appear on two lines.
        SelectedPackageText.Text = string.IsNullOrWhiteSpace(_selected.Version)
            ? _selected.FileName
            : $"{_selected.FileName}\n{LocalizationService.Get("Update.Version")}: {_selected.Version}";
        InstallButton.IsEnabled = true;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        UpdateService.Instance.OpenUpdatesFolder();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
        ToastRequested?.Invoke(this, LocalizationService.Get("Update.Refreshed"));
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        // Install is disabled while nothing is selected, and the handler checks again anyway.
        if (_selected == null)
        {
            return;
        }

        // Installing needs the same permission as managing users, and anyone else gets an
        // access-denied toast.
        if (!UserSessionService.CanManageUsers)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Users.AccessDenied"));
            return;
        }

        if (!UpdateService.Instance.PrepareAndLaunch(_selected, out var error))
        {
            // When no error text comes back, a generic unknown-error message is used instead.
            ToastRequested?.Invoke(this, LocalizationService.Format("Update.Failed", error ?? LocalizationService.Get("Print.UnknownError")));
            return;
        }

        ToastRequested?.Invoke(this, LocalizationService.Get("Update.Prepared"));
        // The application shuts down only after a successful prepare, once the prepared toast has
        // been raised.
        Application.Current.Shutdown();
    }
}
