// net48 stand-in for .NET 8 WinForms members: TextBox.PlaceholderText and
// FolderBrowserDialog.UseDescriptionForTitle (stored only: Mono's TextBox draws no placeholder and its
// folder dialog keeps its own title), Application.SetHighDpiMode with HighDpiMode.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    // .NET 8's value; the only mode the programs set.
    internal enum HighDpiMode { PerMonitorV2 = 3 }
}

namespace System
{
    internal static class FormsCompat
    {
        static readonly ConditionalWeakTable<TextBox, string> placeholders = new();
        static readonly ConditionalWeakTable<FolderBrowserDialog, StrongBox<bool>> descriptionTitles = new();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : string.Empty;
                set
                {
                    placeholders.Remove(box);
                    placeholders.Add(box, value ?? string.Empty);
                }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle
            {
                get => descriptionTitles.TryGetValue(dialog, out var flag) && flag.Value;
                set => descriptionTitles.GetOrCreateValue(dialog).Value = value;
            }
        }

        extension(Application)
        {
            // net48 takes DPI awareness from the manifest or app.config, not at run time: the mode is
            // not set, which .NET 8 reports as false.
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}
