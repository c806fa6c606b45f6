/*
 * Decides whether reading must be blocked and with which message, and validates signed,
 * short-lived policies that grant capture and remote access. Evaluate ranks the block reasons, and
 * Message maps each reason to the user-facing text. ReaderScreenPolicy.Accept checks a policy
 * envelope's signature, context and times, then opens a validity window of at most 30 s on a tick
 * clock. After that window, Valid, AllowCapture and AllowRemote all fall back to false.
 */
using System;
using System.Text.Json;

namespace CourseDocuments;

internal static class ReaderScreenAccess {
    /// <summary>
    /// Signed-out users are never blocked and an invalid policy outranks everything; after that the
    /// order is remote, bulk, display, recording tool, then missing capture. E.g. a valid policy
    /// with remoteBlocked and displayBlocked both true gives RemoteConnection.
    /// </summary>
    public static ReaderScreenBlock Evaluate(bool signedIn, bool policyValid, bool remoteBlocked, bool captureConfigured, bool recordingToolRunning = false, bool displayBlocked = false, bool bulkBlocked = false)
        => !signedIn ? ReaderScreenBlock.None
            : policyValid
            ? remoteBlocked ? ReaderScreenBlock.RemoteConnection
                : bulkBlocked ? ReaderScreenBlock.BulkReading
                    : displayBlocked ? ReaderScreenBlock.DisplaySharing
                        : recordingToolRunning ? ReaderScreenBlock.RecordingTool
                            : captureConfigured ? ReaderScreenBlock.None : ReaderScreenBlock.CaptureUnavailable
            : ReaderScreenBlock.PolicyExpired;
    /// <summary>
    /// None and any unlisted value map to an empty message.
    /// </summary>
    public static string Message(ReaderScreenBlock reason) => reason switch {
        ReaderScreenBlock.DisplaySharing => "检测到无线投屏、屏幕复制或软件虚拟显示，已暂停阅读并关闭文章。使用双屏请按 Win+P 选择“扩展”，只用外接屏请选择“仅第二屏幕”。无线投屏请先断开；软件虚拟显示请先关闭。调整后重新打开文章即可，无需重新登录。",
        ReaderScreenBlock.BulkReading => "检测到短时间内连续打开了大量课件。为保护资料安全，已暂停阅读并关闭文章，请停止连续打开课件，稍后重新打开。账号、笔记和阅读进度不受影响。",
        ReaderScreenBlock.RecordingTool => "检测到录屏或屏幕采集工具正在运行。为保护资料安全，已暂停阅读并关闭文章。请完全退出该工具后重新打开文章。",
        ReaderScreenBlock.RemoteConnection => "检测到正在进行远程控制。为保护资料安全，已暂停阅读并关闭文章。请结束远程连接后重新打开文章。",
        ReaderScreenBlock.PolicyExpired => "暂时无法确认阅读权限，已暂停阅读并关闭文章。请检查网络，稍后重新打开文章；如果仍无法使用，请重新登录。",
        ReaderScreenBlock.CaptureUnavailable => "无法开启防截图保护，已暂停阅读并关闭文章。请重新启动阅读器；如果仍无法使用，请联系老师。",
        _ => ""
    };
}

/// <summary>
/// The exception text is the user-facing message for the block reason.
/// </summary>
internal sealed class ReaderScreenAccessException(ReaderScreenBlock reason)
    : System.IO.IOException(ReaderScreenAccess.Message(reason));

/// <summary>
/// ticks defaults to Environment.TickCount64; another clock changes how the deadline below expires.
/// </summary>
internal sealed class ReaderScreenPolicy(Func<long>? ticks = null) {
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdZAi6+j8PWllfnzXvLnnL3o4GP7wwMTZQpbDQJ1IBz8hkbUk7KBEcp9UQ10b22hZU77EXEDu9MAaTLubLWia4w==";
    readonly Func<long> ticks = ticks ?? (() => Environment.TickCount64);
    /// <summary>
    /// Tick value at which the accepted policy stops being valid; 0 after Reset.
    /// </summary>
    long deadline;
    /// <summary>
    /// Code of the last rejection; empty after success or Reset.
    /// </summary>
    public string Failure { get; private set; } = "";
    bool capture, remote;
    /// <summary>
    /// Stores the code and returns a generic exception for the caller to throw, so the message
    /// never contains the code.
    /// </summary>
    System.IO.InvalidDataException Reject(string reason) {
        Failure = reason;
        return new("阅读权限校验失败。");
    }
    public bool Valid => deadline > ticks();
    public bool AllowCapture => Valid && capture;
    public bool AllowRemote => Valid && remote;
    public void Reset() { deadline = 0; capture = remote = false; Failure = ""; }
    public void Accept(JsonElement envelope, string publicKey, string origin, string subject, string credential,
        string token, string nonce, long? clock = null) {
        // Resetting first means any failed Accept leaves the policy invalid.
        Reset();
        // Set in advance so an exception from bad Base64, a missing property or invalid JSON still
        // reports malformed.
        Failure = "POLICY_MALFORMED";
        long now = clock ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Verify first, then parse the exact authenticated bytes with a hard clock bound.
        var bytes = Convert.FromBase64String(envelope.GetProperty("payload").GetString()!);
        // The size cap applies before the signature check and parsing.
        if (bytes.Length > 4096) throw Reject("POLICY_MALFORMED");
        using var key = System.Security.Cryptography.ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // The signature must be in the fixed-length r||s format, not DER.
        if (!key.VerifyData(bytes, Convert.FromBase64String(envelope.GetProperty("signature").GetString()!),
                System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw Reject("POLICY_SIGNATURE_INVALID");
        using var document = JsonDocument.Parse(bytes);
        var body = document.RootElement;
        long issued = body.GetProperty("issuedAt").GetInt64(), expires = body.GetProperty("expiresAt").GetInt64();
        if (body.GetProperty("schema").GetInt32() != 1 || body.GetProperty("origin").GetString() != origin ||
            body.GetProperty("userId").GetString() != subject || body.GetProperty("credentialId").GetString() != credential ||
            body.GetProperty("session").GetString() != Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token))).ToLowerInvariant() ||
            body.GetProperty("nonce").GetString() != nonce)
            throw Reject("POLICY_CONTEXT_MISMATCH");
        // Example: now 100,000, issued 99,000, expires 120,000 passes with a 21 s lifetime; issued
        // 60,000 fails because it is older than 35 s.
        if (issued > now + 5000 || issued < now - 35000 || expires <= now || expires - issued > 30000 || expires <= issued)
            throw Reject("POLICY_TIME_INVALID");
        capture = body.GetProperty("allowCapture").GetBoolean();
        remote = body.GetProperty("allowRemote").GetBoolean();
        // Remaining wall-clock life becomes a tick deadline capped at 30 s; in the example above,
        // 20,000 ms remain.
        deadline = ticks() + Math.Min(30000, expires - now);
        // Failure is cleared only after every check has passed.
        Failure = "";
    }
}
