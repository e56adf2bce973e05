/*
 * Read-only report rows that keep raw purchase and salary figures and derive totals and display
 * text, with money formatted through CurrencyService.
 */
using System;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed record ReportBuilderPurchaseRow(
    string DocumentNumber,
    DateTime CreatedAt,
    int SupplierId,
    string SupplierName,
    int ProductId,
    string ProductName,
    string Category,
    int Quantity,
    decimal UnitCost)
{
    /// <summary>
    /// Computed on each read: 3 units at 2.50 give 7.50.
    /// </summary>
    public decimal LineTotal => Quantity * UnitCost;
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string UnitCostText => CurrencyService.Format(UnitCost);
    public string LineTotalText => CurrencyService.Format(LineTotal);
}

public sealed record SalaryByEmployeeRow(string Employee, decimal Total)
{
    public string TotalText => CurrencyService.Format(Total);
}
