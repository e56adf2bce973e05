/*
 * Writes two kinds of .xlsx workbook with ClosedXML: a flat product list and a sales report
 * summary. Each method builds a new in-memory workbook and puts a header in row 1. It fills the
 * following rows, sizes the columns to their content and saves to the given path. The report
 * writer always produces the summary sheet. It adds the top-products and daily-sales sheets only
 * when those lists have entries. Sheet names and headers are fixed literals, not localization
 * keys.
 */
using ClosedXML.Excel;
using QuaneZa.Models;
using System.Collections.Generic;

namespace QuaneZa.Services
{
    public static class ExcelExportService
    {
        /// <summary>
        /// The header sits in row 1 and each product takes the next row, so the n-th product lands
        /// in row n + 1. An empty sequence yields a sheet with only the header. The sequence is
        /// enumerated once.
        /// </summary>
        public static void ExportProducts(IEnumerable<ProductItem> products, string filePath)
        {
            using XLWorkbook workbook = new();
            IXLWorksheet sheet = workbook.Worksheets.Add("Товары");

            string[] headers =
            {
                "Название", "Код (SKU)", "Штрихкод", "Категория", "Вариант",
                "Розничная цена", "Оптовая цена", "Себестоимость", "Остаток", "Продаж"
            };

            // ClosedXML cell indexes are 1-based, hence i + 1 for the column.
            for (int i = 0; i < headers.Length; i++)
            {
                IXLCell cell = sheet.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#356DFF");
                cell.Style.Font.FontColor = XLColor.White;
            }

            int row = 2;
            foreach (ProductItem product in products)
            {
                sheet.Cell(row, 1).Value = product.Name;
                sheet.Cell(row, 2).Value = product.Sku;
                sheet.Cell(row, 3).Value = product.Barcode;
                sheet.Cell(row, 4).Value = product.Category;
                sheet.Cell(row, 5).Value = product.Variant;
                // Prices are stored as numbers, not text, so the sheet can sum and sort them. The
                // format applied below only changes how they display.
                sheet.Cell(row, 6).Value = (double)product.RetailPrice;
                sheet.Cell(row, 7).Value = (double)product.WholesalePrice;
                sheet.Cell(row, 8).Value = (double)product.CostPrice;
                sheet.Cell(row, 9).Value = product.Stock;
                sheet.Cell(row, 10).Value = product.SalesCount;

                // Columns 6 to 8 are the three price columns; stock and sales count keep the
                // default number format.
                for (int c = 6; c <= 8; c++)
                {
                    sheet.Cell(row, c).Style.NumberFormat.Format = "#,##0.00";
                }

                row++;
            }

            // This runs after all rows are written, so the widths account for the longest value
            // and not just the headers.
            sheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// The summary is a two-column label and value list. Its values are preformatted strings,
        /// so they are stored in the cells as text rather than as numbers.
        /// </summary>
        public static void ExportReport(ReportSummary report, string period, string filePath)
        {
            using XLWorkbook workbook = new();
            IXLWorksheet sheet = workbook.Worksheets.Add("Сводка");

            sheet.Cell(1, 1).Value = "Показатель";
            sheet.Cell(1, 2).Value = "Значение";
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 2).Style.Font.Bold = true;

            // Amounts use F2 with the current culture, which gives two decimals. For example,
            // 1234.5 becomes 1234.50 with that culture's decimal separator.
            List<(string Label, string Value)> rows = new()
            {
                ("Период", period),
                ("Чистые продажи", report.NetSales.ToString("F2")),
                ("Валовая прибыль", report.GrossProfit.ToString("F2")),
                ("Средний чек", report.AverageCheck.ToString("F2")),
                ("Возвраты", report.Returns.ToString("F2")),
                ("Наличные продажи", report.CashSales.ToString("F2")),
                ("Продажи картой", report.CardSales.ToString("F2"))
            };
            // Each card breakdown line is indented with three spaces and follows the card total,
            // so it reads as a sub-item of that row. With two card lines the list has 7 + 2 + 3 =
            // 12 entries, filling rows 2 to 13.
            foreach (CardSalesLine line in report.CardLines)
            {
                rows.Add(("   " + line.Name, line.Amount.ToString("F2")));
            }
            rows.Add(("Количество чеков", report.ReceiptCount.ToString()));
            rows.Add(("Продано единиц", report.UnitsSold.ToString()));
            rows.Add(("Мало на складе", report.LowStockCount.ToString()));

            for (int i = 0; i < rows.Count; i++)
            {
                sheet.Cell(i + 2, 1).Value = rows[i].Label;
                sheet.Cell(i + 2, 2).Value = rows[i].Value;
            }

            // Only the summary sheet is sized here; each optional sheet sizes its own columns.
            sheet.Columns().AdjustToContents();

            // Optional sheets are created only for non-empty lists, so a report with no top
            // products or no daily sales has fewer sheets.
            if (report.TopProducts.Count > 0)
            {
                IXLWorksheet products = workbook.Worksheets.Add("Лучшие товары");
                products.Cell(1, 1).Value = "Название";
                products.Cell(1, 2).Value = "Количество";
                products.Cell(1, 3).Value = "Выручка";
                products.Row(1).Style.Font.Bold = true;
                for (int i = 0; i < report.TopProducts.Count; i++)
                {
                    TopProductReportItem item = report.TopProducts[i];
                    products.Cell(i + 2, 1).Value = item.Name;
                    products.Cell(i + 2, 2).Value = item.Quantity;
                    products.Cell(i + 2, 3).Value = (double)item.Revenue;
                    products.Cell(i + 2, 3).Style.NumberFormat.Format = "#,##0.00";
                }
                products.Columns().AdjustToContents();
            }

            if (report.DailySales.Count > 0)
            {
                IXLWorksheet days = workbook.Worksheets.Add("По дням");
                days.Cell(1, 1).Value = "Дата";
                days.Cell(1, 2).Value = "Выручка";
                days.Cell(1, 3).Value = "Чеков";
                days.Row(1).Style.Font.Bold = true;
                for (int i = 0; i < report.DailySales.Count; i++)
                {
                    DailySalesReportItem item = report.DailySales[i];
                    // The date is written as dd.MM.yyyy text, not as an Excel date value.
                    days.Cell(i + 2, 1).Value = item.Date.ToString("dd.MM.yyyy");
                    days.Cell(i + 2, 2).Value = (double)item.Revenue;
                    days.Cell(i + 2, 2).Style.NumberFormat.Format = "#,##0.00";
                    days.Cell(i + 2, 3).Value = item.ReceiptCount;
                }
                days.Columns().AdjustToContents();
            }

            workbook.SaveAs(filePath);
        }
    }
}
