using System.Windows;
using System.Windows.Media;
using QuaneZa.Data;

namespace QuaneZa.Services;

/// <summary>
/// Draws Code 128 bars for labels and previews, and gives a product a new in-store EAN-13.
/// </summary>
public static class BarcodeService
{
    private const int StartB = 104, StartC = 105, CodeB = 100, CodeC = 99, Stop = 106;
    private const int QuietModules = 10;

    /// <summary>
    /// Bar and space widths in modules for symbol values 0 to 106 (106 is the stop, with its
    /// final bar).
    /// </summary>
    private static readonly string[] Patterns =
    (
        "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 " +
        "221312 231212 112232 122132 122231 113222 123122 123221 223211 221132 " +
        "221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 " +
        "212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 " +
        "231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 " +
        "231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 " +
        "314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 " +
        "112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 " +
        "111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 " +
        "214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 " +
        "114131 311141 411131 211412 211214 211232 2331112"
    ).Split(' ');

    /// <summary>
    /// Black bars on white, frozen so it can be shared. Text that code set B cannot carry (empty,
    /// control or non-ASCII characters) gives the white field alone rather than an exception.
    /// </summary>
    public static ImageSource BuildCode128(string? text, double width, double height)
    {
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            var values = Encode(text ?? string.Empty);
            if (values.Count > 0)
            {
                var modules = values.Sum(v => Patterns[v].Sum(c => c - '0')) + 2 * QuietModules;
                var unit = width / modules;
                var x = QuietModules * unit;
                foreach (var value in values)
                {
                    var pattern = Patterns[value];
                    for (var i = 0; i < pattern.Length; i++)
                    {
                        var w = (pattern[i] - '0') * unit;
                        // Even positions are bars, odd positions spaces.
                        if (i % 2 == 0)
                            context.DrawRectangle(Brushes.Black, null, new Rect(x, 0, w, height));
                        x += w;
                    }
                }
            }
        }

        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Symbol values from start to stop, check symbol included. Runs of four or more digits go
    /// in code set C, two digits a symbol; an odd run gives its first digit to code set B.
    /// </summary>
    private static List<int> Encode(string text)
    {
        var values = new List<int>();
        if (text.Length == 0 || text.Any(c => c < ' ' || c > '~')) return values;

        int DigitRun(int from)
        {
            var end = from;
            while (end < text.Length && char.IsAsciiDigit(text[end])) end++;
            return end - from;
        }

        var setC = DigitRun(0) >= 4 && DigitRun(0) % 2 == 0 || DigitRun(0) == text.Length && text.Length % 2 == 0;
        values.Add(setC ? StartC : StartB);
        for (var i = 0; i < text.Length;)
        {
            var run = DigitRun(i);
            if (setC && run < 2)
            {
                values.Add(CodeB);
                setC = false;
            }
            else if (!setC && run >= 4 && run % 2 == 0)
            {
                values.Add(CodeC);
                setC = true;
            }

            if (setC)
            {
                values.Add((text[i] - '0') * 10 + text[i + 1] - '0');
                i += 2;
            }
            else
            {
                values.Add(text[i] - ' ');
                i++;
            }
        }

        var check = values[0];
        for (var i = 1; i < values.Count; i++) check += values[i] * i;
        values.Add(check % 103);
        values.Add(Stop);
        return values;
    }

    /// <summary>
    /// Gives the product a new in-store EAN-13 as its primary barcode and returns it. The
    /// repository refuses a code that any other product's barcode row holds, inactive products
    /// included, and a refusal draws again.
    /// </summary>
    public static string GenerateInternalBarcode(ProductItem product)
    {
        var repository = new ProductRepository(DatabaseService.Instance);
        string barcode;
        do
        {
            barcode = ProductImportService.GenerateBarcode(Random.Shared, code => code == product.Barcode);
        }
        while (!repository.TryReplacePrimaryBarcode(product.Id, barcode));
        return barcode;
    }
}
