/*
 * Keeps a per-user, DPAPI-encrypted queue of reader anomaly records on disk and uploads them to a
 * service in signed batches. Record appends one entry after size, duplicate, age and capacity
 * checks. Flush later takes up to 20 entries for one origin, signs a canonical request string with
 * the device key, posts them, and removes only the ids the server acknowledges. Progress and
 * failures are written to a small status.json beside the queue. Read and Save are only called
 * while gate is held and a Lease is open, so read-modify-write cycles never interleave across
 * threads or processes.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CourseDocuments;

internal sealed class ReaderAnomalyJournal
{
    /// <summary>
    /// gate serializes threads in this process and the lock file from Lease serializes processes.
    /// uploading lets only one Flush run at a time on this instance.
    /// </summary>
    private readonly string directory, file; private readonly object gate = new(); private readonly SemaphoreSlim uploading = new(1, 1);
    /// <summary>
    /// Maps a deduplication key to the TickCount64 of its last successful recording, so identical
    /// reports within 30 seconds are dropped.
    /// </summary>
    private readonly Dictionary<string, long> recent = new();
    public ReaderAnomalyJournal(string? directory = null) { this.directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader", "anomalies"); file = Path.Combine(this.directory, "pending.dat"); }
    /// <summary>
    /// Uses the lock file, opened with FileShare.None, as a cross-process mutex and retries every
    /// 10 ms on IOException. After 21 attempts (about 200 ms of waiting) the exception reaches the
    /// caller. Disposing the stream releases the lock.
    /// </summary>
    private FileStream Lease()
    {
        Directory.CreateDirectory(directory);
        for (int attempt = 0; ; attempt++)
        {
            try { return new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 20) { Thread.Sleep(10); }
        }
    }
    /// <summary>
    /// A missing queue reads as empty. A literal JSON null throws. The plaintext buffer is zeroed
    /// whether or not parsing succeeds.
    /// </summary>
    private List<ReaderAnomaly> Read()
    {
        if (!File.Exists(file)) return [];
        byte[]? payload = null;
        try
        {
            payload = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<ReaderAnomaly>>(payload) ?? throw new IOException("Invalid anomaly journal");
        }
        finally { if (payload != null) CryptographicOperations.ZeroMemory(payload); }
    }
    /// <summary>
    /// Writes a uniquely named temp file, then moves it over the queue, so an interrupted write
    /// leaves the old queue intact. The finally removes a leftover temp file and wipes the
    /// plaintext.
    /// </summary>
    private void Save(List<ReaderAnomaly> items)
    {
        byte[]? payload = null; var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { payload = JsonSerializer.SerializeToUtf8Bytes(items); File.WriteAllBytes(temp, ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser)); File.Move(temp, file, true); }
        finally { if (payload != null) CryptographicOperations.ZeroMemory(payload); if (File.Exists(temp)) File.Delete(temp); }
    }
    public int Count { get { lock (gate) { using var lease = Lease(); return Read().Count; } } }
    public void Record(string type, string code, string? message, string outcome, string origin, string ticket = "", JsonElement? policy = null, string? relatedId = null, string? responseMessage = null, JsonElement? evidence = null, string? diagnosticCode = null)
    {
        // Record never throws. Any failure, such as a lock timeout or an unreadable journal,
        // becomes a local-save-failed status, and a failure to write that status is ignored too.
        try { lock (gate) {
            // Evidence larger than 8192 UTF-8 bytes drops the whole record, not just the evidence,
            // and no status is written.
            if (evidence is { } value && Encoding.UTF8.GetByteCount(value.GetRawText()) > 8192) return;
            var key = origin + "\n" + ticket + "\n" + type + "\n" + code + "\n" + outcome + "\n" + message + "\n" + responseMessage + "\n" + evidence?.GetRawText() + "\n" + diagnosticCode;
            // Checked before taking the lease, so duplicates cost no disk I/O. For example, a
            // repeat 12,000 ms later is skipped, while one 31,000 ms later is recorded.
            if (recent.TryGetValue(key, out var ticks) && Environment.TickCount64 - ticks < 30000) return;
            using var lease = Lease(); var items = Read(); var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // 2592000000 ms is 30 days, so older entries are pruned on every write. Entries with a
            // negative occurredAt are kept.
            items.RemoveAll(i => i.occurredAt >= 0 && i.occurredAt < now - 2592000000L);
            // At 1000 entries the new record is discarded and nothing is saved, so the pruning
            // above is not persisted either.
            if (items.Count >= 1000) { Status("queue-full", items.Count); return; }
            // Messages are cut to 800 characters. Clone makes policy and evidence independent of
            // the JsonDocument they came from.
            items.Add(new(Guid.NewGuid().ToString(), type, code, message is { Length: > 800 } ? message[..800] : message, outcome, now, ReaderBuildInfo.Version, Environment.MachineName, origin, ticket, policy?.Clone(), relatedId, responseMessage, evidence?.Clone(), diagnosticCode));
            // The key is stored only after Save succeeds, so a failed save does not suppress a
            // retry. The map is wiped once it reaches 2000 keys.
            Save(items); if (recent.Count >= 2000) recent.Clear(); recent[key] = Environment.TickCount64; Status("pending", items.Count);
        } }
        catch { try { Status("local-save-failed", null); } catch { } }
    }
    /// <summary>
    /// Overwrites status.json on each call and can throw, which is why callers wrap it.
    /// </summary>
    private void Status(string status, int? pending, string? reason = null) { Directory.CreateDirectory(directory); File.WriteAllText(Path.Combine(directory, "status.json"), JsonSerializer.Serialize(new { status, pending, reason, at = DateTimeOffset.UtcNow })); }
    public async Task Flush(DeviceIdentity device, string origin)
    {
        // WaitAsync(0) makes a concurrent Flush return at once instead of waiting. failure tracks
        // the stage reached, and the final catch reports it.
        if (!await uploading.WaitAsync(0)) return; var failure = "local-journal-unreadable";
        try
        {
            byte[] body;
            ReaderAnomaly[] batch;
            lock (gate)
            {
                using var _ = Lease();
                // Takes a snapshot under the locks and releases them before the network call, so
                // Record is not blocked during an upload.
                batch = [.. Read().Where(i => i.origin == origin).Take(20)];
            }
            if (batch.Length == 0) return;
            body = JsonSerializer.SerializeToUtf8Bytes(new { deviceId = device.Id, incidents = batch });
            var path = "/api/reader/anomalies"; var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var hash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
            // Joins method, path, body hash, time, nonce, protocol marker, version and release
            // with newlines. Every field except the hash is also sent as a header, and the hash
            // can be recomputed from the body.
            var canonical = "POST\n" + path + "\n" + hash + "\n" + time + "\n" + nonce + "\nv2\n" + ReaderBuildInfo.Version + "\n" + ReaderBuildInfo.Release;
            // Redirects are disabled and cookies are not used. The 8-second timeout surfaces as an
            // OperationCanceledException, which is reported as upload-timeout.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(8) };
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(origin), path)) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Headers.Add("X-Vault-Time", time); request.Headers.Add("X-Vault-Nonce", nonce); request.Headers.Add("X-Vault-Protocol", "2");
            request.Headers.Add("X-Vault-Version", ReaderBuildInfo.Version); request.Headers.Add("X-Vault-Release", ReaderBuildInfo.Release);
            // The signature uses the fixed-length r‖s format, not DER.
            request.Headers.Add("X-Vault-Signature", Convert.ToBase64String(device.Key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
            failure = "network-unavailable";
            using var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                int status = (int)response.StatusCode;
                // The batch stays queued. For example, 503 maps to server-unavailable, 429 to
                // upload-rate-limited, and 404 to http-rejected.
                Status("waiting-for-upload", batch.Length, status is 401 or 403 ? "device-or-signature-rejected" : status == 429 ? "upload-rate-limited" : status == 400 ? "batch-rejected" : status >= 500 ? "server-unavailable" : "http-rejected");
                return;
            }
            failure = "invalid-acknowledgement";
            var acknowledgement = await response.Content.ReadAsByteArrayAsync();
            if (acknowledgement.Length > 16 * 1024) throw new IOException("Invalid incident acknowledgement");
            using var document = JsonDocument.Parse(acknowledgement);
            var accepted = document.RootElement.GetProperty("accepted").EnumerateArray().Select(x => x.GetString()).ToHashSet();
            // An acknowledged id outside this batch rejects the whole acknowledgement, and nothing
            // is removed.
            if (accepted.Any(id => !batch.Any(b => b.id == id))) throw new IOException("Invalid incident acknowledgement");
            lock (gate)
            {
                using var _ = Lease();
                var items = Read();
                // The queue is re-read because Record may have added entries during the upload.
                // Unacknowledged ids stay for the next Flush, and uploaded is reported only when
                // the queue is fully empty, including other origins.
                items.RemoveAll(i => i.origin == origin && batch.Any(b => b.id == i.id) && accepted.Contains(i.id));
                Save(items);
                Status(items.Count == 0 ? "uploaded" : "pending", items.Count);
            }
        }
        catch (OperationCanceledException) { try { Status("waiting-for-upload", null, "upload-timeout"); } catch { } }
        catch { try { Status("waiting-for-upload", null, failure); } catch { } }
        finally { uploading.Release(); }
    }

    public static readonly ReaderAnomalyJournal Startup = new();

    /// <summary>
    /// Records the failure, then starts an upload without awaiting it.
    /// </summary>
    public static void StartupFailure(string type, string code, string message, string outcome, string? diagnosticCode = null)
    {
        Startup.Record(type, code, message, outcome, "https://reader-service.example", diagnosticCode: diagnosticCode);
        _ = FlushStartup();
    }
    /// <summary>
    /// Without a device-v2.dat, entries stay queued. Every error is swallowed.
    /// </summary>
    public static async Task FlushStartup()
    {
        try
        {
            var devicePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader", "device-v2.dat");
            if (!File.Exists(devicePath)) return;
            using var device = new DeviceIdentity();
            await Startup.Flush(device, "https://reader-service.example");
        }
        catch { }
    }
    /// <summary>
    /// Any code not listed falls to INTEGRITY_MANIFEST.
    /// </summary>
    public static string HardeningType(string code) => code switch
    {
        "H04" => "RUNTIME_CONFIGURATION",
        "H05" => "DEBUGGER",
        "H06" or "H07" => "EXECUTABLE_INTEGRITY",
        "H08" => "UNEXPECTED_ASSEMBLY",
        "H09" => "UNTRUSTED_MODULE",
        _ => "INTEGRITY_MANIFEST"
    };
}
