/*
 * Chooses the per-user data directory once per process and caches it. An inherited environment
 * value wins if it is a fully qualified local drive path. Otherwise the data beside the executable
 * is used, unless it holds no saved state and the executable sits in a version folder under the
 * updates directory. In that case a single sibling version folder that holds saved state is
 * adopted instead.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace CourseDocuments;

internal static class ReaderProfile
{
    public const string EnvironmentName = "ZENRALIA_READER_PROFILE";
    private static readonly Lazy<string> profile = new(
        () => Resolve(AppContext.BaseDirectory, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CourseDocumentReader", "updates"), Environment.UserName, Environment.GetEnvironmentVariable(EnvironmentName)));
    public static string Directory => profile.Value;
    public static string Resolve(string executableDirectory, string updates, string userName, string? inherited)
    {
        if (!string.IsNullOrEmpty(inherited))
        {
            var full = Path.GetFullPath(inherited);
            // Rejects relative paths, UNC paths and roots that are not drive letters; a root such
            // as C:\ has length 3.
            if (!Path.IsPathFullyQualified(inherited) || full.StartsWith(@"\\", StringComparison.Ordinal)
                || Path.GetPathRoot(full)?.Length != 3)
                throw new ReaderProfileException("本机学习记录目录无效，请从原安装目录重新启动。");
            return full;
        }
        var current = Path.Combine(executableDirectory, "user-data", userName);
        if (HasState(current)) return current;
        if (!string.Equals(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(executableDirectory)),
            Path.GetFullPath(updates), StringComparison.OrdinalIgnoreCase) || !System.IO.Directory.Exists(updates)) return current;
        // Take(2) is enough to tell one candidate from several, and more than one candidate throws
        // rather than guessing.
        var old = System.IO.Directory.EnumerateDirectories(updates).Where(d => !string.Equals(Path.GetFullPath(d), Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableDirectory)), StringComparison.OrdinalIgnoreCase))
            .Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d+\.\d+\.\d+-[a-f0-9]{12}$"))
            .Select(d => Path.Combine(d, "user-data", userName)).Where(HasState).Take(2).ToArray();
        if (old.Length > 1) throw new ReaderProfileException("检测到多个旧版本本机记录目录。原文件均已保留，请联系管理员确认待同步记录所在目录后再启动。");
        return old.SingleOrDefault() ?? current;
    }
    /// <summary>
    /// State means either a progress file or at least one .dat file under sync.
    /// </summary>
    private static bool HasState(string directory)
        => System.IO.File.Exists(Path.Combine(directory, "reading-progress.dat"))
            || System.IO.Directory.Exists(Path.Combine(directory, "sync")) && System.IO.Directory.EnumerateFiles(Path.Combine(directory, "sync"), "*.dat").Any();
}

internal sealed class ReaderProfileException(string message) : IOException(message);
