/*
 * Lets the user edit the store details and receipt options shown on a printed receipt, with a live
 * preview, and switch card and debt payment methods on or off. LoadState fills the boxes and flags
 * from the settings services, then UpdateVisuals redraws the toggle buttons and the preview. Text
 * edits refresh only the preview, while the three receipt toggles change local flags that reach
 * storage only through Save_Click. Payment toggles and card names are handed to
 * PaymentMethodService straight away, apart from the store Save button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class StoreSettingsPanel : UserControl
{
    /// <summary>
    /// True while LoadState fills the text boxes, so the TextChanged events it causes do not each
    /// rebuild the preview; UpdateVisuals does that once at the end.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// These defaults are only used until LoadState replaces them with the stored values.
    /// </summary>
    private bool _showLogo = true, _showAddress = true, _showTax = true;
    private bool _card1Enabled = true, _card2Enabled = true, _card3Enabled = true, _debtEnabled = true;
    public event EventHandler<string>? ToastRequested;
    /// <summary>
    /// LoadState runs on each Loaded event, so unsaved edits are replaced by the stored values
    /// whenever the panel is loaded again.
    /// </summary>
    public StoreSettingsPanel() { InitializeComponent(); Loaded += (_, _) => LoadState(); }
    private void LoadState()
    {
        _loading = true;
        var store = StoreSettingsService.Instance.Load();
        StoreNameBox.Text = store.StoreName; SloganBox.Text = store.Slogan; PhoneBox.Text = store.Phone;
        AddressBox.Text = store.Address; TaxIdBox.Text = store.TaxId; FooterBox.Text = store.Footer;
        CurrencyBox.Text = store.CurrencySymbol;
        _showLogo = store.ShowLogo; _showAddress = store.ShowAddress; _showTax = store.ShowTaxId;
        WidthBadge.Text = $"{PrintSettingsService.Instance.ReceiptWidthMm} mm";
        Card1NameBox.Text = PaymentMethodService.GetCardName(1);
        Card2NameBox.Text = PaymentMethodService.GetCardName(2);
        Card3NameBox.Text = PaymentMethodService.GetCardName(3);
        _card1Enabled = PaymentMethodService.IsEnabled("Card1");
        _card2Enabled = PaymentMethodService.IsEnabled("Card2");
        _card3Enabled = PaymentMethodService.IsEnabled("Card3");
        _debtEnabled = PaymentMethodService.IsEnabled("Debt");
        _loading = false;
        UpdateVisuals();
    }
    /// <summary>
    /// Only the preview depends on the text, so the toggle buttons are not redrawn here.
    /// </summary>
    private void Field_TextChanged(object sender, TextChangedEventArgs e) { if (!_loading) UpdatePreview(); }
    /// <summary>
    /// Changes only the local flag; the stored setting changes only when Save_Click runs.
    /// </summary>
    private void ShowLogo_Click(object sender, RoutedEventArgs e) { _showLogo = !_showLogo; UpdateVisuals(); }
    private void ShowAddress_Click(object sender, RoutedEventArgs e) { _showAddress = !_showAddress; UpdateVisuals(); }
    private void ShowTax_Click(object sender, RoutedEventArgs e) { _showTax = !_showTax; UpdateVisuals(); }
    /// <summary>
    /// Unlike the receipt toggles, the new state goes to PaymentMethodService at once and needs no
    /// Save.
    /// </summary>
    private void ToggleCard1_Click(object sender, RoutedEventArgs e) { _card1Enabled = !_card1Enabled; PaymentMethodService.SetEnabled("Card1", _card1Enabled); UpdatePaymentToggles(); }
    private void ToggleCard2_Click(object sender, RoutedEventArgs e) { _card2Enabled = !_card2Enabled; PaymentMethodService.SetEnabled("Card2", _card2Enabled); UpdatePaymentToggles(); }
    private void ToggleCard3_Click(object sender, RoutedEventArgs e) { _card3Enabled = !_card3Enabled; PaymentMethodService.SetEnabled("Card3", _card3Enabled); UpdatePaymentToggles(); }
    private void ToggleDebt_Click(object sender, RoutedEventArgs e) { _debtEnabled = !_debtEnabled; PaymentMethodService.SetEnabled("Debt", _debtEnabled); UpdatePaymentToggles(); }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = StoreNameBox.Text.Trim();
        // A name that is empty or only spaces is refused with a toast and nothing is saved; the
        // other fields are saved untrimmed and may be blank.
        if (string.IsNullOrWhiteSpace(name)) { ToastRequested?.Invoke(this, LocalizationService.Get("Store.NameRequired")); return; }
        StoreSettingsService.Instance.Save(new()
        {
            StoreName = name, Slogan = SloganBox.Text, Phone = PhoneBox.Text, Address = AddressBox.Text,
            TaxId = TaxIdBox.Text, Footer = FooterBox.Text, CurrencySymbol = CurrencyBox.Text,
            ShowLogo = _showLogo, ShowAddress = _showAddress, ShowTaxId = _showTax
        });
        ToastRequested?.Invoke(this, LocalizationService.Get("Store.Saved"));
    }
    /// <summary>
    /// Card names are saved apart from the store settings, and the payment toggle labels keep
    /// showing the old names until they are next redrawn.
    /// </summary>
    private void SaveCardNames_Click(object sender, RoutedEventArgs e)
    {
        PaymentMethodService.SetCardName(1, Card1NameBox.Text);
        PaymentMethodService.SetCardName(2, Card2NameBox.Text);
        PaymentMethodService.SetCardName(3, Card3NameBox.Text);
        ToastRequested?.Invoke(this, LocalizationService.Get("Settings.CardNamesSaved"));
    }
    private void OpenBranding_Click(object sender, RoutedEventArgs e) => StoreSettingsService.Instance.OpenBrandingFolder();
    private void UpdateVisuals()
    {
        // ApplyToggle looks up the label by its localization key, while the payment buttons below
        // take a ready label.
        ApplyToggle(ShowLogoButton, _showLogo, "Store.ShowLogo");
        ApplyToggle(ShowAddressButton, _showAddress, "Store.ShowAddress");
        ApplyToggle(ShowTaxButton, _showTax, "Store.ShowTaxId");
        UpdatePaymentToggles();
        UpdatePreview();
    }
    private void UpdatePaymentToggles()
    {
        // Guards against a call made before the named buttons are assigned, since TextChanged can
        // fire while InitializeComponent is still running.
        if (ToggleCard1Button == null) return;
        ApplyToggleDirect(ToggleCard1Button, _card1Enabled, PaymentMethodService.GetCardName(1));
        ApplyToggleDirect(ToggleCard2Button, _card2Enabled, PaymentMethodService.GetCardName(2));
        ApplyToggleDirect(ToggleCard3Button, _card3Enabled, PaymentMethodService.GetCardName(3));
        ApplyToggleDirect(ToggleDebtButton, _debtEnabled, LocalizationService.Get("Sales.Debt"));
    }
    private void ApplyToggle(Button button, bool enabled, string key)
    {
        button.Content = $"{LocalizationService.Get(key)} · {LocalizationService.Get(enabled ? "Common.Enabled" : "Common.Disabled")}";
        // FindResource throws if a brush key is missing from the resources in reach of this
        // control.
        button.Background = enabled ? (Brush)FindResource("InfoSurfaceBrush") : (Brush)FindResource("ControlSurfaceBrush");
        button.Foreground = enabled ? (Brush)FindResource("PrimaryBrush") : (Brush)FindResource("MutedBrush");
    }
    private void ApplyToggleDirect(Button button, bool enabled, string label)
    {
        button.Content = $"{label} · {LocalizationService.Get(enabled ? "Common.Enabled" : "Common.Disabled")}";
        button.Background = enabled ? (Brush)FindResource("InfoSurfaceBrush") : (Brush)FindResource("ControlSurfaceBrush");
        button.Foreground = enabled ? (Brush)FindResource("PrimaryBrush") : (Brush)FindResource("MutedBrush");
    }
    private void UpdatePreview()
    {
        if (PreviewName == null) return;
        // A blank currency box previews with "₼"; a value such as "  $ " is trimmed, giving "1 ×
        // 1.00 $".
        var currency = string.IsNullOrWhiteSpace(CurrencyBox.Text) ? "₼" : CurrencyBox.Text.Trim();
        // A blank name previews as "QUANEZA", although saving with a blank name is refused.
        PreviewName.Text = string.IsNullOrWhiteSpace(StoreNameBox.Text) ? "QUANEZA" : StoreNameBox.Text.Trim();
        PreviewSlogan.Text = SloganBox.Text.Trim(); PreviewPhone.Text = PhoneBox.Text.Trim();
        PreviewAddress.Text = AddressBox.Text.Trim();
        // A blank tax ID gives an empty line instead of a bare "VÖEN:" prefix.
        PreviewTax.Text = string.IsNullOrWhiteSpace(TaxIdBox.Text) ? string.Empty : $"VÖEN: {TaxIdBox.Text.Trim()}";
        PreviewFooter.Text = FooterBox.Text.Trim();
        // The price and total are a fixed sample item, so the preview only shows how the currency
        // symbol is placed.
        PreviewPrice.Text = $"1 × 1.00 {currency}"; PreviewTotal.Text = $"1.00 {currency}";
        LogoPlaceholder.Visibility = _showLogo ? Visibility.Visible : Visibility.Collapsed;
        PreviewAddress.Visibility = _showAddress ? Visibility.Visible : Visibility.Collapsed;
        PreviewTax.Visibility = _showTax ? Visibility.Visible : Visibility.Collapsed;
    }
}
