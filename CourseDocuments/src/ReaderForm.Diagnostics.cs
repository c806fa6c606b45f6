/*
 * Resolves the saved server address, probes it with the client's token state and last failure, and
 * sends the report to the desktop host, refusing overlapping runs.
 */
#pragma warning disable CA1416


namespace CourseDocuments;

internal sealed partial class ReaderForm : Form
{
    private async Task RunDiagnosticsAsync()
    {
        // A second call while a check runs throws instead of waiting.
        if (diagnosticWorking) throw new Exception("正在检查连接，请稍候。");
        diagnosticWorking = true;
        // The finally clears the flag even if the probe throws, so later checks can run.
        try
        {
            server.Text = ReaderEndpoint.ResolveSavedServer(server.Text, null);
            diagnosticReport = await ReaderDiagnostics.Probe(server.Text, api.Token != null, api.DiagnosticFailureCode ?? "", api.DiagnosticFailureAt, null, null);
            // The form may have been disposed during the await.
            if (!IsDisposed) desktop?.Send(new NativeMessage<string, ReaderDiagnosticReport>("diagnosticsReport", diagnosticReport));
        }
        finally { diagnosticWorking = false; }
    }
}
#pragma warning restore CA1416
