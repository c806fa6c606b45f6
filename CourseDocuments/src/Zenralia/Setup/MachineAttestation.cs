/*
 * Checks for, and if needed provisions, an AIK certificate whose RSA key lives in the platform
 * crypto provider. Usable accepts a certificate only if it is current, carries the required key
 * usage, is held by that provider, chains to a root with a fixed SHA-256 hash, and its key
 * produces a claim that verifies against the certificate. Prepare returns early when Ready finds
 * such a certificate; otherwise it relaunches the executable elevated with the current user's SID.
 * Enroll requires administrator rights and serializes work with a global mutex. It creates or
 * opens the machine key, requests a certificate through certreq, grants the SID read access to the
 * key file and adds the certificate to the machine store. Both Prepare and Enroll return integer
 * codes, with 0 meaning success.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Zenralia.Setup;

internal static class MachineAttestation
{
    /// <summary>
    /// Machine-wide key name shared by OpenOrCreate, GrantRead and the certreq arguments.
    /// </summary>
    internal const string KeyName = "ZenraliaReader.AIK.Machine.v1.SHA256";
    internal const string Provider = "Microsoft Platform Crypto Provider";
    /// <summary>
    /// Uppercase hex, compared against the Convert.ToHexString output of the root's SHA-256, so the
    /// letters must stay uppercase.
    /// </summary>
    internal const string Root = "870C7A35CEAB3D59979F2C6A524042D404CB71518004350925FB2CED79A999DA";
    internal static bool Usable(X509Certificate2 certificate, Action<string>? diagnostic = null)
    {
        // Rejects, with no diagnostic, a certificate that lacks a private key, is not yet valid,
        // expires within 30 days, or lacks the required enhanced key usage OID; e.g. one expiring
        // in 10 days fails here.
        if (!certificate.HasPrivateKey || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow ||
            certificate.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(30) ||
            !certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(e =>
                e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == "2.23.133.8.3")))
        {
            return false;
        }
        try
        {
            using var rsa = certificate.GetRSAPrivateKey();
            // The private key must be a CNG RSA key of at least 2048 bits held by the platform
            // provider.
            if (rsa is not RSACng || ((RSACng)rsa).Key.Provider?.Provider != Provider || rsa.KeySize < 2048)
            {
                diagnostic?.Invoke("AIK_PROVIDER");
                return false;
            }
            // The first build uses default trust and its result is ignored; it only locates the
            // top of the chain so that element's hash can be checked.
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.Build(certificate);
            // A single element means no issuer was found locally, since downloads are disabled.
            if (chain.ChainElements.Count < 2)
            {
                diagnostic?.Invoke("AIK_CHAIN_MISSING");
                return false;
            }
            var root = chain.ChainElements[^1].Certificate;
            if (Convert.ToHexString(SHA256.HashData(root.RawData)) != Root)
            {
                diagnostic?.Invoke("AIK_ROOT_UNTRUSTED");
                return false;
            }
            // Rebuilds trusting only that pinned root, so the system trust stores play no part in
            // the verdict.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            bool valid = chain.Build(certificate);
            if (!valid)
            {
                // Joins every chain status flag into the code, e.g. AIK_CHAIN_NotTimeValid.
                diagnostic?.Invoke("AIK_CHAIN_" + string.Join("_", chain.ChainStatus.Select(s => s.Status.ToString())));
                return false;
            }
            // A throwaway key in the same provider is passed, with the certificate's key and 32
            // random bytes, to TpmClaim.Create; ValidSignature then checks the returned claim
            // against the certificate's public key.
            using var probe = ProbeKey();
            try
            {
                var claim = CourseDocuments.TpmClaim.Create(probe, ((RSACng)rsa).Key, RandomNumberGenerator.GetBytes(32));
                using var publicKey = certificate.GetRSAPublicKey();
                bool signatureValid = ValidSignature(claim, publicKey!);
                if (!signatureValid)
                {
                    diagnostic?.Invoke("AIK_SIGNATURE");
                }
                return signatureValid;
            }
            finally
            {
                // Deleted in finally so a failing claim leaves no stray probe key in the provider.
                probe.Delete();
            }
        }
        catch (Exception ex) when (ex is CryptographicException or ExternalException or PlatformNotSupportedException)
        {
            // Native failures become a diagnostic with the HResult as eight hex digits, e.g. -1
            // gives AIK_NATIVE_FFFFFFFF.
            diagnostic?.Invoke("AIK_NATIVE_" + ex.HResult.ToString("X8"));
            return false;
        }
    }
    /// <summary>
    /// Claim layout: a 24-byte header of six 32-bit fields read with BitConverter (magic, version
    /// 1, header size 24, then three lengths), followed by the public blob, signature and name in
    /// that order.
    /// </summary>
    internal static bool ValidSignature(byte[] claim, RSA rsa)
    {
        if (claim.Length < 24 || BitConverter.ToUInt32(claim, 0) != 0x4B415741 ||
            BitConverter.ToUInt32(claim, 4) != 1 || BitConverter.ToInt32(claim, 8) != 24)
        {
            return false;
        }
        int publicBlob = BitConverter.ToInt32(claim, 12);
        int signatureLength = BitConverter.ToInt32(claim, 16);
        int nameLength = BitConverter.ToInt32(claim, 20);
        // The signature must be exactly the key size in bytes (256 for 2048 bits), and the
        // sections must fill the claim exactly; 24L makes the sum 64-bit so large lengths cannot
        // wrap. E.g. blob 300, signature 256 and name 20 need a 600-byte claim.
        if (publicBlob < 1 || signatureLength != rsa.KeySize / 8 || nameLength < 1 ||
            24L + publicBlob + signatureLength + nameLength != claim.Length)
        {
            return false;
        }
        // Only the public blob is passed as signed data, checked as SHA-256 with PKCS#1 v1.5
        // padding.
        return rsa.VerifyData(claim.AsSpan(24, publicBlob), claim.AsSpan(24 + publicBlob, signatureLength),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    internal static bool Ready(Action<string>? diagnostic = null)
    {
        // Searches the user's personal store before the machine's; the first usable certificate
        // ends the search.
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                // A store that fails to open with CryptographicException is skipped rather than
                // ending the search.
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                foreach (var certificate in store.Certificates)
                {
                    // Each certificate is disposed after its check, including the one that returns
                    // true.
                    using (certificate) if (Usable(certificate, diagnostic)) return true;
                }
            }
            catch (CryptographicException)
            {
            }
        }
        return false;
    }
    internal static bool TpmAvailable()
    {
        try
        {
            // Creating and deleting a throwaway key is the test; any CryptographicException, such
            // as from a missing provider, gives false.
            using var probe = ProbeKey();
            probe.Delete();
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
    /// <summary>
    /// The GUID-suffixed name keeps concurrent probes apart; the key is a non-exportable P-256
    /// signing key in the platform provider.
    /// </summary>
    private static CngKey ProbeKey() => CngKey.Create(CngAlgorithm.ECDsaP256,
        "ZenraliaReader.SetupProbe." + Guid.NewGuid().ToString("N"), new()
        {
            Provider = new(Provider),
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
        });
    internal static async Task<int> Prepare(Action<string>? diagnostic = null, CancellationToken token = default)
    {
        // Stops before any work if already cancelled; the checks below run on the thread pool so
        // the caller's thread is not blocked.
        token.ThrowIfCancellationRequested();
        if (await Task.Run(() => Ready(diagnostic), token)) return 0;
        if (!await Task.Run(TpmAvailable, token)) return 10;
        string sid = WindowsIdentity.GetCurrent().User!.Value;
        try
        {
            // Relaunches this executable through the shell with the runas verb, which requests
            // elevation, passing --enroll-machine and the current user's SID.
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            };
            start.ArgumentList.Add("--enroll-machine");
            start.ArgumentList.Add(sid);
            using var child = Process.Start(start) ?? throw new IOException();
            await child.WaitForExitAsync(token);
            if (child.ExitCode != 0)
            {
                // The exit code is printed as unsigned hex, so negative codes read as eight
                // digits.
                diagnostic?.Invoke("AIK_ENROLL_EXIT_" + ((uint)child.ExitCode).ToString("X8"));
            }
            // Returns 0 only when the child exits with 0 and a usable certificate is now found;
            // exit 0 with none found gives 13, and any other exit code is passed through.
            return child.ExitCode == 0 && Ready(diagnostic) ? 0 : child.ExitCode == 0 ? 13 : child.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // That one native error from starting the process maps to 11; other Win32 errors
            // propagate.
            return 11;
        }
    }
    internal static void ValidateSid(string sid)
    {
        // Accepts only SIDs starting S-1-5-21 or S-1-12-1 followed by exactly four numeric parts;
        // the SecurityIdentifier constructor then parses the string and throws if it is malformed.
        if (!Regex.IsMatch(sid, @"^(S-1-5-21|S-1-12-1)-\d+-\d+-\d+-\d+$"))
        {
            throw new UnauthorizedAccessException();
        }
        _ = new SecurityIdentifier(sid);
    }
    internal static int Enroll(string sid)
    {
        ValidateSid(sid);
        // Needs an administrator token, since it writes a machine key, the machine store and a key
        // file ACL; otherwise it returns 14.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            return 14;
        }
        // The Global\ prefix makes the mutex visible across sessions, so only one provisioning
        // runs on the machine at a time.
        using var mutex = new Mutex(false, "Global\\ZenraliaReader.AIK.Provision.v1");
        bool locked = false;
        try
        {
            // Waits at most 5 seconds and returns 15 on timeout; an abandoned mutex is still owned
            // by this thread, so it counts as acquired.
            try { locked = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) return 15;
            using var key = OpenOrCreate();
            X509Certificate2? certificate = null;
            // A missing or unreadable certificate throws CryptographicException and is treated as
            // none.
            try { certificate = ReadCertificate(key); }
            catch (CryptographicException) { }
            try
            {
                if (certificate is null || !Usable(certificate))
                {
                    certificate?.Dispose();
                    certificate = null;
                    int requestResult = 12;
                    // Up to two certreq runs with a 1.5-second pause between; requestResult keeps
                    // the last exit code, e.g. failing twice with 5 returns 5.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        // Blocking here keeps the whole method on one thread, which ReleaseMutex
                        // needs because only the owning thread may release.
                        requestResult = Request().GetAwaiter().GetResult();
                        if (requestResult == 0) break;
                        if (attempt == 0) Thread.Sleep(1500);
                    }
                    if (requestResult != 0) return requestResult;
                    // Reread from the key after a successful request; if it is still not usable,
                    // the result is 13.
                    certificate = ReadCertificate(key);
                    using var chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
                    chain.Build(certificate);
                    if (!Usable(certificate)) return 13;
                }
                // An existing usable certificate also goes through the grant and the store add, so
                // repeated runs reapply both.
                GrantRead(key, sid);
                using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                return 0;
            }
            finally
            {
                certificate?.Dispose();
            }
        }
        catch (CryptographicException ex)
        {
            // Crypto failures return their HResult, falling back to 13 when it is zero.
            return ex.HResult != 0 ? ex.HResult : 13;
        }
        finally
        {
            // Released only when acquired, since releasing an unowned mutex throws.
            if (locked) mutex.ReleaseMutex();
        }
    }
    private static CngKey OpenOrCreate()
    {
        var provider = new CngProvider(Provider);
        // Opens the machine key when it already exists, so reruns reuse one key and any
        // certificate already attached to it.
        if (CngKey.Exists(KeyName, provider, CngKeyOpenOptions.MachineKey))
        {
            return CngKey.Open(KeyName, provider, CngKeyOpenOptions.MachineKey);
        }
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None,
        };
        // Property values are 4-byte integers from BitConverter; Length sets a 2048-bit key, and
        // the other two are provider-specific settings.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        parameters.Parameters.Add(new CngProperty(
            "PCP_KEY_USAGE_POLICY", BitConverter.GetBytes(8), CngPropertyOptions.None));
        parameters.Parameters.Add(new CngProperty(
            "PCP_RSA_SCHEME_HASH_ALG", BitConverter.GetBytes(11), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters);
    }
    private static X509Certificate2 ReadCertificate(CngKey key)
    {
        // The public certificate comes from the key's SmartCardKeyCertificate property and is
        // paired with the key; the temporary certificate and RSACng are disposed after
        // CopyWithPrivateKey returns the combined certificate.
        using var publicCertificate = new X509Certificate2(key.GetProperty("SmartCardKeyCertificate", CngPropertyOptions.None).GetValue());
        using var rsa = new RSACng(key);
        return publicCertificate.CopyWithPrivateKey(rsa);
    }
    private static async Task<int> Request()
    {
        // Runs certreq from the System folder by full path without the shell, enrolling the key
        // named KeyName for the machine.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System), "certreq.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string argument in new[] { "-enrollaik", "-q", "-machine", "-config", "", KeyName })
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start) ?? throw new IOException();
        // Both pipes are drained to Stream.Null so a full pipe buffer cannot stall certreq.
        var stdout = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        // After two minutes the process is killed and 12 is returned.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
            await Task.WhenAll(stdout, stderr);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(); } catch { }
            return 12;
        }
    }
    internal static void GrantRead(CngKey key, string sid)
    {
        ValidateSid(sid);
        // Refuses any key other than the machine-level KeyName key in the platform provider.
        if (key.KeyName != KeyName || key.Provider?.Provider != Provider || !key.IsMachineKey)
        {
            throw new UnauthorizedAccessException();
        }
        // UniqueName is treated as the key file path; it must lie under Microsoft\Crypto\PCPKSP in
        // the common application data folder and be named as 40 hex digits plus .PCPKEY.
        string path = Path.GetFullPath(key.UniqueName!);
        string root = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Crypto", "PCPKSP");
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(path), @"^[a-fA-F0-9]{40}\.PCPKEY$"))
        {
            throw new UnauthorizedAccessException();
        }
        // Walks from the file up to the drive root, skipping parts that do not exist, and throws
        // on any reparse point so a link cannot redirect the ACL change.
        for (string? probe = path; probe != null; probe = Path.GetDirectoryName(probe))
        {
            if (!File.Exists(probe) && !Directory.Exists(probe))
            {
                continue;
            }
            if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("设备保护密钥路径包含链接。");
            }
        }
        var info = new FileInfo(path);
        var security = info.GetAccessControl();
        // Adds one Allow Read entry for the SID to the file's existing ACL, leaving the other
        // entries in place.
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
            FileSystemRights.Read, AccessControlType.Allow));
        info.SetAccessControl(security);
    }
}
