/*
 * Applies WinForms process defaults (visual styles, GDI text rendering and per-monitor DPI
 * awareness), which must run before the first window is created.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
