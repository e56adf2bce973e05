using System.Diagnostics;
using QuaneZa.Data;

namespace QuaneZa.Services;

/// <summary>
/// Settings > Data: Excel import and export through fixed folders beside Data and Backups, so the
/// panel needs no file dialogs.
/// </summary>
public sealed class DataTransferService
{
    public static DataTransferService Instance { get; } = new();
    private readonly ProductImportRepository _imports = new(DatabaseService.Instance);
    public string ImportsDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Imports");
    public string ExportsDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Exports");

    public void OpenImportsFolder() => OpenFolder(ImportsDirectory);
    public void OpenExportsFolder() => OpenFolder(ExportsDirectory);

    private static void OpenFolder(string folder)
    {
        // Created first so that Explorer always has a directory to open.
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
    }

    /// <summary>Written into Imports, where the list picks it up once filled in.</summary>
    public string CreateProductTemplate()
    {
        Directory.CreateDirectory(ImportsDirectory);
        var path = Path.Combine(ImportsDirectory, Path.ChangeExtension(LocalizationService.Get("ProductImport.TemplateFileName"), ".xlsx"));
        ExcelTableReader.WriteTemplate(path);
        return path;
    }

    /// <summary>Excel's own lock files (~$name.xlsx, present while a file is open) are left out.</summary>
    public IReadOnlyList<string> GetImportFiles()
    {
        Directory.CreateDirectory(ImportsDirectory);
        return Directory.GetFiles(ImportsDirectory, "*.xlsx")
            .Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal))
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// ProductImportWindow's pipeline with its defaults: first sheet, first row as headers, the
    /// suggested mapping, and existing products updated only where the user may change prices.
    /// As there, a plan with nothing to add or update writes nothing, and a backup precedes the
    /// writing. The panel shows exception messages, so a file error becomes its localized text.
    /// </summary>
    public ProductImportResult ImportProducts(string path)
    {
        ExcelTable table;
        try { table = ExcelTableReader.Read(path, 0, true); }
        catch (ImportFileException ex) { throw new InvalidOperationException(LocalizationService.Format(ex.Key, ex.Args), ex); }

        var updateExisting = SecurityService.IsAllowed("PriceChange");
        var plan = ProductImportService.BuildPlan(table, ProductImportService.AutoMap(table.Headers), updateExisting, _imports.LoadCatalog());
        if (!plan.HasWork) return new ProductImportResult(0, 0, plan.SkippedExisting, plan.ErrorCount);

        BackupService.Instance.CreateBackup();
        var info = new ImportLogInfo(Path.GetFileName(path), table.SheetName, updateExisting, UserSessionService.CurrentUser?.Id);
        var result = _imports.Execute(plan, 1L, info);
        AuditRepository.TryLog("ProductsImported", "Product", null,
            $"added={result.Added};updated={result.Updated};skipped={result.Skipped};errors={result.Errors}");
        ProductCatalogService.Instance.Reload();
        return result;
    }

    /// <summary>
    /// The workbooks the Products and Reports pages export: the loaded catalogue and the summary of
    /// the last 30 days (the Reports page's month), named as those pages name them.
    /// </summary>
    public DataExportResult ExportAll()
    {
        Directory.CreateDirectory(ExportsDirectory);
        var products = Path.Combine(ExportsDirectory, $"Товары_{DateTime.Now:yyyy-MM-dd}.xlsx");
        ExcelExportService.ExportProducts(ProductCatalogService.Instance.Products, products);

        var from = DateTime.Today.AddDays(-29);
        var report = Path.Combine(ExportsDirectory, $"Отчёт_{DateTime.Now:yyyy-MM-dd}.xlsx");
        ExcelExportService.ExportReport(new ReportRepository(DatabaseService.Instance).GetSummary(from, DateTime.Today.AddDays(1)),
            $"{from:dd.MM.yyyy} — {DateTime.Today:dd.MM.yyyy}", report);
        return new DataExportResult([products, report]);
    }
}

/// <summary>The workbooks one export wrote, as full paths.</summary>
public sealed record DataExportResult(IReadOnlyList<string> Files);
