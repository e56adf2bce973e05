/*
 * Turns a parsed spreadsheet into a per-row product import plan. AutoMap proposes which column
 * feeds each import field by normalizing headers and matching them against the alias table.
 * BuildPlan then takes that map, or an edited one, and walks the rows in order. For each row it
 * parses prices and quantity through TryParseMoney, resolves the row against the catalog snapshot
 * by barcode or SKU, and checks for codes already claimed earlier in the file. New products get a
 * GenerateBarcode code and a derived SKU. Every member is static, and all state lives in locals of
 * a single BuildPlan call.
 */
using System.Globalization;
using QuaneZa.Models;

namespace QuaneZa.Services;

/// <summary>
/// Turns a parsed spreadsheet into an import plan. Every data row gets a verdict before the
/// preview is drawn: add a product, update or skip an existing one, or a neutral error.
/// </summary>
public static class ProductImportService
{
    /// <summary>Upper bound of the worksheet row dimension.</summary>
    public const int MaxRows = 50000;

    /// <summary>
    /// Longer barcode cells make the row an ErrBarcodeLong error; generated barcodes are always 13
    /// characters.
    /// </summary>
    public const int MaxBarcodeLength = 64;
    /// <summary>
    /// Category stored for new products whose category cell is blank; it is never proposed as a new
    /// category.
    /// </summary>
    public const string NoCategory = "—";

    /// <summary>
    /// Inclusive upper bound for retail, cost and wholesale prices.
    /// </summary>
    private const decimal MaxMoney = 100_000_000m;
    /// <summary>
    /// Inclusive upper bound for stock; it also keeps the later cast to int in range.
    /// </summary>
    private const decimal MaxQuantity = 1_000_000m;

    /// <summary>The preview table's column order — all nine, regardless of the import mode.</summary>
    public static readonly IReadOnlyList<ImportField> FieldOrder =
    [
        ImportField.Name, ImportField.Barcode, ImportField.Category,
        ImportField.RetailPrice, ImportField.CostPrice, ImportField.Quantity,
        ImportField.Sku, ImportField.WholesalePrice, ImportField.Variant,
    ];

    /// <summary>
    /// Header aliases — retailer XLSX exports (AZ/RU/EN).
    /// </summary>
    private static readonly (ImportField Field, string[] Aliases)[] AliasTable =
    [
        (ImportField.Name,
            new[] { "name", "productname", "product", "item", "title", "название", "наименование",
                    "названиетовара", "товар", "продукт", "ad", "adı", "məhsul", "məhsulunadı",
                    "mehsul", "malınadı", "mal" }),
        (ImportField.Barcode,
            new[] { "barcode", "ean", "штрихкод", "штрих", "баркод", "шк", "barkod", "ştrixkod" }),
        (ImportField.Sku,
            new[] { "sku", "кодsku", "артикулsku", "kodsku", "артикул", "код", "кодтовара",
                    "code", "artikul", "kod", "məhsulkodu" }),
        (ImportField.Category,
            new[] { "category", "группа", "группатоваров", "категория", "kateqoriya", "qrup" }),
        (ImportField.RetailPrice,
            new[] { "retailprice", "price", "saleprice", "розничнаяцена", "цена", "ценапродажи",
                    "ценарозничная", "розница", "qiymət", "satışqiyməti", "pərakəndəqiymət",
                    "pərakəndə" }),
        (ImportField.CostPrice,
            new[] { "cost", "costprice", "purchaseprice", "себестоимость", "закупочнаяцена",
                    "ценазакупки", "закупка", "закуп", "входящаяцена", "maya", "mayadəyəri",
                    "alışqiyməti", "alış" }),
        (ImportField.WholesalePrice,
            new[] { "wholesaleprice", "wholesale", "оптоваяцена", "опт", "ценаопт", "topdanqiymət",
                    "topdanqiyməti", "topdan" }),
        (ImportField.Quantity,
            new[] { "stock", "quantity", "qty", "остаток", "количество", "колво", "кол",
                    "qalıq", "miqdar", "say" }),
        (ImportField.Variant,
            new[] { "variant", "size", "вариант", "размер", "вариантразмер", "ölçü", "variantölçü",
                    "variantsize" }),
    ];

    /// <summary>
    /// BuildPlan turns a row into an error when either of these two fields is blank or, for the
    /// price, unparseable.
    /// </summary>
    public static bool IsRequired(ImportField field) =>
        field is ImportField.Name or ImportField.RetailPrice;

    /// <summary>
    /// The suggested column mapping for a header row: each field takes the first not-yet-taken
    /// column whose normalized header matches one of its aliases; fields with no header are
    /// absent from the result (unmapped).
    /// </summary>
    public static IReadOnlyDictionary<ImportField, int> AutoMap(IReadOnlyList<string> headers)
    {
        var result = new Dictionary<ImportField, int>();
        // Columns already claimed; each column serves at most one field, and fields earlier in
        // FieldOrder win a shared header.
        var taken = new HashSet<int>();
        var normalized = headers.Select(Normalize).ToArray();
        foreach (var field in FieldOrder)
        {
            // Aliases go through the same Normalize as headers, so "Product name" and
            // "productname" compare equal.
            var aliases = AliasTable.First(x => x.Field == field).Aliases.Select(Normalize).ToHashSet();
            for (var i = 0; i < normalized.Length; i++)
            {
                // A blank or punctuation-only header normalizes to empty and never matches.
                if (taken.Contains(i) || normalized[i].Length == 0 || !aliases.Contains(normalized[i])) continue;
                result[field] = i;
                taken.Add(i);
                break;
            }
        }
        return result;
    }

    private static string Normalize(string? text)
    {
        // Null or whitespace becomes empty, which AutoMap skips.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Tolerant money parser: currency signs and currency words are dropped, whitespace
    /// removed, and the last comma or point is the decimal separator (the other mark is then
    /// a thousands separator and dropped; a mark that repeats alone is a thousands separator).
    /// Only a leading sign is allowed; no exponent forms.
    /// </summary>
    public static bool TryParseMoney(string? text, out decimal value)
    {
        // Every failure path leaves value at 0.
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.ToLowerInvariant();
        // Tokens are removed anywhere in the text, so "12 man" and "$12" both become "12".
        foreach (var token in new[] { "манат", "руб", "azn", "man", "₼", "$", "€", "₽" })
            s = s.Replace(token, string.Empty);
        s = new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (s.Length == 0) return false;
        // Any leftover letter, including an exponent "e", rejects the text.
        if (s.Any(c => !char.IsDigit(c) && c != ',' && c != '.' && c != '-')) return false;
        // A minus is allowed only as the first character.
        if (s.LastIndexOf('-') > 0) return false;

        var commaAt = s.LastIndexOf(',');
        var dotAt = s.LastIndexOf('.');
        if (commaAt >= 0 && dotAt >= 0)
        {
            // Both marks present: "1.234,56" has the comma last, so points are dropped and the
            // comma becomes a point, giving 1234.56; "1,234.56" gives the same.
            var sep = commaAt > dotAt ? ',' : '.';
            var group = sep == ',' ? '.' : ',';
            s = s.Replace(group.ToString(), string.Empty).Replace(sep, '.');
        }
        else if (commaAt >= 0)
        {
            // A repeated comma is grouping ("1,234,567" gives 1234567); a single comma is decimal
            // ("1,5" gives 1.5, and "1,234" gives 1.234).
            s = s.IndexOf(',') != commaAt ? s.Replace(",", string.Empty) : s.Replace(',', '.');
        }
        else if (dotAt >= 0 && s.IndexOf('.') != dotAt)
        {
            // Repeated points are grouping ("1.234.567" gives 1234567); a single point stays a
            // decimal point.
            s = s.Replace(".", string.Empty);
        }

        // Invariant culture with only sign and decimal point allowed, so leftovers such as "-" or
        // "." alone fail.
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Negative prices or prices above MaxMoney are rejected like unparseable text.
    /// </summary>
    private static bool TryParsePrice(string? text, out decimal value) =>
        TryParseMoney(text, out value) && value >= 0 && value <= MaxMoney;

    private static bool TryParseQuantity(string? text, out int quantity)
    {
        quantity = 0;
        // Quantity must be a whole number from 0 to MaxQuantity: "3.0" gives 3, while "2,5" fails.
        if (!TryParseMoney(text, out var value) || value < 0 || value > MaxQuantity ||
            decimal.Truncate(value) != value)
            return false;
        quantity = (int)value;
        return true;
    }

    /// <summary>
    /// Builds the per-data-row plan against the catalog snapshot. A row resolves to an existing
    /// product by active barcode, else by SKU; otherwise it adds a new one. A row whose barcode
    /// points at one product while its SKU points at another is an error.
    /// </summary>
    public static ProductImportPlan BuildPlan(ExcelTable table, IReadOnlyDictionary<ImportField, int> map,
        bool updateExisting, ExistingCatalog catalog, Random? random = null)
    {
        // A caller may pass a seeded generator so generated barcodes repeat across runs.
        random ??= new Random();
        // A negative column index means unmapped, so HasCost is true only for a real cost column.
        var hasCost = map.TryGetValue(ImportField.CostPrice, out var c) && c >= 0;
        var plan = new ProductImportPlan { HasCost = hasCost };

        // Only mapped columns decide whether a row counts as blank.
        var usedColumns = map.Values.Where(i => i >= 0).Distinct().ToArray();
        // Both maps store the first row number that claimed a code, compared case-insensitively.
        // Only rows that end as Add, Update or SkipExisting claim codes; error rows do not.
        var seenBarcodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var seenSkus = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Deduplicates proposed categories by current-culture case-insensitive comparison, so
        // "Drinks" and "drinks" are proposed once, in the first spelling seen.
        var newCategories = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

        foreach (var row in table.Rows)
        {
            string Cell(ImportField f)
            {
                // An unmapped field or a row shorter than the mapped index reads as empty text.
                if (!map.TryGetValue(f, out var i) || i < 0 || i >= row.Cells.Length) return string.Empty;
                return (row.Cells[i] ?? string.Empty).Trim();
            }

            // With no mapped columns, All over the empty set is true, so every row counts as
            // empty.
            if (usedColumns.All(i => i >= row.Cells.Length || string.IsNullOrWhiteSpace(row.Cells[i])))
            {
                plan.EmptyRows++;   // blank spreadsheet rows are counted, not reported
                continue;
            }

            // Error rows still carry the trimmed name, possibly empty, for the preview.
            ImportRowPlan Err(string key, string? arg = null) => new()
            {
                RowNumber = row.Number, Action = ImportRowAction.Error, ErrorKey = key, ErrorArg = arg,
                Name = Cell(ImportField.Name),
            };

            var name = Cell(ImportField.Name);
            // Checks run in a fixed order (name, retail, cost, wholesale, quantity, barcode
            // length, duplicates, conflict); the first failure sets the error key.
            if (name.Length == 0) { plan.Rows.Add(Err("ProductImport.ErrName")); continue; }

            var retailText = Cell(ImportField.RetailPrice);
            if (!TryParsePrice(retailText, out var retail))
            {
                plan.Rows.Add(Err("ProductImport.ErrRetail"));
                continue;
            }

            decimal? cost = null;
            var costText = Cell(ImportField.CostPrice);
            // A blank cost stays null here; only an Add row turns it into 0.
            if (costText.Length > 0)
            {
                if (!TryParsePrice(costText, out var costValue))
                {
                    plan.Rows.Add(Err("ProductImport.ErrCost"));
                    continue;
                }
                cost = costValue;
            }

            decimal? wholesale = null;
            var wholesaleText = Cell(ImportField.WholesalePrice);
            if (wholesaleText.Length > 0)
            {
                if (!TryParsePrice(wholesaleText, out var wv))
                {
                    plan.Rows.Add(Err("ProductImport.ErrWholesale"));
                    continue;
                }
                wholesale = wv;
            }

            var qty = 0;
            var qtyText = Cell(ImportField.Quantity);
            // A blank quantity cell leaves qty at 0.
            if (qtyText.Length > 0 && !TryParseQuantity(qtyText, out qty))
            {
                plan.Rows.Add(Err("ProductImport.ErrQuantity"));
                continue;
            }

            var barcode = Cell(ImportField.Barcode);
            var sku = Cell(ImportField.Sku);
            if (barcode.Length > MaxBarcodeLength)
            {
                plan.Rows.Add(Err("ProductImport.ErrBarcodeLong"));
                continue;
            }

            long? byBarcode = null;
            var releaseBarcode = false;
            if (barcode.Length > 0)
            {
                // A barcode already claimed by an earlier row is an error whose argument is that
                // row's number.
                if (seenBarcodes.TryGetValue(barcode, out var firstRow))
                {
                    plan.Rows.Add(Err("ProductImport.ErrDuplicateBarcode", firstRow.ToString(CultureInfo.InvariantCulture)));
                    continue;
                }
                // Inactive matches do not resolve the row; they only mark the barcode for release,
                // and that flag reaches the plan only when the row becomes an Add.
                if (catalog.Barcodes.TryGetValue(barcode, out var hit))
                {
                    if (hit.Active) byBarcode = hit.Id;
                    else releaseBarcode = true;     // inactive product: free the code for rebinding
                }
            }

            long? bySku = null;
            if (sku.Length > 0)
            {
                if (seenSkus.TryGetValue(sku, out var firstRow))
                {
                    plan.Rows.Add(Err("ProductImport.ErrDuplicateSku", firstRow.ToString(CultureInfo.InvariantCulture)));
                    continue;
                }
                // Only active SKUs resolve a row.
                if (catalog.ActiveSkus.TryGetValue(sku, out var skuId)) bySku = skuId;
            }

            // Barcode and SKU naming the same product, or only one of them matching, is accepted.
            if (byBarcode.HasValue && bySku.HasValue && byBarcode.Value != bySku.Value)
            {
                plan.Rows.Add(Err("ProductImport.ErrConflict"));
                continue;
            }

            // A barcode match takes precedence over a SKU match.
            var existingId = byBarcode ?? bySku;
            var category = Cell(ImportField.Category);
            var variant = Cell(ImportField.Variant);

            if (existingId.HasValue)
            {
                if (barcode.Length > 0) seenBarcodes[barcode] = row.Number;
                if (sku.Length > 0) seenSkus[sku] = row.Number;
                // With updateExisting off, matches become SkipExisting and their categories are
                // not proposed.
                var apply = updateExisting;
                if (apply && category.Length > 0 && category != NoCategory &&
                    !catalog.Categories.Contains(category) && newCategories.Add(category))
                    plan.NewCategories.Add(category);
                // Update rows keep blank category, variant, wholesale and cost as null, unlike Add
                // rows, which fill defaults.
                plan.Rows.Add(new ImportRowPlan
                {
                    RowNumber = row.Number, Action = apply ? ImportRowAction.Update : ImportRowAction.SkipExisting,
                    Name = name, Sku = sku, Barcode = barcode, ExistingId = existingId,
                    Category = category.Length > 0 ? category : null,
                    Variant = variant.Length > 0 ? variant : null,
                    RetailPrice = retail, WholesalePrice = wholesale, CostPrice = cost, Quantity = qty,
                });
                continue;
            }

            // New product: a blank barcode gets a generated retail EAN-13; a blank SKU falls
            // back to PR-<last 6 barcode digits> with -2,-3 on the rare collision.
            var generated = false;
            if (barcode.Length == 0)
            {
                // A generated code must be absent from the catalog, active or not, and from the
                // codes seen so far in this file.
                barcode = GenerateBarcode(random, code => catalog.Barcodes.ContainsKey(code) || seenBarcodes.ContainsKey(code));
                generated = true;
            }
            if (sku.Length == 0)
            {
                // Barcode "2001234567897" gives "PR-567897"; if that is taken, "PR-567897-2", then
                // "-3". A barcode of six characters or fewer is used whole.
                var baseSku = "PR-" + (barcode.Length > 6 ? barcode[^6..] : barcode);
                sku = baseSku;
                var n = 2;
                while (catalog.ActiveSkus.ContainsKey(sku) || seenSkus.ContainsKey(sku))
                    sku = baseSku + "-" + n++.ToString(CultureInfo.InvariantCulture);
            }
            // Codes are registered only after generation, so later rows are checked against the
            // generated values as well.
            seenBarcodes[barcode] = row.Number;
            seenSkus[sku] = row.Number;

            var cat = category.Length > 0 ? category : NoCategory;
            if (cat != NoCategory && !catalog.Categories.Contains(cat) && newCategories.Add(cat))
                plan.NewCategories.Add(cat);

            plan.Rows.Add(new ImportRowPlan
            {
                RowNumber = row.Number, Action = ImportRowAction.Add,
                Name = name, Sku = sku, Barcode = barcode, Category = cat,
                Variant = variant.Length > 0 ? variant : "—",
                RetailPrice = retail, WholesalePrice = wholesale ?? retail, CostPrice = cost ?? 0m, Quantity = qty,
                BarcodeGenerated = generated, ReleaseDeletedBarcode = releaseBarcode,
            });
        }

        return plan;
    }

    /// <summary>
    /// A retail EAN-13: prefix "2" (in-store numbering), eleven random digits, and a computed
    /// mod-10 check digit (odd positions weight 1, even positions weight 3 — the standard
    /// EAN-13 algorithm).
    /// </summary>
    public static string GenerateBarcode(Random random, Func<string, bool> isTaken)
    {
        string code;
        do
        {
            var digits = new int[12];
            // The first digit is fixed at 2; the other eleven are drawn uniformly from 0 to 9.
            digits[0] = 2;
            for (var i = 1; i < 12; i++) digits[i] = random.Next(0, 10);
            var sum = 0;
            // Zero-based even indexes weigh 1 and odd ones weigh 3. For digits 2,0,…,0,1 the sum
            // is 2 + 1×3 = 5, so the code ends in 5: "2000000000015".
            for (var i = 0; i < 12; i++) sum += i % 2 == 0 ? digits[i] : digits[i] * 3;
            // The outer modulo turns a would-be 10 into 0 when the sum is a multiple of 10.
            var check = (10 - sum % 10) % 10;
            code = string.Concat(digits.Select(d => d.ToString(CultureInfo.InvariantCulture)))
                + check.ToString(CultureInfo.InvariantCulture);
        } while (isTaken(code));
        return code;
    }
}
