using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CourseDocuments;

/// <summary>
/// The signed release an update envelope carries; members are named as the payload's JSON keys.
/// </summary>
internal sealed record ReaderRelease(string version, string release, string filename, long size,
	string sha256, string executable, string mainSha256, ReaderDeltaOffer[]? deltas = null);

internal sealed record ReaderDeltaOffer(string baseSha256, string filename, long size, string sha256);

internal sealed record ReaderDeltaOperation(long size, string sha256, long? sourceOffset, string? entry);

internal sealed record ReaderDeltaRecipe(int schema, string baseSha256, string targetSha256, long targetSize,
	ReaderDeltaOperation[]? operations);

/// <summary>
/// Verifies signed update envelopes ({payload, signature}: ECDSA P-256, SHA-256, IEEE P1363 over the
/// payload bytes) and unpacks or checks the flat release archive they describe. Every failure throws.
/// </summary>
internal static class ReaderUpdatePackage
{
	const long ExecutableLimit = 268435456;
	static readonly Regex Hash = new("^[a-f0-9]{64}$");

	static void NoLinks(string path)
	{
		for (var p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
			if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
				throw new IOException("更新位置包含链接。");
	}

	/// <summary>
	/// Returns the payload bytes only after the signature verifies with the given SubjectPublicKeyInfo.
	/// </summary>
	static byte[] Signed(JsonElement envelope, string publicKey)
	{
		var payload = Convert.FromBase64String(envelope.GetProperty("payload").GetString()!);
		var signature = Convert.FromBase64String(envelope.GetProperty("signature").GetString()!);
		using var dsa = ECDsa.Create();
		dsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
		if (!dsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
			throw new CryptographicException("更新包签名无效。");
		return payload;
	}

	/// <summary>
	/// Callers build folder names, paths and download sizes from these fields, so each must have its
	/// exact form: three-part version, lower-case hashes, a bare executable name for that version.
	/// </summary>
	public static ReaderRelease VerifyEnvelope(JsonElement envelope, string publicKey)
	{
		var release = JsonSerializer.Deserialize<ReaderRelease>(Signed(envelope, publicKey))
			?? throw new InvalidDataException("发布信息为空。");
		if (release.version == null || !Regex.IsMatch(release.version, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$")
			|| string.IsNullOrEmpty(release.release) || string.IsNullOrEmpty(release.filename) || release.size <= 0
			|| !Hash.IsMatch(release.sha256 ?? "") || !Hash.IsMatch(release.mainSha256 ?? "")
			|| release.executable != "越造阅读器-" + release.version + ".exe"
			|| release.deltas?.Any(d => d == null || !Hash.IsMatch(d.baseSha256 ?? "") || !Hash.IsMatch(d.sha256 ?? "")
				|| string.IsNullOrEmpty(d.filename) || d.size <= 0) == true)
			throw new InvalidDataException("发布信息格式错误。");
		return release;
	}

	/// <summary>
	/// A build number of -1 counts as 0, so "2.4" equals release "2.4.0".
	/// </summary>
	public static bool IsNewer(ReaderRelease release, Version current) =>
		Version.Parse(release.version) > new Version(current.Major, current.Minor, Math.Max(0, current.Build));

	/// <summary>
	/// Unpacks into a unique ".partial" folder beside the destination and moves it into place only after
	/// it validates; the destination must not exist yet. Returns the executable's full path.
	/// </summary>
	public static string Extract(string archive, string directory, ReaderRelease release, string publicKey)
	{
		NoLinks(archive);
		NoLinks(directory);
		using (var input = File.OpenRead(archive))
		{
			if (input.Length != release.size || !Convert.ToHexString(SHA256.HashData(input)).Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("更新包摘要错误。");
		}
		if (Directory.Exists(directory) || File.Exists(directory)) throw new IOException("更新目录已存在。");
		var expected = new HashSet<string>(new[] { release.executable, "reader.integrity.json", "使用说明.txt" }, StringComparer.Ordinal);
		var staging = directory + "-" + Guid.NewGuid().ToString("N") + ".partial";
		try
		{
			using var zip = ZipFile.OpenRead(archive);
			var names = new HashSet<string>(StringComparer.Ordinal);
			foreach (var entry in zip.Entries)
			{
				if (!names.Add(entry.FullName) || !expected.Contains(entry.FullName) || entry.Length > ExecutableLimit
					|| (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
					throw new InvalidDataException("更新包内容无效。");
			}
			if (!names.SetEquals(expected)) throw new InvalidDataException("更新包文件不完整。");
			Directory.CreateDirectory(staging);
			foreach (var entry in zip.Entries)
			{
				using var source = entry.Open();
				using var target = new FileStream(Path.Combine(staging, entry.FullName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
				source.CopyTo(target);
			}
			ValidateInstalled(staging, release, publicKey);
			Directory.Move(staging, directory);
			return Path.Combine(directory, release.executable);
		}
		finally
		{
			if (Directory.Exists(staging)) Directory.Delete(staging, true);
		}
	}

	/// <summary>
	/// The folder's signed reader.integrity.json must be a release manifest (schema 1, not testing) naming
	/// the release's executable hash, and the executable must hash to it. Other files are tolerated.
	/// </summary>
	public static void ValidateInstalled(string directory, ReaderRelease release, string publicKey)
	{
		NoLinks(directory);
		var file = Path.Combine(directory, "reader.integrity.json");
		NoLinks(file);
		if (new FileInfo(file).Length > 1048576) throw new InvalidDataException("完整性清单过大。");
		using var outer = JsonDocument.Parse(File.ReadAllBytes(file));
		using var manifest = JsonDocument.Parse(Signed(outer.RootElement, publicKey));
		var m = manifest.RootElement;
		var main = m.GetProperty("mainSha256").GetString();
		if (m.GetProperty("schema").GetInt32() != 1 || m.GetProperty("testing").GetBoolean()
			|| !Regex.IsMatch(main ?? "", "^[a-fA-F0-9]{64}$") || !main!.Equals(release.mainSha256, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("完整性清单与发布信息不一致。");
		var executable = Path.Combine(directory, release.executable);
		NoLinks(executable);
		using var stream = File.OpenRead(executable);
		if (stream.Length > ExecutableLimit || !Convert.ToHexString(SHA256.HashData(stream)).Equals(main, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("阅读器程序校验失败。");
	}
}
