namespace QuaneZa.Models;

/// <summary>The shared receipt-print projection: a sale line as a receipt printer sees it.</summary>
public sealed record ReceiptPrintLine(string Name, int Quantity, decimal UnitPrice)
{
    /// <summary>
    /// Not rounded here: 2.50 × 3 gives 7.50.
    /// </summary>
    public decimal Total => UnitPrice * Quantity;
}
