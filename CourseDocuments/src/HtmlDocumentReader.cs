/*
 * Hosts an HTML document in a WebView2 control that may only show two in-memory pages per opened
 * document: a shell page and the content page it frames, both served from byte arrays by the
 * resource-request handler. Open creates a shared browser environment on first use, injects script
 * into the content's head, navigates to the shell and polls ReadState until the page reports
 * ready. Command, Marks and LocateMark run script in the shell and read its state back as JSON.
 * Response streams are kept until the shell's navigation completes, Clear runs or the panel is
 * disposed.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CourseDocuments
{
    /// <summary>
    /// Serialized with lower-case JSON names so it can go straight into page commands; every field
    /// after Y has a default, so a position needs only Page, X and Y.
    /// </summary>
    internal sealed record PageAnchor(
        [property: JsonPropertyName("page")] int Page,
        [property: JsonPropertyName("x")] double X,
        [property: JsonPropertyName("y")] double Y,
        [property: JsonPropertyName("width")] double Width = 0,
        [property: JsonPropertyName("height")] double Height = 0,
        [property: JsonPropertyName("space")] string Space = "pages",
        [property: JsonPropertyName("elementId")] string ElementId = null,
        [property: JsonPropertyName("elementY")] double ElementY = 0,
        [property: JsonPropertyName("line")] bool Line = false);
    /// <summary>
    /// Marks copies these properties into lower-case anonymous objects instead of serializing the
    /// record directly.
    /// </summary>
    internal sealed record LearningOverlay(string Id, PageAnchor Anchor, string Color = "yellow", string Kind = "bookmark");

    internal sealed partial class HtmlDocumentReader : Panel
    {
        private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(243, 244, 246), Visible = false };
        /// <summary>
        /// A new folder per instance keeps each reader's browser data apart; Dispose tries to
        /// delete it.
        /// </summary>
        private readonly string profileDirectory = Path.Combine(Path.GetTempPath(), "CourseDocumentReader.WebView2", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Bodies handed to WebView2 stay open here until ReleaseResponses disposes them.
        /// </summary>
        private readonly List<Stream> responseStreams = [];
        private CoreWebView2Environment environment;
        /// <summary>
        /// Shared Initialize task, so the environment is created once per instance unless that
        /// attempt faulted.
        /// </summary>
        private Task initializing;
        /// <summary>
        /// Both embed the same per-open id, so a request for an earlier document's URI no longer
        /// matches.
        /// </summary>
        private string shellUri, contentUri;
        private byte[] shell = [], content = [];
        /// <summary>
        /// Id of the latest shell navigation; only that navigation's completion releases response
        /// streams.
        /// </summary>
        private ulong navigationId;
        /// <summary>
        /// Asset URLs must carry this id, and it is compared again after the loader returns.
        /// </summary>
        private string assetSession;
        private Func<int, int, Task<byte[]>> assetLoader;
        public bool Active { get; private set; }
        public bool Selecting { get; private set; }
        public HtmlReadingState State { get; private set; } = new();
        public event Action EscapeRequested;

        public HtmlDocumentReader()
        {
            Controls.Add(web);
        }

        /// <summary>
        /// Reads an embedded text resource under the CourseDocuments prefix; a missing resource
        /// throws instead of yielding empty text.
        /// </summary>
        private static string Resource(string name)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CourseDocuments." + name) ?? throw new Exception("阅读资源缺失");
            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Must finish before any CoreWebView2 use. It turns off browser features such as dev
        /// tools, web messages, host objects and script dialogs, and installs handlers that deny
        /// permissions, new windows and downloads.
        /// </summary>
        private async Task Initialize()
        {
            environment = await CoreWebView2Environment.CreateAsync(null, profileDirectory,
                new("--disable-backgrounding-occluded-windows", null, null, false, null));
            CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await web.EnsureCoreWebView2Async(environment, options);
            CoreWebView2 view = web.CoreWebView2;
            CoreWebView2Settings settings = view.Settings;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsZoomControlEnabled = false;
            web.ZoomFactor = 1;
            view.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            view.NewWindowRequested += (_, e) => e.Handled = true;
            view.DownloadStarting += (_, e) => e.Cancel = true;
            // Escape is consumed only while selecting, and EscapeRequested is raised through
            // BeginInvoke so subscribers run after this key handler returns.
            web.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape && Selecting)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    BeginInvoke(() => EscapeRequested?.Invoke());
                }
            };

            // Top-level navigation is limited to about:blank, which Clear uses, and the current
            // shell URI; recording the shell's navigation id lets NavigationCompleted recognise
            // it.
            view.NavigationStarting += (_, e) =>
            {
                if (e.Uri != "about:blank" && e.Uri != shellUri)
                {
                    e.Cancel = true;
                    return;
                }
                if (e.Uri == shellUri) navigationId = e.NavigationId;
            };
            view.NavigationCompleted += (_, e) =>
            {
                if (e.NavigationId == navigationId) ReleaseResponses();
            };
            view.FrameNavigationStarting += (_, e) =>
            {
                // Frames may load only the current content URI, with any fragment ignored, and
                // only while a document is active.
                if (!Active || contentUri is null || e.Uri.Split('#')[0] != contentUri)
                    e.Cancel = true;
            };
            // Every request of every kind reaches the handler below, which always sets an
            // in-memory response.
            view.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            view.WebResourceRequested += async (_, e) =>
            {
                // The URL must carry a 32-hex-digit session id and two decimal numbers, which go
                // to the loader in that order.
                Match asset = Regex.Match(e.Request.Uri,
                    "^https://reader\\.vault\\.invalid/asset/([a-f0-9]{32})/(\\d+)/(\\d+)$");
                if (asset.Success)
                {
                    // The deferral keeps the request pending across the await; disposing it at
                    // block end completes it with whatever response was set.
                    using var deferral = e.GetDeferral();
                    string owner = assetSession;
                    try
                    {
                        // A mismatch, a failing loader or a number too large for int.Parse lands
                        // in the catch, which answers 403 with an empty body.
                        if (!Active || owner != asset.Groups[1].Value || assetLoader is null)
                            throw new InvalidOperationException();
                        byte[] data = await assetLoader(int.Parse(asset.Groups[2].Value),
                            int.Parse(asset.Groups[3].Value));
                        // Checked again because Clear or another Open can run while the loader is
                        // awaited.
                        if (!Active || assetSession != owner)
                            throw new InvalidOperationException();
                        MemoryStream assetStream = new(data, false);
                        responseStreams.Add(assetStream);
                        // The type is chosen from the first byte alone: for example data starting
                        // with 137 and longer than three bytes is served as image/png, while empty
                        // data or an unmatched first byte falls back to image/webp.
                        string kind = data.Length is not 0 && data[0] is 60 ? "image/svg+xml"
                            : data.Length > 3 && data[0] is 137 ? "image/png"
                            : data.Length > 3 && data[0] is 255 ? "image/jpeg"
                            : data.Length > 3 && data[0] is 71 ? "image/gif" : "image/webp";
                        e.Response = environment.CreateWebResourceResponse(assetStream, 200, "OK",
                            "Content-Type: " + kind + "\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n");
                    }
                    catch
                    {
                        e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Cache-Control: no-store");
                    }
                    return;
                }
                // The shell must match exactly, but content is compared without its fragment.
                bool atShell = Active && e.Request.Uri == shellUri;
                bool atContent = Active && e.Request.Uri.Split('#')[0] == contentUri;
                // Anything else, including a stale URI after Clear, gets an empty body with status
                // 403.
                MemoryStream stream = new(atShell ? shell : atContent ? content : [], false);
                responseStreams.Add(stream);
                // The shell allows only inline script and style and frames from the reader host;
                // content also allows data: URLs for script, style, images and fonts, images from
                // the reader host, and runs sandboxed with scripts allowed.
                string policy = atShell
                    ? "default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; frame-src https://reader.vault.invalid; connect-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'"
                    : "default-src 'none'; script-src 'unsafe-inline' data:; style-src 'unsafe-inline' data:; img-src data: https://reader.vault.invalid; font-src data:; connect-src 'none'; frame-src 'none'; object-src 'none'; form-action 'none'; base-uri 'none'; worker-src 'none'; sandbox allow-scripts";
                e.Response = environment.CreateWebResourceResponse(stream, atShell | atContent ? 200 : 403,
                    atShell | atContent ? "OK" : "Blocked",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: " + policy + "\r\nReferrer-Policy: no-referrer\r\n");
            };
        }

        /// <summary>
        /// Replaces any current document. pages is clamped to at least one for the bridge script,
        /// and chunks becomes a config with its session placeholder set to the new id. It polls up
        /// to 160 times 50 ms apart, about eight seconds, for readiness, returns early if Clear
        /// runs meanwhile, and throws on timeout or when the HTML has no head tag.
        /// </summary>
        public async Task Open(string html, int pages, string watermark, bool strong, JsonElement? chunks = null, Func<int, int, Task<byte[]>> loadAsset = null)
        {
            // Initialization is started once and shared, so concurrent Open calls await the same
            // environment instead of creating a second one; a failed one is started again.
            if (initializing is null || initializing.IsFaulted) initializing = Initialize();
            await initializing;
            // Dropping the previous document's streams and ids before the new ones are set keeps
            // old requests from matching.
            Clear();
            string id = Guid.NewGuid().ToString("N");
            shellUri = "https://reader.vault.invalid/shell/" + id;
            contentUri = "https://reader.vault.invalid/content/" + id;
            assetSession = id;
            assetLoader = loadAsset;
            string chunkScript = chunks is null ? ""
                : "window.__vaultChunkConfig=" + chunks.Value.GetRawText().Replace("__VAULT_NATIVE_SESSION__", id) + ";" + Resource("WebReaderChunks.js");
            // One inline block in this order: font flag, paint and image-preview scripts, optional
            // chunk config and script, then the bridge with the page count filled in.
            string script = "window.__vaultDesktopFont=true;" + Resource("WebReaderPaint.js") + Resource("WebReaderImagePreview.js")
                          + chunkScript
                          + Resource("WebReaderBridge.js").Replace("__PAGE_COUNT__", Math.Max(1, pages).ToString());
            // The tag name must end after "head", so a <header> element is not taken for it.
            int headAt = Regex.Match(html, @"<head[\s>/]", RegexOptions.IgnoreCase) is { Success: true } head ? head.Index : -1;
            // The script is placed right after the head tag's closing bracket, so for a tag like
            // head with a lang attribute it follows that bracket and precedes everything inside
            // the head.
            int insertAt = headAt < 0 ? -1 : html.IndexOf('>', headAt);
            if (insertAt < 0) throw new Exception("网页缺少文档头部");
            html = html.Insert(insertAt + 1, "<script>" + script + "</script>");
            content = Encoding.UTF8.GetBytes(html);
            // The shell receives the content URI and the watermark settings as JSON.
            shell = Encoding.UTF8.GetBytes(Resource("WebReaderShell.html")
                .Replace("__CONTENT_URI__", contentUri).Replace("__CONFIG__", JsonSerializer.Serialize(new { watermark, strong })));
            // Must be set before navigating, since the resource handler serves no page while it is
            // false.
            Active = true;
            // The browser starts hidden inside the panel and is shown with the first document.
            Visible = web.Visible = true;
            BringToFront();
            web.CoreWebView2.Navigate(shellUri);
            for (int attempt = 0; attempt < 160; attempt++)
            {
                await Task.Delay(50);
                if (!Active) return;
                HtmlReadingState current = await ReadState();
                if (current.Ready) return;
            }
            throw new Exception("HTML阅读初始化超时，请重新打开。");
        }

        /// <summary>
        /// Returns the cached State without running script when inactive or when the view is not on
        /// the current shell; otherwise it reads the page state as JSON, and a JSON null gives a
        /// fresh state.
        /// </summary>
        public async Task<HtmlReadingState> ReadState()
        {
            if (!Active || web.CoreWebView2?.Source != shellUri) return State;
            string raw = await web.CoreWebView2.ExecuteScriptAsync("window.__vaultState");
            State = JsonSerializer.Deserialize<HtmlReadingState>(raw, json) ?? new();
            return State;
        }

        /// <summary>
        /// The command is serialized as the argument of a call to the shell's command function; it
        /// is dropped silently when no shell is showing.
        /// </summary>
        public async Task Command(object command)
        {
            if (Active && web.CoreWebView2?.Source == shellUri)
                await web.CoreWebView2.ExecuteScriptAsync("window.__vaultCommand(" + JsonSerializer.Serialize(command) + ")");
        }

        /// <summary>
        /// Selecting is set before the select command, so Escape is handled as soon as selection
        /// starts.
        /// </summary>
        public async Task BeginSelection()
        {
            await Command(new { type = "image-preview-close" });
            Selecting = true;
            await Command(new { type = "select" });
        }

        /// <summary>
        /// Selecting is cleared even when the command is dropped.
        /// </summary>
        public async Task Cancel()
        {
            Selecting = false;
            await Command(new { type = "cancel" });
        }

        public async Task ScrollToAnchor(PageAnchor anchor, bool highlight)
        {
            await Command(new { type = "image-preview-close" });
            await Command(new { type = "scroll", anchor, highlight });
        }

        public async Task Marks(IEnumerable<LearningOverlay> marks, PageAnchor resume = null)
        {
            await Command(new
            {
                type = "marks",
                resume,
                marks = marks.Select(m => new { id = m.Id, anchor = m.Anchor, color = m.Color, kind = m.Kind })
            });
        }

        /// <summary>
        /// Tags the request with a fresh id and polls state up to 30 times, 20 ms apart, until the
        /// badge echoes that id; returns null on timeout or once the reader is inactive.
        /// </summary>
        public async Task<HtmlBadgePosition> LocateMark(string id, PageAnchor anchor)
        {
            string request = Guid.NewGuid().ToString("N");
            await Command(new { type = "mark-position", id, anchor, request });
            for (int attempt = 0; attempt < 30 && Active; attempt++)
            {
                HtmlReadingState current = await ReadState();
                if (current.Badge?.Request == request) return current.Badge;
                await Task.Delay(20);
            }
            return null;
        }

        public void CompleteSelection() { Selecting = false; }

        /// <summary>
        /// Called when the shell navigation completes, from Clear and from Dispose.
        /// </summary>
        private void ReleaseResponses()
        {
            foreach (Stream stream in responseStreams) stream.Dispose();
            responseStreams.Clear();
        }

        /// <summary>
        /// Returns to an inactive, hidden state: empty bytes, a null session and no loader make
        /// later and in-flight requests answer 403. The view is stopped and blanked only if it was
        /// ever created.
        /// </summary>
        public void Clear()
        {
            Active = false;
            Selecting = false;
            State = new();
            Visible = false;
            shell = [];
            content = [];
            assetSession = null;
            assetLoader = null;
            if (web.CoreWebView2 is not null)
            {
                web.CoreWebView2.Stop();
                web.CoreWebView2.Navigate("about:blank");
            }
            ReleaseResponses();
            shellUri = contentUri = null;
        }

        /// <summary>
        /// Clears and disposes the browser before releasing streams again and deleting the profile
        /// folder.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                Clear();
                web.Dispose();
                ReleaseResponses();
                // The per-instance profile folder may still be locked by browser processes, so
                // only IO and access errors are ignored.
                try { if (Directory.Exists(profileDirectory)) Directory.Delete(profileDirectory, true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Case-insensitive, so state properties from page script match the C# names regardless of
        /// casing.
        /// </summary>
        private static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true };
    }
}
