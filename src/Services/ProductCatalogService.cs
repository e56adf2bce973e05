/*
 * Keeps an observable in-memory product list for the current warehouse in step with the product
 * repository. Each change goes to the repository first and is mirrored into Products, or into the
 * edited item, only after that call returns. A repository call that throws therefore leaves the
 * list as it was. The singleton seeds the repository and loads the list when it is created, and
 * Reload switches warehouses and rebuilds the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaneZa.Data;
using QuaneZa.Models;

namespace QuaneZa.Services;

public sealed class ProductCatalogService
{
    public static ProductCatalogService Instance { get; } = new();

    public ObservableCollection<ProductItem> Products { get; } = new();
    /// <summary>
    /// Starts at 1 and changes only through Reload; loading, adding and editing products all use
    /// it.
    /// </summary>
    public long CurrentWarehouseId { get; private set; } = 1;

    private readonly ProductRepository _repository;

    private ProductCatalogService()
    {
        _repository = new ProductRepository(DatabaseService.Instance);
        // Seeding runs before the first load, so that load already sees the seeded data.
        _repository.EnsureSeedData();
        Reload();
    }

    public void Reload(long? warehouseId = null)
    {
        // Without an argument, the current warehouse is reloaded.
        if (warehouseId.HasValue)
        {
            CurrentWarehouseId = warehouseId.Value;
        }

        IReadOnlyList<ProductItem> products = _repository.GetAllActive(CurrentWarehouseId);
        // The list is cleared and refilled item by item rather than replaced, so bound views keep
        // the same collection instance.
        Products.Clear();

        foreach (ProductItem product in products)
        {
            Products.Add(product);
        }
    }

    /// <summary>
    /// This shorthand uses variant "—", a wholesale price equal to retail, zero stock, a wholesale
    /// threshold of 5 and zero cost.
    /// </summary>
    public ProductItem AddCustom(string name, string sku, string barcode, string category, decimal retailPrice)
        => AddCustom(name, sku, barcode, category, "—", retailPrice, retailPrice, 0, 5, 0m);

    public ProductItem AddCustom(string name, string sku, string barcode, string category, string variant, decimal retailPrice, decimal wholesalePrice, int stock, int wholesaleMinQuantity = 5, decimal costPrice = 0m)
    {
        ProductItem product = _repository.AddCustom(name, sku, barcode, category, variant, retailPrice, wholesalePrice, stock, wholesaleMinQuantity, costPrice, CurrentWarehouseId);

        // New items go to the top of the list, not to any sorted position.
        Products.Insert(0, product);
        return product;
    }

    /// <summary>
    /// Keeps the product's current variant, wholesale price and wholesale threshold.
    /// </summary>
    public void UpdateCustom(ProductItem product, string name, string sku, string barcode, string category, decimal retailPrice, int stock, decimal? costPrice = null)
        => UpdateCustom(product, name, sku, barcode, category, product.Variant, retailPrice, product.WholesalePrice, stock, product.WholesaleMinQuantity, costPrice);

    public void UpdateCustom(ProductItem product, string name, string sku, string barcode, string category, string variant, decimal retailPrice, decimal wholesalePrice, int stock, int wholesaleMinQuantity = 5, decimal? costPrice = null)
    {
        _repository.UpdateCustom(product, name, sku, barcode, category, variant, retailPrice, wholesalePrice, stock, wholesaleMinQuantity, costPrice, CurrentWarehouseId);
        // A null cost keeps the item's current cost in memory.
        product.UpdateCustom(name, sku, barcode, category, variant, retailPrice, wholesalePrice, stock, wholesaleMinQuantity, costPrice ?? product.CostPrice);
    }

    public void Delete(ProductItem product)
    {
        // The row is deleted by Id, then the instance is removed from the list; if that instance
        // is not in the list, the list is left unchanged.
        _repository.Delete(product.Id);
        Products.Remove(product);
    }
}
