using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CourseVault;
using Xunit;

namespace CourseDocuments.Tests;

/// <summary>
/// A stand-in course-vault server on a free loopback port, and the readers that talk to it, under one
/// temporary folder.
/// </summary>
internal sealed class Vault : IDisposable
{
	public readonly string Root = Path.Combine(Path.GetTempPath(), "vault-tests-" + Guid.NewGuid().ToString("N"));
	public readonly VaultServer Server;
	readonly List<Reader> readers = new();
	// Mono's ProtectedData makes the user's key on first use without a lock, so parallel first uses can each make
	// one and lose what the other protected (the anomaly journal then reads as unreadable). One use before any
	// reader starts settles the key for the whole run.
	static Vault() => ProtectedData.Protect(new byte[1], null, DataProtectionScope.CurrentUser);
	public Vault()
	{
		Directory.CreateDirectory(Path.Combine(Root, "updates"));
		ReaderJourney.TestDirectory ??= Path.Combine(Path.GetTempPath(), "vault-tests-journey");
		Server = new VaultServer(Path.Combine(Root, "updates"));
	}
	public Reader Add(string name = "first")
	{
		var reader = new Reader(Server, Path.Combine(Root, name));
		readers.Add(reader);
		return reader;
	}
	public void Dispose()
	{
		foreach (var reader in readers) reader.Dispose();
		Server.Dispose();
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}
}

/// <summary>
/// One reader as the window joins it: its device identity and a VaultApi keeping its sync queue in its own folder.
/// </summary>
internal sealed class Reader : IDisposable
{
	static readonly JsonSerializerOptions learningJson = new() { PropertyNameCaseInsensitive = true };
	readonly VaultServer server;
	public readonly string Folder;
	public readonly DeviceIdentity Device;
	public readonly VaultApi Api;
	public readonly List<string> Ended = new();
	public Reader(VaultServer server, string folder)
	{
		this.server = server;
		Folder = folder;
		Device = new DeviceIdentity(Path.Combine(folder, "device"));
		Api = new VaultApi(Device, Path.Combine(folder, "sync"));
		// The anomaly journal, like the sync store, is kept in this reader's folder, not the user's.
		typeof(VaultApi).GetField("anomalies", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Api, new ReaderAnomalyJournal(Path.Combine(folder, "anomalies")));
		Api.SessionEnded += Ended.Add;
		Api.SetServer(server.Address.AbsoluteUri);
	}
	/// <summary>
	/// Signs in for real (challenge and login, verified by the server, which then holds a session for this
	/// device), sees the reader refuse the server's policy, and then sets the state a passed login leaves
	/// (VaultApi.Login, VaultApi.AcceptScreenPolicy): Token, UserName, AccountScope with the sync store open, policySubject,
	/// and a screen policy from the server accepted under the server's own key. These members have no setter
	/// outside a passed login, hence reflection.
	/// </summary>
	public async Task<VaultServer.Session> SignIn(string username = "student", string password = "read-2024")
	{
		await Assert.ThrowsAsync<IOException>(() => Api.Login(username, password));
		var session = server.Sessions.Single(s => !s.Revoked && s.DeviceId == Device.Id);
		var account = server.Accounts.Single(a => a.UserId == session.UserId);
		var type = typeof(VaultApi);
		type.GetProperty(nameof(VaultApi.Token))!.SetValue(Api, session.Token);
		type.GetProperty(nameof(VaultApi.UserName))!.SetValue(Api, account.Name ?? username);
		type.GetProperty(nameof(VaultApi.AccountScope))!.SetValue(Api, server.Address.AbsoluteUri + "\n" + account.UserId);
		((ReaderSyncStore)type.GetField("sync", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Api)!).Open(Api.AccountScope);
		type.GetField("policySubject", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Api, account.UserId);
		string nonce = Guid.NewGuid().ToString("N");
		Api.ScreenPolicy.Accept(server.Policy(account.UserId, Device.Id, session.Token, nonce), server.PolicyKey,
			server.Origin, account.UserId, Device.Id, session.Token, nonce);
		Ended.Clear();
		return session;
	}
	/// <summary>GET /api/reader/learning read as the window reads it (the window's RefreshLearning).</summary>
	public async Task<LearningState> Learning()
	{
		using var document = await Api.Json("/api/reader/learning");
		return document.Deserialize<LearningState>(learningJson)!;
	}
	public async Task<T> Post<T>(string route, object body)
	{
		using var document = await Api.PostJson(route, body);
		return document.Deserialize<T>(learningJson)!;
	}
	/// <summary>The body the note editor posts (the window's SaveNoteEditor): texts, and on create the place.</summary>
	public static Dictionary<string, object?> Note(string title, string? document = null, int version = 3, PageAnchor? anchor = null)
	{
		var values = new Dictionary<string, object?> { ["kind"] = "note", ["title"] = title, ["text"] = "要点", ["category"] = "", ["color"] = "yellow" };
		if (document != null) { values["documentId"] = document; values["version"] = version; values["anchor"] = anchor ?? new PageAnchor(1, 0.2, 0.3, 0.1, 0.05); }
		return values;
	}
	public void Dispose()
	{
		Api.Dispose();
		// The stand-in CNG store (stubs/Cng.cs) keeps the device key under the user's application data: delete it.
		var key = typeof(DeviceIdentity).GetField("nativeKey", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Device)!;
		key.GetType().GetMethod("Delete")!.Invoke(key, null);
		Device.Dispose();
	}
}

public sealed class SignInTests
{
	[Fact]
	public async Task ServerVerifiesTheSignInAndThePinnedKeyRefusesItsPolicy()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		var refused = await Assert.ThrowsAsync<IOException>(() => reader.Api.Login("Student ", "read-2024"));
		var session = Assert.Single(vault.Server.Sessions);
		Assert.Equal((reader.Device.Id, "u-1001", false), (session.DeviceId, session.UserId, session.Revoked));
		Assert.Null(reader.Api.Token);
		Assert.False(reader.Api.ScreenPolicy.Valid);
		Assert.Equal(refused.Message, Assert.Single(reader.Ended));
		await Assert.ThrowsAsync<Exception>(() => reader.Api.Json("/api/reader/coursewares"));
		// The refusal is journalled and uploaded, signed with the device key the server bound at login.
		await reader.Api.FlushAnomalies();
		var incident = Assert.Single(vault.Server.Incidents, i => i.GetProperty("type").GetString() == "SCREEN_POLICY");
		Assert.Equal("POLICY_SIGNATURE_INVALID", incident.GetProperty("diagnosticCode").GetString());
	}

	[Fact]
	public async Task WrongPasswordEndsNothingButADisabledAccountEndsTheSession()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		var wrong = await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.Login("student", "read-2023"));
		Assert.Equal((401, "账号或密码错误。"), (wrong.Status, wrong.Message));
		Assert.Empty(reader.Ended);
		var disabled = await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.Login("paused", "paused-2024"));
		Assert.Equal(403, disabled.Status);
		Assert.Equal(disabled.Message, Assert.Single(reader.Ended));
		Assert.Empty(vault.Server.Sessions);
		await reader.SignIn();
		vault.Server.Accounts[0].Disabled = true;
		await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.Json("/api/reader/coursewares"));
		Assert.Equal(("", "账号已停用，请联系管理员。"), (reader.Api.AccountScope, Assert.Single(reader.Ended)));
		Assert.Null(reader.Api.Token);
	}

	[Fact]
	public async Task TokenServesOnlyTheDeviceItWasIssuedTo()
	{
		using var vault = new Vault();
		var owner = vault.Add();
		var session = await owner.SignIn();
		var other = vault.Add("other");
		await other.SignIn();
		typeof(VaultApi).GetProperty(nameof(VaultApi.Token))!.SetValue(other.Api, session.Token);
		var refused = await Assert.ThrowsAsync<VaultRequestException>(() => other.Api.Json("/api/reader/coursewares"));
		Assert.Equal(401, refused.Status);
		Assert.Null(other.Api.Token);
		using (await owner.Api.Json("/api/reader/coursewares")) { }
	}

	[Fact]
	public async Task RenewalIsSignedButItsPolicyIsRefusedAndLogoutRevokesTheToken()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		var session = await reader.SignIn();
		await Assert.ThrowsAsync<IOException>(() => reader.Api.RenewSession(1500));
		Assert.Equal(1, session.Renewals);
		Assert.InRange(session.IdleForMs, 1500, 60000);
		Assert.Null(reader.Api.Token);
		Assert.Single(reader.Ended);
		session = await reader.SignIn();
		await reader.Api.Logout();
		Assert.True(session.Revoked);
		Assert.Null(reader.Api.Token);
		Assert.Equal("", reader.Api.AccountScope);
	}
}

public sealed class ReadingTests
{
	[Fact]
	public async Task PagesAreFetchedAtTheRequestedWidthRevalidatedAndViewsRecorded()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		await reader.SignIn();
		var bytes = await reader.Api.Page("d-general", 2, 3, width: 512);
		using (var image = Image.FromStream(new MemoryStream(bytes))) Assert.Equal(new Size(512, 384), image.Size);
		// Asked again under the same token, the page is revalidated (304) and read back from the page buffer.
		Assert.Equal(bytes, await reader.Api.Page("d-general", 2, 3, width: 512));
		await reader.Api.PageViewed("d-general", 3, 2);
		Assert.Equal(("u-1001", "d-general", 2), Assert.Single(vault.Server.PageViews));
		await reader.Api.FlushRequestMetrics(true);
		Assert.Contains(vault.Server.RequestDiagnostics, item => item.GetProperty("lane").GetString() == "pages");
	}

	[Fact]
	public async Task DocumentsNeedAccessTheCurrentVersionAndAValidPolicy()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		await reader.SignIn();
		var forbidden = await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.Json("/api/reader/documents/d-ancient/open"));
		Assert.Equal((403, "无权阅读该资料。"), (forbidden.Status, forbidden.Message));
		Assert.NotNull(reader.Api.Token);
		vault.Server.Courses[0].Chapters[1].Documents[0].Version = 4;
		Assert.Equal(409, (await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.Page("d-general", 0, 3))).Status);
		reader.Api.ScreenPolicy.Reset();
		await Assert.ThrowsAsync<IOException>(() => reader.Api.Json("/api/reader/documents/d-general/open"));
		using (await reader.Api.Json("/api/reader/coursewares")) { }
	}

	[Fact]
	public async Task HtmlDocumentIsReadThroughItsManifestChunksAndPictures()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		await reader.SignIn();
		using var open = await reader.Api.Json("/api/reader/documents/d-cases/open?view=html-chunks&bootstrap=1");
		string plan = open.RootElement.GetProperty("htmlBootstrap").GetProperty("key").GetString()!;
		using (var chunk = await reader.Api.Json($"/api/reader/documents/d-cases/html-chunks/2?v=2&plan={plan}"))
			Assert.Equal(2, chunk.RootElement.GetProperty("index").GetInt32());
		using (var image = Image.FromStream(new MemoryStream(await reader.Api.HtmlAsset("d-cases", 2, plan, 2, 1))))
			Assert.Equal(new Size(320, 180), image.Size);
		var stale = await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.HtmlAsset("d-cases", 1, plan, 2, 1));
		Assert.Equal(409, stale.Status);
		Assert.NotNull(reader.Api.Token);
	}
}

public sealed class LearningTests
{
	const string Marks = "/api/reader/learning/marks";

	[Fact]
	public async Task NoteIsCreatedEditedAndDeleted()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		await reader.SignIn();
		var anchor = new PageAnchor(1, 0.2, 0.3, 0.1, 0.05);
		var created = await reader.Post<LearningMark>(Marks, Reader.Note("第2页笔记", "d-general", 3, anchor));
		Assert.Equal(("第2页笔记", 3, (int?)3, true, anchor), (created.Title, created.Version, created.CurrentVersion, created.CanRead, created.Anchor));
		Assert.Equal(created.Id, Assert.Single((await reader.Learning()).Marks).Id);
		var edited = await reader.Post<LearningMark>($"{Marks}/{created.Id}", Reader.Note("改后"));
		Assert.Equal(("改后", anchor, created.CreatedAt), (edited.Title, edited.Anchor, edited.CreatedAt));
		Assert.NotEqual(created.UpdatedAt, edited.UpdatedAt);
		await reader.Learning();
		using (await reader.Api.PostJson($"{Marks}/{created.Id}/delete", new { })) { }
		Assert.Empty((await reader.Learning()).Marks);
		Assert.Equal(("学习记录已同步", 0), (reader.Api.SyncMessage, reader.Api.PendingCount));
	}

	[Fact]
	public async Task LaterProgressAndResumeWritesReplaceEarlierOnes()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		await reader.SignIn();
		var saved = await reader.Post<LearningProgress>("/api/reader/learning/progress",
			new { documentId = "d-general", version = 3, anchor = new PageAnchor(1, 0, 0.5), furthest = new PageAnchor(2, 0, 0.1) });
		Assert.Equal(new PageAnchor(1, 0, 0.5), saved.Anchor);
		// The second write carries a later clientSequence of this device, so it replaces the first.
		await reader.Post<LearningProgress>("/api/reader/learning/progress",
			new { documentId = "d-general", version = 3, anchor = new PageAnchor(0, 0, 0), furthest = new PageAnchor(0, 0, 0) });
		using (await reader.Api.PostJson("/api/reader/learning/resume", new { documentId = "d-general", version = 3, anchor = new PageAnchor(3, 0, 0.2) })) { }
		var state = await reader.Learning();
		Assert.Equal(new PageAnchor(0, 0, 0), Assert.Single(state.Progress).Anchor);
		Assert.Equal(3, Assert.Single(state.Resumes).Anchor.Page);
		// The second resume carries the snapshot's updatedAt and replaces the first.
		using (await reader.Api.PostJson("/api/reader/learning/resume", new { documentId = "d-general", version = 3, anchor = new PageAnchor(2, 0, 0) })) { }
		Assert.Equal(2, Assert.Single((await reader.Learning()).Resumes).Anchor.Page);
	}

	[Fact]
	public async Task WriteWhileTheServerIsDownIsKeptEncryptedAndSentWhenItIsBack()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		await reader.SignIn();
		int lost = 0;
		reader.Api.ConnectionLost += () => lost++;
		vault.Server.Stop();
		var offline = await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.PostJson(Marks, Reader.Note("离线笔记", "d-general")));
		Assert.True(offline.Transient);
		Assert.Equal((1, 0, true, 1), (reader.Api.PendingCount, reader.Api.FailedCount, reader.Api.NetworkUnavailable, lost));
		var stored = File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(reader.Folder, "sync"))));
		Assert.DoesNotContain("d-general", Encoding.UTF8.GetString(stored));
		Assert.DoesNotContain("d-general", Encoding.Unicode.GetString(stored));
		vault.Server.Start();
		// A transient failure holds the queue for 2 s (VaultApi.SendPending).
		await Task.Delay(2100);
		await reader.Api.FlushPendingLearning();
		Assert.Equal((0, false), (reader.Api.PendingCount, reader.Api.NetworkUnavailable));
		Assert.Equal("离线笔记", Assert.Single((await reader.Learning()).Marks).Title);
	}

	[Fact]
	public async Task RejectedWriteIsKeptForReviewThenRetriedOrDiscarded()
	{
		using var vault = new Vault();
		var reader = vault.Add();
		await reader.SignIn();
		var refused = await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.PostJson(Marks, Reader.Note("法制史笔记", "d-ancient", 2)));
		Assert.Equal(403, refused.Status);
		Assert.Equal((1, 1, "1条记录待核对：无权阅读该资料。"), (reader.Api.PendingCount, reader.Api.FailedCount, reader.Api.SyncMessage));
		await reader.Api.FlushPendingLearning();
		Assert.Equal(1, reader.Api.FailedCount);
		vault.Server.Accounts[0].Courses.Add("c-history");
		await reader.Api.FlushPendingLearning(retryFailed: true);
		Assert.Equal(0, reader.Api.PendingCount);
		Assert.Equal("法制史笔记", Assert.Single((await reader.Learning()).Marks).Title);
		vault.Server.Accounts[0].Courses.Remove("c-history");
		await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.PostJson(Marks, Reader.Note("第二条", "d-ancient", 2)));
		reader.Api.DiscardFailedSync();
		Assert.Equal((0, "学习记录已同步"), (reader.Api.PendingCount, reader.Api.SyncMessage));
		Assert.Single((await reader.Learning()).Marks);
	}

	[Fact]
	public async Task EditOverAnotherDevicesChangeIsAConflictThatHoldsLaterEditsOfThatNote()
	{
		using var vault = new Vault();
		var (first, second) = (vault.Add(), vault.Add("second"));
		await first.SignIn();
		await second.SignIn();
		var mark = await first.Post<LearningMark>(Marks, Reader.Note("原稿", "d-general"));
		await first.Learning();
		await second.Learning();
		await second.Post<LearningMark>($"{Marks}/{mark.Id}", Reader.Note("另一台设备"));
		var conflict = await Assert.ThrowsAsync<VaultRequestException>(() => first.Api.PostJson($"{Marks}/{mark.Id}", Reader.Note("本机")));
		Assert.Equal((409, 1), (conflict.Status, first.Api.FailedCount));
		var held = await Assert.ThrowsAsync<VaultRequestException>(() => first.Api.PostJson($"{Marks}/{mark.Id}", Reader.Note("本机再改")));
		Assert.StartsWith("同一条学习记录有较早的同步冲突", held.Message);
		// Retried, the first is judged again and refused again; the held edit waits behind it.
		await first.Api.FlushPendingLearning(retryFailed: true);
		Assert.Equal((2, 1), (first.Api.PendingCount, first.Api.FailedCount));
		first.Api.DiscardFailedSync();
		Assert.Equal((1, 0), (first.Api.PendingCount, first.Api.FailedCount));
		Assert.Equal("另一台设备", Assert.Single((await first.Learning()).Marks).Title);
	}
}

/// <summary>Sends requests meant for an https origin to the stand-in's loopback address, as a TLS front would.</summary>
internal sealed class Loopback(Uri target) : DelegatingHandler(new HttpClientHandler())
{
	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
	{
		request.RequestUri = new Uri(target, request.RequestUri!.PathAndQuery);
		return base.SendAsync(request, cancellation);
	}
}

public sealed class ServiceTests
{
	[Fact]
	public async Task ConnectionCheckReportsTheServiceAndTheLastFailure()
	{
		using var vault = new Vault();
		string address = vault.Server.Address.AbsoluteUri;
		var report = await ReaderDiagnostics.Probe(address, false);
		Assert.Equal(("OK", "1.0.0", "本机测试服务", "无"), (report.Code, report.ServerVersion, report.Environment, report.LastFailure));
		var reader = vault.Add();
		await reader.SignIn();
		vault.Server.Stop();
		await Assert.ThrowsAsync<VaultRequestException>(() => reader.Api.Json("/api/reader/coursewares"));
		report = await ReaderDiagnostics.Probe(address, true, reader.Api.DiagnosticFailureCode ?? "", reader.Api.DiagnosticFailureAt);
		Assert.Equal(("CONNECTION_FAILED", "CONNECTION_FAILED · 无法连接阅读服务"), (report.Code, report.LastFailure));
		Assert.NotEqual("—", report.LastFailureAt);
		Assert.Equal("CONFIG_INVALID", (await ReaderDiagnostics.Probe("http://courses.example", false)).Code);
	}

	[Fact]
	public async Task ClientUpdateFetchesAndVerifiesASignedRelease()
	{
		using var vault = new Vault();
		var fixture = new ReleaseFixture();
		var archive = fixture.Archive();
		string updates = Path.Combine(vault.Root, "updates"), cache = Path.Combine(vault.Root, "cache");
		File.WriteAllBytes(Path.Combine(updates, "reader-1.2.3.zip"), archive);
		File.WriteAllText(Path.Combine(updates, "latest.json"), JsonSerializer.Serialize(new { windows = new { update = fixture.Envelope(fixture.Release(archive)) } }));
		using var client = new HttpClient(new Loopback(vault.Server.Address));
		var origin = new Uri("https://updates.example/");
		Task<string?> Prepare(Version current, string key, string? release = null)
			=> ReaderClientUpdate.Prepare(client, origin, key, current, cache, _ => { }, CancellationToken.None, release);
		var executable = await Prepare(new Version(1, 2, 0), fixture.Signer.PublicKey);
		Assert.Equal(fixture.Executable, File.ReadAllBytes(executable!));
		Assert.True(File.Exists(Path.Combine(cache, "active-update.json")));
		Assert.Null(await Prepare(new Version(1, 2, 3), fixture.Signer.PublicKey, "test-release"));
		var rollback = await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(new Version(1, 3, 0), fixture.Signer.PublicKey));
		Assert.StartsWith("发布信息发生版本回退", rollback.Message);
		var unsigned = await Assert.ThrowsAsync<System.Security.Cryptography.CryptographicException>(() => Prepare(new Version(1, 2, 0), new TestSigner().PublicKey));
		Assert.Equal("update-feed-signature", unsigned.Data["UpdateStage"]);
		await Assert.ThrowsAsync<InvalidDataException>(() => ReaderClientUpdate.Prepare(client, new Uri(vault.Server.Origin), fixture.Signer.PublicKey,
			new Version(1, 2, 0), Path.Combine(vault.Root, "plain"), _ => { }, CancellationToken.None));
		archive[archive.Length / 2] ^= 1;
		File.WriteAllBytes(Path.Combine(updates, "reader-1.2.3.zip"), archive);
		var changed = await Assert.ThrowsAsync<InvalidDataException>(() => ReaderClientUpdate.Prepare(client, origin, fixture.Signer.PublicKey,
			new Version(1, 2, 0), Path.Combine(vault.Root, "fresh"), _ => { }, CancellationToken.None));
		Assert.Equal("update-package-verify", changed.Data["UpdateStage"]);
	}
}
