/*
 * Lists promotions and edits bonus settings in one view, with an overlay editor that works on one
 * PromotionItem at a time. Reload reads the list and the bonus fields from two repositories on
 * load, on a language change and after each change. PopulateEditor copies the item into the text
 * boxes and the three cycle fields, and the cycle buttons change only those fields.
 * SavePromotion_Click checks the boxes, writes them back into the same item and saves it. Outcomes
 * reach any subscriber as localized text through ToastRequested.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuaneZa.Data;
using QuaneZa.Models;
using QuaneZa.Services;

namespace QuaneZa.Views;

public partial class PromotionsView : UserControl
{
    private readonly PromotionRepository _promotions = new(DatabaseService.Instance);
    private readonly BonusRepository _bonus = new(DatabaseService.Instance);
    /// <summary>
    /// The item the editor writes into. For an edit it is the object taken from the button's Tag,
    /// so its fields are changed before Save is tried.
    /// </summary>
    private PromotionItem _editing = new();
    /// <summary>
    /// Type, scope and the active flag are held apart from _editing until Save, so cycling them and
    /// then closing leaves the item unchanged.
    /// </summary>
    private string _type = "Percent";
    private string _scope = "All";
    private bool _active = true;
    public event EventHandler<string>? ToastRequested;

    public PromotionsView()
    {
        InitializeComponent();
        Loaded += (_, _) => Reload();
        // Added on every Loaded and removed on Unloaded, so the static LanguageChanged event holds
        // no handler for this view while it is unloaded.
        Loaded += (_, _) => LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        Unloaded += (_, _) => LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        // The cycle buttons get their text through LocalizationService.Get, so their labels must
        // be rebuilt by hand, and Reload reformats the count text.
        UpdateEditorLabels();
        Reload();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Reload()
    {
        var promotions = _promotions.GetAll(false);
        PromotionList.ItemsSource = promotions;
        PromotionCountText.Text = LocalizationService.Format("Promotions.Count", promotions.Count);
        // Written with the invariant culture, and SaveBonusSettings_Click reads these boxes back
        // as whole numbers.
        EarnPercentBox.Text = _bonus.EarnPercent.ToString(CultureInfo.InvariantCulture);
        MaxSpendBox.Text = _bonus.MaxSpendPercent.ToString(CultureInfo.InvariantCulture);
        BonusHistoryList.ItemsSource = _bonus.GetRecent(30);
    }

    private void NewPromotion_Click(object sender, RoutedEventArgs e)
    {
        // A new item is active and runs from today to the same day next month. Its other values
        // are the PromotionItem defaults that PopulateEditor shows.
        _editing = new PromotionItem { StartsAt = DateTime.Today, EndsAt = DateTime.Today.AddMonths(1), IsActive = true };
        PopulateEditor();
        EditorTitle.SetResourceReference(TextBlock.TextProperty, "Promotions.NewTitle");
        EditorLayer.Visibility = Visibility.Visible;
    }

    private void EditPromotion_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose sender is not a button tagged with a PromotionItem.
        if (sender is not Button button || button.Tag is not PromotionItem promotion) return;
        _editing = promotion;
        PopulateEditor();
        EditorTitle.SetResourceReference(TextBlock.TextProperty, "Promotions.EditTitle");
        EditorLayer.Visibility = Visibility.Visible;
    }

    private void TogglePromotion_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is PromotionItem promotion)
        {
            // Flips the stored flag from the item's current value, then reloads so the list shows
            // what the repository holds.
            _promotions.SetActive(promotion.Id, !promotion.IsActive);
            Reload();
        }
    }

    private void PopulateEditor()
    {
        _type = _editing.TypeCode;
        _scope = _editing.ScopeCode;
        _active = _editing.IsActive;
        NameRuBox.Text = _editing.NameRu;
        NameAzBox.Text = _editing.NameAz;
        PromoCodeBox.Text = _editing.PromoCode;
        // One box serves both kinds. A Fixed item shows FixedValue and any other type shows
        // PercentValue, with up to two decimals, so 12.50 shows as 12.5 and 10 shows as 10.
        ValueBox.Text = (_type == "Fixed" ? _editing.FixedValue : _editing.PercentValue).ToString("0.##", CultureInfo.InvariantCulture);
        BuyQtyBox.Text = _editing.BuyQuantity.ToString(CultureInfo.InvariantCulture);
        FreeQtyBox.Text = _editing.FreeQuantity.ToString(CultureInfo.InvariantCulture);
        // The scope box holds the product id for Product scope, or empty when there is none. For
        // any other scope, including All, it holds CategoryText.
        ScopeValueBox.Text = _scope == "Product" ? _editing.ProductId?.ToString() ?? string.Empty : _editing.CategoryText;
        // This is the exact pattern that SavePromotion_Click parses back.
        StartDateBox.Text = _editing.StartsAt.ToString("dd.MM.yyyy");
        EndDateBox.Text = _editing.EndsAt.ToString("dd.MM.yyyy");
        UpdateEditorLabels();
    }

    private void CycleType_Click(object sender, RoutedEventArgs e)
    {
        // Cycles Percent, then Fixed, then BuyXGetY, then back to Percent. An unknown code loaded
        // from an item becomes Percent on the next click.
        _type = _type switch { "Percent" => "Fixed", "Fixed" => "BuyXGetY", _ => "Percent" };
        UpdateEditorLabels();
    }

    private void CycleScope_Click(object sender, RoutedEventArgs e)
    {
        _scope = _scope switch { "All" => "Product", "Product" => "Category", _ => "All" };
        UpdateEditorLabels();
    }

    private void ToggleEditorActive_Click(object sender, RoutedEventArgs e)
    {
        _active = !_active;
        UpdateEditorLabels();
    }

    private void CloseEditor_Click(object sender, RoutedEventArgs e) => EditorLayer.Visibility = Visibility.Collapsed;

    private void UpdateEditorLabels()
    {
        // Returns early while the named buttons are not yet set.
        if (TypeButton is null) return;
        TypeButton.Content = LocalizationService.Get(_type switch { "Fixed" => "Promotions.TypeFixed", "BuyXGetY" => "Promotions.TypeBuyXGetY", _ => "Promotions.TypePercent" });
        ScopeButton.Content = LocalizationService.Get(_scope switch { "Product" => "Promotions.ScopeProduct", "Category" => "Promotions.ScopeCategory", _ => "Promotions.ScopeAll" });
        ActiveButton.Content = LocalizationService.Get(_active ? "Promotions.Active" : "Promotions.Inactive");
    }

    private void SavePromotion_Click(object sender, RoutedEventArgs e)
    {
        // All five fields must parse before anything is written to _editing. The value accepts a
        // comma or a dot, the quantities use the current culture, and the dates must match
        // dd.MM.yyyy after trimming.
        if (!TryDecimal(ValueBox.Text, out var value) || !int.TryParse(BuyQtyBox.Text, out var buyQty)
            || !int.TryParse(FreeQtyBox.Text, out var freeQty)
            || !DateTime.TryParseExact(StartDateBox.Text.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startsAt)
            || !DateTime.TryParseExact(EndDateBox.Text.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var endsAt))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Promotions.Validation")); return;
        }

        // Product scope needs a numeric id and Category scope needs non-blank text, while All
        // needs neither.
        long? productId = null;
        if (_scope == "Product")
        {
            if (!long.TryParse(ScopeValueBox.Text.Trim(), out var parsedProductId))
            {
                ToastRequested?.Invoke(this, LocalizationService.Get("Promotions.Validation"));
                return;
            }
            productId = parsedProductId;
        }

        if (_scope == "Category" && string.IsNullOrWhiteSpace(ScopeValueBox.Text))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Promotions.Validation"));
            return;
        }

        _editing.NameRu = NameRuBox.Text.Trim();
        _editing.NameAz = NameAzBox.Text.Trim();
        _editing.TypeCode = _type;
        _editing.ScopeCode = _scope;
        _editing.ProductId = productId;
        // Fields that the chosen scope or type does not use are cleared to empty or zero, so the
        // stored item keeps only the values of its kind.
        _editing.CategoryText = _scope == "Category" ? ScopeValueBox.Text.Trim() : string.Empty;
        _editing.PromoCode = PromoCodeBox.Text.Trim();
        _editing.PercentValue = _type == "Percent" ? value : 0;
        _editing.FixedValue = _type == "Fixed" ? value : 0;
        // Both quantities are raised to at least 1 whatever the type, so 0 or -3 is saved as 1.
        _editing.BuyQuantity = Math.Max(1, buyQty);
        _editing.FreeQuantity = Math.Max(1, freeQty);
        _editing.StartsAt = startsAt;
        _editing.EndsAt = endsAt;
        _editing.IsActive = _active;

        try
        {
            _editing.Id = _promotions.Save(_editing);
            // The editor closes only after Save returns, so a failure leaves it open and ends in
            // the catch.
            EditorLayer.Visibility = Visibility.Collapsed;
            Reload();
            ToastRequested?.Invoke(this, LocalizationService.Get("Promotions.Saved"));
        }
        catch
        {
            // Any exception from Save ends up here and the editor stays open with the entered
            // values, while the list is read again so it shows what is stored.
            Reload();
            ToastRequested?.Invoke(this, LocalizationService.Get("Promotions.SaveError"));
        }
    }

    private void SaveBonusSettings_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes must parse as integers, and nothing is saved if either one fails.
        if (!int.TryParse(EarnPercentBox.Text, out var earn) || !int.TryParse(MaxSpendBox.Text, out var maxSpend))
        {
            ToastRequested?.Invoke(this, LocalizationService.Get("Bonus.Validation")); return;
        }
        _bonus.SaveSettings(earn, maxSpend);
        Reload();
        ToastRequested?.Invoke(this, LocalizationService.Get("Bonus.Saved"));
    }

    /// <summary>
    /// Commas become dots before the invariant parse, so "12,5" and "12.5" both give 12.5. A text
    /// with both signs fails: "1,234.5" becomes "1.234.5".
    /// </summary>
    private static bool TryDecimal(string text, out decimal value)
        => decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
