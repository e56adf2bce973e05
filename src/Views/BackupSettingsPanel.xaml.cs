/*
 * Lets the user manage backups through the BackupService singleton: create one, pick one, restore
 * or delete it behind an inline confirm panel, toggle automatic backups, choose a retention of 5,
 * 10 or 20, and set or clear an external folder. Each handler changes the service and then calls
 * Refresh, which re-reads the service state and repaints every control. The chosen backup and the
 * pending action live in two fields that the confirm step reads. Outcomes leave through
 * ToastRequested as text for the host to display.
 */
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace QuaneZa.Views;

public partial class BackupSettingsPanel : UserControl
{
    /// <summary>
    /// Backup picked in the list or made by the last create; null until one is picked and set back
    /// to null after a delete.
    /// </summary>
    private BackupFileItem? _selected;
    /// <summary>
    /// Either "restore" or "delete", set by the ask handlers and read by Confirm_Click; null means
    /// no confirmation is in progress.
    /// </summary>
    private string? _pendingAction;

    /// <summary>
    /// Carries a localized message, or the chosen folder path itself after an external folder is
    /// picked.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    public BackupSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        BackupList.ItemsSource = BackupService.Instance.GetBackups();
        var service = BackupService.Instance;
        AutoBackupButton.Content = LocalizationService.Get(service.AutoBackupEnabled ? "Common.Enabled" : "Common.Disabled");
        AutoBackupButton.Background = service.AutoBackupEnabled
            ? (System.Windows.Media.Brush)FindResource("SuccessSurfaceBrush")
            : (System.Windows.Media.Brush)FindResource("SurfaceMutedBrush");
        AutoBackupButton.Foreground = service.AutoBackupEnabled
            ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
            : (System.Windows.Media.Brush)FindResource("InkBrush");
        // At most one retention button is highlighted; a RetentionCount other than 5, 10 or 20
        // leaves all three plain.
        ApplyChoice(Keep5, service.RetentionCount == 5);
        ApplyChoice(Keep10, service.RetentionCount == 10);
        ApplyChoice(Keep20, service.RetentionCount == 20);
        // Shows only the file name, so the fuller name, date and size line written by Backup_Click
        // is replaced at the next Refresh.
        SelectedBackupText.Text = _selected?.FileName ?? LocalizationService.Get("Backup.NoneSelected");
        var externalDirectory = service.ExternalDirectory;
        ExternalPathText.Text = string.IsNullOrWhiteSpace(externalDirectory)
            ? LocalizationService.Get("Backup.ExternalNone")
            : externalDirectory;
    }

    private void ExternalFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.Get("Backup.ExternalChoose"),
            Multiselect = false
        };
        var current = BackupService.Instance.ExternalDirectory;
        // Opens the dialog in the current external folder only when that folder still exists on
        // disk.
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
        {
            dialog.InitialDirectory = current;
        }

        // ShowDialog returns a nullable bool; anything but true (cancelled or closed) leaves the
        // setting unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        BackupService.Instance.ExternalDirectory = dialog.FolderName;
        Refresh();
        ToastRequested?.Invoke(this, dialog.FolderName);
    }

    private void ExternalOff_Click(object sender, RoutedEventArgs e)
    {
        // An empty path means no external folder, which Refresh displays with the "none" text.
        BackupService.Instance.ExternalDirectory = string.Empty;
        Refresh();
        ToastRequested?.Invoke(this, LocalizationService.Get("Backup.ExternalNone"));
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is WpfButton { Tag: BackupFileItem backup })
        {
            _selected = backup;
            SelectedBackupText.Text = $"{backup.FileName}\n{backup.DateText} · {backup.SizeText}";
            // Picking another backup hides any open confirm panel so a prompt raised for the
            // earlier file is not left showing.
            ConfirmPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void AutoBackup_Click(object sender, RoutedEventArgs e)
    {
        BackupService.Instance.AutoBackupEnabled = !BackupService.Instance.AutoBackupEnabled;
        Refresh();
    }

    private void Retention_Click(object sender, RoutedEventArgs e)
    {
        // The count comes from the button's string Tag; a Tag that does not parse as an int is
        // ignored.
        if (sender is WpfButton { Tag: string text } && int.TryParse(text, out var count))
        {
            BackupService.Instance.RetentionCount = count;
            Refresh();
        }
    }

    private void CreateBackup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The new backup becomes the selection, so it can be restored or deleted right away.
            _selected = BackupService.Instance.CreateBackup();
            Refresh();
            ToastRequested?.Invoke(this, LocalizationService.Get("Backup.Created"));
        }
        catch (Exception ex)
        {
            AppLog.Write("Backup.Create", ex);
            ToastRequested?.Invoke(this, LocalizationService.Get("Backup.CreateError"));
        }
    }

    private void AskRestore_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Backup.SelectFirst"));
            return;
        }

        // Restore asks SecurityService for permission before the confirm panel is shown.
        if (!SecurityService.IsAllowed("RestoreBackup"))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Security.AccessRestoreBackup"));
            return;
        }

        _pendingAction = "restore";
        // A resource reference is used instead of a fixed string, so the texts update if the
        // language changes while the panel is open.
        ConfirmTitle.SetResourceReference(TextBlock.TextProperty, "Backup.RestoreConfirmTitle");
        ConfirmHint.SetResourceReference(TextBlock.TextProperty, "Backup.RestoreConfirmHint");
        ConfirmPanel.Visibility = Visibility.Visible;
    }

    private void AskDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Backup.SelectFirst"));
            return;
        }

        _pendingAction = "delete";
        ConfirmTitle.SetResourceReference(TextBlock.TextProperty, "Backup.DeleteConfirmTitle");
        ConfirmHint.SetResourceReference(TextBlock.TextProperty, "Backup.DeleteConfirmHint");
        ConfirmPanel.Visibility = Visibility.Visible;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || _pendingAction is null)
        {
            return;
        }

        try
        {
            if (_pendingAction == "restore")
            {
                BackupService.Instance.Restore(_selected.FilePath);
                // After a restore, the product catalog and user session are reloaded so in-memory
                // state matches the restored data.
                ProductCatalogService.Instance.Reload();
                UserSessionService.Initialize();
                ToastRequested?.Invoke(this, LocalizationService.Get("Backup.Restored"));
            }
            else
            {
                BackupService.Instance.Delete(_selected.FilePath);
                // The file is gone, so the selection is cleared; Refresh then shows the "none
                // selected" text.
                _selected = null;
                ToastRequested?.Invoke(this, LocalizationService.Get("Backup.Deleted"));
            }

            // Runs only on success. On an exception, _pendingAction is still set, so the catch
            // picks the matching error key and the panel stays open.
            ConfirmPanel.Visibility = Visibility.Collapsed;
            _pendingAction = null;
            Refresh();
        }
        catch (Exception ex)
        {
            AppLog.Write("Backup.Confirm", ex);
            ToastRequested?.Invoke(
                this,
                LocalizationService.Get(_pendingAction == "restore" ? "Backup.RestoreError" : "Backup.DeleteError"));
        }
    }

    private void CancelConfirm_Click(object sender, RoutedEventArgs e)
    {
        _pendingAction = null;
        ConfirmPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Marks a retention button as chosen (primary gradient, white text) or not (control surface,
    /// ink text).
    /// </summary>
    private void ApplyChoice(WpfButton button, bool selected)
    {
        button.Background = selected
            ? (System.Windows.Media.Brush)FindResource("PrimaryGradientBrush")
            : (System.Windows.Media.Brush)FindResource("ControlSurfaceBrush");
        button.Foreground = selected
            ? System.Windows.Media.Brushes.White
            : (System.Windows.Media.Brush)FindResource("InkBrush");
    }
}
