/*
 * Makes sure the WebView2 runtime is present and otherwise downloads and silently runs its
 * installer. Ensure passes ReaderRuntimeSetup.Ensure four steps: the install check, a download
 * into a fresh folder, a Microsoft signer check, and an installer launch with a five-minute limit,
 * all sharing one HttpClient.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace CourseDocuments;

internal static class ReaderRuntime {
    public static bool Installed() {
        // No runtime raises WebView2RuntimeNotFoundException; a null or empty version string also
        // counts as missing.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }
    /// <summary>
    /// Accepts the file only when the publisher signature is valid and the signer's simple name is
    /// exactly "Microsoft Corporation".
    /// </summary>
    public static bool MicrosoftInstaller(string file) {
        if (!WindowsPublisherTrust.Valid(file)) return false;
        using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
        return certificate.GetNameInfo(X509NameType.SimpleName, false) == "Microsoft Corporation";
    }
    public static async Task Ensure(Action<string> status, CancellationToken token) {
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        await ReaderRuntimeSetup.Ensure(Installed, async ct => {
            // A new GUID folder per download keeps separate runs from reusing or clobbering each
            // other's files.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader", "setup", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "MicrosoftEdgeWebview2Setup.exe");
            // Downloads are capped at 16 MiB; on any failure the partial file is deleted and the
            // error rethrown.
            try { await ReaderDownloads.Download(client, new("https://go.microsoft.com/fwlink/p/?LinkId=2124703"), file, 16 * 1024 * 1024, null, ct); return file; }
            catch { try { File.Delete(file); } catch { } throw; }
        }, MicrosoftInstaller, async (file, ct) => {
            var start = new ProcessStartInfo(file, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
            using var process = Process.Start(start) ?? throw new IOException("无法启动微软组件安装。");
            // Caller cancellation still surfaces as OperationCanceledException; the filter below
            // turns only the five-minute timeout into an IOException.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new IOException("组件安装超时，请稍后重新启动阅读器。"); }
        }, status, token);
    }
}
