// net48 stand-in for .NET 8's AesGcm, which the net48 reference assemblies lack and Mono's mscorlib has
// only as a type whose constructor throws; BouncyCastle's GCM does the work.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    readonly byte[] key;
    readonly int tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        this.key = key.ToArray();
        tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
        CryptographicOperations.ZeroMemory(output);
    }

    // The plaintext is written only when the tag matches.
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        byte[] output;
        try { output = Run(false, nonce, [.. ciphertext, .. tag], associatedData); }
        catch (InvalidCipherTextException)
        {
            plaintext.Clear();
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.");
        }
        output.CopyTo(plaintext);
        CryptographicOperations.ZeroMemory(output);
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(key);

    byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        var written = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, written);
        return output;
    }
}
