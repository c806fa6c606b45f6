/*
 * Entry point: records a start event when launched without arguments, runs hardening checks, and
 * exits with a warning message if they fail. The "--enroll-machine" form with one argument runs
 * machine enrollment and exits with its result code. Otherwise a startup form runs first, and the
 * reader form opens only when that form sets OpenReader. Device-identity and profile failures in
 * the reader are reported in a message box.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;

namespace CourseDocuments;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Journey recording starts only for argument-free launches.
        if (args.Length == 0)
        {
            ReaderJourney.Begin("reader", "https://courses.example", ReaderBuildInfo.Version,
                ReaderBuildInfo.Release, null);
            ReaderJourney.Record("process_started", "");
        }
        // Hardening runs before the enrollment branch, so enrollment also needs it to pass.
        try { ReaderHardening.Initialize(); }
        catch (ReaderSafetyException security)
        {
            ReaderJourney.Record("startup_failed", security.Code);
            ReaderAnomalyJournal.StartupFailure(ReaderAnomalyJournal.HardeningType(security.Code),
                security.Code, security.Message, "startup_blocked", security.DiagnosticCode);
            MessageBox.Show(security.Message, "阅读器安全检查", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        if (args.Length == 2 && args[0] == "--enroll-machine")
        {
            try { Environment.ExitCode = Zenralia.Setup.MachineAttestation.Enroll(args[1]); }
            catch (Exception error)
            {
                // The exception's HResult becomes the exit code, or 13 when that is zero.
                Environment.ExitCode = error.HResult != 0 ? error.HResult : 13;
            }
            return;
        }
        ReaderAnomalyJournal.FlushStartup();
        ApplicationConfiguration.Initialize();
        using (var startup = new ReaderStartup())
        {
            Application.Run(startup);
            // The startup form is disposed before the reader form is created.
            if (!startup.OpenReader) return;
        }
        try
        {
            var form = new ReaderForm(null, null);
            form.Shown += (_, _) => ReaderJourney.Record("startup_ready", "");
            Application.Run(form);
        }
        catch (DeviceIdentityException error)
        {
            // Only these two exception types are caught here; any other exception leaves Main.
            ReaderJourney.Record("startup_failed", "device-identity");
            MessageBox.Show(error.Message, "设备凭证需要恢复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (ReaderProfileException error)
        {
            ReaderJourney.Record("startup_failed", "profile");
            MessageBox.Show(error.Message, "本机记录需要处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
