/*
 * Switches the WPF user-interface language between Azerbaijani and Russian by swapping the merged
 * string dictionary in the application resources. The choice is saved to a text file under local
 * application data and read back by Initialize at startup. Lookups through Get and Format then
 * resolve against whichever dictionary is loaded. LanguageChanged lets views refresh after a
 * switch made through SetLanguage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;

namespace QuaneZa.Services;

public static class LocalizationService
{
    public const string Azerbaijani = "az-AZ";
    public const string Russian = "ru-RU";

    private static readonly string SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANEZA");
    private static readonly string LanguageFile = Path.Combine(SettingsDirectory, "ui-language.txt");
    public static string CurrentLanguage { get; private set; } = Azerbaijani;

    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Needs Application.Current to exist, because ApplyLanguage reads its resources. Read errors
    /// are ignored and Azerbaijani is used.
    /// </summary>
    public static void Initialize()
    {
        string language = Azerbaijani;
        try
        {
            if (File.Exists(LanguageFile))
            {
                language = File.ReadAllText(LanguageFile).Trim();
            }
        }
        catch
        {
        }

        ApplyLanguage(language, persist: false, notify: false);
    }

    public static void SetLanguage(string languageCode)
    {
        var normalized = Normalize(languageCode);
        // Compares normalized codes, so asking for "ru" while ru-RU is active does nothing.
        if (string.Equals(CurrentLanguage, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ApplyLanguage(normalized, persist: true, notify: true);
    }

    /// <summary>
    /// Returns the key itself when there is no application or no resource with that key.
    /// </summary>
    public static string Get(string key) => Application.Current?.TryFindResource(key)?.ToString() ?? key;

    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    private static void ApplyLanguage(string languageCode, bool persist, bool notify)
    {
        var normalized = Normalize(languageCode);
        Collection<ResourceDictionary> dictionaries = Application.Current.Resources.MergedDictionaries;
        // The current language dictionary is found by its source path. It is replaced at the same
        // index, so its lookup precedence among the merged dictionaries stays the same.
        ResourceDictionary? existing = dictionaries.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains("Localization/Strings.", StringComparison.OrdinalIgnoreCase) == true);

        var replacement = new ResourceDictionary
        {
            Source = new Uri($"Localization/Strings.{normalized}.xaml", UriKind.Relative)
        };

        if (existing is null)
        {
            dictionaries.Add(replacement);
        }
        else
        {
            int index = dictionaries.IndexOf(existing);
            dictionaries[index] = replacement;
        }

        CurrentLanguage = normalized;
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(normalized);

        if (persist)
        {
            SaveLanguage(normalized);
        }

        if (notify)
        {
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    private static string Normalize(string? languageCode)
    {
        // Any code starting with "ru" maps to Russian; anything else, including null, maps to
        // Azerbaijani.
        return languageCode?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true
            ? Russian
            : Azerbaijani;
    }

    private static void SaveLanguage(string languageCode)
    {
        // Saving is best effort; a failure only means the choice is not restored next start.
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(LanguageFile, languageCode);
        }
        catch
        {
        }
    }
}
