using System.Text;
using Xunit;

namespace CourseDocuments.Tests;

/// <summary>
/// The startup integrity check from behind the pinned key: each test signs its manifest with its own
/// key and passes that key to ReaderHardening.Verify, as Initialize passes the pinned one.
/// </summary>
public sealed class HardeningTests : IDisposable
{
	readonly string root = Path.Combine(Path.GetTempPath(), "hardening-tests-" + Guid.NewGuid().ToString("N"));
	readonly TestSigner signer = new();
	readonly string executable;
	public HardeningTests()
	{
		Directory.CreateDirectory(root);
		executable = Path.Combine(root, "越造阅读器-1.2.3.exe");
		File.WriteAllBytes(executable, Encoding.UTF8.GetBytes("MZ reader 1.2.3"));
	}
	public void Dispose() => Directory.Delete(root, true);

	void Sign(bool testing) => File.WriteAllText(Path.Combine(root, "reader.integrity.json"), signer.Envelope(new
	{
		schema = 1, testing, mainSha256 = TestSigner.Hex(File.ReadAllBytes(executable)),
		libraries = Array.Empty<object>(), assemblies = Array.Empty<string>(), publisherThumbprint = ""
	}));

	static string Refused(Action check) => Assert.Throws<ReaderSafetyException>(check).Code;

	[Fact]
	public void SignedManifestPassesAndTurnsTheSafetyTimerOn()
	{
		Sign(testing: false);
		ReaderHardening.Verify(root, executable, signer.PublicKey);
		Assert.True(ReaderHardening.Active);
	}

	[Fact]
	public void ChangedExecutableIsRefused()
	{
		Sign(testing: false);
		File.AppendAllText(executable, "patched");
		Assert.Equal("H06", Refused(() => ReaderHardening.Verify(root, executable, signer.PublicKey)));
	}

	[Fact]
	public void MissingManifestOrAnotherKeyIsRefused()
	{
		Assert.Equal("H01", Refused(ReaderHardening.Initialize));
		Sign(testing: false);
		Assert.Equal("H02", Refused(() => ReaderHardening.Verify(root, executable, ReaderIntegrityKey.PublicKey)));
	}

	[Fact]
	public void TestingManifestLeavesTheRuntimeChecksOff()
	{
		Sign(testing: true);
		ReaderHardening.Verify(root, executable, signer.PublicKey);
		Assert.False(ReaderHardening.Active);
		ReaderHardening.Inspect();
		Sign(testing: false);
		ReaderHardening.Verify(root, executable, signer.PublicKey);
		Assert.Equal("H08", Refused(ReaderHardening.Inspect));
	}
}
