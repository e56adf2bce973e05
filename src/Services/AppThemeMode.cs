/*
 * Lists the theme choices: light, dark, or following the system setting.
 */
namespace QuaneZa.Services;

public enum AppThemeMode { Light, Dark, System }
