/*
 * Keeps recently rendered pages in memory, each one encrypted with AES-GCM under a random
 * per-instance key and bound to its route and owner. Put evicts the oldest entries to stay within
 * a page count and a byte budget. Tag reports an entry's tag and drops entries that are expired or
 * belong to another owner. Read checks that tag again before decrypting. One lock guards the
 * dictionary, and Read can call Tag while holding it because C# locks are re-entrant.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CourseDocuments;

internal sealed class ReaderPageBuffer
{
    private sealed record Item(string Owner, string Tag, byte[] Nonce, byte[] Cipher, byte[] Mac, long At);
    private const int MaxBytes = 16 * 1024 * 1024;
    private const int MaxPages = 20;
    /// <summary>
    /// Measured in clock units, so with the default millisecond tick clock an entry lives for 30
    /// seconds after Put.
    /// </summary>
    private const long Lifetime = 30_000;
    private readonly Dictionary<string, Item> items = [];
    private readonly Func<long> clock;
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    private readonly object gate = new();
    public ReaderPageBuffer(Func<long>? clock = null) => this.clock = clock ?? (() => Environment.TickCount64);
    private void Remove(string route)
    {
        if (!items.Remove(route, out var old)) return;
        CryptographicOperations.ZeroMemory(old.Cipher);
        CryptographicOperations.ZeroMemory(old.Mac);
    }
    public string? Tag(string route, string owner)
    {
        lock (gate)
        {
            if (!items.TryGetValue(route, out var item)) return null;
            // A lookup by another owner, or one made after expiry, deletes the entry, so a later
            // call by the right owner also gets null.
            if (item.Owner != owner || clock() - item.At > Lifetime)
            {
                Remove(route);
                return null;
            }
            return item.Tag;
        }
    }
    public void Put(string route, string owner, string tag, byte[] plain)
    {
        // Pages that are too large and tags that are not a quoted string of 64 lowercase hex
        // digits are dropped without any error.
        if (plain.Length > MaxBytes || !Regex.IsMatch(tag, "^\"[a-f0-9]{64}\"$")) return;
        lock (gate)
        {
            Remove(route);
            // Evicts the oldest entries first; for example, with 20 pages already stored, one is
            // removed before the new page is added.
            while (items.Count >= MaxPages || items.Values.Sum(i => i.Cipher.Length) + plain.Length > MaxBytes)
            {
                if (items.Count == 0) return;
                Remove(items.MinBy(p => p.Value.At).Key);
            }
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[plain.Length];
            var mac = new byte[16];
            using var aes = new AesGcm(key, 16);
            // Route plus owner is the associated data, so decrypting under any other route and
            // owner pair fails the tag check.
            aes.Encrypt(nonce, plain, cipher, mac, Encoding.UTF8.GetBytes(route + owner));
            items[route] = new(owner, tag, nonce, cipher, mac, clock());
        }
    }
    public byte[] Read(string route, string owner, string tag)
    {
        lock (gate)
        {
            if (Tag(route, owner) != tag || !items.TryGetValue(route, out var item))
                throw new PageBufferExpiredException();
            var output = new byte[item.Cipher.Length];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(item.Nonce, item.Cipher, item.Mac, output, Encoding.UTF8.GetBytes(route + owner));
            return output;
        }
    }
    public void Clear()
    {
        lock (gate)
        {
            foreach (var route in items.Keys.ToArray()) Remove(route);
            RandomNumberGenerator.Fill(key);
        }
    }
}
