/*
 * Builds a one-sheet Excel workbook reporting a customer's purchase lines and saves it to
 * filePath. Write lays out a header block (title, optional phone, period, categories, products,
 * creation time), then a styled column-header row, one row per purchase line, a bold totals row
 * and an italic note. PeriodText and ProductsText turn the filter into header strings, and every
 * label comes from LocalizationService keys.
 */
using ClosedXML.Excel;
using QuaneZa.Models;

namespace QuaneZa.Services;

/// <summary>Выгрузка отчёта по покупкам покупателя в Excel.</summary>
public static class CustomerPurchasesExport
{
    public static void Write(CustomerItem customer, IReadOnlyList<CustomerPurchaseLine> lines,
        CustomerPurchaseFilter filter, IReadOnlyList<CustomerProductOption> chosenProducts, string filePath)
    {
        // The using declaration disposes the workbook when Write returns, after SaveAs.
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(LocalizationService.Get("CustomerInfo.XlsSheet"));

        int r = 1;
        ws.Cell(r, 1).Value = LocalizationService.Format("CustomerInfo.XlsTitle", customer.Name);
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        r++;
        // The phone row is skipped when the phone is blank, so every later row index shifts up by
        // one.
        if (!string.IsNullOrWhiteSpace(customer.Phone))
        {
            ws.Cell(r, 1).Value = LocalizationService.Get("Customers.Phone") + ": " + customer.Phone;
            r++;
        }
        ws.Cell(r, 1).Value = LocalizationService.Get("CustomerInfo.XlsPeriod") + ": " + PeriodText(filter); r++;
        ws.Cell(r, 1).Value = LocalizationService.Get("CustomerInfo.XlsCategories") + ": "
            + (filter.Categories is null || filter.Categories.Count == 0
                ? LocalizationService.Get("CustomerInfo.XlsAll")
                : string.Join(", ", filter.Categories)); r++;
        ws.Cell(r, 1).Value = LocalizationService.Get("CustomerInfo.XlsProducts") + ": " + ProductsText(filter, chosenProducts); r++;
        // Adding 2 leaves one empty row between the header block and the table.
        ws.Cell(r, 1).Value = LocalizationService.Get("CustomerInfo.XlsCreated") + ": "
            + DateTime.Now.ToString("dd.MM.yyyy HH:mm"); r += 2;

        var headers = new[]
        {
            "CustomerInfo.ColDate", "CustomerInfo.ColReceipt", "CustomerInfo.ColCategory", "CustomerInfo.ColProduct",
            "CustomerInfo.ColVariant", "CustomerInfo.ColSku", "CustomerInfo.ColBarcode", "CustomerInfo.ColQty",
            "CustomerInfo.ColReturned", "CustomerInfo.ColPrice", "CustomerInfo.ColSum", "CustomerInfo.ColPayment"
        };
        // headerRow is kept for freezing panes and as the first row of the width-fitting range.
        int headerRow = r;
        for (int i = 0; i < headers.Length; i++)
        {
            var c = ws.Cell(headerRow, i + 1);
            c.Value = LocalizationService.Get(headers[i]);
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml("#356DFF");
            c.Style.Font.FontColor = XLColor.White;
        }
        r++;

        foreach (var l in lines)
        {
            ws.Cell(r, 1).Value = l.CreatedAt;
            ws.Cell(r, 1).Style.DateFormat.Format = "dd.MM.yyyy HH:mm";
            ws.Cell(r, 2).Value = l.ReceiptNumber;
            ws.Cell(r, 3).Value = l.Category;
            ws.Cell(r, 4).Value = l.ProductName;
            ws.Cell(r, 5).Value = l.Variant;
            ws.Cell(r, 6).Value = l.Sku;
            ws.Cell(r, 7).Value = l.Barcode;
            ws.Cell(r, 8).Value = l.Quantity;
            ws.Cell(r, 9).Value = l.ReturnedQuantity;
            // Money values are written as double and shown with grouping and two decimals, so
            // 1234.5 appears as 1,234.50.
            ws.Cell(r, 10).Value = (double)l.UnitPrice;
            ws.Cell(r, 11).Value = (double)l.Total;
            ws.Cell(r, 12).Value = l.PaymentText;
            ws.Cell(r, 10).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(r, 11).Style.NumberFormat.Format = "#,##0.00";
            r++;
        }

        ws.Cell(r, 1).Value = LocalizationService.Get("CustomerInfo.XlsTotal");
        // Totals sum every line. With no lines, the totals row sits right under the headers and
        // shows zeros. Column 10 gets no total.
        ws.Cell(r, 8).Value = lines.Sum(l => l.Quantity);
        ws.Cell(r, 9).Value = lines.Sum(l => l.ReturnedQuantity);
        ws.Cell(r, 11).Value = (double)lines.Sum(l => l.Total);
        ws.Cell(r, 11).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(r, 1, r, headers.Length).Style.Font.Bold = true;
        ws.Range(r, 1, r, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF2FF");
        // This leaves one empty row before the note, so r - 2 below points back at the totals row.
        r += 2;

        ws.Cell(r, 1).Value = LocalizationService.Get("CustomerInfo.XlsNote");
        ws.Cell(r, 1).Style.Font.Italic = true;
        ws.Cell(r, 1).Style.Font.FontColor = XLColor.Gray;

        ws.SheetView.FreezeRows(headerRow);
        // Widths fit only the header row through the totals row, so the title lines and the note
        // in column 1 do not widen it.
        ws.Columns(1, headers.Length).AdjustToContents(headerRow, r - 2);

        wb.SaveAs(filePath);
    }

    private static string PeriodText(CustomerPurchaseFilter filter)
    {
        // The text falls back to all time only when both bounds are missing. A single missing
        // bound prints as an ellipsis, giving "… – <To>".
        if (filter.From is null && filter.To is null)
            return LocalizationService.Get("CustomerInfo.XlsAllTime");
        string from = filter.From?.ToString("dd.MM.yyyy") ?? "…";
        string to = filter.To?.ToString("dd.MM.yyyy") ?? "…";
        return $"{from} – {to}";
    }

    private static string ProductsText(CustomerPurchaseFilter filter, IReadOnlyList<CustomerProductOption> chosen)
    {
        // A null or empty ProductIds list means no product filter.
        if (filter.ProductIds is null || filter.ProductIds.Count <= 0)
            return LocalizationService.Get("CustomerInfo.XlsAll");
        // Names come from chosen options whose id is in the filter, in chosen order, capped at 10.
        // With 14 ids and 12 matching options, 10 names are shown and AndMore gets 4. Ids with no
        // matching option also count toward that remainder.
        var names = chosen.Where(p => filter.ProductIds.Contains(p.ProductId))
            .Select(p => p.Name).Take(10).ToList();
        string s = string.Join(", ", names);
        return filter.ProductIds.Count > names.Count
            ? s + LocalizationService.Format("ProductImport.AndMore", filter.ProductIds.Count - names.Count)
            : s;
    }
}
