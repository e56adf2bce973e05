/*
 * Holds the results of an extended sales report as init-only objects, with derived cost, margin
 * percent and display strings formatted through CurrencyService. The snapshot carries totals plus
 * breakdown lists by warehouse, employee, category, brand, supplier, period and discount, and an
 * ABC product list. Every list defaults to an empty array, so a snapshot built without one can
 * still be enumerated. Supplier rows derive margin as sales minus cost, while the snapshot does
 * the reverse and derives cost as sales minus margin.
 */
using System;
using System.Collections.Generic;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class AdvancedReportSnapshot
{
    public decimal Sales { get; init; }
    public decimal Margin { get; init; }
    public decimal Discounts { get; init; }
    public decimal Returns { get; init; }
    public decimal Bonuses { get; init; }
    public decimal SupplierDebt { get; init; }
    /// <summary>
    /// Cost is not stored but derived: Sales 1000 with Margin 250 gives Cost 750.
    /// </summary>
    public decimal Cost => Sales - Margin;
    /// <summary>
    /// Zero or negative sales yield 0 instead of dividing by zero; Sales 1000 with Margin 250 gives
    /// 25, which MarginPercentText shows with one decimal place as 25.0%.
    /// </summary>
    public decimal MarginPercent => Sales <= 0 ? 0 : Margin / Sales * 100m;
    public string CostText => CurrencyService.Format(Cost);
    public string MarginPercentText => MarginPercent.ToString("0.0") + "%";
    public IReadOnlyList<AdvancedBreakdownRow> ByWarehouse { get; init; } = Array.Empty<AdvancedBreakdownRow>();
    public IReadOnlyList<AdvancedBreakdownRow> ByEmployee { get; init; } = Array.Empty<AdvancedBreakdownRow>();
    public IReadOnlyList<AdvancedBreakdownRow> ByCategory { get; init; } = Array.Empty<AdvancedBreakdownRow>();
    public IReadOnlyList<AdvancedBreakdownRow> ByBrand { get; init; } = Array.Empty<AdvancedBreakdownRow>();
    public IReadOnlyList<SupplierSalesRow> BySupplier { get; init; } = Array.Empty<SupplierSalesRow>();
    public IReadOnlyList<DailySalesReportItem> ByPeriod { get; init; } = Array.Empty<DailySalesReportItem>();
    public IReadOnlyList<AdvancedBreakdownRow> DiscountBreakdown { get; init; } = Array.Empty<AdvancedBreakdownRow>();
    public IReadOnlyList<AbcProductRow> Abc { get; init; } = Array.Empty<AbcProductRow>();
}

public sealed record SupplierSalesRow(int SupplierId, string Name, decimal Sales, decimal Cost, int Quantity)
{
    /// <summary>
    /// Sales 1200 with Cost 900 gives a Margin of 300.
    /// </summary>
    public decimal Margin => Sales - Cost;
    public string SalesText => CurrencyService.Format(Sales);
    public string CostText => CurrencyService.Format(Cost);
    public string MarginText => CurrencyService.Format(Margin);
}

public sealed record SupplierFilterOption(int? Id, string Name);

public sealed record SupplierStockSummary(int Positions, int Quantity, decimal CostValue, decimal RetailValue);

public sealed class AdvancedBreakdownRow
{
    public string Name { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public int Count { get; init; }
    public string AmountText => CurrencyService.Format(Amount);
}

public sealed class AbcProductRow
{
    public string Name { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public decimal Revenue { get; init; }
    /// <summary>
    /// A row counts as class C unless another class code is set.
    /// </summary>
    public string ClassCode { get; init; } = "C";
    public string RevenueText => CurrencyService.Format(Revenue);
}
