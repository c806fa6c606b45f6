/*
 * Classifies reader-service failures into short codes with display labels, and runs a one-shot
 * health probe that produces a ReaderDiagnosticReport. Probe checks the configured address, sends
 * one GET to /api/health under a timeout, and maps each outcome to a code: bad config, redirect,
 * HTTP error, oversized or malformed body, connection exception, or success. RequestFailure and
 * ConnectionFailure use the code set held in the shared Failures table, so FailureLabel can label
 * a code recorded by an earlier request. Summary turns a report into plain text lines.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CourseDocuments;

internal static class ReaderDiagnostics
{
    /// <summary>
    /// RequestFailure, FailureLabel and the last-failure fields of Probe's report all read this
    /// table; a code absent here, such as OK, CONFIG_INVALID, SERVICE_REDIRECT or SERVICE_MISMATCH,
    /// gets no label and no failure time.
    /// </summary>
    private static readonly Dictionary<string, string> Failures = new()
    {
        ["DNS_FAILED"] = "服务名称解析失败",
        ["TLS_FAILED"] = "安全连接校验失败",
        ["REQUEST_TIMEOUT"] = "连接超时",
        ["CONNECTION_FAILED"] = "无法连接阅读服务",
        ["ACCOUNT_DISABLED"] = "账号已停用",
        ["ACCOUNT_EXPIRED"] = "账号已到期",
        ["DEVICE_REVOKED"] = "设备访问已撤销",
        ["READER_IDLE_TIMEOUT"] = "长时间未操作，已退出登录",
        ["HTTP_401"] = "登录或身份验证失败",
        ["HTTP_403"] = "当前操作未获授权",
        ["HTTP_404"] = "请求的资源不存在",
        ["HTTP_409"] = "资料或登录状态已变化",
        ["HTTP_429"] = "请求过于频繁",
        ["SERVICE_UNAVAILABLE"] = "阅读服务暂不可用",
        ["REQUEST_FAILED"] = "请求未成功"
    };

    /// <summary>
    /// A known server-supplied code wins; otherwise a status of 500 or more becomes
    /// SERVICE_UNAVAILABLE, a listed status such as 404 becomes HTTP_404, and anything else, e.g.
    /// 400 or 418, falls back to REQUEST_FAILED.
    /// </summary>
    public static string RequestFailure(int status, string? code = null) =>
        code is not null && Failures.ContainsKey(code) ? code :
        (status >= 500 ? "SERVICE_UNAVAILABLE" :
        (Failures.ContainsKey("HTTP_" + status) ? "HTTP_" + status : "REQUEST_FAILED"));

    /// <summary>
    /// Any OperationCanceledException counts as a timeout, which fits Probe, where the token comes
    /// from a timer; HTTP errors with no DNS or TLS cause fall to the generic code.
    /// </summary>
    public static string ConnectionFailure(Exception error) => error switch
    {
        OperationCanceledException => "REQUEST_TIMEOUT",
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "DNS_FAILED",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "TLS_FAILED",
        _ => "CONNECTION_FAILED"
    };

    /// <summary>
    /// Unknown codes, including Probe's default empty lastCode, give the placeholder text instead
    /// of "code · description".
    /// </summary>
    public static string FailureLabel(string code) =>
        Failures.TryGetValue(code, out var meaning) ? $"{code} · {meaning}" : "无";

    /// <summary>
    /// A server version passes only as three dot-separated groups of one to four digits, e.g.
    /// 2.10.3; values such as 2.10 or v2.10.3 become a placeholder, so free server text never
    /// reaches the report.
    /// </summary>
    private static string SafeVersion(string? value) =>
        value is not null && Regex.IsMatch(value, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z") ? value : "未获取";

    public static async Task<ReaderDiagnosticReport> Probe(
        string address,
        bool loggedIn,
        string lastCode = "",
        DateTimeOffset? lastAt = null,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        // ToString(3) keeps major.minor.build and drops the revision.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "未知";
        var now = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
        // These values are computed before validation because the Report local function captures
        // them for every return path.
        bool loopback = Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.IsLoopback;
        string network = loopback ? "本机连接（无需公网）" :
            (NetworkInterface.GetIsNetworkAvailable() ? "已检测到网络连接" : "未检测到可用网络");
        string environment = loopback ? "本机测试服务" : "已配置的阅读服务";
        if (uri is null || uri.UserInfo.Length > 0 || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)))
            return Report("无法检查", "CONFIG_INVALID", "请联系管理员更新客户端服务配置。");

        try
        {
            // The default handler follows no redirects and sends no cookies or default
            // credentials, so a 3xx reaches the check below; a supplied handler is used with its
            // own settings.
            using var client = new HttpClient(handler ?? new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false
            });
            // One token covers sending, headers and reading the body; the default limit is five
            // seconds.
            using var cancel = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(5));
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(uri, "/api/health"));
            // ResponseHeadersRead returns before the body is buffered, so the size checks below
            // bound how much is read.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            if ((int)response.StatusCode is >= 300 and < 400)
                return Report("服务地址需要检查", "SERVICE_REDIRECT", "请联系管理员检查服务配置；诊断不会跟随重定向。");
            if (!response.IsSuccessStatusCode)
                return Report("阅读服务响应异常", "HTTP_" + (int)response.StatusCode, "请将诊断信息发给管理员检查阅读服务。");
            // A declared length over 4096 is rejected up front; with no length the comparison is
            // false and the bounded read still applies.
            if (response.Content.Headers.ContentLength > 4096)
                return Report("服务响应不匹配", "SERVICE_MISMATCH", "请联系管理员核对阅读服务配置。");
            using var input = await response.Content.ReadAsStreamAsync(cancel.Token);
            // One byte past the limit lets the loop detect an oversized body without reading it
            // all: it stops when the buffer fills or the stream ends, and a count of 4097 means
            // too long.
            var buffer = new byte[4097];
            var count = 0;
            while (count < buffer.Length)
            {
                var read = await input.ReadAsync(buffer.AsMemory(count), cancel.Token);
                if (read == 0) break;
                count += read;
            }
            if (count > 4096) return Report("服务响应不匹配", "SERVICE_MISMATCH", "请联系管理员核对阅读服务配置。");
            // Invalid or empty JSON throws JsonException, which the catch below reports as
            // SERVICE_MISMATCH.
            using var document = JsonDocument.Parse(buffer.AsMemory(0, count));
            // The body must be an object whose status is the string "ok"; {"status":"OK"} or
            // {"status":true} fail.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("status", out var status) ||
                status.ValueKind != JsonValueKind.String || status.GetString() != "ok")
            {
                return Report("服务响应不匹配", "SERVICE_MISMATCH", "请联系管理员核对阅读服务配置。");
            }
            var serverVersion = document.RootElement.TryGetProperty("version", out var ver) && ver.ValueKind == JsonValueKind.String
                ? SafeVersion(ver.GetString()) : "未获取";
            return Report("连接正常", "OK", loggedIn
                ? "阅读服务可连接；若某个课件仍打不开，请管理员核查该课程授权。"
                : "阅读服务可连接，请返回登录；若仍失败，请管理员核查账号状态。",
                serverVersion);
        }
        catch (JsonException)
        {
            return Report("服务响应不匹配", "SERVICE_MISMATCH", "请联系管理员核对阅读服务配置。");
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException)
        {
            // Only network, cancellation and I/O exceptions become a connection code; other
            // exceptions propagate to the caller.
            var code = ConnectionFailure(error);
            // TLS failures get certificate advice; otherwise the advice depends on whether the
            // target was loopback.
            return Report("连接未成功", code, code == "TLS_FAILED" ? "请检查系统时间并联系管理员检查证书，请勿忽略证书错误。" :
                (loopback ? "请联系管理员确认本机测试服务是否已启动。" : "请检查网络后重试；仍失败时将诊断信息发给管理员。"));
        }

        // Every outcome shares the captured version, time, environment and network; the last
        // failure time is shown, in local time, only when lastCode is a known code and lastAt was
        // given.
        ReaderDiagnosticReport Report(string service, string code, string advice, string serverVersion = "未获取") =>
            new(
                version,
                now,
                environment,
                network,
                service,
                serverVersion,
                loggedIn ? "本机已登录（不代表课程授权有效）" : "未登录",
                code,
                advice,
                FailureLabel(lastCode),
                Failures.ContainsKey(lastCode) && lastAt.HasValue ? lastAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") : "—");
    }

    /// <summary>
    /// One labelled line per report field in fixed order, joined with the platform newline and
    /// ending with a privacy notice; the service address is not among the fields.
    /// </summary>
    public static string Summary(ReaderDiagnosticReport r) => string.Join(Environment.NewLine,
        "越造阅读器 · 连接诊断（格式1）",
        "客户端版本：" + r.Version,
        "检查时间：" + r.CheckedAt,
        "服务环境：" + r.Environment,
        "网络状态：" + r.Network,
        "阅读服务：" + r.Service,
        "服务版本：" + r.ServerVersion,
        "本机登录状态：" + r.Session,
        "诊断码：" + r.Code,
        "最近请求失败：" + r.LastFailure,
        "失败时间：" + r.LastFailureAt,
        "处理建议：" + r.Advice,
        "此摘要不含服务地址、账号、密码、令牌、设备标识、文档或笔记；不会自动上传。");
}
