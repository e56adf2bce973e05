/*
 * Reads and writes the store details printed on receipts as string and boolean keys in
 * AppSettingsRepository, through the shared Instance. The currency symbol is the exception: it is
 * read from and written to CurrencyService. The branding folder under the user's local application
 * data holds the logo, which receipts read from LogoPath.
 */
using System.Diagnostics;
using QuaneZa.Data;
using QuaneZa.Models;

namespace QuaneZa.Services;

public sealed class StoreSettingsService
{
    private readonly AppSettingsRepository _settings = new(DatabaseService.Instance);
    public static StoreSettingsService Instance { get; } = new();

    /// <summary>
    /// Computed once when Instance is created.
    /// </summary>
    public string BrandingDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA", "Branding");
    public string LogoPath => Path.Combine(BrandingDirectory, "logo.png");

    /// <summary>
    /// Builds a new StoreSettings on each call, with defaults for missing keys: name QUANEZA, empty
    /// optional texts, the localized thank-you footer and all show flags on.
    /// </summary>
    public StoreSettings Load()
    {
        return new StoreSettings
        {
            StoreName = _settings.Get("store.name", "QUANEZA"),
            Slogan = _settings.Get("store.slogan", ""),
            Phone = _settings.Get("store.phone", ""),
            Address = _settings.Get("store.address", ""),
            TaxId = _settings.Get("store.taxid", ""),
            Footer = _settings.Get("store.receipt.footer", LocalizationService.Get("Print.ThankYou")),
            CurrencySymbol = CurrencyService.Symbol,
            ShowLogo = _settings.GetBool("store.receipt.logo", true),
            ShowAddress = _settings.GetBool("store.receipt.address", true),
            ShowTaxId = _settings.GetBool("store.receipt.taxid", true)
        };
    }

    /// <summary>
    /// Text values are trimmed before saving, so leading and trailing spaces never reach the
    /// receipt.
    /// </summary>
    public void Save(StoreSettings value)
    {
        _settings.Set("store.name", value.StoreName.Trim());
        _settings.Set("store.slogan", value.Slogan.Trim());
        _settings.Set("store.phone", value.Phone.Trim());
        _settings.Set("store.address", value.Address.Trim());
        _settings.Set("store.taxid", value.TaxId.Trim());
        _settings.Set("store.receipt.footer", value.Footer.Trim());
        // Valyuta qlobaldır (mərkəzləşdirilib) — yalnız CurrencyService-dən
        CurrencyService.SetSymbol(value.CurrencySymbol);
        _settings.SetBool("store.receipt.logo", value.ShowLogo);
        _settings.SetBool("store.receipt.address", value.ShowAddress);
        _settings.SetBool("store.receipt.taxid", value.ShowTaxId);
    }

    public void OpenBrandingFolder()
    {
        // Creates the folder first, which does nothing if it already exists, so Explorer always
        // opens an existing path.
        Directory.CreateDirectory(BrandingDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", BrandingDirectory) { UseShellExecute = true });
    }
}
