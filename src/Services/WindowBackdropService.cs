/*
 * Asks the Windows desktop window manager to give a WPF window rounded corners, a Mica backdrop
 * and a title bar that is dark or light to match ThemeService. It does this by setting three
 * window attributes through DwmSetWindowAttribute.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace QuaneZa.Services;

public static class WindowBackdropService
{
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int valueSize);

    public static void Apply(Window window)
    {
        // Return codes are ignored and exceptions are swallowed, so where an attribute is not
        // supported the window keeps its default look.
        try
        {
            // The handle is zero until the native window exists, so this has to run after the
            // window has been created.
            var hwnd = new WindowInteropHelper(window).Handle;
            var corners = 2; // Round.
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));

            var backdrop = 2; // Mica.
            DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int));

            // The theme is read only once here, so a window follows a later theme change only if
            // Apply is called again.
            var dark = ThemeService.IsDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        }
        catch
        {
        }
    }
}
