using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using CourseDocuments;

namespace Zenralia.Setup;

internal sealed class InstallEngine
{
    internal const string ProfileName = "installed-profile.dat";
    internal const string RootName = "installed-root.dat";
    internal const string UninstallerName = "卸载越造阅读器.exe";
    private string publicKey;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLink(string file, string existing, IntPtr attributes);

    public InstallEngine(string programRoot, string stateRoot, string publicKey)
    {
        this.publicKey = publicKey;
        this.Root = ValidateRoot(programRoot, stateRoot);
        this.State = Path.GetFullPath(stateRoot);
    }

    internal string Root { get; }
    internal string State { get; }
    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZenraliaReader");
    private static string DefaultState => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader");
    internal static InstallEngine Current =>
        new(SavedRoot(DefaultState, DefaultRoot), DefaultState,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbbVNdS/tHqt/trA9Yt3usKccNNX/vmUOdzuLJW6YQZ8AuyCWr+P8oj3MqkgrfIc1DuSn8eapmZsca2Bs4s67Mg==");
    internal static InstallEngine At(string root) => new(root, DefaultState,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbbVNdS/tHqt/trA9Yt3usKccNNX/vmUOdzuLJW6YQZ8AuyCWr+P8oj3MqkgrfIc1DuSn8eapmZsca2Bs4s67Mg==");
    internal static string ValidateRoot(string root, string state)
    {
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal)
            || Path.GetPathRoot(root)?.Length != 3) throw new IOException("请选择本机磁盘上的安装文件夹。");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var fullState = Path.TrimEndingDirectorySeparator(Path.GetFullPath(state));
        if (full.Length > 3 &&
            !full.Equals(fullState, StringComparison.OrdinalIgnoreCase) &&
            (full.StartsWith(fullState + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || fullState.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("请选择独立的程序安装文件夹。");
        NoReparse(full);
        return full;
    }
    internal static string SavedRoot(string state, string fallback)
    {
        var file = Path.Combine(state, RootName);
        NoReparse(file);
        if (!File.Exists(file)) return ValidateRoot(fallback, state);
        if (new FileInfo(file).Length > 32768) throw new InvalidDataException("安装位置配置异常。");
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
        try { return ValidateRoot(System.Text.Encoding.UTF8.GetString(plain), state); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    private void SaveRoot()
    {
        NoReparse(State);
        Directory.CreateDirectory(State);
        Atomic(Path.Combine(State, RootName), ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Root), null, DataProtectionScope.CurrentUser));
    }
    internal void CheckTarget()
    {
        NoReparse(Root);
        if (!Directory.Exists(Root) || !Directory.EnumerateFileSystemEntries(Root).Any()) return;
        if (File.Exists(Path.Combine(Root, "active.json"))) { using (this.ReadActive()) { } return; }
        // 复制安装包只会创建安装器；允许这种残留，其他内容保持原样拒绝。
        if (Directory.EnumerateFileSystemEntries(Root).Any(p =>
            Path.GetFileName(p) is not ("versions" or UninstallerName))) throw new IOException("请选择空文件夹，或已安装越造阅读器的文件夹。");
    }
    private JsonDocument ReadActive()
    {
        var path = Path.Combine(Root, "active.json");
        NoReparse(path);
        if (new FileInfo(path).Length > 65536) throw new InvalidDataException();
        var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        try { Release(doc.RootElement); return doc; }
        catch { doc.Dispose(); throw; }
    }
    internal static void NoReparse(string path)
    {
        for (var p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("安装位置包含链接，请联系管理员检查。");
    }
    internal ReaderRelease Release(JsonElement metadata)
    {
        return ReaderUpdatePackage.VerifyEnvelope(metadata.GetProperty("update"), publicKey);
    }
    internal string Profile(string? portable = null)
    {
        var file = Path.Combine(State, ProfileName);
        if (portable == null && File.Exists(file)) {
            if (new FileInfo(file).Length > 32768) throw new InvalidDataException("本机记录配置异常。");
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            try { return LocalProfile(System.Text.Encoding.UTF8.GetString(plain)); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        if (portable != null) {
            var folder = Path.GetFullPath(portable);
            NoReparse(folder);
            if (!File.Exists(Path.Combine(folder, "reader.integrity.json")))
                throw new IOException("请选择原阅读器程序所在的文件夹。");
            return LocalProfile(ReaderProfile.Resolve(folder, Path.Combine(State, "updates"),
                Environment.UserName, null));
        }
        var found = ReaderProfile.Resolve(Path.Combine(State, "updates", "setup-placeholder"), Path.Combine(State, "updates"), Environment.UserName, null);
        return LocalProfile(!found.Contains("setup-placeholder", StringComparison.Ordinal) ? found
            : Path.Combine(State, "installed-user-data", Environment.UserName));
    }
    private static string LocalProfile(string value) => ReaderProfile.Resolve(Environment.CurrentDirectory, Environment.CurrentDirectory, Environment.UserName, value);
    internal void SaveProfile(string profile)
    {
        profile = LocalProfile(profile);
        NoReparse(State);
        NoReparse(profile);
        Directory.CreateDirectory(State);
        Atomic(Path.Combine(State, ProfileName), ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(profile), null, DataProtectionScope.CurrentUser));
    }
    // 程序文件夹可选，但用户数据文件夹永远不随它一起移动；已有备份只在代码通过校验后继续关联。
    internal string Install(string archive, JsonElement metadata, string self, string? portable = null)
    {
        var r = Release(metadata);
        var profile = Profile(portable);
        CheckTarget();
        Directory.CreateDirectory(Root);
        var versions = Path.Combine(Root, "versions");
        NoReparse(versions);
        Directory.CreateDirectory(versions);
        var dir = Path.Combine(versions, Id(r));
        NoReparse(dir);
        if (Directory.Exists(dir))
        {
            try { ReaderUpdatePackage.ValidateInstalled(dir, r, publicKey); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
                or JsonException or FormatException or CryptographicException or InvalidOperationException
                or KeyNotFoundException) { Repair(archive, dir, r, profile); }
        }
        else ReaderUpdatePackage.Extract(archive, dir, r, publicKey);
        var installed = Path.Combine(dir, "DorvoRa.exe");
        var promoted = false;
        NoReparse(installed);
        if (!File.Exists(installed)) File.Copy(self, installed);
        else if (!Hash(self).Equals(Hash(installed), StringComparison.OrdinalIgnoreCase))
        {
            using var document = ReadActive();
            var active = Release(document.RootElement);
            NoReparse(Uninstaller);
            if (!document.RootElement.TryGetProperty("launcherPromoted", out var mark)
                || mark.ValueKind != JsonValueKind.True
                || active.release != r.release || !File.Exists(Uninstaller)
                || Hash(installed) != Hash(Uninstaller))
                throw new IOException("已存在不同版本的安装组件，请保留原文件并联系管理员。");
            promoted = true;
        }
        PrepareUninstaller(installed);
        SaveProfile(profile);
        var activeMetadata = JsonNode.Parse(metadata.GetRawText()) ?? throw new InvalidDataException();
        if (promoted) activeMetadata["launcherPromoted"] = true;
        Atomic(Path.Combine(Root, "active.json"), System.Text.Encoding.UTF8.GetBytes(activeMetadata.ToJsonString()));
        SaveRoot();
        return installed;
    }

    private void Repair(string archive, string directory, ReaderRelease release, string profile)
    {
        if (profile.Equals(directory, StringComparison.OrdinalIgnoreCase) || profile.StartsWith(
                directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("该程序目录内有原学习数据，请选择新的安装目录并关联原数据；不会删除原文件。");
        var replacement = directory + "." + Guid.NewGuid().ToString("N") + ".repair-pending";
        var backup = directory + "." + Guid.NewGuid().ToString("N") + ".repair-backup";
        try {
            ReaderUpdatePackage.Extract(archive, replacement, release, publicKey);
            NoReparse(directory); NoReparse(replacement); NoReparse(backup);
            Directory.Move(directory, backup);
            try {
                Directory.Move(replacement, directory);
            } catch {
                if (!Directory.Exists(directory)) Directory.Move(backup, directory);
                throw;
            }
        } finally {
            if (Directory.Exists(replacement)) {
                foreach (var name in new[]{release.executable,"reader.integrity.json","使用说明.txt"}) {
                    var source = Path.Combine(replacement, name); NoReparse(source);
                    if (File.Exists(source)) File.Delete(source);
                }
                if (!Directory.EnumerateFileSystemEntries(replacement).Any()) Directory.Delete(replacement);
            }
        }
    }
    internal string Uninstaller => Path.Combine(this.Root, UninstallerName);

    // 优先硬连接；若目标卷不支持，再复制。两种方式都不暴露半成品，也不会破坏同内容旧组件。
    private void PrepareUninstaller(string helper)
    {
        NoReparse(Uninstaller);
        if (File.Exists(Uninstaller))
        {
            if (Hash(Uninstaller) == Hash(helper)) return;
            // 允许替换自己曾安装的旧辅助程序；不覆盖删除任何无法识别的文件。
            using var activeDocument = ReadActive();
            var active = Release(activeDocument.RootElement);
            var old = Path.Combine(Root, "versions", Id(active), "DorvoRa.exe");
            NoReparse(old);
            if (!File.Exists(old) || Hash(Uninstaller) != Hash(old))
                throw new IOException("安装目录内已有其他卸载文件，请选择空文件夹。");
        }
        var replacement = Uninstaller + "." + Guid.NewGuid().ToString("N") + ".partial";
        try {
            if (!CreateHardLink(replacement, helper, IntPtr.Zero)) File.Copy(helper, replacement);
            File.Move(replacement, Uninstaller, true);
        } finally {
            if (File.Exists(replacement)) File.Delete(replacement);
        }
    }

    internal string LaunchPath()
    {
        NoReparse(Root);
        using var metadata = ReadActive();
        var release = Release(metadata.RootElement);
        var dir = Path.Combine(Root, "versions", Id(release));
        NoReparse(dir);
        ReaderUpdatePackage.ValidateInstalled(dir, release, publicKey);
        return Path.Combine(dir, release.executable);
    }

    internal void Launch()
    {
        var path = LaunchPath();
        var start = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path)!, Environment = { ["ZENRALIA_READER_PROFILE"] = Profile() } };
        if (string.IsNullOrEmpty(CourseDocuments.ReaderJourney.Id))
            CourseDocuments.ReaderJourney.Begin("launcher", "https://reader.example/", "", "", null);
        CourseDocuments.ReaderJourney.Handoff(start); System.Diagnostics.Process.Start(start)?.Dispose();
    }
    internal void Remove()
    {
        NoReparse(Root);
        using (ReadActive()) { /* 只删除当前安装目录拥有的验证版本 */ }
        // 更新状态记录里也只能有已签名的本产品记录；其他文件一律原样保留。
        var pending = Path.Combine(Root, "updates", "active-update.json");
        NoReparse(pending);
        if (File.Exists(pending)) {
            if (new FileInfo(pending).Length > 32768) throw new InvalidDataException();
            using var d = JsonDocument.Parse(File.ReadAllBytes(pending));
            _ = ReaderUpdatePackage.VerifyEnvelope(d.RootElement, publicKey);
        }
        foreach (var category in new[] { Path.Combine(Root, "versions"), Path.Combine(Root, "updates") }) {
            NoReparse(category);
            if (Directory.Exists(category))
                foreach (var dir in Directory.EnumerateDirectories(category)) {
                    if (!Regex.IsMatch(Path.GetFileName(dir), @"^\d+\.\d+\.\d+-[a-f0-9]{12}$")) continue;
                    NoReparse(dir);
                    foreach (var file in Directory.EnumerateFiles(dir)) {
                        var name = Path.GetFileName(file);
                        if (name is "reader.integrity.json" or "使用说明.txt" or "DorvoRa.exe" ||
                            Regex.IsMatch(name, @"^越造阅读器-\d+\.\d+\.\d+\.exe$")) {
                            NoReparse(file); File.Delete(file);
                        }
                    }
                    if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                }
            if (Path.GetFileName(category) == "updates" && File.Exists(pending)) File.Delete(pending);
            if (Directory.Exists(category) && !Directory.EnumerateFileSystemEntries(category).Any())
                Directory.Delete(category);
        }
        NoReparse(Uninstaller);
        File.Delete(Uninstaller); File.Delete(Path.Combine(Root, "active.json"));
        if (File.Exists(Path.Combine(State, RootName)) && SavedRoot(State, Root).Equals(Root, StringComparison.OrdinalIgnoreCase))
            File.Delete(Path.Combine(State, RootName));
        if (Directory.Exists(Root) && !Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root);
    }
    internal static string Id(ReaderRelease r) => r.version + "-" + r.sha256[..12];
    internal static string Hash(string file) { using var s = File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(s)); }
    private static void Atomic(string file, byte[] bytes) { NoReparse(file);
        var staging = file + "." + Guid.NewGuid().ToString("N") + ".partial";
        try { File.WriteAllBytes(staging, bytes); File.Move(staging, file, true); }
        finally { if (File.Exists(staging)) File.Delete(staging); } }
}
