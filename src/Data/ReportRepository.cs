/*
 * Computes the dashboard summary for a local date range: net sales and returns per payment method,
 * gross profit, units sold, low-stock count, the top eight products and per-day totals. GetSummary
 * opens one connection and runs five commands in sequence. Four of them share the same UTC text
 * bounds and the same set of counted sale statuses. The aggregates are summed in minor units in
 * SQL and divided by 100 here. Which card lines appear depends on PaymentMethodService settings,
 * not on the data. The results are then assembled into one ReportSummary.
 */
using Microsoft.Data.Sqlite;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Data;

public sealed class ReportRepository
{
    private readonly DatabaseService _database;

    public ReportRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// The range is half-open: sales at toLocal itself are excluded.
    /// </summary>
    public ReportSummary GetSummary(DateTime fromLocal, DateTime toLocal)
    {
        // The sales table stores UTC datetimes; convert the picked local bounds to UTC
        // before comparing.
        var fromUtc = fromLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var toUtc = toLocal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        using var connection = _database.OpenConnection();

        // Every total starts at zero, so an empty period yields an all-zero summary.
        decimal net = 0, returns = 0, cash = 0, card = 0, debt = 0, grossProfit = 0, card1 = 0, card2 = 0, card3 = 0;
        int count = 0, unitsSold = 0, lowStockCount = 0;

        using (var command = connection.CreateCommand())
        {
            // For each receipt, net is total minus returned. A Cash receipt with total 1000 and
            // 200 returned adds 800 to net and cash and 200 to returns. COUNT(*) also counts fully
            // Returned receipts, so they lower AverageCheck.
            command.CommandText = @"SELECT
    COALESCE(SUM(s.TotalMinor - s.ReturnedMinor),0),
    COALESCE(SUM(s.ReturnedMinor),0),
    COUNT(*),
    COALESCE(SUM(CASE WHEN s.PaymentMethod='Cash' THEN s.TotalMinor - s.ReturnedMinor ELSE 0 END),0),
    COALESCE(SUM(CASE WHEN s.PaymentMethod IN ('Card1','Card2','Card3') THEN s.TotalMinor - s.ReturnedMinor ELSE 0 END),0),
    COALESCE(SUM(CASE WHEN s.PaymentMethod='Debt' THEN s.TotalMinor - s.ReturnedMinor ELSE 0 END),0),
    COALESCE(SUM(CASE WHEN s.PaymentMethod='Card1' THEN s.TotalMinor - s.ReturnedMinor ELSE 0 END),0),
    COALESCE(SUM(CASE WHEN s.PaymentMethod='Card2' THEN s.TotalMinor - s.ReturnedMinor ELSE 0 END),0),
    COALESCE(SUM(CASE WHEN s.PaymentMethod='Card3' THEN s.TotalMinor - s.ReturnedMinor ELSE 0 END),0)
FROM Sales s
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned');";
            command.Parameters.AddWithValue("$from", fromUtc);
            command.Parameters.AddWithValue("$to", toUtc);
            using var reader = command.ExecuteReader();
            // An aggregate query without GROUP BY yields exactly one row, even when no sales
            // match.
            if (reader.Read())
            {
                net = reader.GetInt64(0) / 100m;
                returns = reader.GetInt64(1) / 100m;
                count = reader.GetInt32(2);
                cash = reader.GetInt64(3) / 100m;
                card = reader.GetInt64(4) / 100m;
                debt = reader.GetInt64(5) / 100m;
                card1 = reader.GetInt64(6) / 100m;
                card2 = reader.GetInt64(7) / 100m;
                card3 = reader.GetInt64(8) / 100m;
            }
        }

        // Only enabled cards are shown.
        var cardLines = new List<CardSalesLine>();
        // Card1Sales through Card3Sales are still filled in for disabled cards; only CardLines
        // skips them.
        if (PaymentMethodService.IsEnabled("Card1"))
            cardLines.Add(new CardSalesLine(PaymentMethodService.GetCardName(1), card1));
        if (PaymentMethodService.IsEnabled("Card2"))
            cardLines.Add(new CardSalesLine(PaymentMethodService.GetCardName(2), card2));
        if (PaymentMethodService.IsEnabled("Card3"))
            cardLines.Add(new CardSalesLine(PaymentMethodService.GetCardName(3), card3));

        using (var command = connection.CreateCommand())
        {
            // Revenue uses the same discount-ratio formula as the report builder. The cost
            // fallback differs: it takes the highest-Id purchase item for the product, with no
            // date limit.
            command.CommandText = @"SELECT COALESCE(SUM((si.Quantity - si.ReturnedQuantity) * si.UnitPriceMinor *
           CASE WHEN s.SubtotalMinor > 0 THEN (s.TotalMinor * 1.0 / s.SubtotalMinor) ELSE 1 END),0),
       COALESCE(SUM(si.Quantity - si.ReturnedQuantity),0),
       COALESCE(SUM((si.Quantity - si.ReturnedQuantity) *
           CASE WHEN si.UnitCostMinor > 0 THEN si.UnitCostMinor
                ELSE COALESCE((SELECT pri.UnitCostMinor
                               FROM PurchaseReceiptItems pri
                               WHERE pri.ProductId = si.ProductId
                               ORDER BY pri.Id DESC LIMIT 1), 0) END),0)
FROM SaleItems si
JOIN Sales s ON s.Id = si.SaleId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned');";
            command.Parameters.AddWithValue("$from", fromUtc);
            command.Parameters.AddWithValue("$to", toUtc);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // Multiplying by the 1.0 ratio makes SQLite return REAL values, while integer-only
                // sums return INTEGER. GetValue with Convert handles either type. Revenue here is
                // not rounded before subtracting cost.
                var discountedRevenue = Convert.ToDecimal(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) / 100m;
                unitsSold = Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                var cost = Convert.ToDecimal(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture) / 100m;
                grossProfit = discountedRevenue - cost;
            }
        }

        using (var command = connection.CreateCommand())
        {
            // lowStockCount counts the main sales warehouse only.
            command.CommandText = "SELECT COUNT(*) FROM StockBalances WHERE WarehouseId=$warehouse AND Quantity <= 5;";
            // The threshold is inclusive, so a balance of exactly 5 counts, and so do zero and
            // negative balances.
            command.Parameters.AddWithValue("$warehouse", DatabaseService.DefaultWarehouseId);
            // The null-coalesce makes a null scalar count as 0.
            lowStockCount = Convert.ToInt32(command.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture);
        }

        var list = new List<TopProductReportItem>();
        using (var command = connection.CreateCommand())
        {
            // HAVING drops products whose units were all returned. Ties on quantity are broken by
            // revenue, and at most 8 rows are returned.
            command.CommandText = @"SELECT p.NameKey, p.CustomName,
       COALESCE(SUM(si.Quantity - si.ReturnedQuantity),0) AS Qty,
       COALESCE(SUM((si.Quantity - si.ReturnedQuantity) * si.UnitPriceMinor *
           CASE WHEN s.SubtotalMinor > 0 THEN (s.TotalMinor * 1.0 / s.SubtotalMinor) ELSE 1 END),0) AS Revenue
FROM SaleItems si
JOIN Sales s ON s.Id = si.SaleId
JOIN Products p ON p.Id = si.ProductId
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY p.Id
HAVING Qty > 0
ORDER BY Qty DESC, Revenue DESC
LIMIT 8;";
            command.Parameters.AddWithValue("$from", fromUtc);
            command.Parameters.AddWithValue("$to", toUtc);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A non-NULL CustomName is used even when it is empty; only NULL falls back to the
                // localized NameKey.
                var name = reader.IsDBNull(1) ? null : reader.GetString(1);
                name ??= LocalizationService.Get(reader.GetString(0));
                list.Add(new TopProductReportItem(
                    name,
                    Convert.ToInt32(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture),
                    Convert.ToDecimal(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture) / 100m));
            }
        }

        var dailySales = new List<DailySalesReportItem>();
        using (var command = connection.CreateCommand())
        {
            // Group by the day in local time.
            command.CommandText = @"SELECT date(s.CreatedAtUtc,'localtime') AS Day,
       COALESCE(SUM(s.TotalMinor - s.ReturnedMinor),0), COUNT(*)
FROM Sales s
WHERE s.CreatedAtUtc >= $from AND s.CreatedAtUtc < $to
  AND s.Status IN ('Completed','PartiallyReturned','Returned')
GROUP BY Day ORDER BY Day;";
            // date() with 'localtime' converts each UTC timestamp to SQLite's local zone before
            // taking the day. Days without sales produce no row.
            command.Parameters.AddWithValue("$from", fromUtc);
            command.Parameters.AddWithValue("$to", toUtc);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each day text becomes a DateTime at midnight with no time-zone kind.
                var date = DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                dailySales.Add(new DailySalesReportItem(date, reader.GetInt64(1) / 100m, reader.GetInt32(2)));
            }
        }

        // AverageCheck is guarded against a zero count. For example, a net of 90.00 over 3
        // receipts gives 30.00.
        return new ReportSummary
        {
            NetSales = net,
            GrossProfit = grossProfit,
            Returns = returns,
            ReceiptCount = count,
            AverageCheck = count == 0 ? 0 : net / count,
            CashSales = cash, CardSales = card,
            Card1Sales = card1, Card2Sales = card2, Card3Sales = card3,
            DebtSales = debt,
            UnitsSold = unitsSold,
            LowStockCount = lowStockCount,
            TopProducts = list,
            DailySales = dailySales,
            CardLines = cardLines
        };
    }
}
