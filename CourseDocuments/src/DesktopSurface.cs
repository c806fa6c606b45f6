/*
 * Hosts a locked-down WebView2 page in one of three modes (main desktop, note popover or reading
 * context), served entirely from embedded resources. Start runs the initialization, which creates
 * a throwaway browser profile, disables browser features, intercepts every request and waits for
 * the mode's page to load before Ready turns true. JSON objects posted by the page surface through
 * the Command event, and Send posts host values back once Ready. Dispose shuts the browser down,
 * then releases the response streams and deletes the profile directory.
 */
using System.Text.Json;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CourseDocuments;

internal sealed class DesktopSurface : WebView2
{
    public event Action<JsonElement>? Command;
    /// <summary>
    /// A reserved .invalid host, so it does not resolve on the network; every request to it is
    /// answered from embedded resources by the WebResourceRequested handler.
    /// </summary>
    public const string Origin = "https://desktop.vault.invalid";
    public const string Index = Origin + "/index.html";
    public string PageUri { get; }
    /// <summary>
    /// Each instance gets its own GUID-named profile folder, removed again in Dispose, so surfaces
    /// do not share a profile folder.
    /// </summary>
    private readonly string profile = Path.Combine(AppContext.BaseDirectory,
        "user-data", "desktop-" + Guid.NewGuid().ToString("N"));
    private readonly bool isNote;
    private readonly bool isContext;
    /// <summary>
    /// Response streams handed to WebView2, kept alive until Dispose because the responses still
    /// refer to them after the handler returns.
    /// </summary>
    private readonly List<Stream> streams = [];
    private Task? initialization;
    public DesktopSurface(bool note = false, bool context = false)
    {
        isNote = note;
        isContext = context;
        // Context wins over note when both flags are set; with neither, the main index page is
        // used.
        PageUri = context ? Origin + "/context.html" :
            note ? Origin + "/note.html" : Index;
    }
    public bool Ready { get; private set; }
    // A failed initialization is started again on the next call instead of rethrowing.
    public Task Start() => initialization is { IsFaulted: false } ? initialization : initialization = Initialize();
    private async Task Initialize()
    {
        var env = await CoreWebView2Environment.CreateAsync(null, profile, new("--disable-backgrounding-occluded-windows"));
        var options = env.CreateCoreWebView2ControllerOptions();
        options.IsInPrivateModeEnabled = true;
        await EnsureCoreWebView2Async(env, options);
        var core = CoreWebView2!;
        var settings = core.Settings;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = true;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsZoomControlEnabled = false;
        // Every permission, download and popup is refused; marking NewWindowRequested handled
        // without supplying a window means no window opens.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // Only top-level navigation to this mode's own page is allowed, and every frame navigation
        // is cancelled.
        core.NavigationStarting += (_, e) =>
        {
            if (e.Uri != PageUri) e.Cancel = true;
        };
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        // Intercepts every URL from every source kind, so each load passes through the handler
        // below.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            // Each mode can fetch only its own three files, plus desktop.css, which every mode may
            // load; e.g. a note surface requesting /desktop.js gets null here.
            var name = e.Request.Uri switch
            {
                Index when !isNote && !isContext => "Desktop.html",
                _ when e.Request.Uri == Origin + "/desktop.css" => "Desktop.css",
                _ when e.Request.Uri == Origin + "/desktop.js" && !isNote && !isContext => "Desktop.js",
                _ when e.Request.Uri == Origin + "/note.html" && isNote => "NotePopover.html",
                _ when e.Request.Uri == Origin + "/note.css" && isNote => "NotePopover.css",
                _ when e.Request.Uri == Origin + "/note.js" && isNote => "NotePopover.js",
                _ when e.Request.Uri == Origin + "/context.html" && isContext => "ReadingContext.html",
                _ when e.Request.Uri == Origin + "/context.css" && isContext => "ReadingContext.css",
                _ when e.Request.Uri == Origin + "/context.js" && isContext => "ReadingContext.js",
                _ => null,
            };
            var source = name == null ? null : Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("CourseDocuments." + name);
            // An unmatched URL still gets a response, an empty body with status 403, so the
            // request is not passed on to the network.
            var stream = source ?? new MemoryStream();
            streams.Add(stream);
            // The type comes from the resource name: Desktop.css is text/css, NotePopover.js is
            // text/javascript, and HTML files or a blocked request are text/html.
            string type = name?.EndsWith(".css") == true ? "text/css" :
                name?.EndsWith(".js") == true ? "text/javascript" : "text/html";
            // The no-store and Content-Security-Policy headers go on every response, blocked ones
            // included; scripts may load only from this origin.
            e.Response = env.CreateWebResourceResponse(stream, source == null ? 403 : 200,
                source == null ? "Blocked" : "OK", "Content-Type: " + type + "; charset=utf-8\r\n" +
                "Cache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; " +
                "script-src 'self'; style-src 'self' 'unsafe-inline'; img-src data:; connect-src 'none'; " +
                "frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'\r\n");
        };
        core.WebMessageReceived += (_, e) =>
        {
            // Messages are accepted only while both the sending frame and the current top-level
            // document are this mode's page.
            if (e.Source != PageUri || core.Source != PageUri) return;
            try
            {
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                // Only JSON objects raise Command; Clone detaches the element from the document
                // that is disposed at the end of this block, and malformed JSON is dropped
                // silently.
                if (document.RootElement.ValueKind == JsonValueKind.Object) Command?.Invoke(document.RootElement.Clone());
            }
            catch (JsonException)
            {
            }
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess && core.Source == PageUri) Ready = true;
        };
        core.Navigate(PageUri);
        // Polls up to 200 times at 30 ms, about six seconds, for NavigationCompleted to set Ready.
        for (int i = 0; i < 200 && !Ready; i++) await Task.Delay(30);
        // The throw faults the task, so the next Start call runs a fresh initialization.
        if (!Ready) throw new Exception("界面加载失败，请重新打开阅读器。");
    }
    public void Send(object value)
    {
        // Values sent before loading finishes or after disposal are dropped rather than queued.
        if (Ready && !IsDisposed)
        {
            CoreWebView2!.PostWebMessageAsJson(JsonSerializer.Serialize(value));
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            // Cleared first so Send stops posting during teardown.
            Ready = false;
            // The browser is disposed before its streams and profile folder, so it has stopped
            // using them by the time they are released and deleted.
            base.Dispose(disposing);
            foreach (var stream in streams) stream.Dispose();
            streams.Clear();
            try
            {
                if (Directory.Exists(profile)) Directory.Delete(profile, true);
            }
            catch (IOException)
            {
                // WebView2 may still hold its random profile briefly during application shutdown.
            }
            catch (UnauthorizedAccessException)
            {
            }
            return;
        }
        // The finalizer path, or a repeat call on an already disposed control, goes straight to
        // the base.
        base.Dispose(disposing);
    }
}

internal sealed class DeviceIdentityException(string message, Exception inner) : Exception(message, inner);

/// <summary>
/// A message to the page, serialised by Send as {type, report}.
/// </summary>
internal sealed record NativeMessage<T1, T2>(T1 type, T2 report);
