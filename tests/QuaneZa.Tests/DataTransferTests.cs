/*
 * Tests the Excel import from the imports folder and the export of everything into the exports
 * folder. The import test builds a sheet with Name, SKU and Price columns, imports it twice, and
 * checks that the second run adds nothing. The export test checks that two files are written and
 * that the first contains a newly added product.
 */
using ClosedXML.Excel;
using QuaneZa.Services;
using Xunit;

namespace QuaneZa.Tests;

public class DataTransferTests
{
    [Fact]
    public void A_file_in_imports_adds_its_products_and_a_second_run_skips_them()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var service = DataTransferService.Instance;
        Directory.CreateDirectory(service.ImportsDirectory);
        var path = Path.Combine(service.ImportsDirectory, $"import-{tag}.xlsx");
        // A header row, then two products with prices 2.5 and 4.
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.Worksheets.Add("Sheet1");
            sheet.Cell(1, 1).Value = "Name";
            sheet.Cell(1, 2).Value = "SKU";
            sheet.Cell(1, 3).Value = "Price";
            sheet.Cell(2, 1).Value = "Import A " + tag;
            sheet.Cell(2, 2).Value = "IMA-" + tag;
            sheet.Cell(2, 3).Value = 2.5;
            sheet.Cell(3, 1).Value = "Import B " + tag;
            sheet.Cell(3, 2).Value = "IMB-" + tag;
            sheet.Cell(3, 3).Value = 4;
            workbook.SaveAs(path);
        }

        Assert.Contains(path, service.GetImportFiles());
        var first = service.ImportProducts(path);
        Assert.Equal((2, 0), (first.Added, first.Updated));
        Assert.Contains(ProductCatalogService.Instance.Products, p => p.Sku == "IMA-" + tag);

        // No signed-in user may change prices, so existing products are skipped, not updated.
        var second = service.ImportProducts(path);
        Assert.Equal((0, 0, 2), (second.Added, second.Updated, second.Skipped));
    }

    [Fact]
    public void Export_all_writes_the_catalogue_and_the_report_into_exports()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        ProductCatalogService.Instance.AddCustom("Export " + tag, "EX-" + tag, "EXB" + tag, "Cat " + tag, 3m);

        var files = DataTransferService.Instance.ExportAll().Files;

        // Both files land directly in ExportsDirectory. The first is the catalogue workbook; for
        // the second only its existence is checked.
        Assert.Equal(2, files.Count);
        Assert.All(files, f => Assert.Equal(DataTransferService.Instance.ExportsDirectory, Path.GetDirectoryName(f)));
        using var catalogue = new XLWorkbook(files[0]);
        Assert.Contains(catalogue.Worksheet(1).CellsUsed(), c => c.GetString() == "Export " + tag);
        Assert.True(File.Exists(files[1]));
    }
}
