// Stands in for the course-vault server the reader talks to (VaultApi.cs, ReaderAnomalyJournal.cs,
// ReaderDiagnostics.cs, ReaderClientUpdate.cs): a loopback HttpListener that tests start on a free port of
// 127.0.0.1. It serves the routes the reader calls from accounts.json and catalog.json beside this file,
// checks every signed request against the device key bound at login, and signs its screen policy with a key
// of its own, which the reader's pinned key refuses. Test-only: compiled into tests, never into the programs.
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseVault;

public sealed partial class VaultServer : IDisposable
{
    public sealed class Account
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string UserId { get; set; } = "";
        public string? Name { get; set; }
        public List<string> Courses { get; set; } = new();
        public bool Disabled { get; set; }
    }
    public sealed class Course
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public int CoverRevision { get; set; }
        public List<Chapter> Chapters { get; set; } = new();
    }
    public sealed class Chapter
    {
        public bool IsRoot { get; set; }
        public string? Id { get; set; }
        public string? Title { get; set; }
        public List<Document> Documents { get; set; } = new();
    }
    public sealed class Document
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Type { get; set; } = "";
        public int Version { get; set; }
        public List<PageSize> PageSizes { get; set; } = new();
        /// <summary>An HTML document's chunks, each its own HTML; a page of it is a chunk.</summary>
        public List<string> Chunks { get; set; } = new();
        public int PageCount => Chunks.Count > 0 ? Chunks.Count : PageSizes.Count;
    }
    public sealed class PageSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
    public sealed class Session
    {
        public string Token = "", UserId = "", DeviceId = "", PublicKey = "";
        public bool Revoked;
        public int Renewals;
        public long IdleForMs;
    }
    sealed record Answer(int Status, byte[] Body, string Type = "application/json", string? Tag = null);
    sealed class Refusal(Answer answer) : Exception { public Answer Answer { get; } = answer; }
    sealed record Signed(string Nonce, long Time, byte[] Text, byte[] Signature);
    sealed record Challenge(string Username, string DeviceId, DateTime Expires);

    static readonly JsonSerializerOptions json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
    readonly object gate = new();
    readonly VaultKey policyKey = new();
    readonly string? updates;
    readonly Dictionary<string, string> devices = new();
    readonly Dictionary<string, Challenge> challenges = new();
    readonly Dictionary<string, long> nonces = new();
    HttpListener? listener;

    public Uri Address { get; }
    public string Origin => Address.GetLeftPart(UriPartial.Authority);
    /// <summary>The server's own screen-policy key (base64 SubjectPublicKeyInfo), made at start.</summary>
    public string PolicyKey => policyKey.PublicKey;
    public List<Account> Accounts { get; }
    public List<Course> Courses { get; }
    public List<Session> Sessions { get; } = new();
    public List<(string UserId, string DocumentId, int Page)> PageViews { get; } = new();
    public List<JsonElement> Incidents { get; } = new();
    public List<JsonElement> Receipts { get; } = new();
    public List<JsonElement> RequestDiagnostics { get; } = new();

    /// <summary>Starts on a free loopback port; the update feed and packages come from the updates folder.</summary>
    public VaultServer(string? updates = null)
    {
        this.updates = updates;
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VaultServer");
        Accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(folder, "accounts.json")), json)!;
        Courses = JsonSerializer.Deserialize<List<Course>>(File.ReadAllText(Path.Combine(folder, "catalog.json")), json)!;
        int port;
        do
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        } while (port == 3410);
        Address = new Uri($"http://127.0.0.1:{port}/");
        Start();
    }
    /// <summary>Listens again on the same address after Stop, keeping every account, session and record.</summary>
    public void Start()
    {
        var current = listener = new HttpListener();
        current.Prefixes.Add(Address.AbsoluteUri);
        current.Start();
        _ = Task.Run(async () =>
        {
            while (current.IsListening)
            {
                HttpListenerContext context;
                try { context = await current.GetContextAsync(); }
                catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }
    /// <summary>Closes the port, so the reader sees a transport failure, as when the server is down.</summary>
    public void Stop()
    {
        listener?.Close();
        listener = null;
    }
    public void Dispose() => Stop();

    async Task Serve(HttpListenerContext context)
    {
        try
        {
            Answer answer;
            using var input = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(input);
            try { lock (gate) answer = Route(context.Request, input.ToArray()); }
            catch (Refusal refusal) { answer = refusal.Answer; }
            catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
            { answer = Error(400, "请求格式错误。"); }
            catch (Exception error) { answer = Error(500, "服务内部错误：" + error.Message); }
            var response = context.Response;
            response.StatusCode = answer.Status;
            response.ContentType = answer.Type;
            if (answer.Tag != null) response.Headers["ETag"] = answer.Tag;
            response.ContentLength64 = answer.Body.Length;
            await response.OutputStream.WriteAsync(answer.Body, 0, answer.Body.Length);
            response.Close();
        }
        catch (Exception error) when (error is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    Answer Route(HttpListenerRequest request, byte[] body)
    {
        string method = request.HttpMethod, route = request.RawUrl ?? "/", path = route.Split('?')[0];
        if (method == "GET" && path == "/api/health") return Json(new { status = "ok", version = "1.0.0" });
        if (method == "GET" && path == "/api/downloads/latest") return Download("latest.json");
        if (method == "GET" && path.StartsWith("/downloads/", StringComparison.Ordinal)) return Download(Uri.UnescapeDataString(path.Substring(11)));
        var signed = Signature(request, method, route, body);
        if (method != (body.Length == 0 ? "GET" : "POST")) throw Refuse(405, "请求方式不受支持。");
        using var document = body.Length == 0 ? null : JsonDocument.Parse(body);
        var value = document?.RootElement ?? default;
        switch (path)
        {
            case "/api/reader/device-challenge": return DeviceChallenge(value, signed);
            case "/api/reader/login": return Login(value, signed);
            case "/api/reader/anomalies": return Anomalies(value, signed);
        }
        string? bearer = request.Headers["Authorization"];
        var session = bearer != null && bearer.StartsWith("Bearer ", StringComparison.Ordinal)
            ? Sessions.FirstOrDefault(s => !s.Revoked && s.Token == bearer.Substring(7)) : null;
        if (session == null) throw Refuse(401, "登录已失效，请重新登录。");
        Verify(session.PublicKey, signed);
        var account = Accounts.First(a => a.UserId == session.UserId);
        if (account.Disabled) throw Refuse(403, "账号已停用，请联系管理员。", "ACCOUNT_DISABLED");
        string[] parts = path.Split('/');
        switch (method + " " + path)
        {
            case "POST /api/reader/session":
                session.Renewals++;
                session.IdleForMs = value.GetProperty("idleForMs").GetInt64();
                return Json(new { screenPolicy = Policy(account.UserId, session.DeviceId, session.Token, signed.Nonce), readingPause = (object?)null });
            case "POST /api/reader/logout":
                session.Revoked = true;
                return Json(new { });
            case "GET /api/reader/coursewares":
                return Json(Courses.Where(c => account.Courses.Contains(c.Id)).Select(c => new
                {
                    c.Id, c.Title, c.Description, c.CoverRevision,
                    chapters = c.Chapters.Select(h => new
                    {
                        isRoot = h.IsRoot, h.Id, h.Title,
                        documents = h.Documents.Select(d => new { d.Id, d.Title, pageCount = d.PageCount, d.Type, d.Version })
                    })
                }));
            case "GET /api/reader/learning":
                return Json(Learning(account));
            case "POST /api/reader/request-diagnostics":
                return Accept(RequestDiagnostics, value.GetProperty("items"), "request_id", 12);
            case "POST /api/reader/recovery-events":
                return Accept(Receipts, value.GetProperty("receipts"), "id", 12);
        }
        if (method == "POST" && path.StartsWith("/api/reader/learning/", StringComparison.Ordinal))
            return LearningWrite(account, session, parts, value);
        if (method == "GET" && parts.Length == 6 && parts[5] == "cover" && path.StartsWith("/api/reader/coursewares/", StringComparison.Ordinal))
            return Cover(parts[4], account, Query(route));
        if (parts.Length is 6 or 7 or 8 && path.StartsWith("/api/reader/documents/", StringComparison.Ordinal))
        {
            var (item, _) = Readable(parts[4], account);
            var query = Query(route);
            switch (method + " " + parts[5] + " " + parts.Length)
            {
                case "GET open 6":
                    if (item.Chunks.Count == 0)
                        return Json(new { pageCount = item.PageSizes.Count, version = item.Version, renderMode = "pages", pageSizes = item.PageSizes });
                    // Asked with bootstrap=1, the manifest comes inline and saves the reader one request.
                    return Json(query.ContainsKey("bootstrap")
                        ? new { pageCount = item.PageCount, version = item.Version, renderMode = "html-chunks", htmlBootstrap = Manifest(item, account, session) }
                        : (object)new { pageCount = item.PageCount, version = item.Version, renderMode = "html-chunks" });
                case "GET status 6":
                    return Json(new { version = item.Version });
                case "GET prepare 6":
                    Current(item, query);
                    return Json(new { });
                case "GET pages 7":
                    return Page(item, parts[6], query, request.Headers["If-None-Match"]);
                case "GET html-manifest 6":
                    Current(Html(item), query);
                    return Json(Manifest(item, account, session));
                case "GET html-chunks 7":
                    Planned(item, session, query);
                    return Json(Chunk(item, Index(parts[6], item.Chunks.Count)));
                case "GET html-assets 8":
                    Planned(item, session, query);
                    return Asset(item, Index(parts[6], item.Chunks.Count), parts[7]);
                case "POST html-view 6":
                    Planned(item, session, query);
                    if ((value.TryGetProperty("indices", out var indices) ? indices : value.GetProperty("chunkIndexes")).EnumerateArray().Any(i => i.GetInt32() < 0 || i.GetInt32() >= item.Chunks.Count))
                        throw Refuse(404, "内容不存在。");
                    return Json(new { });
                case "POST page-view 6":
                    int page = value.GetProperty("page").GetInt32();
                    if (value.GetProperty("version").ValueKind != JsonValueKind.Null && value.GetProperty("version").GetInt32() != item.Version)
                        throw Refuse(409, "资料版本已更新，请重新打开。");
                    if (page < 0 || page >= item.PageSizes.Count) throw Refuse(404, "页面不存在。");
                    PageViews.Add((account.UserId, item.Id, page));
                    return Json(new { });
            }
        }
        throw Refuse(404, "接口不存在。");
    }

    /// <summary>
    /// The reader signs METHOD, route, hex SHA-256 of the body, time, nonce, "v2", version and release, one
    /// a line (VaultApi.SendOnce); the key that must verify it depends on the route.
    /// </summary>
    static Signed Signature(HttpListenerRequest request, string method, string route, byte[] body)
    {
        string? time = request.Headers["X-Vault-Time"], nonce = request.Headers["X-Vault-Nonce"], signature = request.Headers["X-Vault-Signature"],
            version = request.Headers["X-Vault-Version"], release = request.Headers["X-Vault-Release"];
        if (request.Headers["X-Vault-Protocol"] != "2" || time == null || nonce == null || signature == null || version == null || release == null ||
            !long.TryParse(time, NumberStyles.None, CultureInfo.InvariantCulture, out long ms) || !Regex.IsMatch(nonce, "^[a-f0-9]{32}$"))
            throw Refuse(401, "请求未签名，请更新阅读器。", "SIGNATURE_INVALID");
        return new(nonce, ms, Encoding.UTF8.GetBytes($"{method}\n{route}\n{VaultKey.Sha256(body)}\n{time}\n{nonce}\nv2\n{version}\n{release}"),
            Convert.FromBase64String(signature));
    }
    /// <summary>Refuses a bad signature, a clock more than 5 minutes off, and a nonce seen in the last 10 minutes.</summary>
    void Verify(string publicKey, Signed signed)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!VaultKey.Verify(publicKey, signed.Text, signed.Signature)) throw Refuse(401, "请求签名无效。", "SIGNATURE_INVALID");
        if (Math.Abs(now - signed.Time) > 300000) throw Refuse(401, "本机时间与服务器相差过大，请校准时间后重试。", "CLOCK_SKEW");
        foreach (var old in nonces.Where(n => n.Value < now - 600000).Select(n => n.Key).ToList()) nonces.Remove(old);
        if (nonces.ContainsKey(signed.Nonce)) throw Refuse(401, "请求重复，已拒绝。", "REQUEST_REPLAYED");
        nonces[signed.Nonce] = now;
    }
    /// <summary>Before login the body's own key signs, and the device id must be the hex SHA-256 of that key.</summary>
    void VerifyDevice(JsonElement value, Signed signed)
    {
        string deviceId = Text(value, "deviceId"), publicKey = Text(value, "publicKey");
        if (VaultKey.Sha256(Convert.FromBase64String(publicKey)) != deviceId) throw Refuse(401, "设备标识与设备密钥不符。");
        Verify(publicKey, signed);
    }
    Answer DeviceChallenge(JsonElement value, Signed signed)
    {
        VerifyDevice(value, signed);
        string id = Guid.NewGuid().ToString("N"), nonce = VaultKey.Random(32);
        challenges[id] = new(Text(value, "username").Trim().ToLowerInvariant(), Text(value, "deviceId"), DateTime.UtcNow.AddMinutes(2));
        return Json(new { id, nonce });
    }
    /// <summary>
    /// A challenge is used once, by the same user and device, within 2 minutes. A passed login binds the
    /// device key to a new token, ends the device's earlier sessions, and answers with a policy for this
    /// request's nonce.
    /// </summary>
    Answer Login(JsonElement value, Signed signed)
    {
        VerifyDevice(value, signed);
        string username = Text(value, "username").Trim().ToLowerInvariant(), deviceId = Text(value, "deviceId"), challengeId = Text(value, "deviceChallengeId");
        if (!challenges.TryGetValue(challengeId, out var challenge) || !challenges.Remove(challengeId) ||
            challenge.Username != username || challenge.DeviceId != deviceId || challenge.Expires < DateTime.UtcNow)
            throw Refuse(401, "设备验证已过期，请重新登录。");
        var account = Accounts.FirstOrDefault(a => a.Username == username);
        if (account == null || account.Password != Text(value, "password")) throw Refuse(401, "账号或密码错误。");
        if (account.Disabled) throw Refuse(403, "账号已停用，请联系管理员。", "ACCOUNT_DISABLED");
        devices[deviceId] = Text(value, "publicKey");
        foreach (var old in Sessions.Where(s => s.UserId == account.UserId && s.DeviceId == deviceId)) old.Revoked = true;
        var session = new Session { Token = VaultKey.Random(32), UserId = account.UserId, DeviceId = deviceId, PublicKey = devices[deviceId] };
        Sessions.Add(session);
        return Json(new
        {
            learningSyncVersion = 1, userId = account.UserId, token = session.Token, name = account.Name,
            screenPolicy = Policy(account.UserId, deviceId, session.Token, signed.Nonce)
        });
    }
    /// <summary>Signed without a token: the key bound to the body's device at login must verify it.</summary>
    Answer Anomalies(JsonElement value, Signed signed)
    {
        if (!devices.TryGetValue(Text(value, "deviceId"), out var publicKey)) throw Refuse(401, "设备未登记。");
        Verify(publicKey, signed);
        return Accept(Incidents, value.GetProperty("incidents"), "id", 20);
    }
    /// <summary>Keeps each new item once and answers the ids of this batch as accepted.</summary>
    static Answer Accept(List<JsonElement> store, JsonElement items, string id, int limit)
    {
        if (items.GetArrayLength() > limit) throw Refuse(400, "批量过大。");
        var accepted = new List<string>();
        foreach (var item in items.EnumerateArray())
        {
            string key = Text(item, id);
            if (!store.Any(old => Text(old, id) == key)) store.Add(item.Clone());
            accepted.Add(key);
        }
        return Json(new { accepted });
    }
    /// <summary>The screen policy's payload (ReaderScreenPolicy.Accept), valid 30 s, signed with the server's own key.</summary>
    public JsonElement Policy(string userId, string deviceId, string token, string nonce)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1, origin = Origin, userId, credentialId = deviceId, session = VaultKey.Sha256(Encoding.UTF8.GetBytes(token)), nonce,
            issuedAt = now, expiresAt = now + 30000, allowCapture = false, allowRemote = false
        });
        return JsonSerializer.SerializeToElement(policyKey.Envelope(payload));
    }
    (Document Document, Course Course) Readable(string id, Account account)
    {
        foreach (var course in Courses)
            foreach (var document in course.Chapters.SelectMany(c => c.Documents))
                if (document.Id == id)
                    return account.Courses.Contains(course.Id) ? (document, course) : throw Refuse(403, "无权阅读该资料。");
        throw Refuse(404, "资料不存在。");
    }
    /// <summary>
    /// A PNG of the page at the requested width (256..6400, a multiple of 128) but never wider than the source,
    /// tagged so a repeat request with the same tag gets 304.
    /// </summary>
    static Answer Page(Document document, string number, Dictionary<string, string> query, string? cachedTag)
    {
        if (!int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int page) || page >= document.PageSizes.Count) throw Refuse(404, "页面不存在。");
        if (query.ContainsKey("v")) Current(document, query);
        var size = document.PageSizes[page];
        int width = size.Width;
        if (query.TryGetValue("width", out var requested))
        {
            if (!int.TryParse(requested, NumberStyles.None, CultureInfo.InvariantCulture, out int pixels) || pixels is < 256 or > 6400 || pixels % 128 != 0)
                throw Refuse(400, "页面宽度无效。");
            width = Math.Min(width, pixels);
        }
        string tag = "\"" + VaultKey.Sha256(Encoding.UTF8.GetBytes($"{document.Id}:{document.Version}:{page}:{width}")) + "\"";
        if (cachedTag == tag) return new(304, Array.Empty<byte>(), Tag: tag);
        return new(200, Picture(width, (int)Math.Round(width * (double)size.Height / size.Width), page + 1), "image/png", tag);
    }
    /// <summary>The version asked for (v) must be the document's current one.</summary>
    static void Current(Document document, Dictionary<string, string> query)
    {
        if (!query.TryGetValue("v", out var version) || version != document.Version.ToString(CultureInfo.InvariantCulture))
            throw Refuse(409, "资料版本已更新，请重新打开。");
    }
    /// <summary>A white PNG with as many dark bars as asked, so pictures of different pages or revisions differ.</summary>
    static byte[] Picture(int width, int height, int bars)
    {
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var ink = new SolidBrush(Color.FromArgb(64, 64, 64)))
        {
            graphics.Clear(Color.White);
            for (int line = 0; line < bars; line++)
                graphics.FillRectangle(ink, width / 10, height / 10 + line * height / 20, width * 8 / 10, Math.Max(1, height / 40));
        }
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
    Answer Download(string name)
    {
        string? file = updates == null || name.Length == 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.StartsWith(".", StringComparison.Ordinal)
            ? null : Path.Combine(updates, name);
        if (file == null || !File.Exists(file)) return Error(404, "文件不存在。");
        return new(200, File.ReadAllBytes(file), name.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream");
    }
    static Dictionary<string, string> Query(string route)
    {
        var query = new Dictionary<string, string>();
        int start = route.IndexOf('?');
        if (start >= 0)
            foreach (var pair in route.Substring(start + 1).Split('&'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                query[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
        return query;
    }
    static string Text(JsonElement value, string name) => value.GetProperty(name).GetString() ?? throw new FormatException(name);
    static Answer Json(object value) => new(200, JsonSerializer.SerializeToUtf8Bytes(value, json));
    static Answer Error(int status, string error, string? code = null)
        => new(status, JsonSerializer.SerializeToUtf8Bytes(code == null ? new { error } : (object)new { error, code }));
    static Refusal Refuse(int status, string error, string? code = null) => new(Error(status, error, code));
}
