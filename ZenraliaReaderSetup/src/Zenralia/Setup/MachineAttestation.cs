using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Zenralia.Setup;

internal static class MachineAttestation
{
    internal const string KeyName = "ZenraliaReader.AIK.Machine.v1.SHA256";
    internal const string Provider = "Microsoft Platform Crypto Provider";
    internal const string Root = "870C7A35CEAB3D59979F2C6A524042D404CB71518004350925FB2CED79A999DA";
    internal static bool Usable(X509Certificate2 certificate, Action<string>? diagnostic = null)
    {
        if (!certificate.HasPrivateKey ||
            certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow ||
            certificate.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(30) ||
            !certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(e =>
                e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == "2.23.133.8.3"))) return false;
        try
        {
            using var key = certificate.GetRSAPrivateKey();
            if (key is not RSACng cng ||
                cng.Key.Provider?.Provider != Provider ||
                key.KeySize < 2048)
            {
                diagnostic?.Invoke("AIK_PROVIDER");
                return false;
            }
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.Build(certificate);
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
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            if (!chain.Build(certificate))
            {
                diagnostic?.Invoke("AIK_CHAIN_" + string.Join("_", chain.ChainStatus.Select(s => s.Status)));
                return false;
            }
            using var probe = ProbeKey();
            try
            {
                var claim = CourseDocuments.TpmClaim.Create(
                    probe, cng.Key, RandomNumberGenerator.GetBytes(32));
                using var rsa = certificate.GetRSAPublicKey();
                var ok = ValidSignature(claim, rsa);
                if (!ok) diagnostic?.Invoke("AIK_SIGNATURE");
                return ok;
            }
            finally { probe.Delete(); }
        }
        catch (Exception exception) when (
            exception is CryptographicException or ExternalException or PlatformNotSupportedException)
        {
            diagnostic?.Invoke("AIK_NATIVE_" + exception.HResult.ToString("X8"));
            return false;
        }
    }
    internal static bool ValidSignature(byte[] claim, RSA rsa)
    {
        if (claim.Length < 24 || BitConverter.ToUInt32(claim, 0) != 0x4b41_5741 ||
            BitConverter.ToUInt32(claim, 4) != 1 || BitConverter.ToInt32(claim, 8) != 24)
            return false;
        var hash = BitConverter.ToInt32(claim, 12);
        var signature = BitConverter.ToInt32(claim, 16);
        var proof = BitConverter.ToInt32(claim, 20);
        if (hash < 1 || signature != rsa.KeySize / 8 || proof < 1 ||
            24L + hash + signature + proof != claim.Length) return false;
        return rsa.VerifyData(claim.AsSpan(24, hash), claim.AsSpan(24 + hash, signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    internal static bool Ready(Action<string>? diagnostic = null)
    {
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                    using (cert)
                        if (Usable(cert, diagnostic)) return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }
    internal static bool TpmAvailable()
    {
        try { using var key = ProbeKey(); key.Delete(); return true; }
        catch (CryptographicException) { return false; }
    }
    private static CngKey ProbeKey() => CngKey.Create(CngAlgorithm.ECDsaP256,
        "ZenraliaReader.SetupProbe." + Guid.NewGuid().ToString("N"), new CngKeyCreationParameters
        {
            Provider = new CngProvider(Provider),
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        });

    internal static async Task<int> Prepare(Action<string>? diagnostic = null,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (await Task.Run(() => Ready(diagnostic), token)) return 0;
        if (!await Task.Run(TpmAvailable, token)) return 10;
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true, Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            start.ArgumentList.Add("--enroll-machine");
            start.ArgumentList.Add(sid);
            using var child = Process.Start(start) ?? throw new IOException();
            await child.WaitForExitAsync(token);
            if (child.ExitCode != 0)
                diagnostic?.Invoke($"AIK_ENROLL_EXIT_{child.ExitCode:X8}");
            return child.ExitCode == 0 && Ready(diagnostic) ? 0 :
                   (child.ExitCode == 0 ? 13 : child.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return 11;
        }
    }
    internal static void ValidateSid(string sid)
    {
        if (!Regex.IsMatch(sid, @"^(S-1-5-21|S-1-12-1)-\d+-\d+-\d+-\d+$"))
            throw new UnauthorizedAccessException();
        _ = new SecurityIdentifier(sid);
    }

    internal static int Enroll(string sid)
    {
        ValidateSid(sid);
        if (!new WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator)) return 14;
        using var mutex = new Mutex(false, @"Global\ZenraliaReader.AIK.Provision.v1");
        var hasLock = false;
        try
        {
            try { hasLock = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { hasLock = true; }
            if (!hasLock) return 15;
            using var key = OpenOrCreate();
            X509Certificate2? cert = null;
            try { cert = ReadCertificate(key); } catch (CryptographicException) { }
            try
            {
                if (cert == null || !Usable(cert))
                {
                    cert?.Dispose();
                    cert = null;
                    var code = 12;
                    for (var attempt = 0; attempt < 2; ++attempt)
                    {
                        code = Request().GetAwaiter().GetResult();
                        if (code == 0) break;
                        if (attempt == 0) Thread.Sleep(1500);
                    }
                    if (code != 0) return code;
                    cert = ReadCertificate(key);
                    using var chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
                    chain.Build(cert);
                    if (!Usable(cert)) return 13;
                }
                GrantRead(key, sid);
                using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                return 0;
            }
            finally { cert?.Dispose(); }
        }
        catch (CryptographicException ex) { return ex.HResult != 0 ? ex.HResult : 13; }
        finally { if (hasLock) mutex.ReleaseMutex(); }
    }
    private static CngKey OpenOrCreate()
    {
        var provider = new CngProvider(Provider);
        if (CngKey.Exists(KeyName, provider, CngKeyOpenOptions.MachineKey))
            return CngKey.Open(KeyName, provider, CngKeyOpenOptions.MachineKey);
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None
        };
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048),
            CngPropertyOptions.None));
        parameters.Parameters.Add(new CngProperty("PCP_KEY_USAGE_POLICY",
            BitConverter.GetBytes(0x00000008), CngPropertyOptions.None));
        parameters.Parameters.Add(new CngProperty("PCP_RSA_SCHEME_HASH_ALG",
            BitConverter.GetBytes(0x0000000B), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters);
    }
    private static X509Certificate2 ReadCertificate(CngKey key)
    {
        using var publicCertificate = new X509Certificate2(key.GetProperty(
            "SmartCardKeyCertificate", CngPropertyOptions.None).GetValue());
        using var rsa = new RSACng(key);
        return publicCertificate.CopyWithPrivateKey(rsa);
    }
    private static async Task<int> Request()
    {
        var path = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System), "certreq.exe");
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in new[] { "-enrollaik", "-q", "-machine", "-config", "", KeyName })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException();
        var stdout = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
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
        if (key.KeyName != KeyName || key.Provider?.Provider != Provider ||
            !key.IsMachineKey) throw new UnauthorizedAccessException();
        var file = Path.GetFullPath(key.UniqueName);
        var root = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Crypto", "PCPKSP");
        if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(file), @"^[a-fA-F0-9]{40}\.PCPKEY$"))
            throw new UnauthorizedAccessException();
        for (var item = file; item != null; item = Path.GetDirectoryName(item))
        {
            if ((File.Exists(item) || Directory.Exists(item)) &&
                (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("设备保护密钥路径包含链接。");
        }
        var info = new FileInfo(file);
        var acl = info.GetAccessControl();
        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new SecurityIdentifier(sid), System.Security.AccessControl.FileSystemRights.Read,
            System.Security.AccessControl.AccessControlType.Allow));
        info.SetAccessControl(acl);
    }
}
