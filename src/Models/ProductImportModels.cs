namespace QuaneZa.Models;

/// <summary>
/// Columns a product import can map source data to.
/// </summary>
public enum ImportField
{
    Name,
    Barcode,
    Sku,
    Category,
    RetailPrice,
    CostPrice,
    WholesalePrice,
    Quantity,
    Variant
}

/// <summary>
/// Outcome chosen for each import row.
/// </summary>
public enum ImportRowAction
{
    Add,
    Update,
    SkipExisting,
    Error
}

/// <summary>One non-blank data row of a sheet; Number is the sheet row the user sees.</summary>
public sealed record ExcelRow(int Number, string[] Cells);

/// <summary>A sheet read for import: header texts (blank without a header row) and data rows.</summary>
public sealed class ExcelTable
{
    public string SheetName { get; init; } = string.Empty;
    public string[] Headers { get; init; } = [];
    public List<ExcelRow> Rows { get; init; } = [];
    public int ColumnCount => Headers.Length;
}

/// <summary>
/// Snapshot of the catalogue an import plan is built against: active SKUs, every barcode with its
/// owner's active flag, and category names.
/// </summary>
public sealed class ExistingCatalog
{
    public Dictionary<string, long> ActiveSkus { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (long Id, bool Active)> Barcodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Categories { get; } = new(StringComparer.CurrentCultureIgnoreCase);
}

/// <summary>The verdict for one data row and the values it applies.</summary>
public sealed class ImportRowPlan
{
    public int RowNumber { get; init; }
    public ImportRowAction Action { get; init; }
    public string? ErrorKey { get; init; }
    public string? ErrorArg { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public long? ExistingId { get; init; }
    public string? Category { get; init; }
    public string? Variant { get; init; }
    public decimal RetailPrice { get; init; }
    public decimal? WholesalePrice { get; init; }
    public decimal? CostPrice { get; init; }
    public int Quantity { get; init; }
    public bool BarcodeGenerated { get; init; }
    public bool ReleaseDeletedBarcode { get; init; }
}

/// <summary>
/// The whole import plan. The piece and money totals cover the rows that add products, since only
/// those bring stock.
/// </summary>
public sealed class ProductImportPlan
{
    public bool HasCost { get; init; }
    public List<ImportRowPlan> Rows { get; } = [];
    public List<string> NewCategories { get; } = [];
    public int EmptyRows { get; set; }

    public int TotalRows => Rows.Count;
    public int ToAdd => Count(ImportRowAction.Add);
    public int ToUpdate => Count(ImportRowAction.Update);
    public int SkippedExisting => Count(ImportRowAction.SkipExisting);
    public int ErrorCount => Count(ImportRowAction.Error);
    public int GeneratedBarcodes => Rows.Count(r => r.BarcodeGenerated);
    public bool HasWork => ToAdd + ToUpdate > 0;
    public long Pieces => Added.Sum(r => (long)r.Quantity);
    public decimal PurchaseTotal => Added.Sum(r => (r.CostPrice ?? 0m) * r.Quantity);
    public decimal RetailTotal => Added.Sum(r => r.RetailPrice * r.Quantity);

    private IEnumerable<ImportRowPlan> Added => Rows.Where(r => r.Action == ImportRowAction.Add);
    private int Count(ImportRowAction action) => Rows.Count(r => r.Action == action);
}

/// <summary>What the import log records besides the plan's figures.</summary>
public sealed record ImportLogInfo(string FileName, string SheetName, bool UpdateExisting, long? UserId);

public sealed record ProductImportResult(int Added, int Updated, int Skipped, int Errors);

/// <summary>One entry of the import history, CreatedAt in local time.</summary>
public sealed class ProductImportLogItem
{
    public long Id { get; init; }
    public DateTime CreatedAt { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string SheetName { get; init; } = string.Empty;
    public bool UpdateExisting { get; init; }
    public int TotalRows { get; init; }
    public int Added { get; init; }
    public int Updated { get; init; }
    public int Skipped { get; init; }
    public int Errors { get; init; }
    public long Pieces { get; init; }
    public long? PurchaseMinor { get; init; }
    public long RetailMinor { get; init; }
    public string NewCategories { get; init; } = string.Empty;
}

/// <summary>One logged error row: sheet row number, error key and its optional argument.</summary>
public sealed record ImportLogProblem(int Row, string Key, string? Arg);
