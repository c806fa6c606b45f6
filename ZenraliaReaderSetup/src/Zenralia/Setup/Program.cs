using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using CourseDocuments;
using Microsoft.Win32;

namespace Zenralia.Setup;
internal static class Program
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenraliaReader";
    [STAThread] private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--enroll-machine")
        {
            try { return MachineAttestation.Enroll(args[1]); }
            catch { return 13; }
        }
        ApplicationConfiguration.Initialize();
        try
        {
            if (args.Length == 1 && args[0] == "--verify-package")
            {
                using var payload = new BundledPayload();
                using var document = JsonDocument.Parse(File.ReadAllBytes(payload.Metadata));
                var release = InstallEngine.Current.Release(document.RootElement);
                var verified = Path.Combine(payload.Directory, "verified");
                Console.WriteLine(JsonSerializer.Serialize(new { signature = File.Exists(ReaderUpdatePackage.Extract(payload.Archive, verified, release, SetupKey.PublicKey)), version = release.version, release = release.release, files = Directory.EnumerateFiles(verified).Count(), level = "asInvoker", smartScreen = "on-demand" }));
                foreach (var path in Directory.EnumerateFiles(verified)) File.Delete(path);
                Directory.Delete(verified);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--launch") { InstallEngine.Current.Launch(); return 0; }
            var asUninstaller = string.Equals(Path.GetFileName(Environment.ProcessPath), "卸载越造阅读器.exe", StringComparison.OrdinalIgnoreCase);
            if ((args.Length == 1 && args[0] == "--uninstall") || (args.Length == 0 && asUninstaller))
            {
                if (MessageBox.Show("卸载越造阅读器？账号记录、笔记、阅读进度及设备凭证将保留。", "卸载越造阅读器", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 0;
                var target = asUninstaller ? InstallEngine.At(Path.GetDirectoryName(Environment.ProcessPath)!) : InstallEngine.Current;
                target.CheckTarget();
                var staging = Path.Combine(Path.GetTempPath(), "ZenraliaUninstall-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                var helper = Path.Combine(staging, "DorvoRa.exe");
                File.Copy(Environment.ProcessPath!, helper);
                var info = new ProcessStartInfo(helper) { UseShellExecute = false };
                info.ArgumentList.Add("--remove-installed");
                info.ArgumentList.Add(Environment.ProcessId.ToString());
                info.ArgumentList.Add(target.Root);
                Process.Start(info)?.Dispose();
                return 0;
            }
            if (args.Length == 3 && args[0] == "--remove-installed" && int.TryParse(args[1], out var processId))
            {
                try { using (var waiting = Process.GetProcessById(processId)) if (!waiting.WaitForExit(10000)) throw new IOException(); }
                catch (ArgumentException) { }
                var target = InstallEngine.At(args[2]);
                target.Remove();
                RemoveRegistration(target.Root);
                MessageBox.Show("阅读器已卸载，个人数据已保留。", "越造阅读器");
                return 0;
            }
            if (args.Length > 1 || (args.Length == 1 && args[0] != "--install")) return 2;
            ReaderJourney.Begin("installer", "https://reader-origin.example/", "", "");
            ReaderJourney.Record("installer_open");
            Application.Run(new InstallForm());
            return 0;
        }
        catch
        {
            if (args.Length == 1 && args[0] == "--verify-package") { Console.Error.WriteLine("PACKAGE_VERIFICATION_FAILED"); return 1; }
            MessageBox.Show("操作未完成，原有记录已保留。请关闭阅读器后重试，或联系管理员。", "越造阅读器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
    internal static void Register(InstallEngine engine, string helper, string version)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", "越造阅读器");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "elvania");
        key.SetValue("InstallLocation", engine.Root);
        key.SetValue("UninstallString", "\"" + engine.Uninstaller + "\" --uninstall");
        key.SetValue("DisplayIcon", helper);
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "越造阅读器.lnk"), helper);
        var groupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "越造阅读器");
        Directory.CreateDirectory(groupPath);
        Shortcut(Path.Combine(groupPath, "越造阅读器.lnk"), helper);
    }
    private static void Shortcut(string file, string target)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(file);
            try
            {
                link.TargetPath = target;
                link.Arguments = "--launch";
                link.WorkingDirectory = Path.GetDirectoryName(target);
                link.Description = "越造阅读器";
                link.IconLocation = target + ",0";
                link.Save();
            }
            finally { Marshal.FinalReleaseComObject(link); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
    private static void RemoveRegistration(string root)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            if (!string.Equals(key?.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)) return;
        }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "越造阅读器.lnk"));
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "越造阅读器");
        File.Delete(Path.Combine(path, "越造阅读器.lnk"));
        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
    }
}

internal sealed class BundledPayload : IDisposable
{
    internal string Directory { get; } = Path.Combine(Path.GetTempPath(), "ZenraliaInstall-" + Guid.NewGuid().ToString("N"));
    internal string Archive => Path.Combine(Directory, "reader.zip");
    internal string Metadata => Path.Combine(Directory, "release.json");
    internal BundledPayload()
    {
        System.IO.Directory.CreateDirectory(Directory);
        try
        {
            foreach (var item in new[] { ("Reader.package.zip", "reader.zip"), ("Reader.release.json", "release.json") })
            {
                using var source = typeof(Program).Assembly.GetManifestResourceStream(item.Item1) ?? throw new InvalidDataException();
                using var target = new FileStream(Path.Combine(Directory, item.Item2), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                source.CopyTo(target);
            }
        }
        catch { Dispose(); throw; }
    }
    public void Dispose()
    {
        foreach (var name in new[] { "reader.zip", "release.json" }) File.Delete(Path.Combine(Directory, name));
        if (!System.IO.Directory.EnumerateFileSystemEntries(Directory).Any()) System.IO.Directory.Delete(Directory);
    }
}
internal static class RuntimePreparation
{
    private static bool Installed()
    {
        try { return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { return false; }
    }
    internal static async Task Ensure(Action<string> status, CancellationToken token)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        await ReaderRuntimeSetup.Ensure(Installed, async ct =>
        {
            var root = Path.Combine(Path.GetTempPath(), "ZenraliaWebView2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var setup = Path.Combine(root, "MicrosoftEdgeWebview2Setup.exe");
            await ReaderDownloads.Download(client, new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"), setup, 16L * 1024 * 1024, null, ct);
            return setup;
        }, TrustedMicrosoft, async (setup, ct) =>
        {
            using var child = Process.Start(new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true }) ?? throw new IOException("无法启动微软组件安装。");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            await child.WaitForExitAsync(timeout.Token);
        }, status, token);
    }
    internal static bool TrustedMicrosoft(string file)
    {
        var path = Marshal.StringToCoTaskMemUni(file);
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(),
            UI = 2,
            Choice = 1,
            File = filePointer,
            State = 1,
            Flags = 4112
        };
        try
        {
            Marshal.StructureToPtr(new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path }, filePointer, false);
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file));
            return certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) == "Microsoft Corporation";
        }
        catch { return false; }
        finally
        {
            data.State = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.FreeHGlobal(filePointer);
            Marshal.FreeCoTaskMem(path);
        }
    }
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid action, ref TrustData data);
    [StructLayout(LayoutKind.Sequential)] private struct TrustData
    {
        public uint Size; public IntPtr Policy; public IntPtr Sip; public uint UI; public uint Revocation; public uint Choice; public IntPtr File;
        public uint State; public IntPtr StateData; public IntPtr Url; public uint Flags; public uint Context; public IntPtr Signature;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TrustFile
    {
        public uint Size; public IntPtr Path; public IntPtr Handle; public IntPtr Subject;
    }
}
internal static class SetupKey
{
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbbVNdS/tHqt/trA9Yt3usKccNNX/vmUOdzuLJW6YQZ8AuyCWr+P8oj3MqkgrfIc1DuSn8eapmZsca2Bs4s67Mg==";
}
