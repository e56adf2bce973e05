/*
 * Lays out barcode labels as WPF elements and prints them directly to the printer named in the
 * print settings, without showing a dialog. Print builds an off-screen surface holding a wrap
 * panel of label copies, each produced by BuildLabel. It forces layout on that surface and sends
 * it with PrintVisual. Failures come back through the out parameter and a false result instead of
 * being thrown.
 */
using QuaneZa.Models;
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneZa.Services
{
    /// <summary>Prints barcode labels to the configured printer. The same visual tree is used
    /// for the preview and for the printed label, so what the operator sees is what is printed.</summary>
    public static class LabelPrintService
    {
        /// <summary>
        /// The method returns true once the visual is handed to the queue. On false, error holds
        /// either the localized no-printer text or an exception message.
        /// </summary>
        public static bool Print(ProductItem product, int quantity, int columns, bool showPrice, out string? error)
        {
            error = null;
            string printerName = PrintSettingsService.Instance.PrinterName;
            if (string.IsNullOrWhiteSpace(printerName))
            {
                error = LocalizationService.Get("Print.NoPrinter");
                return false;
            }

            try
            {
                using LocalPrintServer server = new();
                using PrintQueue queue = server.GetPrintQueue(printerName);
                // The dialog only targets the queue and sends the visual; ShowDialog is never
                // called.
                PrintDialog dialog = new() { PrintQueue = queue, PrintTicket = queue.DefaultPrintTicket };
                // A printable width of zero or less falls back to 720 device-independent units.
                double width = dialog.PrintableAreaWidth > 0 ? dialog.PrintableAreaWidth : 720;

                Grid surface = new() { Width = width, Background = Brushes.White, Margin = new Thickness(8) };
                WrapPanel panel = new()
                {
                    Orientation = Orientation.Horizontal,
                    ItemWidth = Math.Max(150, (width - 16) / Math.Clamp(columns, 1, 3))
                };
                surface.Children.Add(panel);

                // Quantity is clamped, so zero or a negative value prints one label and anything
                // above 100 prints 100.
                for (int i = 0; i < Math.Clamp(quantity, 1, 100); i++)
                {
                    // Subtracting 30 leaves room for the label's 4-unit margin, 10-unit padding and
                    // 1-unit border on each side inside the wrap slot.
                    panel.Children.Add(BuildLabel(product, panel.ItemWidth - 30, showPrice));
                }

                // The surface is never placed in a window, so layout has to be forced here.
                // Without Measure and Arrange the elements would have no size or position. The
                // unbounded height lets the panel grow to fit every wrapped row.
                surface.Measure(new Size(width, double.PositiveInfinity));
                surface.Arrange(new Rect(0, 0, width, surface.DesiredSize.Height));
                surface.UpdateLayout();

                // The job name carries the SKU so the job can be told apart in the printer queue.
                dialog.PrintVisual(surface, "QUANEZA Labels " + product.Sku);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from looking up the queue by name, becomes the
                // error text.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>A single label: the product name, a Code-128 barcode, its digits with the SKU
        /// beneath and, optionally, the retail price.</summary>
        public static FrameworkElement BuildLabel(ProductItem product, double width, bool showPrice)
        {
            Grid card = new()
            {
                Width = width,
                MinHeight = 128,
                Margin = new Thickness(4),
                Background = Brushes.White
            };
            // There are four auto-height rows for the name, barcode image, codes and price. The
            // price row stays empty when showPrice is false.
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Border border = new()
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(210, 216, 226)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10),
                Child = card
            };

            // A long name is cut with an ellipsis rather than wrapped, which keeps the name on one
            // line.
            TextBlock name = new()
            {
                Text = product.Name,
                FontFamily = new FontFamily("Montserrat"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Foreground = Brushes.Black,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center
            };
            card.Children.Add(name);

            // The barcode is requested at least 140 wide. Stretch.Fill then scales it to the
            // laid-out image width at a fixed height of 48.
            Image image = new()
            {
                Source = BarcodeService.BuildCode128(product.Barcode, Math.Max(140, width - 26), 48),
                Height = 48,
                Stretch = Stretch.Fill,
                Margin = new Thickness(0, 6, 0, 2)
            };
            Grid.SetRow(image, 1);
            card.Children.Add(image);

            // The barcode digits and the SKU share one line, separated by a bullet.
            TextBlock code = new()
            {
                Text = product.Barcode + "   •   " + product.Sku,
                FontFamily = new FontFamily("Montserrat"),
                FontSize = 8.5,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(code, 2);
            card.Children.Add(code);

            if (showPrice)
            {
                TextBlock price = new()
                {
                    Text = product.RetailPriceText,
                    FontFamily = new FontFamily("Montserrat"),
                    FontWeight = FontWeights.Bold,
                    FontSize = 16,
                    Foreground = Brushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                Grid.SetRow(price, 3);
                card.Children.Add(price);
            }

            return border;
        }
    }
}
