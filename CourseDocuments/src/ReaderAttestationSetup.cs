/*
 * Works out and persists the attestation state at reader startup, returning a record whose status
 * comes from a reason code. It first asks ready, then reuses a cached failure for the same version
 * and release, then checks tpmAvailable, and only then runs prepare and re-checks ready. Each new
 * result goes to file through an atomic Save. A reused cached result is returned as is, and
 * cancellation propagates.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;

internal sealed record ReaderAttestationResult(
    string clientVersion,
    string clientRelease,
    string source,
    int reasonCode,
    string status,
    string stage,
    string? diagnostic,
    DateTimeOffset at,
    DateTimeOffset? nextRetryAt = null);

internal static class ReaderAttestationSetup
{
    public static async Task<ReaderAttestationResult> Ensure(
        string file,
        string version,
        string release,
        Func<bool> ready,
        Func<bool> tpmAvailable,
        Func<Action<string>, CancellationToken, Task<int>> prepare,
        Action<string> status,
        CancellationToken token,
        Func<DateTimeOffset>? clock = null)
    {
        token.ThrowIfCancellationRequested();
        var now = (clock ?? (() => DateTimeOffset.UtcNow))();
        try
        {
            // Task.Run keeps blocking checks off the caller's thread. An exception becomes code 13
            // with its HResult in hex; for example, -2147024891 yields AIK_CHECK_80070005.
            if (await Task.Run(ready, token)) return Save(Result(0, "existing-certificate"));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return Save(Result(13, "certificate-check-failed", "AIK_CHECK_" + ((uint)ex.HResult).ToString("X8")));
        }
        try
        {
            if (File.Exists(file) && new FileInfo(file).Length <= 16 * 1024)
            {
                var persisted = JsonSerializer.Deserialize<ReaderAttestationResult>(File.ReadAllBytes(file));
                // A cached failure skips setup. Code 11 is reused indefinitely and other codes for
                // 24 hours, so a code 10 result saved 25 hours ago is ignored.
                if (persisted?.source is "reader-startup"
                    && persisted.clientVersion == version
                    && persisted.clientRelease == release
                    && persisted.reasonCode != 0
                    && (persisted.reasonCode == 11 || now - persisted.at < TimeSpan.FromHours(24)))
                    return persisted;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        try
        {
            if (!await Task.Run(tpmAvailable, token)) return Save(Result(10, "tpm-unavailable"));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return Save(Result(13, "tpm-check-failed", "AIK_CHECK_" + ((uint)ex.HResult).ToString("X8")));
        }
        token.ThrowIfCancellationRequested();
        status("正在检查并配置设备认证…\n首次需要时，请确认 Windows 权限提示。");
        // Saved before prepare so that, if the process dies mid-configuration, the next start
        // within 24 hours returns this code 13 result instead of prompting again.
        Save(Result(13, "configuration-interrupted"));
        string? diagnostic = null;
        Action<string> captureDiagnostic = value =>
        {
            // Only diagnostics matching this pattern are kept, and the last match wins.
            if (Regex.IsMatch(value, @"^AIK_[A-Z0-9_]{1,180}$")) diagnostic = value;
        };
        int code;
        try { code = await prepare(captureDiagnostic, token); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            code = 13;
            diagnostic = "AIK_STARTUP_" + ((uint)ex.HResult).ToString("X8");
        }
        token.ThrowIfCancellationRequested();
        // A zero from prepare counts only if ready confirms it.
        if (code == 0)
        {
            try { if (!await Task.Run(ready, token)) code = 13; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                code = 13;
                diagnostic = "AIK_CHECK_" + ((uint)ex.HResult).ToString("X8");
            }
        }
        return Save(Result(code, "configuration-completed", diagnostic));

        // All results share the start time now. Code 0 maps to ready, 11 to permission-declined,
        // 10 to software-compatibility, and anything else to pending. Codes other than 0 and 11
        // get a retry time 24 hours later.
        ReaderAttestationResult Result(int code, string stage, string? diagnostic = null) => new(
            version,
            release,
            "reader-startup",
            code,
            code switch { 0 => "ready", 11 => "permission-declined", 10 => "software-compatibility", _ => "pending" },
            stage,
            diagnostic,
            now,
            code is 0 or 11 ? null : now.AddHours(24));

        // IO and permission errors are swallowed, so the value is returned even if it was not
        // persisted.
        ReaderAttestationResult Save(ReaderAttestationResult value)
        {
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(temp, JsonSerializer.Serialize(value));
                File.Move(temp, file, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            finally { try { File.Delete(temp); } catch { } }
            return value;
        }
    }
}
