/*
 * Tests that BarcodeService.GenerateInternalBarcode stores a new code on the product, and that a
 * barcode still held by a deleted product cannot be reused through TryReplacePrimaryBarcode.
 */
using QuaneZa.Data;
using QuaneZa.Services;
using Xunit;

namespace QuaneZa.Tests;

public class BarcodeServiceTests
{
    private readonly ProductRepository _products = new(DatabaseService.Instance);

    [Fact]
    public void Generated_internal_barcode_is_new_and_stored()
    {
        var product = ProductCatalogService.Instance.AddCustom("Label test item", "LBL-GEN-1", "4600000000017", "Label tests", 2.5m);

        var barcode = BarcodeService.GenerateInternalBarcode(product);

        // The generated code is 13 digits starting with 2, and it replaces the barcode the product
        // was created with.
        Assert.Matches("^2[0-9]{12}$", barcode);
        Assert.NotEqual("4600000000017", barcode);
        Assert.Equal(barcode, _products.GetAllActive().Single(x => x.Id == product.Id).Barcode);
    }

    [Fact]
    public void A_code_held_by_an_inactive_product_is_refused()
    {
        var removed = ProductCatalogService.Instance.AddCustom("Label test removed", "LBL-GEN-2", "4600000000024", "Label tests", 1m);
        _products.Delete(removed.Id);
        var other = ProductCatalogService.Instance.AddCustom("Label test other", "LBL-GEN-3", "4600000000031", "Label tests", 1m);

        // The deleted product keeps its barcode, so moving that code to another product is
        // refused.
        Assert.False(_products.TryReplacePrimaryBarcode(other.Id, "4600000000024"));
    }
}
