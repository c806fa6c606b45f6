/*
 * Holds the reader's display name and loads its embedded icon, returning a clone that does not
 * depend on the disposed stream.
 */
using System.Drawing;
using System.Reflection;

namespace CourseDocuments;

internal static class ReaderBranding
{
    public const string Name = "越造阅读器";

    public static Icon LoadIcon()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CourseDocuments.Reader.ico")
            ?? throw new InvalidOperationException("阅读器品牌图标缺失。");
        using var icon = new Icon(stream);
        return (Icon)icon.Clone();
    }
}
