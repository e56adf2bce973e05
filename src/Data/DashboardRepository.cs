/*
 * Builds the figures for a sales dashboard from a SQLite store. It produces a one-call summary of
 * today's money totals and counts, a ranked list of recent top products and a seven-day revenue
 * series, plus four lists of today's individual sales, debt entries, expenses and returns. Each
 * public method opens its own connection from the database service and disposes it on return. The
 * summary runs all its queries on that one connection through two scalar helpers. Amounts are read
 * as whole minor units and divided by 100 into decimals, and "today" means the local calendar date
 * of each UTC timestamp.
 */
using Microsoft.Data.Sqlite;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Data;

public sealed class DashboardRepository
{
    /// <summary>
    /// Source of connections only; no connection is kept between calls, so each method works on a
    /// fresh one.
    /// </summary>
    private readonly DatabaseService _database;

    public DashboardRepository(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// Runs every summary query in sequence on one connection and returns plain values, with no
    /// caching. Daily figures compare the local date of CreatedAtUtc with the local date now, so
    /// the day boundary follows the machine's time zone, not UTC.
    /// </summary>
    public DashboardSummary GetSummary()
    {
        using var connection = _database.OpenConnection();

        // Sales are summed net of returned value with no status filter, so any row dated today
        // contributes; COALESCE turns an empty day into 0 instead of NULL.
        var sales = ScalarMoney(connection, """
            SELECT COALESCE(SUM(TotalMinor-ReturnedMinor),0) FROM Sales
            WHERE date(CreatedAtUtc,'localtime')=date('now','localtime');
            """);
        // Same sum for the previous local day, for comparison against today.
        var previousSales = ScalarMoney(connection, """
            SELECT COALESCE(SUM(TotalMinor-ReturnedMinor),0) FROM Sales
            WHERE date(CreatedAtUtc,'localtime')=date('now','localtime','-1 day');
            """);
        // Taken from return receipts dated today rather than from the sales, so returns made today
        // count even when the sale was on an earlier day.
        var refunds = ScalarMoney(connection, """
            SELECT COALESCE(SUM(TotalMinor),0) FROM ReturnReceipts
            WHERE date(CreatedAtUtc,'localtime')=date('now','localtime');
            """);
        // All-time balance, not daily: unpaid parts of posted purchase receipts minus every
        // supplier payment, floored at zero by the two-argument MAX. For example, 50000 owed and
        // 60000 paid gives -10000, reported as 0.00.
        var supplierDebt = ScalarMoney(connection, """
            SELECT MAX(
                COALESCE((SELECT SUM(TotalMinor-PaidMinor) FROM PurchaseReceipts WHERE Status='Posted'),0)
                - COALESCE((SELECT SUM(AmountMinor) FROM SupplierPayments),0), 0);
            """);
        var debts = ScalarMoney(connection, """
            SELECT COALESCE(SUM(TotalMinor-ReturnedMinor),0) FROM Sales
            WHERE PaymentMethod='Debt' AND date(CreatedAtUtc,'localtime')=date('now','localtime');
            """);
        // Expenses and withdrawals both count as money out; other movement types are excluded.
        var expenses = ScalarMoney(connection, """
            SELECT COALESCE(SUM(AmountMinor),0) FROM CashMovements
            WHERE MovementType IN ('Expense','Withdrawal')
              AND date(CreatedAtUtc,'localtime')=date('now','localtime');
            """);
        var refundCount = ScalarInt(connection,
            "SELECT COUNT(*) FROM ReturnReceipts WHERE date(CreatedAtUtc,'localtime')=date('now','localtime');");
        // Counts every sale row dated today, with no status filter; it is also the divisor for the
        // average check.
        var receiptCount = ScalarInt(connection,
            "SELECT COUNT(*) FROM Sales WHERE date(CreatedAtUtc,'localtime')=date('now','localtime');");
        // The range is inclusive, so zero stock counts as low while negative balances are left
        // out.
        var lowStock = ScalarInt(connection,
            "SELECT COUNT(*) FROM StockBalances WHERE Quantity BETWEEN 0 AND 5;");
        // CURRENT_TIMESTAMP yields UTC as 'YYYY-MM-DD HH:MM:SS' text, so the bounds are compared
        // as text; both bounds are inclusive.
        var activePromotions = ScalarInt(connection, """
            SELECT COUNT(*) FROM Promotions
            WHERE IsActive=1 AND StartsAtUtc<=CURRENT_TIMESTAMP AND EndsAtUtc>=CURRENT_TIMESTAMP;
            """);

        var profit = 0m;
        using (var command = connection.CreateCommand())
        {
            // Net the line price by the receipt's discount ratio and count only
            // units the customer kept.
            command.CommandText = """
                SELECT COALESCE(SUM(((si.UnitPriceMinor * CASE WHEN s.SubtotalMinor>0 THEN s.TotalMinor*1.0/s.SubtotalMinor ELSE 1 END)
                       - si.UnitCostMinor)
                       * (si.Quantity-si.ReturnedQuantity)),0)
                FROM SaleItems si JOIN Sales s ON s.Id=si.SaleId
                WHERE date(s.CreatedAtUtc,'localtime')=date('now','localtime');
                """;
            // The discount ratio makes the SUM a real number, which Convert.ToInt64 rounds to
            // whole minor units before scaling. Example: unit price 1000 with receipt subtotal
            // 2000 and total 1800 gives ratio 0.9 and net price 900. With cost 700 and 3 sold, 1
            // returned, profit is 200 × 2 = 400, shown as 4.00.
            profit = Convert.ToInt64(command.ExecuteScalar() ?? 0,
                System.Globalization.CultureInfo.InvariantCulture) / 100m;
        }

        var topProducts = new List<DashboardProductItem>();
        using (var command = connection.CreateCommand())
        {
            // Unlike the daily figures, the window is a rolling seven days measured in UTC from
            // now, and only the listed statuses count. Products are grouped by id, ranked by units
            // kept and capped at six.
            command.CommandText = """
                SELECT COALESCE(p.NameKey,''), p.CustomName, p.Sku, SUM(si.Quantity-si.ReturnedQuantity),
                       -- Net revenue: line price scaled by the receipt's discount ratio, counting
                       -- only units the customer kept. LineTotalMinor is stored before discounts
                       -- and is never reduced on a return, so it overstates revenue.
                       CAST(ROUND(COALESCE(SUM((si.Quantity-si.ReturnedQuantity) * si.UnitPriceMinor *
                           CASE WHEN s.SubtotalMinor>0 THEN (s.TotalMinor*1.0/s.SubtotalMinor) ELSE 1 END),0)) AS INTEGER)
                FROM SaleItems si JOIN Sales s ON s.Id=si.SaleId JOIN Products p ON p.Id=si.ProductId
                WHERE s.CreatedAtUtc>=datetime('now','-7 days')
                  AND s.Status IN ('Completed','PartiallyReturned','Returned')
                GROUP BY si.ProductId ORDER BY SUM(si.Quantity-si.ReturnedQuantity) DESC LIMIT 6;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var customName = reader.IsDBNull(1) ? null : reader.GetString(1);
                // Name priority: the custom name, then the localized text for the name key, then
                // the SKU when the key is blank.
                var name = customName ?? (string.IsNullOrWhiteSpace(reader.GetString(0)) ? reader.GetString(2) : LocalizationService.Get(reader.GetString(0)));
                topProducts.Add(new DashboardProductItem
                {
                    Name = name,
                    Quantity = Convert.ToInt32(reader.GetInt64(3), System.Globalization.CultureInfo.InvariantCulture),
                    Revenue = reader.GetInt64(4) / 100m
                });
            }
        }

        var days = new List<DashboardDayItem>();
        using (var command = connection.CreateCommand())
        {
            // The recursive CTE yields offsets 6 down to 0, giving seven rows with the oldest
            // first. The LEFT JOIN keeps days with no sales, where SUM falls back to 0 and
            // COUNT(s.Id) is 0.
            command.CommandText = """
                WITH RECURSIVE d(x) AS (SELECT 6 UNION ALL SELECT x-1 FROM d WHERE x>0)
                SELECT date('now','localtime','-'||d.x||' day') AS Day,
                       COALESCE(SUM(s.TotalMinor-s.ReturnedMinor),0), COUNT(s.Id)
                FROM d LEFT JOIN Sales s ON date(s.CreatedAtUtc,'localtime')=date('now','localtime','-'||d.x||' day')
                GROUP BY d.x ORDER BY d.x DESC;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                days.Add(new DashboardDayItem
                {
                    Date = DateTime.Parse(reader.GetString(0), System.Globalization.CultureInfo.InvariantCulture),
                    Revenue = reader.GetInt64(1) / 100m,
                    ReceiptCount = Convert.ToInt32(reader.GetInt64(2), System.Globalization.CultureInfo.InvariantCulture)
                });
        }

        // Bar widths scale to the best day: with a peak of 500.00, a day of 250.00 gets 20 + 0.5 ×
        // 230 = 135 and the peak gets 250. When no day has positive revenue, every bar gets the
        // minimum width of 8.
        var peak = days.Count == 0 ? 0 : days.Max(x => x.Revenue);
        foreach (var day in days)
            day.BarWidth = peak <= 0 ? 8 : 20 + (double)(day.Revenue / peak) * 230;

        return new DashboardSummary
        {
            DebtsToday = debts,
            ExpensesToday = expenses,
            SalesToday = sales,
            SalesPrevious = previousSales,
            ProfitToday = profit,
            ReceiptCount = receiptCount,
            AverageCheck = receiptCount == 0 ? 0 : sales / receiptCount,
            ReturnsToday = refunds,
            ReturnsCountToday = refundCount,
            SupplierDebt = supplierDebt,
            LowStockCount = lowStock,
            ActivePromotions = activePromotions,
            TopProducts = topProducts,
            Days = days
        };
    }

    /// <summary>
    /// Today's sales in the listed statuses, newest first by Id. Each row carries the local time,
    /// receipt number, payment method display name and the amount net of returns.
    /// </summary>
    public List<DashboardDetailRow> GetTodaySales()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT strftime('%H:%M', CreatedAtUtc, 'localtime'), ReceiptNumber,
                   COALESCE(PaymentMethod,''), (TotalMinor - ReturnedMinor)
            FROM Sales
            WHERE date(CreatedAtUtc,'localtime')=date('now','localtime')
              AND Status IN ('Completed','PartiallyReturned','Returned')
            ORDER BY Id DESC;
            """;
        var rows = new List<DashboardDetailRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(new DashboardDetailRow(reader.GetString(0), reader.GetString(1),
                PaymentMethodService.GetDisplayName(reader.GetString(2)), reader.GetInt64(3) / 100m));
        return rows;
    }

    /// <summary>
    /// Builds one list from two queries: today's debt sales first, then today's debt payments. Each
    /// block is newest first, so the rows are not merged by time.
    /// </summary>
    public List<DashboardDetailRow> GetTodayDebt()
    {
        using var connection = _database.OpenConnection();
        var rows = new List<DashboardDetailRow>();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT strftime('%H:%M', s.CreatedAtUtc, 'localtime'), s.ReceiptNumber,
                       COALESCE(c.Name,''), (s.TotalMinor - s.ReturnedMinor)
                FROM Sales s LEFT JOIN Customers c ON c.Id = s.CustomerId
                WHERE s.PaymentMethod='Debt'
                  AND date(s.CreatedAtUtc,'localtime')=date('now','localtime')
                ORDER BY s.Id DESC;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var customer = reader.GetString(2);
                var detail = LocalizationService.Get("Detail.DebtSale");
                // The customer name is appended only when the sale has one; the LEFT JOIN plus
                // COALESCE leaves it empty otherwise.
                if (customer.Length > 0) detail = detail + " · " + customer;
                rows.Add(new DashboardDetailRow(reader.GetString(0), reader.GetString(1), detail,
                    reader.GetInt64(3) / 100m));
            }
        }

        using (var command = connection.CreateCommand())
        {
            // Payments are negated so they show as reductions of debt next to the positive debt
            // sales.
            command.CommandText = """
                SELECT strftime('%H:%M', t.CreatedAtUtc, 'localtime'), COALESCE(c.Name,''),
                       COALESCE(t.PaymentMethod,''), -t.AmountMinor
                FROM CustomerDebtTransactions t LEFT JOIN Customers c ON c.Id = t.CustomerId
                WHERE t.TypeCode='Payment'
                  AND date(t.CreatedAtUtc,'localtime')=date('now','localtime')
                ORDER BY t.Id DESC;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var customer = reader.GetString(1);
                var method = reader.GetString(2);
                var detail = LocalizationService.Get("Detail.DebtPayment");
                // The payment method and customer are appended only when present, in that order.
                if (method.Length > 0) detail = detail + " · " + PaymentMethodService.GetDisplayName(method);
                if (customer.Length > 0) detail = detail + " · " + customer;
                // Payments have no receipt number, so the second column holds the customer name,
                // or a dash when there is none.
                rows.Add(new DashboardDetailRow(reader.GetString(0),
                    reader.GetString(1).Length > 0 ? reader.GetString(1) : "—",
                    detail, reader.GetInt64(3) / 100m));
            }
        }

        return rows;
    }

    public List<DashboardDetailRow> GetTodayExpenses()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The description falls back from a non-empty note to the category, then to empty text; a
        // missing payment method is read as cash.
        command.CommandText = """
            SELECT strftime('%H:%M', m.CreatedAtUtc, 'localtime'),
                   COALESCE(NULLIF(m.Notes,''), COALESCE(m.Category,'')),
                   COALESCE(m.PaymentMethod,'Cash'), m.AmountMinor, m.MovementType
            FROM CashMovements m
            WHERE m.MovementType IN ('Expense','Withdrawal')
              AND date(m.CreatedAtUtc,'localtime')=date('now','localtime')
            ORDER BY m.Id DESC;
            """;
        var rows = new List<DashboardDetailRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Any movement type other than Withdrawal gets the expense label; the query returns
            // only the two types.
            var label = LocalizationService.Get(reader.GetString(4) == "Withdrawal" ? "CashShift.Withdrawal" : "CashShift.Expense");
            var comment = reader.GetString(1);
            // When neither note nor category is set, the movement type label stands in as the
            // description; a stored category code is shown by its name.
            if (comment.Length == 0) comment = label;
            else if (CashMovementCategories.Codes.Contains(comment)) comment = CashMovementCategories.DisplayName(comment);
            rows.Add(new DashboardDetailRow(reader.GetString(0), comment,
                label + " · " + PaymentMethodService.GetDisplayName(reader.GetString(2)),
                reader.GetInt64(3) / 100m));
        }
        return rows;
    }

    public List<DashboardDetailRow> GetTodayReturns()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Today's return receipts, newest first, with the return number, refund method name and
        // refunded amount.
        command.CommandText = """
            SELECT strftime('%H:%M', CreatedAtUtc, 'localtime'), ReturnNumber,
                   COALESCE(RefundMethod,''), TotalMinor
            FROM ReturnReceipts
            WHERE date(CreatedAtUtc,'localtime')=date('now','localtime')
            ORDER BY Id DESC;
            """;
        var rows = new List<DashboardDetailRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(new DashboardDetailRow(reader.GetString(0), reader.GetString(1),
                PaymentMethodService.GetDisplayName(reader.GetString(2)), reader.GetInt64(3) / 100m));
        return rows;
    }

    /// <summary>
    /// Runs a query that returns one integer of minor units and converts it to a decimal amount. It
    /// uses the caller's connection and leaves it open. A null result, from a query returning no
    /// rows, becomes 0.
    /// </summary>
    private static decimal ScalarMoney(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture) / 100m;
    }

    /// <summary>
    /// Same pattern for counts, with the scalar converted to int.
    /// </summary>
    private static int ScalarInt(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt32(command.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    }
}
