/*
 * A client for a reading service that signs every request with the device key. It also keeps a
 * per-account offline queue for learning writes, and enforces a server-signed screen policy.
 * Requests pass through Send, then SendOnce, which applies a per-route time limit, caps response
 * size, buffers tagged page bytes, records a metric, and turns auth or account failures into a
 * session end. Login runs a device challenge, opens the sync store keyed by origin and user, and
 * verifies the policy. CloseSync is the shared teardown. Token is compared after each await, so
 * results that arrive after the session changed are dropped. The observers and metric queues reset
 * when the token changes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;

sealed partial class VaultApi : IDisposable
{
    /// <summary>
    /// Document content goes through contentClient. Each client owns its own handler, so page
    /// downloads and ordinary API calls do not share a connection pool.
    /// </summary>
    readonly HttpClient client;
    readonly HttpClient contentClient;
    readonly DeviceIdentity device;
    /// <summary>
    /// Holds the normalized base set by SetServer. It stays null until then, and SendOnce refuses
    /// to build a request without it.
    /// </summary>
    Uri? serverUri;
    readonly ReaderAnomalyJournal anomalies = new();
    /// <summary>
    /// Ticket taken from the login response and attached to every anomaly record. CloseSync clears
    /// it.
    /// </summary>
    string anomalyTicket = "";
    /// <summary>
    /// Clone of the last accepted screen policy. ReportAnomaly and ObserveEnvironment attach it
    /// only while ScreenPolicy.Valid holds.
    /// </summary>
    JsonElement? anomalyPolicy;
    /// <summary>
    /// Maps each observation type to the fingerprint last recorded for it. A type is journaled
    /// again only when its fingerprint changes or it disappears and returns.
    /// </summary>
    readonly Dictionary<string, string> environmentStates = new(StringComparer.Ordinal);
    string? environmentToken;
    bool environmentPending;
    long nextEnvironmentCheck;
    /// <summary>
    /// The capture and display groups below follow the same pattern as the environment group. A
    /// history, token and next-check tick reset whenever the signed-in token differs from the
    /// stored one.
    /// </summary>
    ReaderCaptureHistory captureHistory = new();
    string? captureToken;
    bool capturePending;
    long nextCaptureCheck;
    /// <summary>
    /// displayUpdate holds the in-flight observation so a forced call can wait for it.
    /// displaySnapshot keeps the last snapshot whose state was "observed".
    /// </summary>
    ReaderDisplayHistory displayHistory = new();
    string? displayToken;
    Task? displayUpdate;
    long nextDisplayCheck;
    DisplaySnapshot? displaySnapshot;
    /// <summary>
    /// Per-request limits in milliseconds. Content routes get the longer one.
    /// </summary>
    int requestTimeoutMs = 10000;
    int contentRequestTimeoutMs = 30000;
    /// <summary>
    /// Null means signed out. Methods capture it before awaiting and compare afterwards, so work
    /// begun under one login cannot affect the next.
    /// </summary>
    public string Token { get; private set; } = null!;
    public string UserName { get; private set; } = "";
    readonly ReaderSyncStore sync;
    /// <summary>
    /// Lets only one of LearningPost or FlushPendingLearning send queued learning writes at a time,
    /// which keeps the queue order.
    /// </summary>
    readonly SemaphoreSlim syncGate = new(1, 1);
    /// <summary>
    /// Maps a rate lane ("session", "learning" or "content") to the TickCount64 tick at which a 429
    /// back-off ends.
    /// </summary>
    readonly Dictionary<string, long> rateDeadlines = new(StringComparer.Ordinal);
    /// <summary>
    /// Tick before which FlushPendingLearning will not run. It is set by a 429 on a learning write
    /// or by a transient send failure.
    /// </summary>
    long syncRetryAt;
    /// <summary>
    /// Set when pending entries exist at login or a send fails. SendPending clears it and reports a
    /// recovered anomaly once the queue empties.
    /// </summary>
    bool syncRecovering;
    /// <summary>
    /// Root of the last /api/reader/learning response. Stage reads its marks and resumes to fill
    /// expectedUpdatedAt.
    /// </summary>
    JsonElement? learningSnapshot;
    readonly ReaderPageBuffer pageBuffer = new();
    /// <summary>
    /// Until this tick, SendImageCore uses the plain route instead of the edge variant. A failed
    /// regional download sets it one minute ahead.
    /// </summary>
    long edgeRetryAt;
    /// <summary>
    /// Gates keyed by token plus html-asset route, so concurrent requests for the same asset run
    /// one after another.
    /// </summary>
    readonly Dictionary<string, ImageGate> imageGates = new(StringComparer.Ordinal);
    readonly object imageGatesLock = new();
    /// <summary>
    /// Users counts callers holding or waiting on the gate. The last one out removes and disposes
    /// it.
    /// </summary>
    sealed class ImageGate { public int Users; public readonly SemaphoreSlim Lock = new(1, 1); }
    readonly object requestMetricsGate = new();
    /// <summary>
    /// Bounded at 100 samples. The oldest is dropped first, and requestMetricsGate guards the
    /// queue.
    /// </summary>
    readonly Queue<object> requestMetrics = new();
    /// <summary>
    /// 0 or 1, switched with Interlocked so only one metrics flush is in flight.
    /// </summary>
    int requestMetricsSending;
    long lastRequestMetricsFlush;
    /// <summary>
    /// User id from the last accepted login policy. Session responses do not carry it, so it is
    /// reused to verify their policy.
    /// </summary>
    string policySubject = "";
    public event Action<string>? SessionEnded;
    /// <summary>
    /// Starts signed out. Redirects and cookies are off; each request's time limit comes from its
    /// own CancelAfter, so the clients have none. A null directory keeps the sync store's default.
    /// </summary>
    public VaultApi(DeviceIdentity device, string? syncDirectory)
    {
        this.device = device;
        client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        contentClient = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        sync = new(syncDirectory);
    }
    public void SetServer(string address)
    {
        // Trimming and forcing one trailing slash makes the same server typed with or without a
        // slash compare equal at the check below. Only https is accepted, or plain http on a
        // loopback host, and embedded user info is rejected.
        if (!Uri.TryCreate(address.Trim().TrimEnd('/') + "/", UriKind.Absolute, out Uri? parsed) || !string.IsNullOrEmpty(parsed.UserInfo) ||
            (parsed.Scheme != "https" && !(parsed.Scheme == "http" && parsed.IsLoopback)))
            throw new("请输入 HTTPS 地址，或本地 http://127.0.0.1 地址。");
        // A different server invalidates the token and local sync state. Setting the same address
        // again keeps the session.
        if (serverUri != parsed)
        {
            Token = null!;
            CloseSync();
        }
        serverUri = parsed;
    }
    /// <summary>
    /// The token is read before any await, so a request begun just before logout still carries it.
    /// A transport failure or time-out becomes status 0 and marks the connection lost; the
    /// caller's own cancellation and every other exception pass through unchanged.
    /// </summary>
    async Task<byte[]> Send(string route, object? value = null, CancellationToken cancellation = default, string? cachedTag = null)
    {
        string? token = Token;
        try { return await SendOnce(route, value, token, cancellation, cachedTag); }
        catch (Exception error) when (error is HttpRequestException || (error is OperationCanceledException && !cancellation.IsCancellationRequested))
        {
            RecordDiagnosticFailure(ReaderDiagnostics.ConnectionFailure(error));
            // Lost acts only if the captured token is still current, so a failure from an old
            // session does not flag the new one.
            Lost(token);
            throw new VaultRequestException("无法连接阅读服务，请检查网络后重试。", 0);
        }
    }
    async Task<byte[]> SendOnce(string route, object? value, string? requestToken, CancellationToken cancellation = default, string? cachedTag = null)
    {
        // Checked before building anything, and again after the response, because the policy can
        // lapse or be replaced while the request is in flight.
        RequireScreenPolicy(route);
        // No body means GET. The SHA-256 of the empty array is still signed, so GET and POST share
        // one signing format.
        var body = value == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(value);
        var method = value == null ? HttpMethod.Get : HttpMethod.Post;
        using var request = new HttpRequestMessage(method, new Uri(serverUri ?? throw new("请先设置服务地址。"), route));
        // Only the two pre-login routes may go out without a token.
        if (route is not ("/api/reader/login" or "/api/reader/device-challenge") && requestToken is not { })
            throw new("请重新登录。");
        if (value != null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new("application/json");
        }
        long time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        string payloadHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        string version = ReaderBuildInfo.Version;
        string release = ReaderBuildInfo.Release;
        // The signed text joins method, route including query, body hash, time, nonce, a fixed
        // "v2", version and release with newlines. Any change here must match the separate signer
        // in Login's recovery callback.
        string signed = $"{method.Method}\n{route}\n{payloadHash}\n{time}\n{nonce}\nv2\n{version}\n{release}";
        // The signature is in IEEE P1363 form, with fixed-width fields concatenated rather than
        // DER.
        var signature = device.Key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (cachedTag != null) request.Headers.TryAddWithoutValidation("If-None-Match", cachedTag);
        request.Headers.Add("X-Vault-Time", time.ToString());
        request.Headers.Add("X-Vault-Nonce", nonce);
        request.Headers.Add("X-Vault-Signature", Convert.ToBase64String(signature));
        request.Headers.Add("X-Vault-Protocol", "2");
        request.Headers.Add("X-Vault-Version", version);
        request.Headers.Add("X-Vault-Release", release);
        if (requestToken != null) request.Headers.Authorization = new("Bearer", requestToken);
        // A route counts as content when it is under /documents/ and either its path ends in /open
        // (query stripped first), or it contains /pages/ or /html-. Example:
        // "/api/reader/documents/7/pages/3?v=2" gets contentClient and 30000 ms.
        bool content = route.StartsWith("/api/reader/documents/") &&
            (route.Split('?')[0].EndsWith("/open") || route.Contains("/pages/") || route.Contains("/html-"));
        // A linked source lets the time limit cancel the request without cancelling the caller's
        // token. Send and the catch below can then tell a time-out from a caller cancel.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMilliseconds(content ? contentRequestTimeoutMs : requestTimeoutMs));
        var watch = Stopwatch.StartNew();
        string requestId = Guid.NewGuid().ToString("N");
        int status = 0;
        long responseBytes = 0;
        string result = "connection";
        long prepareMs = 0, requestMs = 0;
        try
        {
            // Headers-only completion leaves the body unread, so the loop below can enforce the
            // size cap while streaming.
            using var response = await (content ? contentClient : client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            const int maxResponseBytes = 64 * 1024 * 1024;
            prepareMs = watch.ElapsedMilliseconds;
            status = (int)response.StatusCode;
            // The server's request id replaces the local one only if it is exactly 32 lowercase
            // hex characters.
            if (response.Headers.TryGetValues("X-Reader-Request-ID", out IEnumerable<string>? ids) &&
                ids.FirstOrDefault() is { } id && Regex.IsMatch(id, "^[a-f0-9]{32}$"))
                requestId = id;
            // Content-Length allows an early rejection. The loop still enforces 64 MiB when the
            // length is absent or wrong.
            if (response.Content.Headers.ContentLength > maxResponseBytes) throw new IOException("响应过大");
            using var data = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var limited = new MemoryStream();
            byte[] buffer = new byte[65536];
            // Each chunk is checked before it is written. A body of exactly 64 MiB passes, and one
            // more byte throws.
            for (int read; (read = await data.ReadAsync(buffer, timeout.Token)) > 0;)
            {
                if (limited.Length + read > maxResponseBytes) throw new IOException("响应过大");
                limited.Write(buffer, 0, read);
            }
            byte[] bytes = limited.ToArray();
            requestMs = watch.ElapsedMilliseconds - prepareMs;
            responseBytes = bytes.LongLength;
            result = response.IsSuccessStatusCode ? "ok" : status == 429 ? "rate" : "server";
            // A 304 is trusted only when a tag was sent and the session is unchanged. Policy and
            // safety are rechecked, and the buffered bytes for this route, token and tag are
            // returned. SendImageCore retries untagged when a PageBufferExpiredException escapes a
            // tagged call.
            if (status == 304 && cachedTag != null && requestToken != null &&
                Token == requestToken)
            {
                RequireScreenPolicy(route);
                CheckSafety();
                NetworkUnavailable = false;
                result = "ok";
                return pageBuffer.Read(route, requestToken, cachedTag);
            }
            if (!response.IsSuccessStatusCode)
            {
                string text = "请求失败，请重试。";
                string? code = null;
                string? anomalyType = null;
                string? incident = null;
                // Retry-After is rounded up and clamped to 1–300 seconds, defaulting to 5.
                // Examples: 2.3 s gives 3, a missing header gives 5, and 900 s gives 300.
                int seconds = (int)Math.Clamp(Math.Ceiling(response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 5d), 1d, 300d);
                // Parsing the error body is best effort. A malformed body keeps the generic
                // message. A readingPause in an error reply is still applied.
                try
                {
                    using var error = JsonDocument.Parse(bytes);
                    AcceptReadingPause(error.RootElement, requestToken);
                    text = error.RootElement.GetProperty("error").GetString() ?? text;
                    if (error.RootElement.TryGetProperty("code", out var errorCode)) code = errorCode.GetString();
                    if (error.RootElement.TryGetProperty("anomalyType", out var suggested)) anomalyType = suggested.GetString();
                    if (error.RootElement.TryGetProperty("incidentId", out var incidentElement)) incident = incidentElement.GetString();
                }
                catch { }
                // Reported only when the server names an anomaly type and the session is
                // unchanged. Logout and diagnostics failures are excluded. The user-facing text
                // travels only for login rejections and 401s.
                if (Token == requestToken && route != "/api/reader/logout" && route != "/api/reader/request-diagnostics" && anomalyType != null)
                    ReportAnomaly(anomalyType, code ?? ((int)response.StatusCode).ToString(), requestToken == null || response.StatusCode == HttpStatusCode.Unauthorized ? text : null,
                        requestToken == null ? "login_rejected" : response.StatusCode == HttpStatusCode.Unauthorized ? "signed_out" : "request_rejected",
                        relatedId: incident, responseMessage: text);
                // Any of these codes ends a signed-in session even without a 401.
                bool accountEnded = code is "ACCOUNT_DISABLED" or "ACCOUNT_EXPIRED" or "DEVICE_REVOKED" or "UPDATE_REQUIRED";
                RecordDiagnosticFailure(ReaderDiagnostics.RequestFailure((int)response.StatusCode, code));
                // During login both tokens are null and so compare equal. In that case only
                // ACCOUNT_DISABLED ends the attempt through SessionEnded.
                if (Token == requestToken &&
                    ((requestToken != null && (response.StatusCode == HttpStatusCode.Unauthorized || accountEnded)) ||
                     (requestToken == null && code == "ACCOUNT_DISABLED")))
                {
                    Token = null!;
                    UserName = "";
                    CloseSync();
                    SessionEnded?.Invoke(text);
                }
                // Only the lane of this route is paused. Diagnostics 429s never pause anything.
                if (response.StatusCode == HttpStatusCode.TooManyRequests && Token == requestToken && route != "/api/reader/request-diagnostics") Limited(route, seconds);
                throw new VaultRequestException(text, (int)response.StatusCode, response.StatusCode == HttpStatusCode.TooManyRequests ? seconds : 0);
            }
            // A success that lands after logout or re-login is discarded rather than handed to the
            // new session.
            if (requestToken != null && Token != requestToken) throw new("登录状态已变更，请重新登录。");
            if (requestToken != null && Token == requestToken) NetworkUnavailable = false;
            // Session replies may start or clear a reading pause, just as error replies can.
            if (route == "/api/reader/session")
            { using var session = JsonDocument.Parse(bytes); AcceptReadingPause(session.RootElement, requestToken); }
            // For login and session routes this verifies the policy. On failure it signs out and
            // throws IOException out of SendOnce.
            AcceptScreenPolicy(route, bytes, requestToken, nonce);
            RequireScreenPolicy(route);
            // Only tagged page and html-asset bodies are buffered, so a later 304 can be served.
            // Descriptors are excluded because their bytes are zeroed after use.
            if (content && (route.Contains("/pages/") || route.Contains("/html-assets/"))
                && requestToken != null && Token == requestToken
                && response.Headers.ETag is { } tag && !ReaderRegionalImage.IsDescriptor(bytes))
                pageBuffer.Put(route, requestToken, tag.ToString(), bytes);
            return bytes;
        }
        catch (OperationCanceledException)
        {
            // The result is labelled for the metric, then rethrown. Send converts the time-out
            // case into status 0.
            result = cancellation.IsCancellationRequested ? "cancelled" : "timeout";
            throw;
        }
        finally
        {
            // Every outcome, including failures and time-outs, produces one sample. RequestMetric
            // drops it if the session has changed.
            RequestMetric(route, requestToken, requestId, status, watch.ElapsedMilliseconds,
                responseBytes, result, new
                {
                    prepare = prepareMs,
                    server = requestMs,
                    encryption = "not_applicable_https_image"
                });
        }
    }
    public async Task Login(string username, string password)
    {
        // Clearing the session first sends the challenge and login unauthenticated and discards
        // any old sync state.
        Token = null!;
        CloseSync();
        using var challenge = JsonDocument.Parse(await Send("/api/reader/device-challenge",
            new { username, deviceId = device.Id, publicKey = device.PublicKey }));
        string nonce = challenge.RootElement.GetProperty("nonce").GetString()!;
        // The device proof over the challenge nonce is computed off the calling thread.
        var proof = await Task.Run(() => device.Protection(nonce));
        using var json = JsonDocument.Parse(await Send("/api/reader/login",
            new { username, password, deviceId = device.Id, publicKey = device.PublicKey,
                deviceName = Environment.MachineName, deviceChallengeId = challenge.RootElement.GetProperty("id").GetString(),
                deviceProtection = proof, deviceMigration = device.Migration(username, nonce), debug = true, journeyId = ReaderJourney.Id, journey = ReaderJourney.Pending() }));
        // A server without learning sync protocol 1 or a userId is refused before any token is
        // stored.
        if (!json.RootElement.TryGetProperty("learningSyncVersion", out var protocol) ||
            protocol.GetInt32() != 1 || !json.RootElement.TryGetProperty("userId", out _))
            throw new("服务端需要更新后才能使用此版阅读器，请联系管理员。");
        if (json.RootElement.TryGetProperty("recoveryJourneyId", out var recovery))
            ReaderJourney.Adopt(recovery.GetString());
        Token = json.RootElement.GetProperty("token").GetString()!;
        UserName = json.RootElement.GetProperty("name").GetString() ?? username;
        string userId = json.RootElement.TryGetProperty("userId", out JsonElement user) ? user.GetString()! : username.Trim().ToLowerInvariant();
        // The origin plus a newline plus the user id keys the local sync store, so each server and
        // account gets its own queue.
        AccountScope = serverUri.AbsoluteUri + "\n" + userId;
        try
        {
            sync.Open(AccountScope);
            // Entries left from a previous run mean the next successful drain should report a
            // recovery.
            syncRecovering = sync.Data.Pending.Count > 0;
            // A missing or null ticket becomes empty.
            anomalyTicket = json.RootElement.TryGetProperty("anomalyTicket", out JsonElement ticket) ?
                ticket.GetString() ?? "" : "";
            if (json.RootElement.TryGetProperty("deviceProtection", out JsonElement state) &&
                state.TryGetProperty("reason", out JsonElement error) && error.ValueKind == JsonValueKind.String)
                ReportAnomaly("TPM_ATTESTATION", error.GetString()!, "", "none");
            if (json.RootElement.TryGetProperty("learningStreamIdentityVersion", out JsonElement migration) &&
                migration.GetInt32() == 1)
                sync.RetryMigratedProgress();
        }
        catch
        {
            // If the store cannot open or a later step throws, the login is undone so no
            // half-initialized session remains.
            Token = null!;
            UserName = "";
            CloseSync();
            throw;
        }
        // Captured so the recovery callback stops sending once this session or server is replaced.
        string recoveryToken = Token;
        Uri recoveryOrigin = serverUri;
        ReaderJourney.Record("login_ready");
        ReaderJourney.Authenticated(async value =>
        {
            // A null return tells the caller that nothing was sent.
            if (Token != recoveryToken || serverUri != recoveryOrigin) return null;
            var data = JsonSerializer.SerializeToUtf8Bytes(value);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(recoveryOrigin, "/api/reader/recovery-events")) { Content = new ByteArrayContent(data) };
            request.Content.Headers.ContentType = new("application/json");
            request.Headers.Authorization = new("Bearer", recoveryToken);
            string time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            string requestNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            string payloadHash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            string version = ReaderBuildInfo.Version, release = ReaderBuildInfo.Release;
            // This is the same v2 string SendOnce signs, built by hand because this path bypasses
            // SendOnce, its metrics and its size cap.
            string signed = "POST\n" + "/api/reader/recovery-events" + "\n" + payloadHash + "\n" + time + "\n" + requestNonce + "\nv2\n" + version + "\n" + release;
            request.Headers.Add("X-Vault-Time", time); request.Headers.Add("X-Vault-Nonce", requestNonce);
            request.Headers.Add("X-Vault-Protocol", "2"); request.Headers.Add("X-Vault-Version", version); request.Headers.Add("X-Vault-Release", release);
            request.Headers.Add("X-Vault-Signature", Convert.ToBase64String(device.Key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
            // The callback has its own 8-second limit, independent of requestTimeoutMs.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var response = await client.SendAsync(request, timeout.Token);
            // A non-success status yields null. Transport exceptions propagate to the callback's
            // caller.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(timeout.Token) : null;
        });
    }
    public async Task Logout()
    {
        if (Token == null) return;
        // Send reads the token and builds the request before its first await, so the logout still
        // carries the token that is cleared right after.
        var pendingLogout = Send("/api/reader/logout", new { }); Token = null!; UserName = ""; CloseSync();
        await IgnoreLogoutFailure(pendingLogout);
    }
    public void ExpireIdle()
    {
        if (Token == null) return;
        // Same teardown as Logout, but not awaited, and listeners get the idle-timeout message.
        var pending = Send("/api/reader/logout", new { });
        Token = null!; UserName = ""; CloseSync();
        SessionEnded?.Invoke("由于长时间未操作/阅读，为保护资料安全，阅读器自动退出，如需使用，请再次登录");
        // The logout result is observed only so its failure is swallowed.
        _ = IgnoreLogoutFailure(pending);
    }
    private static async Task IgnoreLogoutFailure(Task<byte[]> pending)
    { try { await pending; } catch { } }
    public async Task<JsonDocument> Json(string route)
    {
        var bytes = await Send(route);
        JsonDocument document = JsonDocument.Parse(bytes);
        // Cloned because the caller disposes the returned document, and Stage reads the snapshot
        // later.
        if (route == "/api/reader/learning") learningSnapshot = document.RootElement.Clone();
        return document;
    }
    public async Task<JsonDocument> PostJson(string route, object body)
        => JsonDocument.Parse(LearningWrite(route) ? await LearningPost(route, body) : await Send(route, body));
    public Task<byte[]> CourseCover(string id, int revision)
        => Send($"/api/reader/coursewares/{id}/cover?v={revision}");

    public void Dispose()
    {
        sessionRenewal.Reset();
        ClearPageBuffer();
        ResetRequestMetrics();
        client.Dispose();
        contentClient.Dispose();
    }

    public async Task ObserveEnvironment()
    {
        string? token = Token;
        // environmentPending keeps one observation at a time. A signed-out reader observes
        // nothing.
        if (token == null || environmentPending) return;
        // A new login starts with no remembered fingerprints, so every type is recorded once more.
        if (environmentToken != token)
        {
            environmentToken = token;
            environmentStates.Clear();
            nextEnvironmentCheck = 0;
        }
        // Observations run at most once every five minutes per session.
        if (Environment.TickCount64 < nextEnvironmentCheck) return;
        environmentPending = true;
        try
        {
            EnvironmentObservation[] observed = await ReaderEnvironment.Observe();
            // If the session changed during the observation, the results are thrown away.
            if (Token != token) return;
            // The five-minute wait also applies after a failure, set in the catch below.
            nextEnvironmentCheck = Environment.TickCount64 + 5 * 60 * 1000;
            // Dropping types no longer observed means they are recorded again if they reappear.
            foreach (string stale in environmentStates.Keys.Except(observed.Select(x => x.type)).ToArray())
                environmentStates.Remove(stale);
            foreach (EnvironmentObservation item in observed)
            {
                string fingerprint = item.Fingerprint();
                // An unchanged fingerprint is skipped, so each state is journaled once per change.
                if (environmentStates.GetValueOrDefault(item.type) == fingerprint) continue;
                anomalies.Record(item.type, "environment:v1", "", "none",
                    serverUri?.GetLeftPart(UriPartial.Authority) ?? "https://reader.example",
                    anomalyTicket, ScreenPolicy.Valid ? anomalyPolicy : null,
                    evidence: item.Evidence());
                environmentStates[item.type] = fingerprint;
            }
        }
        catch { nextEnvironmentCheck = Environment.TickCount64 + 5 * 60 * 1000; }
        finally { environmentPending = false; }
    }
    /// <summary>
    /// The policy is attached only while valid. The origin falls back to a fixed default when no
    /// server is set.
    /// </summary>
    public void ReportAnomaly(string type, string code, string message, string outcome,
        string? relatedId = null, string? responseMessage = null, JsonElement? evidence = null,
        string? diagnosticCode = null)
        => anomalies.Record(type, code, message, outcome,
            serverUri?.GetLeftPart(UriPartial.Authority) ?? "https://reader.example",
            anomalyTicket, ScreenPolicy.Valid ? anomalyPolicy : null, relatedId, responseMessage, evidence, diagnosticCode);
    /// <summary>
    /// Uploads the journal using the device identity and the current origin.
    /// </summary>
    public Task FlushAnomalies()
        => anomalies.Flush(device, serverUri?.GetLeftPart(UriPartial.Authority) ?? "https://reader.example");

    public async Task ObserveCapture()
    {
        string? token = Token;
        if (token == null || capturePending) return;
        if (captureToken != token)
        {
            captureToken = token;
            captureHistory = new();
            nextCaptureCheck = 0;
        }
        if (Environment.TickCount64 < nextCaptureCheck) return;
        capturePending = true;
        // The next check is set before awaiting, so both overlapping calls and failures wait 9
        // seconds.
        nextCaptureCheck = Environment.TickCount64 + 9000;
        try
        {
            CaptureSnapshot snapshot = await ReaderCaptureObservation.Observe();
            if (Token != token) return;
            // The history decides whether the snapshot is evidence. Only then is an anomaly
            // recorded.
            if (captureHistory.Accept(snapshot) is { } evidence)
                ReportAnomaly("SCREEN_RECORDING", "capture-observation:v1", "", "none", evidence: evidence);
        }
        catch { }
        finally { capturePending = false; }
    }

    public string? DiagnosticFailureCode { get; private set; }
    public DateTimeOffset? DiagnosticFailureAt { get; private set; }
    /// <summary>
    /// Only the latest failure is kept, with its local time.
    /// </summary>
    void RecordDiagnosticFailure(string code)
    {
        DiagnosticFailureCode = code;
        DiagnosticFailureAt = DateTimeOffset.Now;
    }

    /// <summary>
    /// A snapshot from an earlier session is hidden even before it is reset.
    /// </summary>
    public DisplaySnapshot? DisplayState => Token != null && displayToken == Token ? displaySnapshot : null;
    public async Task ObserveDisplays(bool force = false)
    {
        string? token = Token;
        if (token == null) return;
        // A non-forced call does not wait on a running update. A forced one waits, then stops if
        // the session changed or the finished update already belonged to this session.
        if (displayUpdate is { IsCompleted: false })
        {
            if (!force) return;
            await displayUpdate;
            if (Token != token || displayToken == token) return;
        }
        if (displayToken != token)
        {
            displayToken = token;
            displayHistory = new();
            displaySnapshot = null;
            nextDisplayCheck = 0;
        }
        // Non-forced observations run at most every 4 seconds.
        if (!force && Environment.TickCount64 < nextDisplayCheck) return;
        nextDisplayCheck = Environment.TickCount64 + 4000;
        displayUpdate = UpdateDisplays(token);
        await displayUpdate;
    }
    async Task UpdateDisplays(string token)
    {
        try
        {
            DisplaySnapshot snapshot = await ReaderDisplayObservation.Observe();
            // A snapshot that arrives after the session changed is dropped.
            if (Token != token) return;
            // Only observed snapshots replace the exposed state. Other states still feed the
            // history.
            if (snapshot.state == "observed") displaySnapshot = snapshot;
            if (displayHistory.Accept(snapshot) is { } evidence)
                ReportAnomaly("DISPLAY_SHARING", "display-observation:v1", "", "none", evidence: evidence);
            // Listeners are told after every successful observation so they can re-evaluate
            // display state.
            ScreenPolicyChanged?.Invoke();
        }
        catch { nextDisplayCheck = Environment.TickCount64 + 5000; }
    }

    public event Action<ReaderSafetyException>? SafetyDetected;
    void CheckSafety()
    {
        try { ReaderHardening.EnsureAllowed(); }
        catch (ReaderSafetyException safety)
        {
            // On a safety failure the reader is blocked and the session ended before listeners
            // hear of it, and the exception still reaches the caller.
            ReaderHardening.Block(safety.Code, safety.DiagnosticCode);
            EndForSecurity(safety.Message);
            SafetyDetected?.Invoke(safety);
            throw;
        }
    }
    public void EndForSecurity(string reason)
    {
        // Ends the session like ExpireIdle but with the given reason. It does nothing when already
        // signed out.
        if (Token == null) return;
        var pending = Send("/api/reader/logout", new { });
        Token = null!;
        UserName = "";
        CloseSync();
        SessionEnded?.Invoke(reason);
        _ = IgnoreLogoutFailure(pending);
    }

    /// <summary>
    /// The callback posts html-view for this one chunk. SendImageCore runs it only after a regional
    /// descriptor download succeeds.
    /// </summary>
    public Task<byte[]> HtmlAsset(string id, int version, string plan, int chunk, int asset)
        => SendImage($"/api/reader/documents/{id}/html-assets/{chunk}/{asset}?v={version}&plan={plan}",
            async cancel => await Send($"/api/reader/documents/{id}/html-view?v={version}&plan={plan}",
                new { chunkIndexes = new[] { chunk } }, cancel));

    public long LearningSyncRevision { get; private set; }
    /// <summary>
    /// Rounds up to whole seconds. 1500 ms left gives (1500+999)/1000 = 2, and a past deadline
    /// gives 0.
    /// </summary>
    public int SyncRetrySeconds => (int)Math.Max(0, (syncRetryAt - Environment.TickCount64 + 999) / 1000);
    public string AccountScope { get; private set; } = "";
    public bool NetworkUnavailable { get; private set; }
    public int PendingCount => sync.Data.Pending.Count;
    public int FailedCount => sync.Data.Pending.Count(p => p.Error.Length > 0);
    /// <summary>
    /// Priority: failed entries (showing the first error), then pending count with retry wait, then
    /// connection state, then synced.
    /// </summary>
    public string SyncMessage => FailedCount > 0
        ? $"{FailedCount}条记录待核对：{sync.Data.Pending.First(p => p.Error.Length > 0).Error}"
        : PendingCount > 0 ? $"{PendingCount}条记录已加密保存于本机，{(SyncRetrySeconds > 0 ? $"{SyncRetrySeconds}秒后自动重试同步。" : "等待同步。")}"
        : NetworkUnavailable ? "连接中断，正在重连…" : "学习记录已同步";
    public event Action? ConnectionLost;
    public event Action? SyncChanged;
    /// <summary>
    /// ConnectionLost fires once per outage. A successful request for the same token clears
    /// NetworkUnavailable. SyncChanged fires on every failure.
    /// </summary>
    void Lost(string? token)
    {
        if (token == null || Token != token) return;
        if (!NetworkUnavailable) { NetworkUnavailable = true; ConnectionLost?.Invoke(); }
        SyncChanged?.Invoke();
    }
    /// <summary>
    /// Shared teardown for logout, expiry, server change and policy failure. It clears per-session
    /// caches, policy, pause, rate limits and sync state, and raises ScreenPolicyChanged and
    /// SyncChanged.
    /// </summary>
    void CloseSync()
    {
        sessionRenewal.Reset();
        ClearPageBuffer();
        ResetRequestMetrics();
        anomalyTicket = "";
        anomalyPolicy = null;
        ScreenPolicy.Reset();
        ResetReadingPause();
        policySubject = "";
        ScreenPolicyChanged?.Invoke();
        AccountScope = ""; NetworkUnavailable = false;
        learningSnapshot = null; syncRetryAt = 0; syncRecovering = false; rateDeadlines.Clear(); sync.Close(); SyncChanged?.Invoke();
    }
    /// <summary>
    /// Rate limits are tracked per lane, so a 429 on learning does not stop content.
    /// </summary>
    static string RateLane(string route) => route == "/api/reader/session" ? "session" :
        route.StartsWith("/api/reader/learning", StringComparison.Ordinal) ? "learning" : "content";
    /// <summary>
    /// Seconds left in the route's lane, rounded up like SyncRetrySeconds.
    /// </summary>
    int RateRemaining(string route) => rateDeadlines.TryGetValue(RateLane(route), out long deadline)
        ? (int)Math.Max(0, (deadline - Environment.TickCount64 + 999) / 1000) : 0;
    public int ContentRetrySeconds => RateRemaining("/api/reader/documents");
    /// <summary>
    /// A 429 on a learning write also delays queue flushing and refreshes sync status.
    /// </summary>
    void Limited(string route, int seconds)
    {
        rateDeadlines[RateLane(route)] = Environment.TickCount64 + seconds * 1000L;
        if (LearningWrite(route)) { syncRetryAt = Environment.TickCount64 + seconds * 1000L; SyncChanged?.Invoke(); }
    }
    void SameSession(string? token)
    {
        // Throws when signed out or when the token changed since the caller captured it.
        if (token is null || Token != token) throw new("登录状态已变更，请重新登录。");
    }
    /// <summary>
    /// The trailing slash excludes the /api/reader/learning read itself.
    /// </summary>
    static bool LearningWrite(string route) => route.StartsWith("/api/reader/learning/", StringComparison.Ordinal);
    /// <summary>
    /// Queues without sending. When signed out or no account store is open, the value is dropped.
    /// </summary>
    public void StageLearningProgress(object value)
    {
        if (Token != null && AccountScope.Length > 0)
            Stage("/api/reader/learning/progress", value);
    }
    PendingSync Stage(string route, object value)
    {
        // The dedup hash covers the route and the caller's body before any client fields are
        // added, so resubmitting the same body maps to the same entry.
        string rawBody = JsonSerializer.Serialize(value);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(route + "\n" + rawBody)));
        // An identical entry is returned as is, even one with a stored error. LearningPost turns
        // that error into a 409.
        var existing = sync.Data.Pending.FirstOrDefault(p => p.Hash == hash);
        if (existing != null) return existing;
        // Queue size is capped at 500 entries. New writes fail until the queue drains.
        if (sync.Data.Pending.Count >= 500) throw new IOException("待同步记录较多，请恢复网络后同步，再继续保存。");
        var body = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(rawBody)!;
        var item = new PendingSync { Route = route, Hash = hash };
        // Each entry gets its own mutation id and creation time.
        body["clientMutationId"] = JsonSerializer.SerializeToElement(item.Id);
        body["clientCreatedAt"] = JsonSerializer.SerializeToElement(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if (route.EndsWith("/progress"))
        {
            // Progress sequence numbers never go backwards. With a previous value of 1000 and the
            // clock at 900 ms, the next is 1001. Otherwise the current millisecond time is used.
            sync.Data.Sequence = Math.Max(sync.Data.Sequence + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            body["clientStreamId"] = JsonSerializer.SerializeToElement(device.Id);
            body["clientSequence"] = JsonSerializer.SerializeToElement(sync.Data.Sequence);
        }
        // Marks carry the snapshot's updatedAt for that mark id when one is found.
        if (route.Contains("/marks/") && learningSnapshot is { } marksSnapshot &&
            marksSnapshot.TryGetProperty("marks", out JsonElement snapshotMarks))
        {
            // For "/api/reader/learning/marks/abc", the split gives "", api, reader, learning,
            // marks, abc, so index 5 is the mark id.
            string markId = route.Split('/')[5];
            foreach (JsonElement mark in snapshotMarks.EnumerateArray())
                if (mark.GetProperty("id").GetString() == markId && mark.TryGetProperty("updatedAt", out JsonElement markUpdatedAt))
                    body["expectedUpdatedAt"] = markUpdatedAt.Clone();
        }
        if (route.EndsWith("/resume") && learningSnapshot is { } resumeSnapshot &&
            resumeSnapshot.TryGetProperty("resumes", out JsonElement snapshotResumes))
        {
            // Resumes always get expectedUpdatedAt once the snapshot has a resumes list. It is
            // JSON null when no resume exists yet for the document.
            JsonElement expectedResume = JsonSerializer.SerializeToElement<object?>(null);
            string bookId = body["documentId"].GetString()!;
            foreach (JsonElement resume in snapshotResumes.EnumerateArray())
                if (resume.GetProperty("documentId").GetString() == bookId && resume.TryGetProperty("updatedAt", out JsonElement resumeUpdatedAt))
                    expectedResume = resumeUpdatedAt.Clone();
            body["expectedUpdatedAt"] = expectedResume;
        }
        item.Body = JsonSerializer.Serialize(body);
        // A newer progress write replaces the latest queued one for the same document and version.
        // It must not have been attempted or have failed, because an attempted entry may already
        // have reached the server.
        PendingSync? superseded = route.EndsWith("/progress") ? sync.Data.Pending.LastOrDefault(p =>
            !p.Attempted && p.Error.Length == 0 && p.Route == route && ProgressKey(p.Body) == ProgressKey(item.Body)) : null;
        if (superseded != null) sync.Data.Pending.Remove(superseded);
        sync.Data.Pending.Add(item);
        // If saving fails, the new entry is removed and the replaced one put back before
        // rethrowing.
        try { sync.Save(); }
        catch { sync.Data.Pending.Remove(item); if (superseded != null) sync.Data.Pending.Add(superseded); throw; }
        SyncChanged?.Invoke();
        return item;
    }
    /// <summary>
    /// The key is documentId:version, for example "d1:3". It throws if either field is missing.
    /// </summary>
    static string ProgressKey(string body)
    {
        using var document = JsonDocument.Parse(body);
        return document.RootElement.GetProperty("documentId").GetString() + ":" + document.RootElement.GetProperty("version").GetInt32();
    }
    /// <summary>
    /// Names the server-side record an entry touches, so conflicts block only writes to the same
    /// record.
    /// </summary>
    static string SyncResource(PendingSync p)
    {
        try
        {
            using var document = JsonDocument.Parse(p.Body);
            if (p.Route.EndsWith("/progress")) return "progress:" + ProgressKey(p.Body);
            if (p.Route.EndsWith("/resume")) return "resume:" + document.RootElement.GetProperty("documentId").GetString();
            if (p.Route.Contains("/marks/")) return "mark:" + p.Route.Split('/')[5];
        }
        catch (JsonException) { }
        catch (KeyNotFoundException) { }
        catch (InvalidOperationException) { }
        // Unparsable or unrecognized entries get a key unique to themselves and never block
        // others.
        return "mutation:" + p.Id;
    }
    /// <summary>
    /// An entry is held back while any earlier queued entry for the same resource has a stored
    /// error.
    /// </summary>
    bool BlockedByConflict(PendingSync p)
        => sync.Data.Pending.TakeWhile(old => old != p).Any(old => old.Error.Length > 0 && SyncResource(old) == SyncResource(p));
    async Task<byte[]> SendPending(PendingSync p, string? token, bool background)
    {
        SameSession(token);
        // Attempted is persisted before sending, so Stage will no longer supersede an entry that
        // may already be on the server.
        p.Attempted = true;
        sync.Save();
        try
        {
            var bytes = await Send(p.Route, JsonSerializer.Deserialize<JsonElement>(p.Body));
            SameSession(token);
            // Copied so that a failed save can restore the acknowledgement list.
            var acknowledged = sync.Data.Acknowledged.ToList();
            sync.Data.Pending.Remove(p);
            // Background sends keep the response under the entry hash, at most 100 with the oldest
            // dropped, so LearningPost can answer a repeat without resending.
            if (background) { sync.Data.Acknowledged.Add(new SyncAck(p.Hash, Encoding.UTF8.GetString(bytes))); if (sync.Data.Acknowledged.Count > 100) sync.Data.Acknowledged.RemoveAt(0); }
            // If saving fails, the entry goes back to the front of the queue and the
            // acknowledgements are restored.
            try { sync.Save(); } catch { sync.Data.Pending.Insert(0, p); sync.Data.Acknowledged = acknowledged; throw; }
            // The revision counts every acknowledged write.
            LearningSyncRevision++; if (syncRecovering && sync.Data.Pending.Count == 0) { syncRecovering = false; ReportAnomaly("NETWORK_SYNC", "sync-recovered", SyncMessage, "recovered"); }
            SyncChanged?.Invoke(); return bytes;
        }
        catch (VaultRequestException error)
        {
            // Failures are recorded only for the session that made them.
            if (Token == token)
            {
                syncRecovering = true;
                // Transient failures delay the whole queue by at least 2 seconds. Other failures
                // are stored on the entry, which then blocks later writes to the same resource.
                if (error.Transient) syncRetryAt = Environment.TickCount64 +
                    Math.Max(2, error.RetryAfterSeconds) * 1000L;
                else { p.Error = error.Message; sync.Save(); }
                ReportAnomaly("NETWORK_SYNC", "sync-" + error.Status, SyncMessage, "pending");
                SyncChanged?.Invoke();
            }
            throw;
        }
    }
    async Task<byte[]> LearningPost(string route, object body)
    {
        // The session is checked before and after waiting on the gate, because a logout can happen
        // during the wait.
        string? token = Token;
        SameSession(token);
        await syncGate.WaitAsync();
        try
        {
            SameSession(token);
            string rawBody = JsonSerializer.Serialize(body);
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(route + "\n" + rawBody)));
            // If a background flush already sent this exact body, its stored response is consumed
            // and returned.
            var replay = sync.Data.Acknowledged.FirstOrDefault(a => a.Hash == hash);
            if (replay != null) { sync.Data.Acknowledged.Remove(replay); sync.Save(); return Encoding.UTF8.GetBytes(replay.Response); }
            // Staging first keeps the write on disk even if sending fails below.
            var item = Stage(route, body);
            if (item.Error.Length > 0) throw new VaultRequestException(item.Error, 409, 0);
            if (BlockedByConflict(item)) throw new VaultRequestException("同一条学习记录有较早的同步冲突，请先核对。新旧记录均已保留在本机。", 409, 0);
            try
            {
                // Earlier error-free entries are sent first in queue order, so this write never
                // overtakes them. A permanent failure of one propagates and leaves this entry
                // queued.
                foreach (var earlier in sync.Data.Pending.TakeWhile(old => old != item).ToArray())
                    if (earlier.Error.Length == 0) await SendPending(earlier, token, true);
                // Not background, so the response goes to the caller and is not stored for replay.
                return await SendPending(item, token, false);
            }
            catch (VaultRequestException error) when (error.Transient)
            {
                // Transient failures are rewrapped to tell the user the record is kept locally.
                // The status and retry seconds are preserved.
                throw new VaultRequestException(error.Status == 429
                    ? $"保存较频繁，本次记录已加密保存在本机，{Math.Max(1, error.RetryAfterSeconds)}秒后自动重试同步。"
                    : "网络暂不可用；本次记录已加密保存在本机，恢复连接并重新验权后会继续同步。",
                    error.Status, error.RetryAfterSeconds);
            }
        }
        finally { syncGate.Release(); }
    }
    public async Task FlushPendingLearning(bool retryFailed = false)
    {
        string? token = Token;
        // WaitAsync(0) returns at once when a send is in progress, instead of queuing behind it.
        if (token == null || AccountScope.Length == 0 || SyncRetrySeconds > 0 || !await syncGate.WaitAsync(0)) return;
        try
        {
            if (retryFailed)
            {
                // Clearing errors lets previously failed entries, and those they blocked, be tried
                // again.
                foreach (var p in sync.Data.Pending) p.Error = "";
                sync.Save();
            }
            // Handles at most 30 entries, in queue order, from a snapshot taken before sending.
            foreach (var item in sync.Data.Pending.Where(p => p.Error.Length == 0).Take(30).ToArray())
            {
                if (BlockedByConflict(item)) continue;
                SameSession(token);
                // A transient failure stops the pass. A permanent one is recorded by SendPending,
                // and the pass moves on.
                try { await SendPending(item, token, true); } catch (VaultRequestException error) { if (error.Transient) return; }
                if (Token != token) break;
            }
        }
        finally { syncGate.Release(); }
    }
    /// <summary>
    /// Removes only entries with a stored error. Entries still waiting are kept.
    /// </summary>
    public void DiscardFailedSync()
    {
        sync.Data.Pending.RemoveAll(p => p.Error.Length > 0);
        sync.Save();
        SyncChanged?.Invoke();
    }
    public void RecordOpening(ReaderOpeningTrace value)
    {
        if (Token == null || value.Token != Token) return;
        // Elapsed opening time is clamped to 0–600000 ms and reported as a synthetic content-lane
        // sample with zero bytes.
        long total = Math.Clamp(Environment.TickCount64 - value.Started, 0, 600000);
        lock (requestMetricsGate)
        {
            while (requestMetrics.Count >= 100) requestMetrics.Dequeue();
            requestMetrics.Enqueue(new
            {
                request_id = value.Id,
                lane = "content",
                status = 200,
                duration_ms = total,
                bytes = 0,
                result = "ok",
                client_version = ReaderBuildInfo.Version,
                phases = new
                {
                    prepare = total,
                    checks = value.Checks,
                    open = value.Open,
                    plan = value.Plan,
                    decode = value.Decode,
                    code = 0
                }
            });
        }
        // Forced, so the opening trace is sent without waiting for the 15-second throttle.
        _ = FlushRequestMetrics(true);
    }
    public void ClearPageBuffer() => pageBuffer.Clear();
    public async Task PrepareFirstPage(string id, int version, bool htmlChunks = false)
    {
        string? token = Token;
        // Skipped while offline or while the content lane is rate-limited.
        if (token == null || NetworkUnavailable || ContentRetrySeconds > 0) return;
        try
        {
            // Calls SendOnce directly, so a failure neither marks the connection lost nor records
            // a diagnostic failure. Errors are ignored.
            await SendOnce($"/api/reader/documents/{id}/prepare?v={version}" + (htmlChunks ? "&view=html-chunks" : ""), null, token);
        }
        catch
        {
        }
    }
    public async Task<byte[]> Page(string id, int page, int? version = null, CancellationToken cancellation = default, bool prefetch = false, int width = 0)
    {
        // Example: id "d", page 3, version 2, prefetch, width 800 gives
        // ".../pages/3?v=2&prefetch=1&width=800". With no version and no prefetch it gives
        // ".../pages/3?width=800".
        string route = $"/api/reader/documents/{id}/pages/{page}" +
            (version == null ? "" : $"?v={version}") +
            (prefetch ? (version == null ? "?" : "&") + "prefetch=1" : "") +
            (width > 0 ? (version == null && !prefetch ? "?" : "&") + "width=" + width : "");
        // Prefetches record no page view. Otherwise the view is posted as SendImageCore's
        // validation step.
        Func<CancellationToken, Task>? recordView = prefetch ? null : async cancel =>
        {
            await Send("/api/reader/documents/" + id + "/page-view", new { version, page }, cancel);
        };
        // The caller's token cancels both the download and the view post.
        return await SendImage(route, recordView, cancellation);
    }
    public async Task PageViewed(string id, int version, int page)
        => (await PostJson("/api/reader/documents/" + id + "/page-view", new { version, page })).Dispose();
    async Task<byte[]> SendImage(string route, Func<CancellationToken, Task>? validate, CancellationToken cancellation = default)
    {
        // Only html assets are serialized. Pages go straight through.
        if (!route.Contains("/html-assets/")) return await SendImageCore(route, validate, cancellation);
        string session = Token ?? throw new("请重新登录。");
        // The key includes the token, so sessions never share a gate.
        string key = session + route;
        ImageGate gate;
        lock (imageGatesLock)
        {
            // Created on first use, and counted before waiting, so the gate cannot be removed
            // while a caller waits on it.
            if (!imageGates.TryGetValue(key, out gate!)) imageGates[key] = gate = new();
            gate.Users++;
        }
        // Tracks whether the wait completed, so a cancelled wait does not release a slot it never
        // took.
        bool entered = false;
        try
        {
            await gate.Lock.WaitAsync(cancellation); entered = true;
            SameSession(session);
            return await SendImageCore(route, validate, cancellation);
        }
        finally
        {
            if (entered) gate.Lock.Release();
            lock (imageGatesLock)
            {
                // The last user removes and disposes the gate.
                if (--gate.Users == 0) { imageGates.Remove(key); gate.Lock.Dispose(); }
            }
        }
    }
    async Task<byte[]> SendImageCore(string route, Func<CancellationToken, Task>? validate, CancellationToken cancellation = default)
    {
        byte[] bytes;
        string token = Token ?? throw new("请重新登录。");
        // Appends edge=1 with the right separator for routes that already have a query.
        string target = route + (route.Contains('?') ? "&" : "?") + "edge=1";
        // During the one-minute back-off the plain route is used and validate never runs.
        if (Environment.TickCount64 < edgeRetryAt) return await Send(route, cancellation: cancellation);
        // A conditional request using the tag buffered for this exact target and token.
        try { bytes = await Send(target, cancellation: cancellation, cachedTag: pageBuffer.Tag(target, token)); }
        catch (PageBufferExpiredException) { bytes = await Send(target, cancellation: cancellation); }
        // A non-descriptor body is returned directly, without running validate.
        if (!ReaderRegionalImage.IsDescriptor(bytes)) return bytes;
        // The descriptor bytes are zeroed after the download attempt, whatever its outcome.
        byte[]? image = null;
        try
        {
            // Each regional download adds its own metric, with download and decrypt times.
            image = await ReaderRegionalImage.Download(
                bytes, target, token, cancellation,
                timing: (download, decrypt) => RequestMetric(route, token, Guid.NewGuid().ToString("N"), 200,
                    download + decrypt, bytes.LongLength, "ok", new
                    {
                        encryption = "aes_gcm_edge",
                        server = download,
                        server_decrypt = decrypt
                    }));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch
        {
            // Any other failure disables the edge route for 60 seconds and falls back to the plain
            // route in this session.
            edgeRetryAt = Environment.TickCount64 + 60000;
            SameSession(token);
            return await Send(route, cancellation: cancellation);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Session, safety and policy are checked both before and after the validation call,
            // because it awaits a network request.
            SameSession(token); CheckSafety(); RequireScreenPolicy(route);
            // Validation posts the page or html view. If it throws, the image is zeroed and the
            // exception propagates.
            if (validate != null) await validate(cancellation);
            SameSession(token); CheckSafety(); RequireScreenPolicy(route);
            // Clearing the local hands the array to the caller, so the finally block does not zero
            // it.
            byte[] result = image; image = null;
            return result;
        }
        finally { if (image != null) CryptographicOperations.ZeroMemory(image); }
    }
    /// <summary>
    /// Metric lanes are finer than rate lanes: pages and status routes get their own.
    /// </summary>
    static string MetricLane(string route) => route == "/api/reader/session" ? "session" :
        route.StartsWith("/api/reader/learning") ? "learning" : route.Contains("/pages/") ? "pages" :
        route.EndsWith("/status") ? "status" : "content";
    void RequestMetric(string route, string? owner, string requestId, int status, long elapsed,
        long bytes, string result, object? phases = null)
    {
        // Drops samples from other sessions and from the diagnostics upload itself, so flushing
        // never generates new samples.
        if (owner == null || owner != Token || route == "/api/reader/request-diagnostics") return;
        lock (requestMetricsGate)
        {
            while (requestMetrics.Count >= 100) requestMetrics.Dequeue();
            // Duration is clamped to 0–600000 ms and bytes to 0–64 MiB.
            requestMetrics.Enqueue(new
            {
                request_id = requestId,
                lane = MetricLane(route),
                status,
                duration_ms = Math.Clamp(elapsed, 0, 600000),
                bytes = Math.Clamp(bytes, 0, 67108864),
                result,
                phases
            });
        }
    }
    public async Task FlushRequestMetrics(bool force = false)
    {
        // Runs at most every 15 seconds unless forced, and never concurrently, using an
        // Interlocked flag.
        if (Token == null || (!force && Environment.TickCount64 - lastRequestMetricsFlush < 15000) ||
            Interlocked.CompareExchange(ref requestMetricsSending, 1, 0) != 0) return;
        string token = Token;
        try
        {
            // Set before sending, so a failed upload also waits out the 15 seconds.
            lastRequestMetricsFlush = Environment.TickCount64;
            object[] samples;
            // Sends the oldest 12 samples. They stay queued until the upload succeeds.
            lock (requestMetricsGate) samples = requestMetrics.Take(12).ToArray();
            if (samples.Length == 0) return;
            await SendOnce("/api/reader/request-diagnostics", new { items = samples }, token);
            // Removes only samples still at the head, by reference. Those already dropped by
            // overflow or a reset are skipped.
            if (Token == token) lock (requestMetricsGate)
                foreach (object sample in samples)
                    if (requestMetrics.Count > 0 && requestMetrics.Peek() == sample) requestMetrics.Dequeue();
        }
        catch { }
        finally { Interlocked.Exchange(ref requestMetricsSending, 0); }
    }
    void ResetRequestMetrics()
    { lock (requestMetricsGate) requestMetrics.Clear(); lastRequestMetricsFlush = 0; }
    public ReaderScreenPolicy ScreenPolicy { get; } = new();
    public event Action? ScreenPolicyChanged;
    void AcceptScreenPolicy(string route, byte[] bytes, string? token, string nonce)
    {
        // Only login and session replies carry a policy.
        if (route is not ("/api/reader/login" or "/api/reader/session")) return;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            // Login takes the user and token from the reply. Session replies reuse the stored
            // subject and the token the request was sent with.
            string userId = route == "/api/reader/login" ? root.GetProperty("userId").GetString()! : policySubject;
            string sessionToken = route == "/api/reader/login" ? root.GetProperty("token").GetString()! : token!;
            // Verification binds the policy to the embedded key, this origin, user, device id,
            // session token and this request's nonce.
            ScreenPolicy.Accept(root.GetProperty("screenPolicy"), "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdZAi6+j8PWllfnzXvLnnL3o4GP7wwMTZQpbDQJ1IBz8hkbUk7KBEcp9UQ10b22hZU77EXEDu9MAaTLubLWia4w==",
                serverUri!.GetLeftPart(UriPartial.Authority), userId, device.Id, sessionToken, nonce); anomalyPolicy = root.GetProperty("screenPolicy").Clone();
            policySubject = userId;
            ScreenPolicyChanged?.Invoke();
        }
        catch
        {
            // The policy's own failure code is reported when available, otherwise
            // POLICY_MALFORMED.
            string failure = ScreenPolicy.Failure.Length > 0 ? ScreenPolicy.Failure : "POLICY_MALFORMED";
            string message = failure == "POLICY_TIME_INVALID"
                ? "阅读权限信息已过期，请检查网络和Windows自动时间后重新登录。"
                : "阅读权限校验失败，请重新登录；仍无法使用请更新阅读器或联系老师。";
            ReportAnomaly("SCREEN_POLICY", "invalid-policy",
                message, "signed_out", diagnosticCode: failure);
            ScreenPolicy.Reset();
            Token = null!;
            UserName = "";
            CloseSync();
            SessionEnded?.Invoke(message);
            // The session is already ended here. The IOException also stops SendOnce from
            // returning the reply.
            throw new IOException(message);
        }
    }
    void RequireScreenPolicy(string route)
    {
        // Document routes need a valid policy while signed in.
        if (Token != null && route.StartsWith("/api/reader/documents/", StringComparison.Ordinal) && !ScreenPolicy.Valid)
            throw new IOException("保护策略已过期，请联网核验后重新打开资料。");
    }

    /// <summary>
    /// Reading-pause state. bulkUntil is a TickCount64 deadline. The recovery fields keep the last
    /// incident after the server lifts the pause.
    /// </summary>
    string bulkToken = ""; long bulkUntil; long bulkRecoveryAt; string bulkIncident = ""; string bulkRecoveryIncident = "";
    void ResetReadingPause() { bulkToken = ""; bulkUntil = bulkRecoveryAt = 0; bulkIncident = bulkRecoveryIncident = ""; }
    /// <summary>
    /// Applies only to the session that received it.
    /// </summary>
    public bool BulkReadingPaused => Token != null && bulkToken == Token && Environment.TickCount64 < bulkUntil;
    /// <summary>
    /// Rounds up and shows at least 1 while paused.
    /// </summary>
    public int BulkRemainingSeconds => BulkReadingPaused ? (int)Math.Max(1, (bulkUntil - Environment.TickCount64 + 999) / 1000) : 0;
    void AcceptReadingPause(JsonElement value, string? token)
    {
        // Applied only for the current session and only when the reply has the property.
        if (token is null || Token != token || !value.TryGetProperty("readingPause", out JsonElement pause)) return;
        bulkToken = token;
        // A null pause lifts it. The incident and its end are kept so the recovery can still be
        // reported.
        if (pause.ValueKind == JsonValueKind.Null)
        {
            // An example: if the server ends the pause early, bulkRecoveryAt keeps the original
            // end, so recovery is not reported before it.
            if (bulkIncident.Length > 0) { bulkRecoveryIncident = bulkIncident; bulkRecoveryAt = bulkUntil; }
            bulkUntil = 0; bulkIncident = "";
            return;
        }
        // Only 1–60 seconds are accepted. Other values leave any current pause unchanged.
        if (pause.TryGetProperty("remainingSeconds", out JsonElement seconds) && seconds.TryGetInt32(out int remaining) && remaining is > 0 and <= 60)
        { bulkUntil = Environment.TickCount64 + remaining * 1000L; bulkIncident = pause.TryGetProperty("incidentId", out JsonElement id) ? id.GetString() ?? "" : ""; ScreenPolicyChanged?.Invoke(); }
    }
    public void ReportBulkPause(string message)
    {
        // Reported only while paused and tied to a server incident.
        if (BulkReadingPaused && bulkIncident.Length > 0)
            ReportAnomaly("BULK_READING", "server-bulk-pause", message, "paused", bulkIncident);
    }
    public void ReportBulkRecovery(string message)
    {
        // Uses the active incident, or the one remembered when the pause was lifted.
        string incident = bulkIncident.Length > 0 ? bulkIncident : bulkRecoveryIncident;
        // Reported only for the same session, and only once both the pause end and the remembered
        // end have passed.
        if (bulkToken == Token && incident.Length > 0 && Environment.TickCount64 >= Math.Max(bulkUntil, bulkRecoveryAt))
            ReportAnomaly("BULK_READING", "server-bulk-recovered", message, "recovered", incident);
        // The remembered incident is cleared even when nothing is reported, so it is never
        // reported twice.
        bulkRecoveryIncident = "";
    }
    readonly ReaderSessionRenewal sessionRenewal = new();
    public Task<JsonDocument> RenewSession(long idleForMs)
    {
        // Idle time is measured at send time. If 30000 ms idle is passed and the send starts 200
        // ms later, 30200 is reported.
        long sampledAt = Environment.TickCount64;
        return RenewSession(() => idleForMs + Math.Max(0, Environment.TickCount64 - sampledAt));
    }
    public async Task<JsonDocument> RenewSession(Func<long> idleForMs)
    {
        string token = Token ?? throw new InvalidOperationException("请重新登录。");
        // The send is handed to the session renewal helper with the token. The session is
        // rechecked inside and after it.
        var bytes = await sessionRenewal.Run(token, () =>
        {
            SameSession(token);
            return Send("/api/reader/session", new { idleForMs = idleForMs(), forceProof = true });
        });
        // A reply that arrives after the session changed is rejected instead of parsed.
        SameSession(token);
        return JsonDocument.Parse(bytes);
    }
}
