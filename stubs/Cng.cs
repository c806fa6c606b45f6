// net48 stand-in, for Mono, of Windows CNG key storage and the ECDSA that Mono lacks (its CngKey,
// ECDsaCng, ECDsa.Create and RSACng throw NotImplementedException): CngKey, ECDsa.Create, ECDsaCng and
// RSACng as far as the programs call them, with BouncyCastle doing the mathematics. The software key
// storage provider keeps each named key as PKCS#8, protected with ProtectedData for the current user (or
// the machine), in a file under local (or common) application data; the platform (TPM) provider has no
// device here and throws CryptographicException. ECDsa, ECDsaCng and RSACng derive from the framework's
// types (ECDsa through the System.Core alias in Directory.Build.props), so framework keys still convert.
extern alias fx;

using System.Text;
using Microsoft.Win32.SafeHandles;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Multiplier;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography;

internal sealed class CngKey : IDisposable
{
    internal CngKey(ECPrivateKeyParameters? privateKey, ECPublicKeyParameters publicKey, string? keyName = null,
        CngProvider? provider = null, bool machineKey = false, string? file = null)
    {
        PrivateKey = privateKey;
        PublicKey = publicKey;
        KeyName = keyName;
        Provider = provider ?? CngProvider.MicrosoftSoftwareKeyStorageProvider;
        IsMachineKey = machineKey;
        UniqueName = file;
    }

    internal ECPrivateKeyParameters? PrivateKey { get; }
    internal ECPublicKeyParameters PublicKey { get; }
    public string? KeyName { get; }
    public CngProvider Provider { get; }
    public bool IsMachineKey { get; }
    // The file that holds a named key.
    public string? UniqueName { get; }
    // Every key this store makes is an ECDSA key.
    public CngAlgorithmGroup AlgorithmGroup => CngAlgorithmGroup.ECDsa;
    // There is no NCrypt here to hand out a key handle.
    public SafeNCryptKeyHandle Handle => throw new PlatformNotSupportedException();

    // The store keeps no key properties (NTE_NOT_FOUND).
    public CngProperty GetProperty(string name, CngPropertyOptions options) =>
        throw new CryptographicException(unchecked((int)0x80090011));

    public static CngKey Create(CngAlgorithm algorithm, string? keyName = null, CngKeyCreationParameters? creationParameters = null)
    {
        var provider = creationParameters?.Provider ?? CngProvider.MicrosoftSoftwareKeyStorageProvider;
        var machineKey = ((creationParameters?.KeyCreationOptions ?? CngKeyCreationOptions.None) & CngKeyCreationOptions.MachineKey) != 0;
        Software(provider);
        // NTE_NOT_SUPPORTED for anything but the ECDSA curves.
        var curve = algorithm == CngAlgorithm.ECDsaP256 ? SecObjectIdentifiers.SecP256r1
            : algorithm == CngAlgorithm.ECDsaP384 ? SecObjectIdentifiers.SecP384r1
            : algorithm == CngAlgorithm.ECDsaP521 ? SecObjectIdentifiers.SecP521r1
            : throw new CryptographicException(unchecked((int)0x80090029));
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(curve, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var key = new CngKey((ECPrivateKeyParameters)pair.Private, (ECPublicKeyParameters)pair.Public, keyName, provider,
            machineKey, keyName is null ? null : FileOf(keyName, machineKey));
        if (key.UniqueName is not null)
        {
            var pkcs8 = PrivateKeyInfoFactory.CreatePrivateKeyInfo(key.PrivateKey).GetDerEncoded();
            try
            {
                var stored = ProtectedData.Protect(pkcs8, null, machineKey ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(key.UniqueName)!);
                using var output = new FileStream(key.UniqueName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                output.Write(stored, 0, stored.Length);
            }
            // A key of that name already exists (NTE_EXISTS).
            catch (IOException) when (File.Exists(key.UniqueName))
            {
                throw new CryptographicException(unchecked((int)0x8009000F));
            }
            finally { CryptographicOperations.ZeroMemory(pkcs8); }
        }
        return key;
    }

    public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions openOptions = CngKeyOpenOptions.None)
    {
        Software(provider);
        var machineKey = (openOptions & CngKeyOpenOptions.MachineKey) != 0;
        var file = FileOf(keyName, machineKey);
        // NTE_BAD_KEYSET: no key of that name.
        if (!File.Exists(file)) throw new CryptographicException(unchecked((int)0x80090016));
        var pkcs8 = ProtectedData.Unprotect(File.ReadAllBytes(file), null, machineKey ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        try
        {
            var privateKey = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(pkcs8);
            return new CngKey(privateKey, PublicOf(privateKey), keyName, provider, machineKey, file);
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    public static bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options = CngKeyOpenOptions.None)
    {
        Software(provider);
        return File.Exists(FileOf(keyName, (options & CngKeyOpenOptions.MachineKey) != 0));
    }

    public void Delete()
    {
        if (UniqueName is not null) File.Delete(UniqueName);
        Dispose();
    }

    // Nothing to release: the key lives in managed memory.
    public void Dispose() { }

    internal static ECPublicKeyParameters PublicOf(ECPrivateKeyParameters privateKey) => new(privateKey.AlgorithmName,
        new FixedPointCombMultiplier().Multiply(privateKey.Parameters.G, privateKey.D), privateKey.Parameters);

    // Only the software provider exists here; the platform (TPM) provider finds no device
    // (NTE_DEVICE_NOT_FOUND).
    static void Software(CngProvider provider)
    {
        if (provider != CngProvider.MicrosoftSoftwareKeyStorageProvider) throw new CryptographicException(unchecked((int)0x80090035));
    }

    // Key names are case-insensitive, as in CNG.
    static string FileOf(string keyName, bool machineKey) => Path.Combine(
        Environment.GetFolderPath(machineKey ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Crypto", "Keys",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyName.ToLowerInvariant()))).ToLowerInvariant() + ".key");
}

internal abstract class ECDsa : fx::System.Security.Cryptography.ECDsa
{
    public static new ECDsa Create() => new ECDsaCng();

    public abstract void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead);
    public abstract void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead);
    public abstract byte[] ExportSubjectPublicKeyInfo();
}

internal sealed class ECDsaCng : ECDsa
{
    CngKey? key;

    public ECDsaCng() { }

    public ECDsaCng(CngKey key) => this.key = key;

    // Made on first use (P-521, as .NET does) unless a key is imported first.
    public CngKey Key => key ??= CngKey.Create(CngAlgorithm.ECDsaP521);

    public override void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead) =>
        key = Decode(source, out bytesRead, asn1 =>
            new CngKey(null, (ECPublicKeyParameters)PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(asn1))));

    public override void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead) =>
        key = Decode(source, out bytesRead, asn1 =>
        {
            var privateKey = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(PrivateKeyInfo.GetInstance(asn1));
            return new CngKey(privateKey, CngKey.PublicOf(privateKey));
        });

    public override byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Key.PublicKey).GetDerEncoded();

    // IEEE P1363: r and s, each as wide as the curve order.
    public override byte[] SignHash(byte[] hash)
    {
        var signer = new ECDsaSigner();
        signer.Init(true, new ParametersWithRandom(Key.PrivateKey ?? throw new CryptographicException("Key does not exist."), new SecureRandom()));
        var rs = signer.GenerateSignature(hash);
        return [.. BigIntegers.AsUnsignedByteArray(Size, rs[0]), .. BigIntegers.AsUnsignedByteArray(Size, rs[1])];
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length != 2 * Size) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, Key.PublicKey);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, Size), new BigInteger(1, signature, Size, Size));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var hash = HashAlgorithm.Create(hashAlgorithm.Name ?? "") ?? throw new CryptographicException("Unknown hash algorithm.");
        return hash.ComputeHash(data, offset, count);
    }

    int Size => (Key.PublicKey.Parameters.N.BitLength + 7) / 8;

    // One DER value is read from the start of source, as .NET reads it; malformed input is a
    // CryptographicException.
    static CngKey Decode(ReadOnlySpan<byte> source, out int bytesRead, Func<Asn1Object, CngKey> read)
    {
        try
        {
            using var input = new Asn1InputStream(source.ToArray());
            var asn1 = input.ReadObject();
            bytesRead = (int)input.Position;
            return read(asn1);
        }
        catch (Exception error) when (error is not CryptographicException)
        {
            throw new CryptographicException("ASN1 corrupted data.", error);
        }
    }
}

// Mono has no CNG RSA and this store holds no RSA key (only the platform provider would), so, as .NET
// does for a key that is not RSA, every construction is refused; the type serves the programs'
// `is RSACng` tests.
internal sealed class RSACng : RSA
{
    public RSACng(CngKey key) => Key = key.AlgorithmGroup == CngAlgorithmGroup.Rsa ? key
        : throw new ArgumentException("Keys used with the RSACng algorithm must have an algorithm group of RSA.", nameof(key));

    public CngKey Key { get; }

    public override RSAParameters ExportParameters(bool includePrivateParameters) => throw new PlatformNotSupportedException();

    public override void ImportParameters(RSAParameters parameters) => throw new PlatformNotSupportedException();
}
