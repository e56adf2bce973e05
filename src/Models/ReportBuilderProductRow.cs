/*
 * One product row of a built report, with margin and money text derived from its revenue and cost.
 */
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed record ReportBuilderProductRow(
    int ProductId,
    string ProductName,
    string? Category,
    int? SupplierId,
    string? SupplierName,
    int Quantity,
    decimal Revenue,
    decimal Cost)
{
    /// <summary>
    /// Revenue minus cost, so 100 revenue against 120 cost gives a margin of -20.
    /// </summary>
    public decimal Margin => Revenue - Cost;
    public string RevenueText => CurrencyService.Format(Revenue);
    public string CostText => CurrencyService.Format(Cost);
    public string MarginText => CurrencyService.Format(Margin);

    public string SupplierDisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SupplierName))
            {
                return SupplierName;
            }

            return LocalizationService.Get("Warehouse.NoSupplier");
        }
    }
}
