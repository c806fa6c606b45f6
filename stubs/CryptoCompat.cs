// net48 stand-in for .NET 8 cryptography members: X509ChainPolicy.CustomTrustStore / TrustMode /
// DisableCertificateDownloads with X509ChainTrustMode, DSASignatureFormat with ECDsa's SignData and
// VerifyData taking it, and RSA.VerifyData over spans.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace System.Security.Cryptography
{
    // .NET 8's value; the only format the programs use.
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation = 0 }
}

namespace System.Security.Cryptography.X509Certificates
{
    internal enum X509ChainTrustMode { System = 0, CustomRootTrust = 1 }
}

namespace System
{
    internal static class CryptoCompat
    {
        sealed class ChainSettings
        {
            public readonly X509Certificate2Collection CustomTrustStore = new();
            public X509ChainTrustMode TrustMode;
            public bool DisableCertificateDownloads;
        }

        static readonly ConditionalWeakTable<X509ChainPolicy, ChainSettings> chainSettings = new();

        // Kept with the policy, but net48's X509Chain.Build does not read them: it builds against the
        // system's roots and may download, so a chain that .NET 8 accepts only by a custom root is
        // rejected here unless that root is also trusted by the system.
        extension(X509ChainPolicy policy)
        {
            public X509Certificate2Collection CustomTrustStore => chainSettings.GetOrCreateValue(policy).CustomTrustStore;

            public X509ChainTrustMode TrustMode
            {
                get => chainSettings.GetOrCreateValue(policy).TrustMode;
                set => chainSettings.GetOrCreateValue(policy).TrustMode = value;
            }

            public bool DisableCertificateDownloads
            {
                get => chainSettings.GetOrCreateValue(policy).DisableCertificateDownloads;
                set => chainSettings.GetOrCreateValue(policy).DisableCertificateDownloads = value;
            }
        }

        // The framework's ECDsa already signs and verifies in the IEEE P1363 form (r || s).
        extension(ECDsa key)
        {
            public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
                signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                    ? key.SignData(data, hashAlgorithm)
                    : throw new ArgumentOutOfRangeException(nameof(signatureFormat));

            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
                signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                    ? key.VerifyData(data, signature, hashAlgorithm)
                    : throw new ArgumentOutOfRangeException(nameof(signatureFormat));
        }

        extension(RSA key)
        {
            public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
                key.VerifyData(data.ToArray(), signature.ToArray(), hashAlgorithm, padding);
        }
    }
}
