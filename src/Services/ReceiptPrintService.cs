/*
 * Prints receipts as WPF flow documents straight to the printer named in PrintSettingsService,
 * without showing a dialog. PrintTestReceipt and PrintSale both pass their data to PrintReceipt.
 * PrintReceipt checks the printer, converts the configured paper width to device-independent units
 * and prints the document that BuildDocument lays out from store settings, item lines and optional
 * sale details. Failures come back as a false result with a message in the out error string, not
 * as exceptions. Centered, Line and Separator build the repeated paragraph styles.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaneZa.Models;

namespace QuaneZa.Services;

public static class ReceiptPrintService
{
    /// <summary>
    /// Prints a fixed one-item receipt with number TEST-0001, total 1 and payment "Cash". Passing
    /// isTest true adds the test banner, and the null sale details leave out every discount and
    /// bonus line.
    /// </summary>
    public static bool PrintTestReceipt(out string? error)
    {
        var lines = new[] { new ReceiptPrintLine(LocalizationService.Get("Print.TestItem"), 1, 1m) };
        return PrintReceipt("TEST-0001", DateTime.Now, lines, 1m, "Cash", true, null, out error);
    }

    /// <summary>
    /// Header values come from the sale, while the item lines are passed in separately and printed
    /// as given.
    /// </summary>
    public static bool PrintSale(SaleResult sale, IReadOnlyList<ReceiptPrintLine> lines, out string? error)
    {
        return PrintReceipt(sale.ReceiptNumber, sale.CreatedAt, lines, sale.Total, sale.PaymentMethod, false, sale, out error);
    }

    /// <summary>
    /// Returns false with a localized message when no printer is configured, before any print
    /// object is created. Any exception from opening the queue, building the document or printing
    /// becomes false plus the exception's message.
    /// </summary>
    private static bool PrintReceipt(string receiptNumber, DateTime createdAt, IReadOnlyList<ReceiptPrintLine> lines,
        decimal total, string paymentMethod, bool isTest, SaleResult? saleInfo, out string? error)
    {
        error = null;
        var printer = PrintSettingsService.Instance;
        if (string.IsNullOrWhiteSpace(printer.PrinterName))
        {
            error = LocalizationService.Get("Print.NoPrinter");
            return false;
        }

        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printer.PrinterName);
            // The dialog is never shown. It only carries the queue and its default ticket, so
            // PrintDocument sends the job straight to that printer.
            var dialog = new PrintDialog { PrintQueue = queue, PrintTicket = queue.DefaultPrintTicket };
            // Converts millimetres to WPF units of 1/96 inch: an 80 mm receipt gives 80 / 25.4 *
            // 96 ≈ 302.4.
            var width = printer.ReceiptWidthMm / 25.4 * 96d;
            var document = BuildDocument(receiptNumber, createdAt, lines, total, paymentMethod, isTest, saleInfo, width);
            // The print job is named "QUANEZA " plus the receipt number. Printing finishes before
            // the using declarations dispose the queue and the server at the end of the try block.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "QUANEZA " + receiptNumber);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Lays the receipt out top to bottom: optional logo, store header, optional test banner,
    /// receipt number and time, item lines, discounts, total, payment method, earned bonus and
    /// footer. Store settings are loaded again on every call, so a change shows on the next
    /// receipt.
    /// </summary>
    private static FlowDocument BuildDocument(string receiptNumber, DateTime createdAt, IReadOnlyList<ReceiptPrintLine> lines,
        decimal total, string paymentMethod, bool isTest, SaleResult? saleInfo, double width)
    {
        var store = StoreSettingsService.Instance.Load();
        // Setting ColumnWidth to infinity keeps all text in one column across the page width,
        // which is the receipt width passed in; otherwise FlowDocument may split a page into
        // several columns.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Montserrat"),
            FontSize = 10.5,
            Foreground = Brushes.Black,
            PageWidth = width,
            PagePadding = new Thickness(10, 10, 10, 12),
            ColumnWidth = double.PositiveInfinity
        };

        // The logo is added only when it is enabled and a file exists at LogoPath.
        if (store.ShowLogo && File.Exists(StoreSettingsService.Instance.LogoPath))
        {
            try
            {
                // Drawn at 48 by 48 with uniform stretch, so the logo's aspect ratio is kept.
                var image = new Image
                {
                    Source = new BitmapImage(new Uri(StoreSettingsService.Instance.LogoPath, UriKind.Absolute)),
                    Width = 48,
                    Height = 48,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                doc.Blocks.Add(new BlockUIContainer(image)
                {
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 5)
                });
            }
            catch
            {
                // Printing must succeed even when the logo file is damaged or unavailable.
            }
        }
        // A blank store name falls back to QUANEZA.
        doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(store.StoreName) ? "QUANEZA" : store.StoreName))
        {
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2)
        });
        // Each header line is added only when it has text. The address and tax id lines also need
        // their show flags.
        if (!string.IsNullOrWhiteSpace(store.Slogan)) doc.Blocks.Add(Centered(store.Slogan, 9.5));
        if (!string.IsNullOrWhiteSpace(store.Phone)) doc.Blocks.Add(Centered(store.Phone, 9.5));
        if (store.ShowAddress && !string.IsNullOrWhiteSpace(store.Address)) doc.Blocks.Add(Centered(store.Address, 9.5));
        if (store.ShowTaxId && !string.IsNullOrWhiteSpace(store.TaxId)) doc.Blocks.Add(Centered("VÖEN: " + store.TaxId, 9.5));
        if (isTest) doc.Blocks.Add(new Paragraph(new Run(LocalizationService.Get("Print.TestReceipt")))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 7, 0, 8)
        });

        doc.Blocks.Add(Separator());
        doc.Blocks.Add(Line(LocalizationService.Get("Sales.ReceiptNumber") + ": " + receiptNumber));
        doc.Blocks.Add(Line(createdAt.ToString("dd.MM.yyyy HH:mm")));
        doc.Blocks.Add(Separator());

        // A blank currency symbol falls back to ₼.
        var currency = string.IsNullOrWhiteSpace(store.CurrencySymbol) ? "₼" : store.CurrencySymbol;
        foreach (var line in lines)
        {
            doc.Blocks.Add(Line(line.Name, FontWeights.SemiBold));
            // Each item uses two paragraphs: the name in semibold, then quantity × unit price and
            // the line's Total, both amounts with two decimals. For example, quantity 2 at 1.5
            // prints "2 × 1.50 ₼" followed by the line's Total.
            doc.Blocks.Add(Line($"{line.Quantity} × {line.UnitPrice:0.00} {currency}                         {line.Total:0.00} {currency}"));
        }

        doc.Blocks.Add(Separator());
        // Discount and bonus-used lines appear only for real sales, and only when their values are
        // above zero.
        if (saleInfo is not null)
        {
            if (saleInfo.CustomerDiscount > 0) doc.Blocks.Add(Line($"{LocalizationService.Get("Receipt.CustomerDiscount")}: -{saleInfo.CustomerDiscount:0.00} {currency}"));
            if (saleInfo.PromotionDiscount > 0) doc.Blocks.Add(Line($"{LocalizationService.Get("Receipt.PromotionDiscount")}: -{saleInfo.PromotionDiscount:0.00} {currency}"));
            // Points are shown as money at 100 points per currency unit, with the raw count in
            // brackets: 250 points prints -2.50 followed by (250).
            if (saleInfo.BonusUsedPoints > 0) doc.Blocks.Add(Line($"{LocalizationService.Get("Receipt.BonusUsed")}: -{saleInfo.BonusUsedPoints / 100m:0.00} {currency} ({saleInfo.BonusUsedPoints})"));
        }
        // The total is printed as passed in. It is not recomputed from the lines or the discounts.
        doc.Blocks.Add(new Paragraph(new Run($"{LocalizationService.Get("Purchases.Total")}: {total:0.00} {currency}"))
        {
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 4, 0, 2)
        });
        // Cards print under their own names; unknown values print as cash.
        doc.Blocks.Add(Line(PaymentMethodService.GetDisplayName(paymentMethod)));
        // With no sale details the null-conditional comparison is false, so test receipts never
        // show earned bonus.
        if (saleInfo?.BonusEarnedPoints > 0) doc.Blocks.Add(Line($"{LocalizationService.Get("Receipt.BonusEarned")}: +{saleInfo.BonusEarnedPoints}"));
        // A blank footer falls back to the localized thank-you text.
        doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(store.Footer) ? LocalizationService.Get("Print.ThankYou") : store.Footer))
        {
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        });
        return doc;
    }

    /// <summary>
    /// Centered paragraph for the optional store header lines.
    /// </summary>
    private static Paragraph Centered(string text, double fontSize) => new(new Run(text))
    {
        TextAlignment = TextAlignment.Center,
        FontSize = fontSize,
        Margin = new Thickness(0, 1, 0, 1)
    };

    /// <summary>
    /// Left-aligned paragraph, in normal weight unless a weight is given.
    /// </summary>
    private static Paragraph Line(string text, FontWeight? weight = null) => new(new Run(text))
    {
        FontWeight = weight ?? FontWeights.Normal,
        Margin = new Thickness(0, 1, 0, 1)
    };

    /// <summary>
    /// Fixed line of 32 dashes, centered, with extra space above and below.
    /// </summary>
    private static Paragraph Separator() => new(new Run("--------------------------------"))
    {
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 4, 0, 4)
    };
}
