/*
 * Settings panel for moving product data in and out through the data transfer service. It lists
 * import files, opens the import and export folders, creates a product template, imports a chosen
 * file and exports everything. Results and exception messages are reported by raising
 * ToastRequested with localized text rather than showing dialogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class DataTransferSettingsPanel : UserControl
{
    /// <summary>
    /// Raised with a ready-to-show message and the host decides how to display it; with no
    /// subscriber the message is dropped.
    /// </summary>
    public event EventHandler<string>? ToastRequested;

    public DataTransferSettingsPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => RefreshFiles();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshFiles();

    private void OpenImportFolder_Click(object sender, RoutedEventArgs e)
        => DataTransferService.Instance.OpenImportsFolder();

    private void OpenExportFolder_Click(object sender, RoutedEventArgs e)
        => DataTransferService.Instance.OpenExportsFolder();

    private void CreateTemplate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = DataTransferService.Instance.CreateProductTemplate();
            RefreshFiles();
            ToastRequested?.Invoke(this, LocalizationService.Format("DataTransfer.TemplateCreated", System.IO.Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            ToastRequested?.Invoke(this, LocalizationService.Format("DataTransfer.Error", ex.Message));
        }
    }

    private void ImportFile_Click(object sender, RoutedEventArgs e)
    {
        // Each import button carries its file path in Tag; a non-button sender or non-string tag
        // does nothing.
        if (sender is not Button { Tag: string path })
            return;

        try
        {
            var result = DataTransferService.Instance.ImportProducts(path);
            // Reports the added, updated, skipped and error counts from the result; a thrown
            // exception produces the error toast instead.
            ToastRequested?.Invoke(this, LocalizationService.Format("DataTransfer.ImportResult", result.Added, result.Updated, result.Skipped, result.Errors));
        }
        catch (Exception ex)
        {
            ToastRequested?.Invoke(this, LocalizationService.Format("DataTransfer.Error", ex.Message));
        }
    }

    private void ExportAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = DataTransferService.Instance.ExportAll();
            ToastRequested?.Invoke(this, LocalizationService.Format("DataTransfer.ExportReady", result.Files.Count));
        }
        catch (Exception ex)
        {
            ToastRequested?.Invoke(this, LocalizationService.Format("DataTransfer.Error", ex.Message));
        }
    }

    private void RefreshFiles()
    {
        // Queries the service again on each call; runs on Loaded, on Refresh and after a template
        // is created.
        ImportFilesList.ItemsSource = DataTransferService.Instance.GetImportFiles();
    }
}
