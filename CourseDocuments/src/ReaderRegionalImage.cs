/*
 * Fetches an encrypted page image described by a small JSON descriptor. It first checks that the
 * descriptor is for this resource and session, is unexpired, is within size bounds and points at
 * an expected HTTPS host and path. The ciphertext comes from an injected fetcher or from a shared
 * client that follows no redirects, sends no cookies and times out after five seconds. It is read
 * to exactly the declared size, hashed, decrypted with AES-GCM and hashed again. The key, the
 * ciphertext and any failed plaintext are zeroed before the method returns.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;

internal static class ReaderRegionalImage
{
    private static readonly HttpClient edge = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
    }) { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Descriptors are JSON, so a leading '{' tells them apart from other payloads.
    /// </summary>
    public static bool IsDescriptor(byte[] value) => value.Length > 0 && value[0] == '{';
    public static async Task<byte[]> Download(
        byte[] value, string resource, string token, CancellationToken cancel,
        Func<Uri, CancellationToken, Task<byte[]>>? fetcher = null, Action<long, long>? timing = null)
    {
        var watch = Stopwatch.StartNew();
        using var document = JsonDocument.Parse(value);
        var descriptor = document.RootElement;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var expiry = descriptor.GetProperty("expiresAt").GetInt64();
        var uri = new Uri(descriptor.GetProperty("url").GetString()!);
        var length = descriptor.GetProperty("size").GetInt32();
        var plainLength = descriptor.GetProperty("plainSize").GetInt32();
        // An unprefixed lowercase-hex SHA-256 of UTF-8("Bearer " + token), which
        // binds a descriptor to this exact login session.
        var binding = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("Bearer " + token))).ToLowerInvariant();
        // Expiry must fall at most 35 seconds ahead. The size includes a 16-byte GCM tag after the
        // plaintext, so a size of 1040 means 1024 plain bytes. Any missing property makes
        // GetProperty throw.
        if (descriptor.GetProperty("edgeImage").GetInt32() != 1 ||
            descriptor.GetProperty("resource").GetString() != resource ||
            descriptor.GetProperty("sessionBinding").GetString() != binding ||
            expiry <= now || expiry > now + 35000 ||
            length < 17 || length > 33554432 + 16 || plainLength != length - 16 ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 ||
            uri.UserInfo != "" || uri.Fragment != "" || !Regex.IsMatch(
                uri.Host, "\\Ayuezao-course-[a-z0-9-]*[0-9]{5,20}\\." +
                "cos\\.accelerate\\.myqcloud\\.com\\z") ||
            !Regex.IsMatch(uri.AbsolutePath, "\\A/zenralia-course-v1/[a-f0-9]{48}\\.bin\\z"))
            throw new IOException("加速资源验证失败");

        var key = Convert.FromBase64String(descriptor.GetProperty("key").GetString()!);
        var nonce = Convert.FromBase64String(descriptor.GetProperty("nonce").GetString()!);
        var aad = Convert.FromBase64String(descriptor.GetProperty("aad").GetString()!);
        byte[]? cipher = null, plain = null;
        try
        {
            // A 32-byte key selects AES-256, and 12 bytes is AES-GCM's standard nonce size.
            if (key.Length != 32 || nonce.Length != 12 || aad.Length != 64)
                throw new IOException("加速密钥验证失败");
            if (fetcher is not null) cipher = await fetcher(uri, cancel);
            else
            {
                using var response = await edge.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel);
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength is {} contentLength && contentLength != length)
                    throw new IOException("加速资源长度不符");
                using var stream = await response.Content.ReadAsStreamAsync(cancel);
                cipher = new byte[length];
                await stream.ReadExactlyAsync(cipher, cancel);
                // One more read must reach the end of the stream, so a body longer than the
                // declared size is rejected rather than truncated.
                var overflow = new byte[1];
                if (await stream.ReadAsync(overflow, cancel) != 0) throw new IOException("加速资源过大");
            }
            // Expiry is checked again after the download, because fetching can outlast it.
            if (cipher.Length != length || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= expiry ||
                Convert.ToHexString(SHA256.HashData(cipher)).ToLowerInvariant() != descriptor.GetProperty("sha256").GetString())
                throw new IOException("加速资源完整性校验失败");
            var downloadMs = watch.ElapsedMilliseconds;
            plain = new byte[plainLength];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(nonce, cipher.AsSpan(0, plainLength), cipher.AsSpan(plainLength, 16), plain, aad);
            if (Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant() != descriptor.GetProperty("plainSha256").GetString())
                throw new IOException("解密资源完整性校验失败");
            // Reports the download time and the decryption time separately, in milliseconds.
            timing?.Invoke(downloadMs, watch.ElapsedMilliseconds - downloadMs);
            var result = plain;
            // Clearing plain hands the buffer to the caller, so the finally block does not wipe
            // it.
            plain = null;
            return result;
        }
        finally
        {
            // The ciphertext is wiped even when it came from the fetcher.
            CryptographicOperations.ZeroMemory(key);
            if (cipher is not null) CryptographicOperations.ZeroMemory(cipher);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }
}
