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
