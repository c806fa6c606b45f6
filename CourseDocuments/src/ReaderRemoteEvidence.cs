/*
 * Recognises remote-desktop tools from the metadata of signed executables and from their log text.
 * It also tracks each vendor's state across scans and asks Windows whether the current session is
 * itself remote. Identify maps a trusted binary's product and publisher to a vendor key, and
 * DesktopComponent checks that the executable name belongs to that vendor. The log parsers then
 * decide whether a session is live. ReaderRemoteHistory turns successive observation batches into
 * change events and resets when the session token changes, while ReaderRemoteSession caches its
 * Windows query for half a second.
 */
namespace CourseDocuments;

internal static class ReaderRemoteEvidence
{
	/// <summary>
	/// Vendor keys are compared case-sensitively, and file names case-insensitively against each
	/// vendor's fixed list; any unlisted vendor key yields false.
	/// </summary>
	public static bool DesktopComponent(string vendor, string original) => vendor switch { "ToDesk" => new[] { "ToDesk.exe", "ToDesk_Service.exe" }.Contains(original, StringComparer.OrdinalIgnoreCase), "Sunlogin" => new[] { "SunloginClient.exe", "AweSun.exe", "AweSunDesktopAgent.exe" }.Contains(original, StringComparer.OrdinalIgnoreCase), "AnyDesk" => original.Equals("AnyDesk.exe", StringComparison.OrdinalIgnoreCase), "TeamViewer" => new[] { "TeamViewer.exe", "TeamViewer_Service.exe", "TeamViewer_Desktop.exe", "TeamViewerQS.exe" }.Contains(original, StringComparer.OrdinalIgnoreCase), "RustDesk" => original.Equals("rustdesk.exe", StringComparison.OrdinalIgnoreCase), _ => false };
	/// <summary>
	/// Each marker line yields the PID tagged on that same line, untagged lines give 0 and are
	/// dropped, and duplicates keep their first position before the last 16 are taken. Example:
	/// marker lines tagged 5, 7, 5 give [5, 7].
	/// </summary>
	public static int[] ToDeskSessionPids(string text) => text.Split('\n').Where(line => line.Contains("[LocalSession] processControlEvent completed", StringComparison.Ordinal)).Select(ToDeskSessionPid).Where(pid => pid > 0).Distinct().TakeLast(16).ToArray();
	/// <summary>
	/// An untagged line inherits the last tag seen, so continuation lines stay with their process;
	/// lines before any tag, or after an unparsable tag, count as PID 0. Example: "[PID:4] a", "b",
	/// "[PID:9] c" with pid 4 yields "a" and "b".
	/// </summary>
	static string ForPid(string text, int pid) { var output = new System.Text.StringBuilder(); int current = 0; foreach(var line in text.Split('\n')) { var match = System.Text.RegularExpressions.Regex.Match(line, @"\[PID:(\d+)\]", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); if(match.Success) current = int.TryParse(match.Groups[1].Value, out int value) ? value : 0; if(current == pid) output.AppendLine(line); } return output.ToString(); }
	/// <summary>
	/// The pid guard keeps the untagged PID-0 lines from ever being judged as a session.
	/// </summary>
	public static bool ToDeskConnected(string text, int pid) => pid > 0 && ToDeskConnected(ForPid(text, pid));
	/// <summary>
	/// A process counts as closed only when a close event appears after its own latest completion
	/// marker.
	/// </summary>
	public static bool ToDeskClosed(string text, int pid) { var pidText = ForPid(text, pid); int index = pidText.LastIndexOf("[LocalSession] processControlEvent completed", StringComparison.Ordinal); return pid > 0 && index >= 0 && pidText[index..].Contains("processSessionCloseEvent", StringComparison.Ordinal); }
	/// <summary>
	/// An empty PID list returns false here, where All alone would have returned true; otherwise
	/// every one of the last 16 session PIDs must be closed.
	/// </summary>
	public static bool ToDeskClosed(string text) { var pids = ToDeskSessionPids(text); return pids.Length != 0 && pids.All(pid => ToDeskClosed(text, pid)); }
	/// <summary>
	/// Rules are tried in order and the first match wins. Products match by substring, and
	/// publishers mostly by exact case-insensitive equality. One vendor instead accepts either of
	/// two publisher substrings, and untrusted binaries never match.
	/// </summary>
	public static string? Identify(string product, string original, string publisher, bool trusted)
	{
		bool Has(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);
		if(!trusted) return null;
		if(Has(product,"ToDesk") && publisher.Equals("Hainan YouQu Technology Co., Ltd",StringComparison.OrdinalIgnoreCase)) return "ToDesk";
		if((Has(product,"向日葵") || Has(product,"AweSun") || Has(product,"Sunlogin")) && (Has(publisher,"上海贝锐") || Has(publisher,"Shanghai Best Oray"))) return "Sunlogin";
		if(Has(product,"AnyDesk") && publisher.Equals("AnyDesk Software GmbH",StringComparison.OrdinalIgnoreCase)) return "AnyDesk";
		if(Has(product,"TeamViewer") && (publisher.Equals("TeamViewer Germany GmbH",StringComparison.OrdinalIgnoreCase) || publisher.Equals("TeamViewer GmbH",StringComparison.OrdinalIgnoreCase))) return "TeamViewer";
		if(Has(product,"RustDesk") && publisher.Equals("PURSLANE LTD",StringComparison.OrdinalIgnoreCase)) return "RustDesk";
		return null;
	}
	/// <summary>
	/// Only the text after the last completion marker is examined. It must contain no close event
	/// and all four connection and media markers, in any order.
	/// </summary>
	public static bool ToDeskConnected(string text)
	{
		int index = text.LastIndexOf("[LocalSession] processControlEvent completed",StringComparison.Ordinal);
		if(index < 0) return false;
		string session = text[index..];
		if(session.Contains("processSessionCloseEvent",StringComparison.Ordinal)) return false;
		return session.Contains("Room onConnect=>Publish",StringComparison.Ordinal) && session.Contains("onMediaConnection id:local_mux_desktop-stream",StringComparison.Ordinal) && session.Contains("Stream onConnectStateChange Connected!",StringComparison.Ordinal) && session.Contains("ClientConnectionListener onMediaInfoChange",StringComparison.Ordinal);
	}
	/// <summary>
	/// Only the part of the marker's line before the marker is searched for the tag. Example:
	/// "[PID:12] ... marker" returns 12; no marker or no tag returns 0.
	/// </summary>
	public static int ToDeskSessionPid(string text)
	{
		int index = text.LastIndexOf("[LocalSession] processControlEvent completed",StringComparison.Ordinal);
		if(index < 0) return 0;
		int start = text.LastIndexOf('\n',index) + 1;
		var match = System.Text.RegularExpressions.Regex.Match(text[start..index], @"\[PID:(\d+)\]", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
		return match.Success && int.TryParse(match.Groups[1].Value,out int pid) ? pid : 0;
	}
	/// <summary>
	/// An incoming-session line opens a window in which type-3 participants record their session
	/// id, and "aborting logins" closes it. Terminate lines remove ids whether or not the window is
	/// open. Example: incoming, AddParticipant [1,42] type=3, then terminate 42 gives false.
	/// </summary>
	public static bool TeamViewerConnected(string text)
	{
		bool incoming=false; var sessions=new HashSet<string>();
		foreach(var line in text.Split('\n'))
		{
			if(line.Contains("CreatePassiveSession(): incoming session",StringComparison.Ordinal)) incoming=true;
			var participant=System.Text.RegularExpressions.Regex.Match(line, @"CPersistentParticipantManager::AddParticipant: \[\d+,(-?\d+)\] type=3\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
			if(incoming && participant.Success) sessions.Add(participant.Groups[1].Value);
			var terminate=System.Text.RegularExpressions.Regex.Match(line, @"SessionTerminate: removing session with TVSessionID = (-?\d+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); if(terminate.Success) sessions.Remove(terminate.Groups[1].Value);
			if(line.Contains("aborting logins",StringComparison.Ordinal)) incoming=false;
		}
		return sessions.Count>0;
	}
	/// <summary>
	/// Example: active, not development, valid policy but remote not allowed gives true; an allowed
	/// remote is only honoured under a valid policy.
	/// </summary>
	public static bool Blocks(bool active,bool development,bool validPolicy,bool allowRemote) => active&&!development&&!(validPolicy&&allowRemote);
}
internal sealed record RemoteStateChange(string Vendor,string State,string Reason,string Diagnostic);
internal sealed class ReaderRemoteHistory
{
	/// <summary>
	/// Holds the last token and the last reported state per vendor, so that only changes are
	/// emitted.
	/// </summary>
	string session=""; readonly Dictionary<string,(string State,string Reason)> previous=new();
	public RemoteStateChange[] Accept(string token,bool fresh,IEnumerable<(string Vendor,string State,string Reason)> observations)
	{
		// A new token wipes the history so every vendor is reported afresh; an empty token also
		// clears it and reports nothing.
		if(token!=session){session=token;previous.Clear();}
		if(token.Length==0) return Array.Empty<RemoteStateChange>();
		// A stale scan makes every vendor unknown. Otherwise any active observation wins, and
		// all-inactive means closed. Anything else is unknown with the first non-inactive reason;
		// the Vendor pattern separates a real match from FirstOrDefault's default tuple.
		Dictionary<string,(string State,string Reason)> current=observations.GroupBy(o=>o.Vendor).ToDictionary(g=>g.Key,g=>!fresh?("unknown","scan-expired"):g.FirstOrDefault(o=>o.State=="active") is {Vendor:not null} active?(active.State,active.Reason):g.All(o=>o.State=="inactive")?("inactive","desktop-session-closed"):("unknown",g.First(o=>o.State!="inactive").Reason));
		// A vendor that was active but is now absent becomes unknown, while absent vendors in
		// other states are left as they were.
		foreach(var vendor in previous.Where(p=>p.Value.State=="active"&&!current.ContainsKey(p.Key)).ToArray()) current[vendor.Key]=("unknown","tool-no-longer-observed");
		var changes=new List<RemoteStateChange>();
		foreach(var (vendor,value) in current)
		{
			if(previous.TryGetValue(vendor,out var last)&&last.State==value.State&&last.Reason==value.Reason) continue;
			// The diagnostic comes from the state, and for unknown states from whether the reason
			// contains "awaiting".
			previous[vendor]=value; changes.Add(new(vendor,value.State,value.Reason,value.State=="active"?"REMOTE_ACTIVITY_CONFIRMED":value.State=="inactive"?"REMOTE_ACTIVITY_ENDED":value.Reason.Contains("awaiting",StringComparison.Ordinal)?"REMOTE_ADAPTER_PENDING":"REMOTE_STATUS_UNKNOWN"));
		}
		return changes.ToArray();
	}
}
/// <summary>
/// Known false means the remote state could not be determined; Source records which path decided.
/// </summary>
internal sealed record RemoteSessionObservation(bool Known,bool Active,string Source);
internal static class ReaderRemoteSession
{
	[System.Runtime.InteropServices.DllImport("wtsapi32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)][return:System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
	static extern bool WTSQuerySessionInformation(nint server,int session,int information,out nint buffer,out int bytes);
	[System.Runtime.InteropServices.DllImport("wtsapi32.dll")]static extern void WTSFreeMemory(nint memory);
	/// <summary>
	/// A failed or undersized query falls back on the system's terminal-server flag, which can
	/// confirm remote but never local. Otherwise any nonzero protocol value counts as remote.
	/// </summary>
	internal static RemoteSessionObservation Classify(bool querySucceeded,int bytes,short protocol,bool systemRemote)
	{ if(!querySucceeded||bytes<2) return systemRemote?new(true,true,"system_session_flag"):new(false,false,"query_failed"); return new(true,protocol!=0,"wts_protocol"); }
	/// <summary>
	/// Shared by all callers; checkedAt 0 means no query has run yet.
	/// </summary>
	static long checkedAt;static RemoteSessionObservation current=new(false,false,"not_checked");
	public static RemoteSessionObservation Current
	{
		get
		{
			// Results newer than 500 ms are reused without querying again.
			if(checkedAt!=0&&Environment.TickCount64-checkedAt<500) return current;
			bool ok=WTSQuerySessionInformation(nint.Zero,-1,16,out var value,out int bytes);short protocol=0;
			// The buffer is freed whenever it is non-null, and a null buffer counts as failure
			// even if the call reported success.
			try{if(ok&&bytes>=2&&value!=nint.Zero)protocol=System.Runtime.InteropServices.Marshal.ReadInt16(value);else if(value==nint.Zero)ok=false;}finally{if(value!=nint.Zero)WTSFreeMemory(value);}
			current=Classify(ok,bytes,protocol,System.Windows.Forms.SystemInformation.TerminalServerSession);checkedAt=Environment.TickCount64;return current;
		}
	}
	public static bool Active() => Current.Active;
}
internal sealed record ReaderRemoteObservation(string vendor, string state, string reason);
internal sealed record ReaderRemoteSnapshot(long tick, ReaderRemoteObservation[] tools)
{
	/// <summary>
	/// Example: tick 1000 read at 17000 is 16000 ms old, so it is inactive whatever the tools say.
	/// </summary>
	public bool Active => Environment.TickCount64 - tick < 15000 && tools.Any(t => t.state == "active");
}
