/*
 * Describes one change to a customer's bonus point balance for display, with signed points, a
 * local date and a localized reason.
 */
using System;
using QuaneZa.Services;

namespace QuaneZa.Models;

public sealed class BonusTransactionItem
{
    public long Id { get; init; }
    public long CustomerId { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public int PointsDelta { get; init; }
    public string ReasonCode { get; init; } = string.Empty;
    public string ReferenceNumber { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Only positive deltas get an explicit plus sign; negative values carry their own minus sign,
    /// and zero shows as 0.
    /// </summary>
    public string PointsText => $"{(PointsDelta > 0 ? "+" : string.Empty)}{PointsDelta}";
    /// <summary>
    /// Any reason code other than the three listed, including an empty one, is shown as an earning.
    /// </summary>
    public string ReasonText => LocalizationService.Get(ReasonCode switch
    {
        "Spend" => "Bonus.ReasonSpend",
        "ReturnSpendRestore" => "Bonus.ReasonReturnRestore",
        "ReturnEarnReversal" => "Bonus.ReasonReturnReverse",
        _ => "Bonus.ReasonEarn"
    });
}
