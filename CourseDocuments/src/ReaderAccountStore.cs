/*
 * Keeps saved reader logins (server origin, username, optional password and last-used time) in a
 * per-user file encrypted with DPAPI under the CurrentUser scope. The constructor loads and
 * decrypts the list once; a file that can't be read leaves the list empty and sets Notice.
 * Remember, ForgetPassword and Remove each build a new list and hand it to Save, which writes an
 * encrypted temporary file, moves it over the real one and only then swaps the in-memory list.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CourseDocuments;

internal sealed record SavedReaderAccount(
    string Id,
    string Server,
    string Username,
    string? Password,
    DateTimeOffset LastUsed);

internal sealed class ReaderAccountStore
{
    private readonly string file;
    private List<SavedReaderAccount> accounts = [];

    public string Notice { get; private set; } = "";

    public ReaderAccountStore(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader");
        file = Path.Combine(directory, "accounts.dat");
        if (!File.Exists(file)) return;
        byte[]? plain = null;
        try
        {
            // The finally block clears the decrypted JSON bytes even when deserializing fails.
            plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            accounts = JsonSerializer.Deserialize<List<SavedReaderAccount>>(plain) ?? [];
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            Notice = "本机账号记录无法读取，请重新输入账号和密码。";
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    public static string NormalizeServer(string address)
    {
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out Uri? uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
        {
            throw new Exception("服务地址无效。");
        }
        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    public IEnumerable<SavedReaderAccount> Accounts => accounts.OrderByDescending(a => a.LastUsed);
    public SavedReaderAccount? Find(string id) => accounts.FirstOrDefault(a => a.Id == id);

    public SavedReaderAccount? Match(string server, string username)
    {
        string origin = NormalizeServer(server);
        // The server must match exactly after normalizing, while the username compares without
        // regard to case.
        return accounts.FirstOrDefault(a => a.Server == origin
            && a.Username.Equals(username.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public void Remember(string server, string username, string password, bool rememberPassword)
    {
        string origin = NormalizeServer(server);
        username = username.Trim();
        if (username.Length is < 1 or > 128 || password.Length > 128)
            throw new Exception("账号或密码长度无效。");
        // Reusing the existing Id makes the new entry replace the old one when the list is
        // rebuilt, refreshing LastUsed instead of adding a duplicate.
        SavedReaderAccount? existing = Match(origin, username);
        var entry = new SavedReaderAccount(existing?.Id ?? Guid.NewGuid().ToString("N"),
            origin, username, rememberPassword ? password : null, DateTimeOffset.UtcNow);
        Save([.. accounts.Where(a => a.Id != entry.Id), entry]);
    }

    public void ForgetPassword(string id)
    {
        // An unknown id returns without rewriting the file.
        if (Find(id) is null) return;
        Save([.. accounts.Select(a => a.Id == id ? a with { Password = null } : a)]);
    }

    public void Remove(string id) => Save([.. accounts.Where(a => a.Id != id)]);

    private void Save(List<SavedReaderAccount> next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(next);
        try
        {
            File.WriteAllBytes(temporary, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            // The in-memory list changes only after the encrypted write and the overwriting move
            // both succeed, and a successful save clears any load notice.
            File.Move(temporary, file, true);
            accounts = next;
            Notice = "";
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            // After a successful move the temporary path no longer exists, so this only removes a
            // partial write.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
