/*
 * Data carriers for a sales report. ReportSummary holds aggregate figures plus lists of top
 * products, daily totals and card lines. Each line record keeps raw amounts and derives currency
 * text for display.
 */
using System;
using System.Collections.Generic;

namespace QuaneZa.Models;

public sealed class ReportSummary
{
    public decimal NetSales { get; init; }
    public decimal GrossProfit { get; init; }
    public decimal Returns { get; init; }
    public int ReceiptCount { get; init; }
    public decimal AverageCheck { get; init; }

    public decimal CashSales { get; init; }
    public decimal CardSales { get; init; }
    public decimal Card1Sales { get; init; }
    public decimal Card2Sales { get; init; }
    public decimal Card3Sales { get; init; }
    public decimal DebtSales { get; init; }

    public int UnitsSold { get; init; }
    public int LowStockCount { get; init; }

    /// <summary>
    /// Collections default to empty lists, so consumers can enumerate them without null checks when
    /// an initializer leaves them out.
    /// </summary>
    public List<TopProductReportItem> TopProducts { get; init; } = [];
    public List<DailySalesReportItem> DailySales { get; init; } = [];
    public List<CardSalesLine> CardLines { get; init; } = [];
}

public sealed record CardSalesLine(string Name, decimal Amount)
{
    public string AmountText => Services.CurrencyService.Format(Amount);
}

public sealed record TopProductReportItem(
    string Name,
    int Quantity,
    decimal Revenue)
{
    public string RevenueText => Services.CurrencyService.Format(Revenue);
}

public sealed record DailySalesReportItem(
    DateTime Date,
    decimal Revenue,
    int ReceiptCount)
{
    /// <summary>
    /// Shows only day and month, so the same date in different years renders identically.
    /// </summary>
    public string DateText => Date.ToString("dd.MM");
    public string RevenueText => Services.CurrencyService.Format(Revenue);
}
