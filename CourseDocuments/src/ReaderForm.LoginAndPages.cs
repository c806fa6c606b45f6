/*
 * Signs a reader into the server, opens a document, and streams its page images into a scrolling
 * view. LoginAndLoad resets the UI and signs in. It then runs the screen checks, loads learning
 * data and the catalog, and falls back to ShowLogin when no token remains. OpenDocument asks the
 * server to open a document. It then either hands off to the HTML path or sets up the page view
 * and jumps to a resume anchor. LoadVisiblePages downloads and decodes images for the viewport and
 * nearby pages, and FitPages lays them out while holding the reading position. ClearReading bumps
 * a shared `generation` counter, and every async step compares it after each await to drop stale
 * results.
 */
using System.Buffers;
using System.Drawing;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Forms;

namespace CourseDocuments;

internal sealed partial class ReaderForm : Form
{
    /// <summary>
    /// Returns before touching any UI state when the security flag is set or the hardening check
    /// throws. The login button stays disabled until the finally block, so a second click cannot
    /// start an overlapping attempt.
    /// </summary>
    async Task LoginAndLoad()
    {
        if (securityBlocked)
        {
            loginMessage.Text = "安全校验未通过，请重新启动官方程序包。";
            return;
        }
        try
        {
            ReaderHardening.EnsureAllowed();
        }
        catch (ReaderSafetyException error)
        {
            BlockReaderSafety(error);
            return;
        }
        // The previous session's catalog, files and page timer are cleared first, so a failed
        // attempt leaves no earlier documents on screen.
        login.Enabled = false;
        currentDirectory = null;
        files.Rows.Clear();
        timer.Stop();
        refresh.Enabled = false;
        documents.Nodes.Clear();
        readableDocuments.Clear();
        try
        {
            ClearReading("正在登录…");
            // SetServer runs before Login so the sign-in request goes to the address currently
            // typed in the form.
            api.SetServer(server.Text); await api.Login(username.Text.Trim(), password.Text);
            await ReaderCaptureObservation.Observe();
            await api.ObserveDisplays(true);
            // Display sharing, unavailable capture and an expired policy are tolerated here, so
            // the user still reaches the catalog. Any other failure logs out before rethrowing, so
            // no token outlives a refused login.
            try { EnsureScreenAccess(true); }
            catch (ReaderScreenAccessException)
                when (screenBlock is ReaderScreenBlock.DisplaySharing
                    or ReaderScreenBlock.CaptureUnavailable
                    or ReaderScreenBlock.PolicyExpired)
            {
            }
            catch { await api.Logout(); throw; }
            SaveSuccessfulReaderLogin();
            StartReaderIdle();
            progressAccount = new Uri(server.Text.Trim()).GetLeftPart(UriPartial.Authority).ToLowerInvariant()
                + "\n" + username.Text.Trim().ToLowerInvariant();
            // Learning state and pending items are reset before the flush and refresh, so marks
            // from a previous account never show for this one.
            learningState = new();
            selectedLearningMark = null;
            editorDocumentId = null;
            noteEditor.Visible = false;
            learningDrawer.Visible = false;
            learningPending.Clear();
            await api.FlushPendingLearning(false);
            await RefreshLearning();
            // RefreshLearning can leave the session without a token; this turns that into a
            // failure carrying whatever text loginMessage holds.
            if (api.Token == null) throw new Exception(loginMessage.Text);
            // The password is cleared only after every step above succeeded, so a failed attempt
            // keeps it for a retry.
            password.Clear();
            loginMessage.Text = ""; accountLabel.Text = api.UserName;
            loginPanel.Visible = false; readerShell.Visible = true;
            AcceptButton = null;
            refresh.Enabled = true; timer.Start();
            await LoadCatalog();
            message.Text = readableDocuments.Count == 0 ? "暂无已授权课程，请联系教练。" : "选择文件后点击「打开阅读」，或双击文件行。";
            emptyState.Text=message.Text;
        }
        catch (Exception error) { ReaderJourney.Record("login_client_failed",IsNetworkFailure(error)?"network":"client-login"); if(IsNetworkFailure(error))api.ReportAnomaly("NETWORK_SYNC","login-network",error.Message,"login_rejected");if(!IsNetworkFailure(error)) ClearReading(error.Message); if(api.Token!=null&&loginPanel.Visible) await api.Logout(); if(api.Token==null) ShowLogin(error.Message); }
        finally { login.Enabled = true; }
    }
    /// <summary>
    /// Tears down reading, editor and floating-mark state and empties the catalog before showing
    /// the login panel; it does not log out. In ModernDesktop mode no Enter-key default or focus is
    /// set.
    /// </summary>
    void ShowLogin(string error)
    {
        DesktopReading(false);
        CloseNotePopover(true);
        desktopDirty = false;
        desktop?.Send(new { type = "editorClosed" });
        CloseFloatingMark(true);
        ResetCourseCover(true);
        currentDirectory = null;
        files.Rows.Clear();
        readableDocuments.Clear();
        documents.Nodes.Clear();
        loginMessage.Text = error;
        readerShell.Visible = false;
        loginPanel.Visible = true;
        AcceptButton = ModernDesktop ? null : login;
        timer.Stop();
        if (!ModernDesktop) username.Focus();
    }
    /// <summary>
    /// The target is an anchor to jump to, and fromBeginning ignores saved progress. When
    /// targetVersion is given, it must equal the server's current version or the open is abandoned.
    /// </summary>
    async Task OpenDocument(DocumentItem item, PageAnchor? target = null, bool fromBeginning = false, int? targetVersion = null)
    {
        // The trace collects timings for this opening: Checks and Open here, and Decode
        // accumulated later by LoadVisiblePages through openingTrace.
        var opening = new ReaderOpeningTrace(item.Id, api.Token);
        openingTrace = opening;
        // An invalid screen policy with a live token forces a session renewal first; the returned
        // handle is disposed at once, and a failure abandons the open with its message.
        if (api.Token != null && !api.ScreenPolicy.Valid)
        {
            try
            {
                using (await api.RenewSession(() => readerIdle.Age(Environment.TickCount64))) { }
            }
            catch (Exception error) { message.Text = error.Message; SyncDesktop(true); return; }
        }
        await ReaderCaptureObservation.Observe();
        await api.ObserveDisplays(true);
        // A refused screen check returns without changing the reading area.
        try { EnsureScreenAccess(true); } catch (ReaderScreenAccessException) { return; }
        if (networkSuspended) { message.Text = "正在重连，请等待网络和权限核验恢复后再打开文件。"; return; }
        ClearReading("正在验证授权并准备页面，首次打开可能需要几十秒，请稍候…");
        // Searches only top-level nodes and their direct children for the item's course and
        // category; the current directory is kept when nothing matches.
        if (ModernDesktop)
        {
            currentDirectory = documents.Nodes.Cast<TreeNode>()
                .SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).Select(n => n.Tag).OfType<DirectoryItem>()
                .FirstOrDefault(d => d.CourseId == item.CourseId && d.CategoryId == item.CategoryId) ?? currentDirectory;
        }
        EnterReading(item);
        // ClearReading above already bumped the generation; capturing it here lets the check after
        // the request drop a response if the view was reset meanwhile.
        var requestGeneration = generation;
        opening.Generation = generation;
        opening.Checks = Environment.TickCount64 - opening.Started;
        try
        {
            EnsureScreenAccess(false);
            var openStarted = Environment.TickCount64;
            // HTML items, unless ForceImageTest, request the chunked view with bootstrap data;
            // start is 0 for fromBeginning, else the target page plus an escaped element id, e.g.
            // page 3 with element "a b" gives "&start=3&element=a%20b". Other items send no query.
            using var result = await api.Json($"/api/reader/documents/{item.Id}/open" + (IsHtml(item)&&!ForceImageTest? "?view=html-chunks&bootstrap=1" + (fromBeginning ? "&start=0" : target == null ? "" : "&start=" + target.Page + (target.ElementId == null ? "" : "&element=" + Uri.EscapeDataString(target.ElementId)))
                : ""));
            opening.Open = Environment.TickCount64 - openStarted;
            if (requestGeneration != generation) return;
            currentId = item.Id;
            currentPage = 0;
            pageCount = result.RootElement.GetProperty("pageCount").GetInt32();
            currentVersion = result.RootElement.GetProperty("version").GetInt32();
            // A mark from another document version cannot be placed, so reading is cleared and
            // learning reloaded instead of jumping to a wrong spot.
            if (target != null && targetVersion != null && targetVersion != currentVersion)
            {
                ClearReading("资料版本已更新，该标记需要重新定位。");
                await RefreshLearning();
                return;
            }
            // The bootstrap element is cloned because `result` is disposed when this method
            // returns, and a cloned JsonElement does not depend on its document.
            if (result.RootElement.TryGetProperty("renderMode", out var mode) && mode.GetString() == "html-chunks")
            {
                await OpenHtmlDocument(
                    item,
                    target,
                    fromBeginning,
                    targetVersion,
                    result.RootElement.TryGetProperty("htmlBootstrap", out var bootstrap)
                        ? bootstrap.Clone()
                        : null);
                return;
            }
            // Any mode other than html-chunks or pages is refused; a missing renderMode is treated
            // as pages.
            if (result.RootElement.TryGetProperty("renderMode", out var renderMode)
                && renderMode.GetString() != "pages")
                throw new Exception("资料需要以安全图像方式阅读，请更新阅读器后重试。");

            // An explicit target wins; otherwise, unless fromBeginning, the saved progress for
            // this document at this same version is used.
            var resume = target ?? (fromBeginning ? null : learningState.Progress
                .FirstOrDefault(p => p.DocumentId == item.Id && p.Version == currentVersion)?.Anchor);
            // Widths cap download resolution later; an absent array gives an empty list, which
            // makes every page use the 6400 fallback.
            pageSourceWidths = result.RootElement.TryGetProperty("pageSizes", out var widths)
                && widths.ValueKind == JsonValueKind.Array
                ? widths.EnumerateArray().Select(v => v.GetProperty("width").GetInt32()).ToArray()
                : [];
            double[]? pageAspects = null;
            // Aspect ratios are used only when there is one size per page; each is height/width,
            // so 600x800 gives 1.333. A missing dimension or a non-positive width falls back to
            // 1.2.
            if (result.RootElement.TryGetProperty("pageSizes", out var sizes)
                && sizes.ValueKind == JsonValueKind.Array
                && sizes.GetArrayLength() == pageCount)
                pageAspects = sizes.EnumerateArray().Select(size => size.TryGetProperty("width", out var width)
                    && size.TryGetProperty("height", out var height)
                    && width.TryGetDouble(out var sourceWidth)
                    && height.TryGetDouble(out var sourceHeight)
                    && sourceWidth > 0 ? sourceHeight / sourceWidth : 1.2).ToArray();

            // The resume page is clamped into range, so page 12 of a 10-page document becomes
            // index 9.
            priorityPage = resume == null ? -1 : Math.Clamp(resume.Page, 0, pageCount - 1);
            // positioningPages makes QueueVisiblePages and LoadVisiblePages return early while the
            // layout and jump are set up; the finally block clears it.
            positioningPages = true; pageZoom.Reset();
            // Continuous strip layout is used when the server asks for it or the item is a docx.
            pages.Reset(pageCount, pageAspects,
                result.RootElement.TryGetProperty("pagePresentation", out var pagePresentation)
                && pagePresentation.GetString() == "continuous-strips"
                || item.Format.Equals("docx", StringComparison.OrdinalIgnoreCase));
            pages.Visible = true;
            emptyState.Visible = false;
            canvas.AutoScrollPosition = Point.Empty;
            FitPages();
            // Without a resume anchor, loading starts now in foreground-only mode; its finally
            // queues a full pass including prefetch.
            if (resume == null)
            {
                positioningPages = false;
                await LoadVisiblePages(true);
            }
            // Anchors from the HTML view (html-v1) become an approximate page anchor that keeps
            // the page and vertical fraction and zeroes the other fields.
            var legacyResume = resume?.Space == "html-v1";
            UpdateLearningOverlays();
            if (resume != null)
            {
                if (legacyResume)
                    resume = new PageAnchor(Math.Clamp(resume.Page, 0, pageCount - 1), 0,
                        Math.Clamp(resume.Y, 0, 1), 0, 0);
                await NavigateLearningAnchor(resume, target != null);
            }
            if (legacyResume) message.Text = "已按旧进度大致定位；原笔记和网页位置保留，可重新定位。";
            else if (IsHtml(item)) message.Text = "当前为图像阅读，网页按钮不能点击；可继续做笔记。";
        }
        catch (Exception exception)
        {
            // Errors are handled only if the view was not reset meanwhile. A 429 sends the user
            // back to the file list with a rate-limit notice.
            if (requestGeneration == generation)
            {
                if (exception is VaultRequestException { Status: 429 } rateLimited)
                {
                    ClearReading(exception.Message);
                    readingPanel.Visible = false;
                    browserPanel.Visible = true;
                    PopulateFileList();
                    NotifyRateLimit(rateLimited);
                }
                // A lost connection is left to the network recovery; a server failure such as a
                // 503 while the connection stands is shown like any other error.
                else if (!IsNetworkFailure(exception) || !networkSuspended)
                {
                    ClearReading(exception.Message);
                    if (ModernDesktop && api.Token != null) desktop?.Send(new { type = "readingError", message = exception.Message });
                }
                if (api.Token == null) ShowLogin(exception.Message);
            }
        }
        finally
        {
            // Runs on every exit, including the early returns, so positioning never stays blocked.
            positioningPages = false;
            priorityPage = -1;
        }
    }
    /// <summary>
    /// Skips while positioning, laying out, showing HTML, or before the form has a handle. An
    /// in-flight download is cancelled when its page is off screen and either a visible page lacks
    /// an image or the page has left the ordered plan.
    /// </summary>
    void QueueVisiblePages()
    {
        if (positioningPages || currentId == null || pages.PageCount == 0 || !pages.Visible || htmlReader.Active
            || layingOutPages || IsDisposed || !IsHandleCreated) return;
        FitPages();
        if (canvas.ClientSize.Height > 120 && downloadingPage >= 0)
        {
            // The 20-pixel offset matches the top margin FitPages gives the pages control.
            var top = Math.Max(0, -canvas.AutoScrollPosition.Y - 20);
            var visible = pages.VisiblePages(top, canvas.ClientSize.Height);
            if (!visible.Contains(downloadingPage) && (visible.Any(page => pages.ImageAt(page) == null)
                || !ReaderPagePlan.Ordered(visible.FirstOrDefault(pages.PageAt(top)),
                    pageCount, visible).Contains(downloadingPage))) pageDownload?.Cancel();
        }
        // BeginInvoke defers loading until the current message, such as a scroll, has been
        // handled.
        BeginInvoke(async () => { if (!IsDisposed) await LoadVisiblePages(); });
    }
    /// <summary>
    /// Only one pass runs at a time; a call during a pass sets pendingPages, which breaks the page
    /// loop and makes the do-while plan again from the new viewport.
    /// </summary>
    async Task LoadVisiblePages(bool foregroundOnly = false)
    {
        if (positioningPages || currentId == null || pages.PageCount == 0 || !pages.Visible || htmlReader.Active
            || api.ContentRetrySeconds > 0 || canvas.ClientSize.Width < 160 || canvas.ClientSize.Height < 120) return;
        if (loading) { pendingPages = true; return; }
        loading = true;
        var id = currentId;
        var requestGeneration = generation;
        try
        {
            do
            {
                pendingPages = false;
                if (requestGeneration != generation || currentId != id) return;
                var viewportTop = Math.Max(0, -canvas.AutoScrollPosition.Y - 20);
                var visibleList = pages.VisiblePages(viewportTop, canvas.ClientSize.Height);
                // A priority page goes first when visible, otherwise it is the only visible entry,
                // so a resume loads the target page before anything else.
                if (priorityPage >= 0)
                    visibleList = visibleList.Contains(priorityPage)
                        ? ([priorityPage, .. visibleList.Where(p => p != priorityPage)]) : [priorityPage];
                currentPage = priorityPage >= 0 ? priorityPage : visibleList.FirstOrDefault(pages.PageAt(viewportTop));
                // Preload direction follows the last change of current page; an unchanged page
                // keeps the earlier direction.
                if (lastPreloadPage != currentPage)
                    preloadDirection = currentPage >= lastPreloadPage ? 1 : -1;
                lastPreloadPage = currentPage;
                var plan = ReaderPagePlan.Ordered(currentPage, pageCount, visibleList, preloadDirection);
                var wanted = plan.ToHashSet();
                var loadOrder = foregroundOnly ? visibleList : plan;
                // Images for pages outside the plan are released before new downloads start.
                pages.Retain(wanted);
                ReportVisiblePageViews();
                foreach (var page in loadOrder)
                {
                    // displayPixels is the pane width rounded up to a multiple of 128 within
                    // 256..6400: width 1000 gives (1127/128)*128 = 1024. An image at least
                    // min(source width, displayPixels) wide is kept, so with an 800-pixel source
                    // an 800-wide image suffices.
                    var sourceWidth = page < pageSourceWidths.Length ? pageSourceWidths[page]
                        : 6400;
                    var displayPixels = Math.Clamp(
                        (Math.Max(256, pages.Width) + 127)
                        / 128 * 128,
                        256, 6400);
                    if (pages.ImageAt(page) is { } existing
                            && existing.Width >= Math.Min(sourceWidth, displayPixels))
                        continue;
                    if (pendingPages) break;
                    // Off-screen pages are skipped when pages refuses prefetch. In slow mode, they
                    // are also skipped unless next to the current page.
                    if (!visibleList.Contains(page) && (!pages.CanPrefetch(page)
                        || (Environment.TickCount64 < slowPagesUntil
                            && Math.Abs(page - currentPage) > 1))) continue;
                    var prefetch = !visibleList.Contains(page);
                    // Each download gets its own token source so QueueVisiblePages can cancel just
                    // this page.
                    pageDownload?.Dispose(); pageDownload = new CancellationTokenSource();
                    downloadingPage = page; var started = Environment.TickCount64;
                    if(!prefetch)pageLabel.Text=$"正在加载第 {page+1} / {pageCount} 页…";
                    SyncDesktop(true);
                    var bytes = await api.Page(id, page, currentVersion, pageDownload.Token, prefetch, displayPixels);
                    // A download over 1.5 s turns on slow mode for the next 30 s.
                    if (Environment.TickCount64 - started > 1500) slowPagesUntil = Environment.TickCount64 + 30000;
                    try
                    {
                        if (requestGeneration != generation || currentId != id || IsDisposed) return;
                        var decoding = Environment.TickCount64;
                        // Decoding runs off the UI thread. The copy into a new Bitmap detaches the
                        // image from the stream, which Image.FromStream otherwise needs for the
                        // image's lifetime.
                        var image = await Task.Run(() =>
                        {
                            using var stream = new MemoryStream(bytes);
                            using var source = Image.FromStream(stream);
                            return new Bitmap(source);
                        });
                        if (requestGeneration != generation || currentId != id || IsDisposed)
                        { image.Dispose(); return; }
                        // The screen check runs before the page is shown; a refusal disposes the
                        // image and ends the pass through the outer catch.
                        try { EnsureScreenAccess(false); }
                        catch { image.Dispose(); throw; }
                        if (openingTrace != null)
                            openingTrace.Decode += Environment.TickCount64 - decoding;
                        pages.SetPage(page, image, !prefetch);
                    }
                    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
                    pages.LimitMemory(visibleList.ToHashSet(), currentPage);
                    FitPages(); SyncDesktop(true);
                    // In slow mode, prefetches are spaced 120 ms apart.
                    if (prefetch && Environment.TickCount64 < slowPagesUntil)
                        await Task.Delay(120);
                }
                FitPages();
                pageLabel.Text = $"连续阅读 · {currentPage + 1} / {pageCount} · 向下滚动继续";
                message.Text = "连续阅读 · 向下滚动继续 · 按 Esc 返回文件列表";
                RecordReadingProgress();
                ReportVisiblePageViews();
            } while (pendingPages);
        }
        catch (OperationCanceledException) when (pageDownload?.IsCancellationRequested == true)
        { pendingPages = currentId == id && generation == requestGeneration; }
        catch (Exception exception)
        {
            if (requestGeneration == generation)
            {
                if (exception is VaultRequestException { Status: 429 } rateLimited)
                    NotifyRateLimit(rateLimited);
                else if (!IsNetworkFailure(exception)) ClearReading(exception.Message);
                if (api.Token == null) ShowLogin(exception.Message);
            }
        }
        finally
        {
            downloadingPage = -1; pageDownload?.Dispose(); pageDownload = null;
            loading = false;
            // A pending or foreground-only pass queues a further full pass.
            if (pendingPages || foregroundOnly) if (currentId != null && !IsDisposed) QueueVisiblePages();
        }
    }
    /// <summary>
    /// Keeps the reading position across resizes by recording the page under the viewport and the
    /// fraction into it. For example, top 1520 on a page at 1000 with height 1040 gives 0.5; after
    /// relayout to top 770 and height 800, it scrolls to 770+400+20 = 1190.
    /// </summary>
    void FitPages()
    {
        if (layingOutPages || pages.PageCount == 0 || canvas.ClientSize.Width < 160
            || canvas.ClientSize.Height < 120)
            return;
        // The flag blocks re-entry from QueueVisiblePages and nested FitPages while scroll and
        // layout change.
        layingOutPages = true;
        try
        {
            var oldBounds = pages.Bounds;
            var oldOffset = pages.ViewportOffset;
            var oldScroll = Math.Max(0, -canvas.AutoScrollPosition.Y);
            var viewportTop = Math.Max(0, oldScroll - 20);
            var oldWidth = Math.Max(1, pages.Width);
            var oldHeight = pages.LogicalHeight;
            var anchorPage = pages.PageAt(viewportTop);
            var anchorFraction = Math.Clamp(
                (viewportTop - pages.PageTop(anchorPage))
                / (double)Math.Max(1, pages.PageHeight(anchorPage)), 0, 1);
            // 20 pixels of margin on each side; ModernDesktop can cap the width further.
            var viewportWidth = Math.Max(1, canvas.ClientSize.Width - 40);
            if (ModernDesktop && desktopPageMaxWidth > 0)
                viewportWidth = Math.Min(viewportWidth, desktopPageMaxWidth);
            var width = pageZoom.Resolve(viewportWidth, canvas.ClientSize.Height,
                pages.RatioAt(currentPage));
            pages.FitWidth(width, canvas.ClientSize.Height);
            // Trailing space lets the last page scroll to the top: viewport height minus last page
            // height plus 20, at least 40. A 900 viewport and a 700 last page give 220.
            var extraTrailingSpace = Math.Max(40,
                canvas.ClientSize.Height - pages.PageHeight(pages.PageCount - 1) + 20);
            canvas.AutoScrollMinSize = new Size(
                width + 40,
                pages.LogicalHeight + extraTrailingSpace);
            if (oldWidth != width || oldHeight != pages.LogicalHeight)
                canvas.AutoScrollPosition = new Point(0,
                    pages.PageTop(anchorPage) + (int)Math.Round(anchorFraction
                        * pages.PageHeight(anchorPage)) + (oldScroll > 0 ? 20 : 0));
            var scroll = canvas.AutoScrollPosition;
            // The pages control is placed at the visible part of the scrolled canvas, with an
            // offset into its logical content and horizontal centring of at least 20.
            pages.SetViewportOffset(Math.Max(0, -scroll.Y - 20));
            pages.Location = new(
                Math.Max(20, (canvas.ClientSize.Width - width) / 2) + scroll.X,
                20 + scroll.Y + pages.ViewportOffset);
            canvas.PerformLayout();
            // The canvas is repainted only when the bounds, offset or height changed.
            if (oldBounds != pages.Bounds || oldOffset != pages.ViewportOffset || oldHeight != pages.LogicalHeight)
                canvas.Invalidate(true);
        }
        finally
        {
            layingOutPages = false;
            HideDesktopScrollbars();
        }
    }
    /// <summary>
    /// Progress is recorded before currentId is cleared so the last position is kept. The
    /// generation increment invalidates every in-flight open, page load and status check.
    /// </summary>
    void ClearReading(string text)
    {
        positioningPages = false; priorityPage = -1;
        DesktopReading(false);
        markContext?.Close();
        ResetCourseCover(false);
        RecordReadingProgress(); htmlTimer.Stop(); htmlReader.Clear();
        lastHtmlAnchor = lastHtmlFurthest = null; pageDownload?.Cancel(); generation++;
        pendingPageViews.Clear();
        currentId = null; currentPage = pageCount = 0; pendingPages = false; pages.Reset(0, null);
        pages.Visible = false; pages.Location = new(20, 20); emptyState.Visible = true; emptyState.Text = text;
        canvas.AutoScrollMinSize = Size.Empty;
        canvas.AutoScrollPosition = Point.Empty;
        pageLabel.Text = "请选择资料 · 打开后连续滚动阅读";
        message.Text = text;
    }
    /// <summary>
    /// Skips when a check is running, the idle sample returns false, or the network backoff has not
    /// expired. The token is captured so a different login during renewal discards the result.
    /// </summary>
    async Task CheckAuthorization(bool loadPages = true, bool renewSession = true)
    {
        if (checking || !SampleReaderIdle() || Environment.TickCount64 < nextNetworkCheck) return;
        checking = true;
        var id = currentId;
        var requestGeneration = generation;
        var requestToken = api.Token;
        try
        {
            api.FlushRequestMetrics(false);
            if (renewSession || !api.ScreenPolicy.Valid)
                using (await api.RenewSession(() => readerIdle.Age(Environment.TickCount64))) { }
            if (api.Token != null && api.Token != requestToken) return;
            // A successful renewal resets the backoff to one second.
            nextNetworkCheck = 0; networkRetryDelay = 1000;
            EnsureScreenAccess(false);
            if (networkSuspended) { await RecoverNetworkReading(); return; }
            var pending = api.PendingCount;
            await api.FlushPendingLearning(false);
            // Learning is reloaded when the flush sent items or the sync revision moved past the
            // last refresh.
            if (pending > api.PendingCount || learningRefreshRevision != api.LearningSyncRevision)
                await RefreshLearning();
            if (id == null || requestGeneration != generation) return;
            using var status = await api.Json($"/api/reader/documents/{id}/status");
            // A version change on the server closes the open document.
            if (requestGeneration == generation && status.RootElement.GetProperty("version").GetInt32() != currentVersion)
                ClearReading("资料版本已更新，请重新打开。");
            if (loadPages && requestGeneration==generation&&pages.Visible) QueueVisiblePages();
        }
        catch (Exception exception)
        {
            if (api.Token != null && api.Token != requestToken) return;
            if (IsNetworkFailure(exception))
            {
                // The next check waits the larger of the backoff and Retry-After in milliseconds.
                // The backoff doubles to a 30-second cap: 1, 2, 4, 8, 16, 30 s.
                nextNetworkCheck = Environment.TickCount64 + Math.Max(networkRetryDelay,
                    (exception as VaultRequestException)?.RetryAfterSeconds * 1000 ?? 0);
                networkRetryDelay = Math.Min(30000, networkRetryDelay * 2);
                // A 429 does not hold the next check back; its message is shown instead.
                if (exception is VaultRequestException { Status: 429 })
                {
                    nextNetworkCheck = 0;
                    message.Text = exception.Message;
                    SyncDesktop(true);
                }
            }
            else
            {
                // Non-network errors end the network-suspended state and close the document.
                networkTarget = null; networkSuspended = false;
                ClearReading(exception.Message);
            }
            if (api.Token == null) ShowLogin(exception.Message);
        }
        finally { checking = false; }
    }
    void ConfigureReaderAccounts(string? fixture) =>
        savedAccounts = new ReaderAccountStore();
    /// <summary>
    /// A failure to store the account does not fail the login; only a notice goes to the desktop
    /// UI.
    /// </summary>
    void SaveSuccessfulReaderLogin()
    {
        try
        {
            savedAccounts.Remember(server.Text, username.Text, password.Text, rememberReaderPassword);
        }
        catch
        {
            desktop?.Send(new { type = "notice", message = "登录成功，但本机账号记录未能保存。" });
        }
    }
    /// <summary>
    /// Acts only when signed out. Without an id it takes the first saved account. The form's
    /// password field is cleared, but any stored password goes to the desktop UI with remember set.
    /// </summary>
    void FillSavedReaderLogin(string? id = null)
    {
        if (api.Token != null)
            return;
        var account = id == null
            ? savedAccounts.Accounts.FirstOrDefault()
            : savedAccounts.Find(id);
        if (account == null)
            return;
        server.Text = ReaderEndpoint.ResolveSavedServer(account.Server);
        username.Text = account.Username;
        password.Clear();
        // A new account selection starts a new attempt; the previous account's
        // failure must not remain associated with the chosen one.
        loginMessage.Text = "";
        desktop?.Send(new
        {
            type = "loginFill", id = account.Id, server = server.Text,
            username = account.Username, password = account.Password ?? "",
            remember = account.Password != null
        });
    }
    /// <summary>
    /// The flush is bounded at 2.5 s and logout at 1.5 s, so switching goes on when the server does
    /// not answer; the first saved account is then filled.
    /// </summary>
    async Task SwitchReaderAccount(bool pickAccount)
    {
        RecordReadingProgress();
        await Task.WhenAny(FlushLearningProgress(), Task.Delay(2500));
        await Task.WhenAny(api.Logout(), Task.Delay(1500));
        ResetReaderSession("", false);
        FillSavedReaderLogin();
        if (pickAccount)
            desktop?.Send(new { type = "showAccountPicker" });
    }
}
