/*
 * Reads .xlsx sheets into plain string tables for product import and writes a blank import
 * template. Read opens the workbook with shared access and picks a sheet by index. It turns each
 * non-blank row of the used range into an ExcelRow of cell texts. CellText normalizes numbers so
 * that barcode-like values keep all their digits. Errors meant for the user are raised as
 * ImportFileException, which carries a localization key and arguments instead of text.
 * WriteTemplate labels its headers through FieldKey.
 */
using ClosedXML.Excel;
using QuaneZa.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QuaneZa.Services
{
    /// <summary>Machine-readable failure; the localized text is resolved at the UI boundary.</summary>
    public sealed class ImportFileException : Exception
    {
        /// <summary>
        /// The key is also passed as the base message, so code that reads only Message still gets
        /// the key.
        /// </summary>
        public string Key { get; }
        public object[] Args { get; }

        public ImportFileException(string key, params object[] args) : base(key)
        {
            Key = key;
            Args = args;
        }
    }

    /// <summary>Opens an .xlsx file for product import.</summary>
    public static class ExcelTableReader
    {
        private const int MaxColumns = 60;
        /// <summary>
        /// The row limit is shared with ProductImportService, so the reader and the importer agree
        /// on it.
        /// </summary>
        private const int MaxRows = ProductImportService.MaxRows;

        /// <summary>
        /// FileShare.ReadWrite lets the file be read even while another process keeps it open for
        /// writing.
        /// </summary>
        private static FileStream OpenShared(string path) =>
            new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        public static IReadOnlyList<string> GetSheetNames(string path)
        {
            using FileStream stream = OpenShared(path);
            using XLWorkbook workbook = new(stream);
            // The names are copied into a list before the workbook and the stream are disposed at
            // the end of the method.
            return workbook.Worksheets.Select(w => w.Name).ToList();
        }

        /// <summary>Reads one sheet as a rectangular table. Empty rows are skipped; columns are
        /// trimmed to MaxColumns and a sheet with more than MaxRows data rows is rejected.</summary>
        public static ExcelTable Read(string path, int sheetIndex, bool firstRowIsHeader)
        {
            using FileStream stream = OpenShared(path);
            using XLWorkbook workbook = new(stream);
            List<IXLWorksheet> sheets = workbook.Worksheets.ToList();
            // An index outside the sheet list is reported as a generic read error.
            if (sheetIndex < 0 || sheetIndex >= sheets.Count)
            {
                throw new ImportFileException("ProductImport.ReadError");
            }

            IXLWorksheet sheet = sheets[sheetIndex];
            // RangeUsed returns null when the sheet has no used cells, and then the table carries
            // only the sheet name.
            IXLRange? range = sheet.RangeUsed();
            if (range is null)
            {
                return new ExcelTable { SheetName = sheet.Name };
            }

            int firstRow = range.RangeAddress.FirstAddress.RowNumber;
            int lastRow = range.RangeAddress.LastAddress.RowNumber;
            // The column count runs from column 1 to the last used column, so leading blank
            // columns are kept as empty values and index 0 is always column A. Anything past
            // MaxColumns is dropped.
            int columns = Math.Min(range.RangeAddress.LastAddress.ColumnNumber, MaxColumns);

            string[] headers = new string[columns];
            for (int col = 1; col <= columns; col++)
            {
                // Without a header row every header is an empty string, which keeps the array the
                // same length as each row.
                headers[col - 1] = firstRowIsHeader ? CellText(sheet.Cell(firstRow, col)) : string.Empty;
            }

            int dataStart = firstRowIsHeader ? firstRow + 1 : firstRow;
            // The limit counts every row of the used range after the header, including blank rows
            // that are skipped later. For example, used rows 3 to 12 with a header give dataStart
            // 4 and 9 counted rows.
            if (lastRow - dataStart + 1 > MaxRows)
            {
                throw new ImportFileException("ProductImport.FileTooBig", MaxRows);
            }

            List<ExcelRow> rows = new();
            for (int rowNumber = dataStart; rowNumber <= lastRow; rowNumber++)
            {
                string[] values = new string[columns];
                bool empty = true;
                for (int col = 1; col <= columns; col++)
                {
                    string value = CellText(sheet.Cell(rowNumber, col));
                    values[col - 1] = value;
                    if (value.Length > 0)
                    {
                        empty = false;
                    }
                }

                if (!empty)
                {
                    // The sheet row number is kept with the values, so each row can be traced back
                    // to its place in the file.
                    rows.Add(new ExcelRow(rowNumber, values));
                }
            }

            return new ExcelTable { SheetName = sheet.Name, Headers = headers, Rows = rows };
        }

        private static string CellText(IXLCell cell)
        {
            if (cell.IsEmpty())
            {
                return string.Empty;
            }
            if (cell.DataType == XLDataType.Number)
            {
                double number = cell.GetDouble();
                // Whole numbers below 1e15, where a double still holds every integer exactly, are
                // printed with no decimal part or exponent. A barcode stored as the number
                // 123456789012 therefore comes back as "123456789012". Values within 1e-9 of an
                // integer count as whole, so 3.0000000001 gives "3".
                if (Math.Abs(number) < 1e15 && Math.Abs(number - Math.Round(number)) < 1e-9)
                {
                    return Math.Round(number).ToString("0", CultureInfo.InvariantCulture);
                }
                // Other numbers keep up to ten decimals with a '.' separator whatever the culture;
                // 12.5 gives "12.5".
                return number.ToString("0.##########", CultureInfo.InvariantCulture);
            }
            // Text and other types are read as strings and trimmed, so a cell holding only spaces
            // counts as empty in Read.
            return (cell.GetString() ?? string.Empty).Trim();
        }

        /// <summary>Writes an .xlsx template with a header row.</summary>
        public static void WriteTemplate(string path)
        {
            // The template column order is name, barcode, SKU, category, three prices and
            // quantity. The fixed column numbers below depend on this order.
            ImportField[] columns =
            {
                ImportField.Name, ImportField.Barcode, ImportField.Sku, ImportField.Category,
                ImportField.RetailPrice, ImportField.WholesalePrice, ImportField.CostPrice, ImportField.Quantity
            };

            using XLWorkbook workbook = new();
            IXLWorksheet sheet = workbook.Worksheets.Add(LocalizationService.Get("ProductImport.TemplateSheet"));

            for (int i = 0; i < columns.Length; i++)
            {
                IXLCell cell = sheet.Cell(1, i + 1);
                cell.Value = LocalizationService.Get(FieldKey(columns[i]));
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#356DFF");
                cell.Style.Font.FontColor = XLColor.White;
                sheet.Column(i + 1).Width = i == 0 ? 40 : 18;
            }

            sheet.Column(2).Style.NumberFormat.Format = "@"; // barcodes as text
            // The SKU column is text as well, so codes with leading zeros are not turned into
            // numbers when typed.
            sheet.Column(3).Style.NumberFormat.Format = "@";
            // Columns 5 to 7 are the retail, wholesale and cost prices; quantity in column 8 keeps
            // the general format.
            for (int col = 5; col <= 7; col++)
            {
                sheet.Column(col).Style.NumberFormat.Format = "#,##0.00";
            }

            // Freezing row 1 keeps the headers visible while scrolling.
            sheet.SheetView.FreezeRows(1);
            workbook.SaveAs(path);
        }

        /// <summary>
        /// Any field without its own arm, not only the variant, maps to the variant key.
        /// </summary>
        public static string FieldKey(ImportField field) => field switch
        {
            ImportField.Name => "ProductImport.FieldName",
            ImportField.Barcode => "ProductImport.FieldBarcode",
            ImportField.Sku => "ProductImport.FieldSku",
            ImportField.Category => "ProductImport.FieldCategory",
            ImportField.RetailPrice => "ProductImport.FieldRetail",
            ImportField.CostPrice => "ProductImport.FieldCost",
            ImportField.WholesalePrice => "ProductImport.FieldWholesale",
            ImportField.Quantity => "ProductImport.FieldQuantity",
            _ => "ProductImport.FieldVariant"
        };
    }
}
