using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;

/// <summary>
/// The startup integrity check and its repeats. Codes: H01 manifest missing or unreadable, H02 bad
/// signature, H03 malformed manifest, H04 runtime configuration, H05 debugger, H06 executable hash,
/// H07 publisher signature, H08 unexpected assembly, H09 untrusted module, H10 a check that could not
/// finish. A failure latched by Block holds until the program restarts.
/// </summary>
internal static class ReaderHardening
{
    static HardeningManifest? manifest;
    static ReaderSafetyException? blocked;

    /// <summary>
    /// True after a release manifest passed; a testing manifest, which the runtime checks do not
    /// apply to, leaves the safety timer off.
    /// </summary>
    public static bool Active => manifest is { testing: false };

    /// <summary>
    /// Checks the running executable against the manifest beside it, then, for a release manifest,
    /// its publisher signature and the cheap checks. Anything other than a failed check is H10, as
    /// in the window's safety timer.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            string executable = Environment.ProcessPath!;
            Verify(Path.GetDirectoryName(executable)!, executable, ReaderIntegrityKey.PublicKey);
            if (!Active) return;
            // WinVerifyTrust runs here alone, once, and only for a release manifest.
            if (!WindowsPublisherTrust.Valid(executable, manifest!.publisherThumbprint)) throw Failure("H07");
            Inspect();
        }
        catch (Exception error) when (error is not ReaderSafetyException) { throw Failure("H10"); }
    }

    /// <summary>
    /// Verifies reader.integrity.json in directory ({payload, signature}: ECDSA P-256, SHA-256, IEEE
    /// P1363 over the payload bytes) with key, and the executable's SHA-256 against mainSha256; the
    /// manifest then decides Active.
    /// </summary>
    internal static void Verify(string directory, string executable, string key)
    {
        byte[] payload, signature;
        try
        {
            string file = Path.Combine(directory, "reader.integrity.json");
            if (new FileInfo(file).Length > 1048576) throw new InvalidDataException();
            using var envelope = JsonDocument.Parse(File.ReadAllBytes(file));
            payload = Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!);
            signature = Convert.FromBase64String(envelope.RootElement.GetProperty("signature").GetString()!);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentNullException)
        { throw Failure("H01"); }
        using (var dsa = ECDsa.Create())
        {
            dsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (!dsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw Failure("H02");
        }
        HardeningManifest? value;
        try { value = JsonSerializer.Deserialize<HardeningManifest>(payload); }
        catch (JsonException) { throw Failure("H03"); }
        if (value is not { schema: 1, libraries: not null, assemblies: not null } ||
            !Regex.IsMatch(value.mainSha256 ?? "", "^[a-fA-F0-9]{64}$"))
            throw Failure("H03");
        try
        {
            using var stream = File.OpenRead(executable);
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(value.mainSha256, StringComparison.OrdinalIgnoreCase))
                throw Failure("H06");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw Failure("H06"); }
        manifest = value;
    }

    /// <summary>
    /// The cheap checks, repeated by the safety timer: runtime configuration, debugger, managed
    /// assemblies against the manifest's list, and loaded modules the manifest names against their
    /// hashes. Nothing to do unless a release manifest passed.
    /// </summary>
    public static void Inspect()
    {
        if (manifest is not { testing: false } current) return;
        if (AppContext.GetData("STARTUP_HOOKS") is string { Length: > 0 } ||
            Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING") == "1")
            throw Failure("H04");
        if (Debugger.IsAttached) throw Failure("H05");
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (!assembly.IsDynamic && assembly.GetName().Name is { } name &&
                !current.assemblies.Contains(name, StringComparer.OrdinalIgnoreCase))
                throw Failure("H08", name);
        using var process = Process.GetCurrentProcess();
        foreach (ProcessModule module in process.Modules)
            foreach (var library in current.libraries)
                if (library.name.Equals(module.ModuleName, StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = File.OpenRead(module.FileName);
                    if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(library.sha256, StringComparison.OrdinalIgnoreCase))
                        throw Failure("H09", library.name);
                }
    }

    public static void EnsureAllowed()
    {
        if (blocked != null) throw blocked;
    }

    public static void Block(string code, string? diagnosticCode) => blocked ??= Failure(code, diagnosticCode);

    internal static ReaderSafetyException Failure(string code, string? diagnosticCode = null) => new(code, code switch
    {
        "H01" => "阅读器完整性清单缺失或无法读取，请重新安装官方程序包。",
        "H02" => "阅读器完整性清单签名无效，请重新安装官方程序包。",
        "H03" => "阅读器完整性清单格式无效，请重新安装官方程序包。",
        "H04" => "检测到阅读器运行配置被修改，请恢复后重新启动阅读器。",
        "H05" => "检测到调试工具，请关闭后重新启动阅读器。",
        "H06" => "阅读器程序文件已被修改，请重新安装官方程序包。",
        "H07" => "阅读器程序签名无效，请重新安装官方程序包。",
        "H08" => "检测到未知程序组件，请关闭相关工具后重新启动阅读器。",
        "H09" => "检测到不受信任的模块，请关闭相关工具后重新启动阅读器。",
        _ => "安全校验未能完成，请重新启动官方程序包。"
    }, diagnosticCode);
}
