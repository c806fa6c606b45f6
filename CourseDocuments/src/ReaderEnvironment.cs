/*
 * Gathers local hints about virtual machines and video capture or mirrored display paths, and
 * turns them into at most two observations. Observe shares one background Collect task through the
 * gate-protected scan and started fields, reuses it for five minutes, and gives callers at most
 * five seconds before they get an unknown result. Collect reads the BIOS identity from the
 * registry, the CPUID hypervisor bit, present Plug and Play devices through SetupAPI and display
 * adapters through EnumDisplayDevices. It then hands everything to ClassifyInputs. ClassifyInputs
 * works only on its arguments, so Classify can drive it with supplied values.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CourseDocuments;

internal static class ReaderEnvironment
{
	private const uint DigcfPresent = 0x2;
	private const uint DigcfAllClasses = 0x4;
	private const uint SpdrpDeviceDesc = 0;
	private const uint SpdrpService = 4;
	private const uint SpdrpClass = 7;
	private const uint SpdrpFriendlyName = 12;
	private const uint RegSz = 1;
	private const int ErrorNoMoreItems = 259;
	private const uint AttachedToDesktop = 0x1;
	private const uint MirroringDriver = 0x8;
	/// <summary>
	/// These caps limit how many inputs and displays are examined and how many signals one
	/// observation carries; Collect and ClassifyInputs both apply them.
	/// </summary>
	private const int MaxInputs = 128;
	private const int MaxDisplays = 32;
	private const int MaxSignals = 16;

	/// <summary>
	/// These are the setup classes treated as possible video inputs; Collect reads names only for
	/// devices in these classes, and ClassifyInputs skips everything else.
	/// </summary>
	private static readonly string[] InputCategories = { "Camera", "Image", "Media", "Display" };
	/// <summary>
	/// gate guards scan and started, so concurrent Observe calls share one Collect task instead of
	/// each starting their own.
	/// </summary>
	private static readonly object gate = new();
	private static readonly TimeSpan interval = TimeSpan.FromMinutes(5);
	private static Task<EnvironmentObservation[]>? scan;
	private static long started;

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern nint SetupDiGetClassDevs(nint guid, string? enumerator, nint parent, uint flags);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiEnumDeviceInfo(nint devices, uint index, ref DeviceInfo device);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool SetupDiGetDeviceRegistryProperty(nint devices, ref DeviceInfo device, uint property,
		out uint type, byte[] buffer, uint size, out uint required);

	[DllImport("setupapi.dll")]
	private static extern bool SetupDiDestroyDeviceInfoList(nint devices);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice display, uint flags);

	/// <summary>
	/// Wraps bare names as Media-class inputs with an empty service, so every name passes the
	/// category filter but can never match the DisplayLink service check.
	/// </summary>
	internal static EnvironmentObservation[] Classify(string manufacturer, string model, bool hypervisor,
		IEnumerable<string> inputs, IEnumerable<EnvironmentDisplay> displays, bool systemReadable,
		bool inputsReadable, bool displaysReadable, string at) =>
		ClassifyInputs(manufacturer, model, hypervisor, inputs.Select(n => new EnvironmentInput(n, "Media", "")),
			displays, systemReadable, inputsReadable, displaysReadable, at);

	internal static EnvironmentObservation[] ClassifyInputs(string manufacturer, string model, bool hypervisor,
		IEnumerable<EnvironmentInput> inputs, IEnumerable<EnvironmentDisplay> displays, bool systemReadable,
		bool inputsReadable, bool displaysReadable, string at)
	{
		var observations = new List<EnvironmentObservation>();
		var vmSignals = new List<EnvironmentSignal>();
		// Word-boundary matching on the joined identity stops a vendor from matching inside a
		// longer word; KVM is instead compared against each field as a whole.
		string identity = (manufacturer + " " + model).ToLowerInvariant();

		foreach (string vendor in new[] { "vmware", "virtualbox", "qemu", "xen", "parallels", "bochs" })
		{
			if (Regex.IsMatch(identity, "\\b" + vendor + "\\b", RegexOptions.CultureInvariant))
				vmSignals.Add(new EnvironmentSignal("vm-model", vendor, "系统厂商/型号标识（可被修改，不是硬件证明）", "medium"));
		}
		if (manufacturer.Trim().Equals("KVM", StringComparison.OrdinalIgnoreCase)
			|| model.Trim().Equals("KVM", StringComparison.OrdinalIgnoreCase))
			vmSignals.Add(new EnvironmentSignal("vm-model", "KVM", "系统厂商/型号标识（可被修改，不是硬件证明）", "medium"));
		if (identity.Contains("amazon ec2") || identity.Contains("google compute engine"))
			vmSignals.Add(new EnvironmentSignal("cloud-model", "云主机型号，不能据此确认虚拟机", "系统厂商/型号标识", "limited"));
		if (manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
			&& model.Contains("Virtual Machine", StringComparison.OrdinalIgnoreCase))
			vmSignals.Add(new EnvironmentSignal("vm-model", "Microsoft Virtual Machine", "系统厂商/型号标识", "medium"));
		if (hypervisor)
			vmSignals.Add(new EnvironmentSignal("hypervisor-present", "系统报告已启用虚拟化；也可能是正常主机的Hyper-V/VBS", "CPUID虚拟化标志", "limited"));

		// An observation appears when any signal exists or when the identity was unreadable. For
		// example, the hypervisor bit on a host reporting an ordinary manufacturer and model
		// yields only hypervisor-present, so the status is uncertain. An unreadable identity with
		// no vm-model match yields unknown.
		if (vmSignals.Count > 0 || !systemReadable)
		{
			bool modelMatch = vmSignals.Any(x => x.id == "vm-model");
			observations.Add(new EnvironmentObservation("VM_ENVIRONMENT",
				modelMatch ? "detected" : systemReadable ? "uncertain" : "unknown",
				modelMatch ? "系统标识符合已知虚拟机型号，需核对合法使用环境"
					: systemReadable ? "仅发现虚拟化或云主机线索，不能确认运行于虚拟机" : "未能完整读取系统标识，虚拟机状态未知",
				vmSignals.Take(MaxSignals).ToArray(), at));
		}

		var captureSignals = new List<EnvironmentSignal>();
		string[] captureNames =
		{
			"magewell", "decklink", "blackmagic", "hdmi capture", "video capture", "cam link",
			"live gamer", "game capture", "视频采集", "采集卡"
		};
		foreach (EnvironmentInput input in inputs.Take(MaxInputs))
		{
			if (!InputCategories.Contains(input.category, StringComparer.OrdinalIgnoreCase))
				continue;
			string name = Clean(input.name);
			string lower = name.ToLowerInvariant();
			// Branch order matters. DisplayLink names or services are classed first, then webcam
			// names are dropped before capture names are tried. So "Elgato Facecam" is skipped,
			// while "Elgato Cam Link" matches cam link and becomes capture-input. Only the exact
			// generic names "usb video"/"usb视频" or the two vendor names fall through to
			// ambiguous-input.
			if (lower.Contains("displaylink") || input.service.Equals("dlkmd", StringComparison.OrdinalIgnoreCase)
				|| input.service.Equals("dlidusb", StringComparison.OrdinalIgnoreCase))
				captureSignals.Add(new EnvironmentSignal("usb-display", name, "PnP名称/驱动服务：USB显示扩展设备，不能据此推断采集或暂停阅读", "limited"));
			else if (lower.Contains("webcam") || lower.Contains("facecam") || lower.Contains("摄像头"))
				continue;
			else if (captureNames.Any(lower.Contains))
				captureSignals.Add(new EnvironmentSignal("capture-input", name, "本机PnP设备名称线索（可修改；存在不等于正在采集）", "limited"));
			else if (lower is "usb video" or "usb视频" || lower.Contains("elgato") || lower.Contains("avermedia"))
				captureSignals.Add(new EnvironmentSignal("ambiguous-input", name, "通用USB视频/厂商名称，无法区分摄像头或采集卡", "limited"));
		}

		string[] virtualDisplayNames =
		{
			"indirect display", "virtual display", "iddsample", "spacedesk", "duet display",
			"parsec", "sunlogin", "todesk", "虚拟显示"
		};
		foreach (EnvironmentDisplay display in displays.Take(MaxDisplays))
		{
			string name = Clean(display.name);
			string lower = name.ToLowerInvariant();
			// A display counts only when it is attached to the desktop and is either flagged as a
			// mirroring driver or named like a known virtual display; a detached virtual adapter
			// adds nothing.
			if ((display.flags & AttachedToDesktop) != 0
				&& ((display.flags & MirroringDriver) != 0 || virtualDisplayNames.Any(lower.Contains)))
				captureSignals.Add(new EnvironmentSignal("display-path", name, "EnumDisplayDevices：已连接桌面的镜像/虚拟显示标识", "medium"));
		}

		// Failed queries still become signals, so an unreadable device list produces a
		// CAPTURE_CHAIN observation with status unknown rather than no observation.
		if (!inputsReadable)
			captureSignals.Add(new EnvironmentSignal("input-query-unavailable", "未能读取本机采集设备列表", "本机设备查询", "limited"));
		if (!displaysReadable)
			captureSignals.Add(new EnvironmentSignal("display-query-unavailable", "未能读取显示适配器列表", "本机显示查询", "limited"));

		if (captureSignals.Count > 0)
		{
			// capture-input or display-path gives detected; usb-display or ambiguous-input gives
			// uncertain; query-failure signals alone leave unknown.
			string status = captureSignals.Any(x => x.id is "capture-input" or "display-path") ? "detected"
				: captureSignals.Any(x => x.id is "usb-display" or "ambiguous-input") ? "uncertain" : "unknown";
			// Distinct drops equal signals, and the ordinal sort by id then label runs before the
			// 16-signal cap, so enumeration order does not decide which signals are kept.
			observations.Add(new EnvironmentObservation("CAPTURE_CHAIN", status,
				"本机采集/显示环境线索；仅记录、不提示不拦截，不证明正在采集，第二台电脑或外部HDMI采集可能不可见",
				captureSignals.Distinct()
					.OrderBy(x => x.id, StringComparer.Ordinal)
					.ThenBy(x => x.label, StringComparer.Ordinal)
					.Take(MaxSignals).ToArray(), at));
		}

		return observations.ToArray();
	}

	/// <summary>
	/// Removes control characters and keeps at most 160 characters; null becomes empty, which
	/// Collect then treats as an unreadable identity.
	/// </summary>
	private static string Clean(string? value) =>
		new((value ?? "").Where(c => !char.IsControl(c)).Take(160).ToArray());

	/// <summary>
	/// This fallback is used on timeout or failure: one unknown observation for each of the two
	/// types, stamped with the current UTC time in round-trip format.
	/// </summary>
	private static EnvironmentObservation[] Unknown() =>
		new[] { "VM_ENVIRONMENT", "CAPTURE_CHAIN" }
			.Select(type => new EnvironmentObservation(type, "unknown", "环境查询超过时间预算或暂不可用；未据此限制使用",
				new[] { new EnvironmentSignal("query-unavailable", "本次未能完成环境查询", "本机系统查询", "limited") },
				DateTimeOffset.UtcNow.ToString("O")))
			.ToArray();

	public static async Task<EnvironmentObservation[]> Observe()
	{
		Task<EnvironmentObservation[]> work;
		lock (gate)
		{
			// && binds tighter than ||, so a scan starts when none exists, or when the last one
			// has finished and five minutes have passed on the monotonic tick count. A scan that
			// is still running is reused, even past the interval.
			if (scan == null || scan.IsCompleted && Environment.TickCount64 - started >= interval.TotalMilliseconds)
			{
				started = Environment.TickCount64;
				scan = Task.Run(Collect);
			}
			work = scan;
		}

		// Callers wait at most five seconds. After a timeout the scan keeps running, and a later
		// call can still pick up its result.
		if (await Task.WhenAny(work, Task.Delay(5000)) != work)
			return Unknown();
		// A faulted scan also maps to Unknown; it stays cached until the interval passes, so calls
		// in between get Unknown as well.
		try
		{
			return await work;
		}
		catch
		{
			return Unknown();
		}
	}

	private static EnvironmentObservation[] Collect()
	{
		string manufacturer = "";
		string model = "";
		bool hypervisor = false;
		// Each readable flag starts false and is set only when its query finishes normally;
		// exceptions in any section are swallowed so the other sections still run.
		bool systemReadable = false;
		bool inputsReadable = false;
		bool displaysReadable = false;
		var inputs = new List<EnvironmentInput>();
		var displays = new List<EnvironmentDisplay>();
		var clock = Stopwatch.StartNew();

		try
		{
			using RegistryKey? bios = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS");
			manufacturer = Clean(bios?.GetValue("SystemManufacturer") as string);
			model = Clean(bios?.GetValue("SystemProductName") as string);
			// Identity counts as readable only when both values are non-empty after cleaning.
			systemReadable = manufacturer.Length > 0 && model.Length > 0;
		}
		catch
		{
		}

		try
		{
			// CPUID leaf 1 reports the hypervisor-present flag in ECX bit 31, which int.MinValue
			// masks as 0x80000000.
			hypervisor = X86Base.IsSupported && (X86Base.CpuId(1, 0).Ecx & int.MinValue) != 0;
		}
		catch
		{
		}

		// This is INVALID_HANDLE_VALUE; the finally block destroys the device list only for a
		// handle that is neither zero nor invalid.
		nint invalidHandle = new IntPtr(-1);
		nint devices = IntPtr.Zero;
		try
		{
			devices = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DigcfPresent | DigcfAllClasses);
			if (devices == invalidHandle)
				throw new IOException();
			// At most 1024 devices are walked. The list counts as readable only when enumeration
			// ends with ERROR_NO_MORE_ITEMS, so stopping at this cap, the input limit or the time
			// limit leaves inputsReadable false.
			for (uint index = 0; index < 1024; index++)
			{
				var device = new DeviceInfo { cb = Marshal.SizeOf<DeviceInfo>() };
				if (!SetupDiEnumDeviceInfo(devices, index, ref device))
				{
					inputsReadable = Marshal.GetLastWin32Error() == ErrorNoMoreItems;
					break;
				}
				string category = Property(devices, ref device, SpdrpClass);
				if (InputCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
				{
					string name = Property(devices, ref device, SpdrpFriendlyName);
					if (name.Length == 0)
						name = Property(devices, ref device, SpdrpDeviceDesc);
					if (inputs.Count >= MaxInputs)
						break;
					inputs.Add(new EnvironmentInput(name, category, Property(devices, ref device, SpdrpService)));
				}
				// Enumeration stops after four seconds, which leaves room to finish within the
				// five-second wait in Observe.
				if (clock.ElapsedMilliseconds > 4000)
					break;
			}
		}
		catch
		{
		}
		finally
		{
			if (devices != IntPtr.Zero && devices != invalidHandle)
				SetupDiDestroyDeviceInfoList(devices);
		}

		try
		{
			// displaysReadable becomes true only when the adapter list ends before 32 entries;
			// filling all 32 slots leaves it false.
			for (uint index = 0; index < MaxDisplays; index++)
			{
				var display = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
				if (!EnumDisplayDevices(null, index, ref display, 0))
				{
					displaysReadable = true;
					break;
				}
				displays.Add(new EnvironmentDisplay(Clean(display.DeviceString), display.StateFlags));
			}
		}
		catch
		{
		}

		return ClassifyInputs(manufacturer, model, hypervisor, inputs, displays, systemReadable, inputsReadable,
			displaysReadable, DateTimeOffset.UtcNow.ToString("O"));
	}

	private static string Property(nint devices, ref DeviceInfo device, uint property)
	{
		// The 2048-byte buffer holds up to 1024 UTF-16 characters. A failed call, including one
		// whose value is too large, or a non-REG_SZ type returns empty. Unused zero bytes decode
		// as trailing NULs and are trimmed off.
		byte[] buffer = new byte[2048];
		if (!SetupDiGetDeviceRegistryProperty(devices, ref device, property, out uint type, buffer,
				(uint)buffer.Length, out _) || type != RegSz)
			return "";
		return Clean(Encoding.Unicode.GetString(buffer).TrimEnd('\0'));
	}

	/// <summary>
	/// Mirrors SP_DEVINFO_DATA; cb must hold the struct size before each enumeration call.
	/// </summary>
	private struct DeviceInfo
	{
		public int cb;
		public Guid ClassGuid;
		public uint DevInst;
		public nint Reserved;
	}

	/// <summary>
	/// Mirrors DISPLAY_DEVICEW with fixed-length inline strings; only DeviceString and StateFlags
	/// are read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DisplayDevice
	{
		public int cb;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string DeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceString;
		public uint StateFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceKey;
	}
}
