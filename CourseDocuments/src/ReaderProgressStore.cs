/*
 * Keeps the highest reading percent for each account, document and version. The values live in a
 * JSON file protected with DPAPI for the current user, which is loaded once and rewritten in full
 * on every increase.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CourseDocuments;

/// <summary>
/// Stores only local best progress.
/// </summary>
internal sealed class ReaderProgressStore
{
    private readonly string file;
    private readonly Dictionary<string, int> values;
    public ReaderProgressStore(string? directory = null)
    {
        directory ??= ReaderProfile.Directory;
        Directory.CreateDirectory(directory);
        file = Path.Combine(directory, "reading-progress.dat");
        try
        {
            // An unreadable file starts an empty map, and the next Record overwrites that file.
            values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, int>>(
                    ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException)
        {
            // A damaged per-user counter must never prevent course reading.
            values = [];
        }
    }
    /// <summary>
    /// Hashing keeps the raw account and document ids out of the file.
    /// </summary>
    private string Key(string account, string id, int version)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{account}\n{id}\n{version}")));
    public int Get(string account, string id, int version) => Math.Clamp(values.GetValueOrDefault(Key(account, id, version)), 0, 100);
    public void Record(string account, string id, int version, int percent)
    {
        var key = Key(account, id, version);
        percent = Math.Clamp(percent, 0, 100);
        // Only increases are written, so stored values run from 1 to 100 and a missing key reads
        // as 0.
        if (percent <= values.GetValueOrDefault(key)) return;
        var old = values.GetValueOrDefault(key);
        values[key] = percent;
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(values), null, DataProtectionScope.CurrentUser);
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writes a temp file and then moves it over the target; on failure the in-memory value is
        // rolled back and the temp file is deleted.
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, file, true); }
        catch { if (old == 0) values.Remove(key); else values[key] = old; throw; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
