// Stands in for the course-vault server's keys: ECDSA P-256 with SHA-256 and 64-byte r‖s (P1363) signatures,
// keys as base64 SubjectPublicKeyInfo, as the reader signs requests (VaultApi.SendOnce) and checks policies and
// releases (ReaderScreenPolicy.Accept, ReaderUpdatePackage.VerifyEnvelope). Built on BouncyCastle, so it needs
// nothing from the reader or its net48 stand-ins. Tests sign their own fixtures with a new VaultKey.
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace CourseVault;

public sealed class VaultKey
{
    static readonly SecureRandom random = new();
    readonly AsymmetricKeyParameter privateKey;
    /// <summary>Base64 SubjectPublicKeyInfo, the form the reader takes keys in.</summary>
    public string PublicKey { get; }
    public VaultKey()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
        var pair = generator.GenerateKeyPair();
        privateKey = pair.Private;
        PublicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
    }
    public byte[] Sign(byte[] data)
    {
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, new ParametersWithRandom(privateKey, random));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }
    /// <summary>{payload, signature}, both base64: the envelope the reader checks policies and releases in.</summary>
    public object Envelope(byte[] payload)
        => new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(Sign(payload)) };
    /// <summary>False for a key that is not a P-256 SubjectPublicKeyInfo or a signature that does not verify.</summary>
    public static bool Verify(string publicKey, byte[] data, byte[] signature)
    {
        try
        {
            if (PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)) is not ECPublicKeyParameters key ||
                !SecObjectIdentifiers.SecP256r1.Equals(key.PublicKeyParamSet) || signature.Length != 64) return false;
            var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            verifier.Init(false, key);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception error) when (error is FormatException or ArgumentException or InvalidCastException or
            IOException or InvalidOperationException or CryptoException or SecurityUtilityException) { return false; }
    }
    public static string Sha256(byte[] data) => Hex.ToHexString(DigestUtilities.CalculateDigest("SHA-256", data));
    public static string Random(int bytes) => Hex.ToHexString(SecureRandom.GetNextBytes(random, bytes));
}
