using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CourseVault;
using Xunit;

namespace CourseDocuments.Tests;

/// <summary>
/// A P-256 key the test makes (the stand-in server's VaultKey), signing envelopes {payload, signature} as
/// the release pipeline does.
/// </summary>
internal sealed class TestSigner
{
	readonly VaultKey key = new();
	public string PublicKey => key.PublicKey;
	public string Envelope(object payload) => JsonSerializer.Serialize(key.Envelope(JsonSerializer.SerializeToUtf8Bytes(payload)));
	public static string Hex(byte[] data) => VaultKey.Sha256(data);
}

/// <summary>
/// A signed release fixture: reader executable, signed integrity manifest, flat archive and update envelope.
/// </summary>
internal sealed class ReleaseFixture
{
	public readonly TestSigner Signer = new();
	public readonly byte[] Executable = Encoding.UTF8.GetBytes("MZ reader 1.2.3");
	public string Version = "1.2.3";
	public bool Testing;
	public byte[]? PackedExecutable;
	public object Manifest(string main) => new { schema = 1, testing = Testing, mainSha256 = main, libraries = Array.Empty<object>(), assemblies = Array.Empty<string>(), publisherThumbprint = "" };
	public byte[] Archive()
	{
		using var memory = new MemoryStream();
		using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
		{
			void Add(string name, byte[] data) { using var s = zip.CreateEntry(name).Open(); s.Write(data, 0, data.Length); }
			Add("越造阅读器-" + Version + ".exe", PackedExecutable ?? Executable);
			Add("reader.integrity.json", Encoding.UTF8.GetBytes(Signer.Envelope(Manifest(TestSigner.Hex(Executable)))));
			Add("使用说明.txt", Encoding.UTF8.GetBytes("使用说明"));
		}
		return memory.ToArray();
	}
	public object Release(byte[] archive) => new { version = Version, release = "test-release", filename = "reader-" + Version + ".zip", size = (long)archive.Length, sha256 = TestSigner.Hex(archive), executable = "越造阅读器-" + Version + ".exe", mainSha256 = TestSigner.Hex(Executable) };
	public JsonElement Envelope(object release) => JsonDocument.Parse(Signer.Envelope(release)).RootElement;
}

public sealed class UpdatePackageTests : IDisposable
{
	readonly string root = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N"));
	public UpdatePackageTests() => Directory.CreateDirectory(root);
	public void Dispose() => Directory.Delete(root, true);

	string Write(byte[] archive) { var file = Path.Combine(root, "reader.zip"); File.WriteAllBytes(file, archive); return file; }

	[Fact]
	public void SignedReleaseExtractsAndValidates()
	{
		var fixture = new ReleaseFixture();
		var archive = fixture.Archive();
		var release = ReaderUpdatePackage.VerifyEnvelope(fixture.Envelope(fixture.Release(archive)), fixture.Signer.PublicKey);
		Assert.True(ReaderUpdatePackage.IsNewer(release, new Version(1, 2)));
		Assert.False(ReaderUpdatePackage.IsNewer(release, new Version(1, 2, 3, 9)));
		var target = Path.Combine(root, "versions", "1.2.3-" + release.sha256[..12]);
		var executable = ReaderUpdatePackage.Extract(Write(archive), target, release, fixture.Signer.PublicKey);
		Assert.Equal(Path.Combine(target, "越造阅读器-1.2.3.exe"), executable);
		Assert.Equal(fixture.Executable, File.ReadAllBytes(executable));
		Assert.Equal(3, Directory.GetFiles(target).Length);
		Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(target)!));
		ReaderUpdatePackage.ValidateInstalled(target, release, fixture.Signer.PublicKey);
		Assert.Throws<IOException>(() => ReaderUpdatePackage.Extract(Write(archive), target, release, fixture.Signer.PublicKey));
	}

	[Fact]
	public void EnvelopeRefusesOtherKeyChangedPayloadAndUnsafeFields()
	{
		var fixture = new ReleaseFixture();
		var archive = fixture.Archive();
		var envelope = fixture.Envelope(fixture.Release(archive));
		Assert.Throws<CryptographicException>(() => ReaderUpdatePackage.VerifyEnvelope(envelope, ReaderIntegrityKey.PublicKey));
		var changed = JsonSerializer.Serialize(new { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fixture.Release(archive)).Replace("1.2.3", "9.2.3"))), signature = envelope.GetProperty("signature").GetString() });
		Assert.Throws<CryptographicException>(() => ReaderUpdatePackage.VerifyEnvelope(JsonDocument.Parse(changed).RootElement, fixture.Signer.PublicKey));
		fixture.Version = "1.2";
		Assert.Throws<InvalidDataException>(() => ReaderUpdatePackage.VerifyEnvelope(fixture.Envelope(fixture.Release(archive)), fixture.Signer.PublicKey));
		fixture.Version = "1.2.3";
		var upper = new { version = "1.2.3", release = "r", filename = "f.zip", size = 1L, sha256 = TestSigner.Hex(archive).ToUpperInvariant(), executable = "越造阅读器-1.2.3.exe", mainSha256 = TestSigner.Hex(archive) };
		Assert.Throws<InvalidDataException>(() => ReaderUpdatePackage.VerifyEnvelope(fixture.Envelope(upper), fixture.Signer.PublicKey));
		var escaping = new { version = "1.2.3", release = "r", filename = "f.zip", size = 1L, sha256 = TestSigner.Hex(archive), executable = "..\\越造阅读器-1.2.3.exe", mainSha256 = TestSigner.Hex(archive) };
		Assert.Throws<InvalidDataException>(() => ReaderUpdatePackage.VerifyEnvelope(fixture.Envelope(escaping), fixture.Signer.PublicKey));
	}

	[Fact]
	public void ExtractRefusesChangedArchiveExecutableAndTestingManifest()
	{
		var fixture = new ReleaseFixture();
		var archive = fixture.Archive();
		var release = ReaderUpdatePackage.VerifyEnvelope(fixture.Envelope(fixture.Release(archive)), fixture.Signer.PublicKey);
		var target = Path.Combine(root, "target");
		var changed = (byte[])archive.Clone();
		changed[changed.Length / 2] ^= 1;
		Assert.Throws<InvalidDataException>(() => ReaderUpdatePackage.Extract(Write(changed), target, release, fixture.Signer.PublicKey));

		void Refused(ReleaseFixture other)
		{
			var bytes = other.Archive();
			var signed = ReaderUpdatePackage.VerifyEnvelope(other.Envelope(other.Release(bytes)), other.Signer.PublicKey);
			Assert.Throws<InvalidDataException>(() => ReaderUpdatePackage.Extract(Write(bytes), target, signed, other.Signer.PublicKey));
		}
		Refused(new ReleaseFixture { PackedExecutable = Encoding.UTF8.GetBytes("MZ changed") });
		Refused(new ReleaseFixture { Testing = true });
		Assert.Equal(new[] { Path.Combine(root, "reader.zip") }, Directory.GetFileSystemEntries(root));
	}
}

public sealed class DeltaPackageTests : IDisposable
{
	readonly string root = Path.Combine(Path.GetTempPath(), "delta-tests-" + Guid.NewGuid().ToString("N"));
	public DeltaPackageTests() => Directory.CreateDirectory(root);
	public void Dispose() => Directory.Delete(root, true);

	[Fact]
	public void PatchRebuildsTheNewExecutableFromTheOldOneAndRefusesAChangedBase()
	{
		var fixture = new ReleaseFixture();
		var old = Encoding.UTF8.GetBytes("MZ reader 1.2.2 shared runtime");
		var added = fixture.Executable.Skip(3).ToArray();
		using var memory = new MemoryStream();
		using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
		{
			void Add(string name, byte[] data) { using var s = zip.CreateEntry(name).Open(); s.Write(data, 0, data.Length); }
			Add("delta.json", JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, baseSha256 = TestSigner.Hex(old), targetSha256 = TestSigner.Hex(fixture.Executable), targetSize = (long)fixture.Executable.Length,
				operations = new object[] { new { size = 3L, sha256 = TestSigner.Hex(old.Take(3).ToArray()), sourceOffset = 0L }, new { size = (long)added.Length, sha256 = TestSigner.Hex(added), entry = "data/0000" } } }));
			Add("data/0000", added);
			Add("reader.integrity.json", Encoding.UTF8.GetBytes(fixture.Signer.Envelope(fixture.Manifest(TestSigner.Hex(fixture.Executable)))));
			Add("使用说明.txt", Encoding.UTF8.GetBytes("使用说明"));
		}
		var patch = Path.Combine(root, "patch.partial");
		File.WriteAllBytes(patch, memory.ToArray());
		var offer = new ReaderDeltaOffer(TestSigner.Hex(old), "reader-1.2.3.delta", memory.Length, TestSigner.Hex(memory.ToArray()));
		var release = new ReaderRelease("1.2.3", "test-release", "reader-1.2.3.zip", 1, new string('a', 64), "越造阅读器-1.2.3.exe", TestSigner.Hex(fixture.Executable), [offer]);
		var source = Path.Combine(root, "越造阅读器-1.2.2.exe");
		File.WriteAllBytes(source, old);
		var installed = ReaderDeltaPackage.Install(patch, source, Path.Combine(root, "1.2.3-aaaaaaaaaaaa"), release, offer, fixture.Signer.PublicKey, CancellationToken.None);
		Assert.Equal(fixture.Executable, File.ReadAllBytes(installed));
		File.WriteAllBytes(source, Encoding.UTF8.GetBytes("MZ another build"));
		Assert.Throws<InvalidDataException>(() => ReaderDeltaPackage.Install(patch, source, Path.Combine(root, "other"), release, offer, fixture.Signer.PublicKey, CancellationToken.None));
	}
}
