using System.Diagnostics;
using Zenralia.Setup;

namespace CourseDocuments;

/// <summary>
/// Shown before the reader window. It prepares the WebView2 runtime, the machine attestation
/// (its result is kept in attestation-result.json under the reader's local data) and a signed
/// newer version from the update service, showing each step's status. OpenReader becomes true
/// when this version may open; when a prepared newer version is started instead, or the window
/// is closed, it stays false and the program ends. A failure shows its message with the choice
/// to retry or close.
/// </summary>
internal sealed class ReaderStartup : Form
{
    readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new(20, 16, 20, 0), Text = "正在启动阅读器…" };
    readonly Button retry = new() { Text = "重试", Width = 82, Height = 32, Visible = false };
    readonly Button close = new() { Text = "关闭", Width = 82, Height = 32, Visible = false };
    /// <summary>
    /// Cancelled when the window closes, so the step that is running stops with it.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    public bool OpenReader { get; private set; }

    public ReaderStartup()
    {
        Text = ReaderBranding.Name; Icon = ReaderBranding.LoadIcon(); ClientSize = new(460, 200);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        AutoScaleDimensions = new(96, 96); AutoScaleMode = AutoScaleMode.Dpi; Font = new("Microsoft YaHei UI", 10); BackColor = Color.White;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new(0, 8, 12, 0), WrapContents = false };
        buttons.Controls.AddRange([close, retry]);
        Controls.Add(status); Controls.Add(buttons);
        Shown += async (_, _) => await Prepare();
        retry.Click += async (_, _) => await Prepare();
        close.Click += (_, _) => Close();
        FormClosed += (_, _) => closing.Cancel();
    }

    async Task Prepare()
    {
        retry.Visible = close.Visible = false;
        var token = closing.Token;
        try
        {
            var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CourseDocumentReader");
            await ReaderRuntime.Ensure(ShowStatus, token);
            await ReaderAttestationSetup.Ensure(Path.Combine(state, "attestation-result.json"), ReaderBuildInfo.Version, ReaderBuildInfo.Release,
                () => MachineAttestation.Ready(), MachineAttestation.TpmAvailable, (diagnostic, cancel) => MachineAttestation.Prepare(diagnostic, cancel),
                ShowStatus, token);
            // Prepare bounds the version check itself; a download runs until it ends or the window
            // closes.
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var next = await ReaderClientUpdate.Prepare(client, new Uri(ReaderIntegrityKey.ServiceOrigin), ReaderIntegrityKey.PublicKey,
                Version.Parse(ReaderBuildInfo.Version),
                ReaderClientUpdate.InstallationCache(AppContext.BaseDirectory, Path.Combine(state, "updates"), ReaderIntegrityKey.PublicKey),
                ShowStatus, token, ReaderBuildInfo.Release);
            if (next is null) OpenReader = true;
            else
            {
                // The newer version is started with this one's local records and journey, as the
                // installer's launcher does.
                ReaderClientUpdate.RequireHandoff(Environment.ProcessPath!, next);
                var start = new ProcessStartInfo(next) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(next)! };
                start.Environment[ReaderProfile.EnvironmentName] = ReaderProfile.Directory;
                ReaderJourney.Handoff(start);
                Process.Start(start)?.Dispose();
            }
            Close();
        }
        catch (Exception error)
        {
            // After the window closed there is nobody to tell.
            if (token.IsCancellationRequested) return;
            ReaderJourney.Record("startup_failed", error.Data["UpdateStage"] as string ?? "startup");
            status.Text = error.Message;
            retry.Visible = close.Visible = true;
        }
    }

    void ShowStatus(string text) => status.Text = text;
}
