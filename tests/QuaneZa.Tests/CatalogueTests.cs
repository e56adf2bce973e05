/*
 * Tests category rename and delete through CategoryRepository, and the Excel export of a list of
 * products. Products are created with fresh random names, so each test sees only its own
 * categories.
 */
using ClosedXML.Excel;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;
using Xunit;
using static QuaneZa.Data.CategoryRepository;

namespace QuaneZa.Tests;

/// <summary>The products page's categories window and its Excel export.</summary>
public class CatalogueTests
{
    private static readonly CategoryRepository Categories = new(DatabaseService.Instance);

    private static string NewTag() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>A product as the product form adds it.</summary>
    private static ProductItem Product(string category)
    {
        var tag = NewTag();
        return ProductCatalogService.Instance.AddCustom("P " + tag, "SKU-" + tag, "BC" + tag, category, 4.50m);
    }

    [Fact]
    public void Category_is_renamed_then_deleted_and_its_products_move_to_none()
    {
        var name = "Cat " + NewTag();
        var product = Product(name);
        Product(name);

        // The category is matched whatever its case, and the new name is trimmed; both products
        // move with it.
        Assert.Equal(RenameResult.Renamed, Categories.Rename(name.ToUpperInvariant(), " New " + name + " "));
        Assert.Equal(2, Categories.GetAll().Single(x => x.Name == "New " + name).ProductCount);
        Assert.DoesNotContain(Categories.GetAll(), x => x.Name == name);

        // Delete returns the number of products it moved to NoCategory.
        Assert.Equal(2, Categories.Delete("New " + name));
        Assert.DoesNotContain(Categories.GetAll(), x => x.Name == "New " + name);
        Assert.Equal(NoCategory, new ProductRepository(DatabaseService.Instance).GetAllActive().Single(x => x.Id == product.Id).Category);
    }

    [Fact]
    public void Category_rename_tells_an_invalid_name_from_a_missing_category()
    {
        var name = "Cat " + NewTag();
        Product(name);

        Assert.Equal(RenameResult.Invalid, Categories.Rename(name, "  "));
        // A blank name, a dash alone and a name longer than MaxNameLength are all Invalid, while
        // an unknown category is NotFound; none of these removes the original category.
        Assert.Equal(RenameResult.Invalid, Categories.Rename(name, " — "));
        Assert.Equal(RenameResult.Invalid, Categories.Rename(name, new string('x', MaxNameLength + 1)));
        Assert.Equal(RenameResult.NotFound, Categories.Rename("Missing " + name, "Other " + name));
        Assert.Contains(Categories.GetAll(), x => x.Name == name);
    }

    [Fact]
    public void Listed_products_are_exported_to_excel()
    {
        var product = Product("Cat " + NewTag());
        var path = Path.Combine(TestSetup.Root, $"products-{NewTag()}.xlsx");

        ExcelExportService.ExportProducts([product], path);

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        // Row 1 is the header and row 2 the product, with the price 4.5 in column 6 and 0 in
        // column 9. Row 3 is empty because only the listed products are written.
        Assert.Equal((product.Name, product.Barcode, 4.5, 0.0), (sheet.Cell(2, 1).GetString(), sheet.Cell(2, 3).GetString(),
            sheet.Cell(2, 6).GetDouble(), sheet.Cell(2, 9).GetDouble()));
        Assert.True(sheet.Cell(3, 1).IsEmpty());
    }
}
