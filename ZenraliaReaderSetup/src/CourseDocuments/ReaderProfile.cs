using System.Text.RegularExpressions;

namespace CourseDocuments;

internal static class ReaderProfile {
  public const string EnvironmentName = "ZENRALIA_READER_PROFILE";
  private static readonly Lazy<string> profile = new(() => Resolve(AppContext.BaseDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader", "updates"), Environment.UserName, Environment.GetEnvironmentVariable(EnvironmentName)));
  public static string Directory => profile.Value;
  public static string Resolve(string executableDirectory, string updates, string userName, string? inherited) {
    if (!string.IsNullOrEmpty(inherited)) {
      var fixedDirectory = Path.GetFullPath(inherited);
      if (!Path.IsPathFullyQualified(inherited) || fixedDirectory.StartsWith(@"\\", StringComparison.Ordinal) || Path.GetPathRoot(fixedDirectory)?.Length != 3)
        throw new ReaderProfileException("本机学习记录目录无效，请从原安装目录重新启动。");
      return fixedDirectory;
    }
    var current = Path.Combine(executableDirectory, "user-data", userName);
    if (HasState(current)) return current;
    if (!string.Equals(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(executableDirectory)), Path.GetFullPath(updates), StringComparison.OrdinalIgnoreCase) || !System.IO.Directory.Exists(updates)) return current;
    var prior = System.IO.Directory.EnumerateDirectories(updates)
      .Where(d => !string.Equals(Path.GetFullPath(d), Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableDirectory)), StringComparison.OrdinalIgnoreCase))
      .Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d+\.\d+\.\d+-[a-f0-9]{12}$"))
      .Select(d => Path.Combine(d, "user-data", userName))
      .Where(HasState).Take(2).ToArray();
    if (prior.Length > 1) throw new ReaderProfileException("检测到多个旧版本本机记录目录。原文件均已保留，请联系管理员确认待同步记录所在目录后再启动。");
    return prior.SingleOrDefault() ?? current;
  }
  private static bool HasState(string directory) => File.Exists(Path.Combine(directory, "reading-progress.dat")) || (System.IO.Directory.Exists(Path.Combine(directory, "sync")) && System.IO.Directory.EnumerateFiles(Path.Combine(directory, "sync"), "*.dat").Any());
}

internal sealed class ReaderProfileException(string message) : IOException(message);
