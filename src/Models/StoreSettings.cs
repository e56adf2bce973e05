/*
 * Mutable store details for headers and receipts, with defaults for name and currency symbol and
 * all three display flags on until changed through the setters.
 */
namespace QuaneZa.Models;

public sealed class StoreSettings
{
    public string StoreName { get; set; } = "QUANEZA";
    public string Slogan { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Footer { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = "₼";
    public bool ShowLogo { get; set; } = true;
    public bool ShowAddress { get; set; } = true;
    public bool ShowTaxId { get; set; } = true;
}
