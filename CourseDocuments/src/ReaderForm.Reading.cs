/*
 * Runs the reading side of the form: it warms first pages, reports viewed pages so they get
 * authorized, changes zoom and HTML font, records reading progress, drives the right-click reading
 * context and resume point, and enforces screen protection. Async work captures `generation`,
 * `api.Token`, `currentId` and `currentVersion` before awaiting and drops its result when any of
 * them has changed. `ApplyScreenProtection` computes `screenBlock` and `screenReady`.
 * `EnsureScreenAccess` calls it before protected actions and, on failure, pauses reading and
 * throws `ReaderScreenAccessException`, which callers catch to abort. A timer and the
 * policy-change event re-evaluate protection continuously while the form is shown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CourseDocuments;

sealed partial class ReaderForm : Form
{
    void DisposeNotePopover()
    {
        // Passing true closes the popover and also clears its state; the message filter is then
        // removed so it stops seeing application messages before the web view and host are
        // disposed.
        CloseNotePopover(true);
        if (noteOutsideFilter is not null) Application.RemoveMessageFilter(noteOutsideFilter);
        notePopupWeb?.Dispose();
        notePopupHost?.Dispose();
    }

    void CompleteOpening()
    {
        // Records the trace once: it is nulled before `RecordOpening`, so later page renders find
        // nothing. A trace for another document, token or generation is left in place and not
        // recorded.
        var trace = openingTrace; if (trace is null || trace.Document != currentId || trace.Token != api.Token || trace.Generation != generation) return; openingTrace = null; api.RecordOpening(trace);
    }

    async Task WarmFirstPage(string id)
    {
        // Only one warm-up runs at a time, and none runs while desktop reading or work is in
        // progress or when logged out.
        if (desktopReading || desktopWorking || warmingFirstPage || api.Token is null) return;
        if (readableDocuments.FirstOrDefault(d => d.Id == id) is not { } document) return;
        // The throttle table belongs to one token, so a new login starts with an empty table.
        if (pageWarmToken != api.Token) { pageWarmUntil.Clear(); pageWarmToken = api.Token; }
        // Keyed by id and version, each warm-up suppresses repeats for 30 s; warmed at tick 1000,
        // the entry holds until 31000, so a call at 20000 returns here.
        var key = document.Id + ":" + document.Version; if (pageWarmUntil.TryGetValue(key, out var until) && until > Environment.TickCount64) return;
        pageWarmUntil[key] = Environment.TickCount64 + 30000;
        // Past 128 entries, the first 64 keys the dictionary enumerates are dropped, which keeps
        // the table bounded.
        if (pageWarmUntil.Count > 128) foreach (var old in pageWarmUntil.Keys.Take(64).ToArray()) pageWarmUntil.Remove(old);
        warmingFirstPage = true;
        try
        {
            await api.PrepareFirstPage(document.Id, document.Version, IsHtml(document) && !ForceImageTest);
        }
        finally { warmingFirstPage = false; }
    }

    void ReportVisiblePageViews()
    {
        if (currentId is null || !pages.Visible || api.ContentRetrySeconds > 0 || api.NetworkUnavailable)
            return;
        // `AutoScrollPosition.Y` is negative when scrolled, so its negation is the offset; 20 px
        // of margin is subtracted, so scrolled 500 gives top 480 and the top stays at 0 until
        // scrolled past 20.
        int top = Math.Max(0, -canvas.AutoScrollPosition.Y - 20);
        // A page is reported only if its image is loaded but not yet displayable, and
        // `pendingPageViews.Add` keeps a page from having two reports in flight; the task is not
        // awaited.
        foreach (int page in pages.VisiblePages(top, canvas.ClientSize.Height))
            if (pages.ImageAt(page) is not null && !pages.CanDisplayPage(page) && pendingPageViews.Add(page))
                ReportPageView(page, currentId, currentVersion, generation, api.Token!);
    }

    async Task ReportPageView(int page, string id, int version, int epoch, string token)
    {
        try
        {
            await api.PageViewed(id, version, page);
            // Authorization is applied only if the view still shows the same document, version,
            // token and generation. An exception thrown by `EnsureScreenAccess` here falls into
            // the catch below.
            if (generation == epoch && api.Token == token && currentId == id && currentVersion == version)
            {
                EnsureScreenAccess();
                pages.AuthorizePage(page);
                RecordReadingProgress();
            }
        }
        catch (Exception ex)
        {
            // Failures of a stale request are ignored. HTTP 429 becomes a rate-limit notice,
            // network failures stay silent so the page can be reported again later, and any other
            // error ends reading with its message.
            if (generation == epoch && api.Token == token)
            {
                if (ex is VaultRequestException { Status: 429 } limited)
                    NotifyRateLimit(limited);
                else if (!IsNetworkFailure(ex))
                    ClearReading(ex.Message);
            }
        }
        finally
        {
            // When the generation has moved on, the pending set is not touched by this stale
            // request.
            if (generation == epoch)
                pendingPageViews.Remove(page);
        }
    }

    async Task ChangeHtmlFont(int direction, bool reset)
    {
        // Font steps need a ready HTML reader that is neither selecting a position nor previewing
        // an image.
        if (api.Token is null || currentId is null || !htmlReader.Active || !htmlReader.State.Ready || networkSuspended || htmlReader.Selecting || htmlReader.State.ImagePreview)
            return;
        try { EnsureScreenAccess(); }
        catch (ReaderScreenAccessException) { return; }
        // The step is clamped to -1..1, so a direction of 5 sends 1.
        await htmlReader.Command(new { type = "reading-font-step", direction = Math.Clamp(direction, -1, 1), reset });
        // The state is re-read after the command so the desktop sync below carries the new font
        // state.
        await htmlReader.ReadState();
        SyncDesktop(true);
    }

    void ChangePageZoom(int direction, bool fit = false)
    {
        if (api.Token is null || currentId is null || !pages.Visible || networkSuspended)
            return;
        try { EnsureScreenAccess(); }
        catch (ReaderScreenAccessException) { return; }
        // The anchor must be taken before the zoom changes page heights, or its page and offset
        // would refer to the new layout.
        var anchor = CaptureReadingAnchor();
        if (fit) pageZoom.Fit(); else pageZoom.Change(direction);
        // This first layout pass makes `PageTop` and `PageHeight` reflect the new zoom. For
        // example, an anchor at page 3, Y 0.5, with a new page height of 1000, scrolls to
        // PageTop(3) + 500 + 20.
        FitPages();
        // The zoom keeps the reading position: the anchor page top plus its fractional offset
        // scaled to the new page height, and the 20 px margin the anchor left out once the view
        // was scrolled, as in FitPages. Fit goes to the top of the anchor page.
        canvas.AutoScrollPosition = new Point(0, pages.PageTop(Math.Clamp(anchor.Page, 0, Math.Max(0, pageCount - 1))) + (fit ? 0 : (int)Math.Round(anchor.Y * pages.PageHeight(anchor.Page)) + (anchor.Page + anchor.Y > 0 ? 20 : 0)));
        // The layout is fitted again at the new scroll position, and the pages now in view are
        // queued.
        FitPages(); QueueVisiblePages(); SyncDesktop(true);
    }

    /// <summary>
    /// Shows the higher of the local and cloud percentages, so local 40 and cloud 55 display "55%".
    /// </summary>
    string ProgressLabel(DocumentItem doc) => $"{Math.Max(readingProgress.Get(progressAccount, doc.Id, doc.Version), CloudProgress(doc)?.Percent ?? 0)}%";

    void RecordReadingProgress()
    {
        // In HTML mode, progress follows the furthest anchor reached rather than the current view.
        // Page 2 with Y 0.5 in a 10-page document gives floor(2.5 * 100 / 10) = 25%.
        if (htmlReader.Active && currentId is not null && pageCount > 0 && ValidHtmlAnchor(htmlReader.State.Furthest))
        {
            var furthest = htmlReader.State.Furthest; QueueLearningProgress(furthest);
            int percent = Math.Clamp((int)Math.Floor((furthest.Page + furthest.Y) * 100.0 / pageCount), 0, 100);
            // A local storage failure only shows a notice; it is not thrown to the caller.
            try { readingProgress.Record(progressAccount, currentId, currentVersion, percent); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { message.Text = "阅读进度暂未保存。"; }
            return;
        }
        if (progressAccount.Length == 0 || currentId is null || pageCount == 0 || pages.PageCount == 0) return;
        int viewTop = 0;
        // The bottom edge of the view is the scroll offset plus the client height minus the 20 px
        // margin; scrolled 1000 in a 700 px view gives 1680.
        int viewBottom = Math.Max(viewTop, -canvas.AutoScrollPosition.Y + canvas.ClientSize.Height - 20);
        // Only pages that are already authorized for display count toward progress.
        int[] visible = pages.VisiblePages(Math.Max(viewTop, -canvas.AutoScrollPosition.Y - 20), canvas.ClientSize.Height).Where(p => pages.CanDisplayPage(p)).ToArray();
        if (visible.Length == 0) return;
        // The last visible page is the lowest one on screen, so progress measures how far down the
        // reader has seen.
        int leadingPage = visible[^1];
        // This is the fraction of the leading page above the bottom edge, clamped to 0..1 and
        // guarded against a zero height.
        double withinPage = Math.Clamp((double)(viewBottom - pages.PageTop(leadingPage)) / Math.Max(1, pages.PageHeight(leadingPage)), 0, 1);
        // At the very end of the last page the fraction is forced to 1, so 100% is reachable; with
        // 4 pages, leading page 3 gives floor(4 * 100 / 4) = 100.
        if (leadingPage == pageCount - 1 && viewBottom >= pages.LogicalHeight - 2) withinPage = 1;
        int percentValue = (int)Math.Floor((leadingPage + withinPage) * 100.0 / pageCount);
        QueueLearningProgress(new PageAnchor(leadingPage, 0, withinPage, 0, 0, "pages", null, 0, false));
        try
        {
            readingProgress.Record(progressAccount, currentId, currentVersion, percentValue);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            message.Text = "阅读进度暂未保存，请检查本机文件权限。";
        }
        // The matching row of the file list is refreshed so its progress cell shows the new value
        // right away.
        foreach (DataGridViewRow row in files.Rows)
            if (row.Tag is DocumentItem item && item.Id == currentId)
                row.Cells["progress"].Value = ProgressLabel(item);
    }

    #region 课程指向和笔记管理客户端
    static readonly JsonSerializerOptions learningJson = new() { PropertyNameCaseInsensitive = true };
    static readonly (string Key, string Name)[] markColors = [("blue", "蓝色"), ("green", "绿色"), ("yellow", "黄色"), ("orange", "橙色"), ("purple", "紫色")];

    /// <summary>
    /// A resume point is usable only if it matches the open document and version, is readable and
    /// position-compatible, and its version is still the document's current one.
    /// </summary>
    LearningMark? CurrentReadingResume() => learningState.Resumes.FirstOrDefault(r => r.DocumentId == currentId && r.Version == currentVersion && r.CanRead && r.PositionCompatible && r.Version == r.CurrentVersion);
    #endregion

    void OpenReadingContext(PageAnchor anchor, Point point)
    {
        // The task is discarded, so its completion and errors are not observed here.
        _ = ShowReadingContext(anchor, point);
    }

    void CloseReadingContext(bool clear = false)
    {
        if (readingContextHost is not null) readingContextHost.Visible = false;
        // Clearing drops the anchor too, so `ReadingContextAnchor` rejects any command that
        // arrives later for this menu.
        if (clear) { readingContextSession = ""; readingContextAnchor = null; readingContextDocument = null; readingContextAccount = null; }
    }

    void TrackReadingContext()
    {
        if (readingContextHost?.Visible != true) return;
        var anchor = CaptureReadingAnchor();
        // The menu closes once the context it was opened for no longer holds: a modal is open, the
        // viewport is hidden, the menu falls outside the client area, the document or version
        // changed, the window moved, or the scroll position moved by more than 0.00001 of a page.
        if (desktopModal || !desktopViewport.Visible || !ClientRectangle.Contains(readingContextHost.Bounds) || readingContextDocument != currentId || readingContextVersion != currentVersion || Location != readingContextOrigin ||
            readingContextViewport is null || Math.Abs(anchor.Page + anchor.Y - readingContextViewport.Page - readingContextViewport.Y) > .00001)
            CloseReadingContext();
        else
            readingContextHost.BringToFront();
    }

    PageAnchor ReadingContextAnchor(JsonElement command)
    {
        // A command is accepted only for the current menu session, document, version and signed-in
        // user; anything else throws with a message asking the user to select again.
        if (DesktopString(command, "session", 64) != readingContextSession || readingContextDocument != currentId || readingContextVersion != currentVersion || readingContextAccount != api.UserName || readingContextAnchor is null)
            throw new Exception("右键位置已失效，请重新选择。");
        return readingContextAnchor;
    }

    async Task SaveReadingResume(JsonElement command)
    {
        var anchor = ReadingContextAnchor(command);
        // The response is disposed at once and its body is not read; a failed request throws
        // before the menu is cleared.
        using (await api.PostJson("/api/reader/learning/resume", new { documentId = currentId, version = currentVersion, anchor })) { }
        CloseReadingContext(true);
        // Learning state is refreshed after saving, so `CurrentReadingResume` can find the new
        // point.
        await RefreshLearning();
        desktop?.Send(new { type = "notice", message = "已设为下次阅读起点。" });
    }

    async Task GoToReadingResume()
    {
        // Navigating away is refused while note edits are unsaved.
        if (desktopDirty) { desktop?.Send(new { type = "notice", message = "请先保存或取消当前笔记的修改。" }); return; }
        var resume = CurrentReadingResume() ?? throw new Exception("当前课件尚未设置可用的阅读起点。");
        // Authorization is checked again first, and it can change the open document or version,
        // which is why they are compared once more below.
        await CheckAuthorization(false, false);
        if (currentId != resume.DocumentId || currentVersion != resume.Version) throw new Exception("阅读起点的授权或版本已变化，请重新设置。");
        CloseReadingContext();
        CloseNotePopover(false);
        ResetDesktopNoteNavigation();
        await NavigateLearningAnchor(resume.Anchor, true, false);
        SyncDesktop(true);
    }

    void DisposeReadingContext()
    {
        CloseReadingContext(true);
        // The outside-click filter is removed before the web view and host are disposed.
        if (readingContextOutside is not null) Application.RemoveMessageFilter(readingContextOutside);
        readingContextWeb?.Dispose(); readingContextHost?.Dispose();
    }

    void ConfigureScreenPolicy()
    {
        // The policy event can be raised off the UI thread, so the check is marshalled with
        // `BeginInvoke`; a disposed form ignores it.
        api.ScreenPolicyChanged += () =>
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(() => { ApplyScreenProtection(); }); else ApplyScreenProtection();
        };
        screenTimer.Tick += (_, _) =>
        {
            bool ready = ApplyScreenProtection();
            if (api.Token is not null && !ready)
            {
                // Reading pauses once per distinct block; later ticks with the same block do
                // nothing more.
                if (!screenInterrupted || screenNotifiedBlock != screenBlock) PauseScreenReading(false);
            }
            else if (ready && api.Token is not null && screenInterrupted && screenNotifiedBlock is ReaderScreenBlock.PolicyExpired or ReaderScreenBlock.CaptureUnavailable or ReaderScreenBlock.BulkReading)
            {
                string reason = screenNotifiedBlock == ReaderScreenBlock.BulkReading ? "BULK_READING" :
                    screenNotifiedBlock == ReaderScreenBlock.PolicyExpired ? "SCREEN_POLICY" : "CAPTURE_PROTECTION";
                message.Text = "阅读条件已恢复，请重新打开文章继续阅读。笔记和阅读进度保留。";
                // An alert that is still open gets the recovery text in place of the pause text.
                if (protectionAlertId.Length != 0) protectionAlertText = message.Text;
                if (reason == "BULK_READING") api.ReportBulkRecovery(message.Text);
                else api.ReportAnomaly(reason, "reading-restored", message.Text, "recovered");
                SyncDesktop(true);
            }
            // Once ready, the interruption state is reset, so a later block counts as a new
            // reason.
            if (ready) { screenInterrupted = false; screenNotifiedBlock = ReaderScreenBlock.None; SuppressNotePopover(desktopDialog); }
        };
        Shown += (_, _) => { ApplyScreenProtection(); screenTimer.Start(); };
        FormClosed += (_, _) => { screenTimer.Stop(); screenTimer.Dispose(); };
    }

    bool ApplyScreenProtection()
    {
        // Without a window handle the affinity cannot be set, so protection reports not ready.
        if (!IsHandleCreated || IsDisposed) return false;
        bool reading = api.Token is not null;
        bool allowCapture = reading && api.ScreenPolicy.AllowCapture;
        // Capture exclusion is requested only while logged in and when the policy forbids capture;
        // otherwise the affinity is reset to 0.
        uint mode = reading && !allowCapture ? 0x00000011u : 0;
        bool setOk = SetWindowDisplayAffinity(Handle, mode);
        bool readOk = GetWindowDisplayAffinity(Handle, out uint actual);
        // Readiness requires that the set call succeeded, the read-back succeeded and the value
        // read equals the mode requested.
        bool captureReady = setOk && readOk && actual == mode;
        captureFailure = !setOk ? "CAPTURE_SET_FAILED" : !readOk ? "CAPTURE_READ_FAILED" : actual != mode ? "CAPTURE_VALUE_MISMATCH" : "";
        captureProtection = captureReady && mode == 0x00000011u;
        bool freshPolicy = api.ScreenPolicy.Valid;
        ReaderRemoteTools.Refresh();
        var remote = ReaderRemoteTools.Current;
        // `remoteUnobserved` is true when `Blocks` returns false. Its negation goes to `Evaluate`,
        // and when it is false the remote-connection status text below is shown.
        bool remoteUnobserved = !ReaderRemoteEvidence.Blocks(ReaderRemoteSession.Active() || remote.Active,
            false, api.ScreenPolicy.Valid, api.ScreenPolicy.AllowRemote);
        ObserveProtection(ReaderRemoteSession.Active() || remote.Active);
        ReaderCaptureObservation.Refresh();
        // Only capture tools the evidence check verifies are counted, and none at all when logged
        // out.
        captureRunning = reading
            ? ReaderCaptureObservation.RunningTools.Where(ReaderCaptureEvidence.Verified).ToArray()
            : Array.Empty<CaptureTool>();
        bool showWhitelist = reading && api.ScreenPolicy.Valid && api.ScreenPolicy.AllowCapture;
        // In capture-whitelist mode each distinct token and tool list is reported once. The state
        // string changes only when the list changes, so later ticks do not report again.
        string whitelistState = reading && showWhitelist && captureRunning.Length > 0
            ? api.Token + ":" + JsonSerializer.Serialize(captureRunning) : "";
        if (whitelistState != captureWhitelistState)
        {
            captureWhitelistState = whitelistState;
            if (whitelistState.Length > 0)
            {
                api.ReportAnomaly("SCREEN_RECORDING", "running-tool:v2", "", "allowed", null, null,
                    ReaderCaptureEvidence.RunningEvidence(captureRunning, "allowed"));
            }
        }
        bool displayGuard = ReaderDisplayGuard.Blocks(api.DisplayState);
        // In whitelist mode, an active display-sharing guard is likewise reported once per token
        // and display fingerprint.
        string displayState = reading && displayGuard && showWhitelist ? api.Token + ":" + api.DisplayState.Fingerprint() : "";
        if (displayState != displayWhitelistState)
        {
            displayWhitelistState = displayState;
            if (displayState.Length > 0)
            {
                api.ReportAnomaly("DISPLAY_SHARING", "display-path:v2", "", "allowed", null, null,
                    ReaderDisplayGuard.Evidence(api.DisplayState, "allowed"));
            }
        }
        // In whitelist mode, running recording tools, display sharing and bulk-reading pauses do
        // not block reading.
        screenBlock = ReaderScreenAccess.Evaluate(reading, freshPolicy, !remoteUnobserved, captureReady, !showWhitelist && captureRunning.Length > 0,
            !showWhitelist && displayGuard, !showWhitelist && api.BulkReadingPaused);
        screenReady = screenBlock == ReaderScreenBlock.None;
        // The status text is set in order, and later checks override earlier ones, so a remote
        // connection wins over everything else.
        protection.Text = !reading ? "登录后启用屏幕保护" : allowCapture ? "开发白名单 · 允许屏幕捕获" :
            captureProtection ? "窗口捕获限制已开启" : "窗口保护不可用";
        if (screenBlock == ReaderScreenBlock.DisplaySharing) protection.Text = "投屏或复制显示中 · 阅读已暂停";
        if (screenBlock == ReaderScreenBlock.BulkReading) protection.Text = $"课件打开较频繁 · 约{api.BulkRemainingSeconds}秒后可重试";
        if (screenBlock == ReaderScreenBlock.RecordingTool) protection.Text = "录屏工具运行中 · 阅读已暂停";
        if (reading && !remoteUnobserved) protection.Text = "远程连接中 · 阅读已暂停";
        protection.ForeColor = screenReady ? Color.FromArgb(100, 100, 100) : Color.DarkRed;
        return screenReady;
    }

    void PauseScreenReading(bool userInitiated)
    {
        // Buffered page content is cleared before anything else.
        api.ClearPageBuffer();
        string pauseMessage = ReaderScreenAccess.Message(screenBlock);
        // A reason counts as changed on the first pause or when the block differs from the one
        // last announced.
        bool changedReason = !screenInterrupted || screenNotifiedBlock != screenBlock;
        // The network suspension is kept only when the policy expired while the network was
        // already suspended.
        if (screenBlock != ReaderScreenBlock.PolicyExpired || !networkSuspended) { networkTarget = null; networkSuspended = false; }
        // Reading is torn down and the file list shown whenever there is a new reason or something
        // is still open.
        if (changedReason || currentId is not null || desktopReading) { ClearReading(pauseMessage); readingPanel.Visible = false; browserPanel.Visible = true; PopulateFileList(); }
        SuppressNotePopover(true);
        screenInterrupted = true; screenNotifiedBlock = screenBlock;
        message.Text = pauseMessage;
        // Reports go out for a new reason, or again when the user tries to read while blocked.
        if (changedReason || userInitiated)
        {
            if (screenBlock == ReaderScreenBlock.DisplaySharing)
                api.ReportAnomaly("DISPLAY_SHARING", "display-path:v2", pauseMessage, "paused",
                    null, null, ReaderDisplayGuard.Evidence(api.DisplayState, "paused"));
            else if (screenBlock == ReaderScreenBlock.BulkReading)
                api.ReportBulkPause(pauseMessage);
            else if (screenBlock == ReaderScreenBlock.RecordingTool)
                api.ReportAnomaly("SCREEN_RECORDING", "running-tool:v2", pauseMessage, "paused",
                    null, null, ReaderCaptureEvidence.RunningEvidence(captureRunning, "paused"));
            else if (screenBlock == ReaderScreenBlock.RemoteConnection)
            {
                if (ReaderRemoteSession.Active())
                    api.ReportAnomaly("REMOTE_DESKTOP", "remote-session", pauseMessage, "paused");
                // Each active remote tool is reported separately under its vendor.
                foreach (var tool in ReaderRemoteTools.Current.tools.Where(t => t.state == "active"))
                    api.ReportAnomaly("REMOTE_TOOL", tool.vendor, pauseMessage, "paused");
            }
            else api.ReportAnomaly(screenBlock == ReaderScreenBlock.PolicyExpired ? "SCREEN_POLICY" : "CAPTURE_PROTECTION",
                screenBlock.ToString(), pauseMessage, "paused", diagnosticCode: screenBlock == ReaderScreenBlock.PolicyExpired
                    ? api.NetworkUnavailable ? "POLICY_NETWORK_UNAVAILABLE" : "POLICY_LEASE_EXPIRED" : captureFailure);
        }
        // Because `&&` binds tighter, this is a new reason, or a user retry while no alert is
        // pending. On the classic desktop the box is modal, and the alert is cleared once it is
        // dismissed.
        if (changedReason || userInitiated && protectionAlertId.Length == 0)
        {
            protectionAlertId = Guid.NewGuid().ToString("N"); protectionAlertText = pauseMessage;
            if (!ModernDesktop) { MessageBox.Show(this, pauseMessage, "阅读已暂停", MessageBoxButtons.OK, MessageBoxIcon.Information); protectionAlertId = ""; protectionAlertText = ""; }
        }
        SyncDesktop(true);
    }

    void EnsureScreenAccess(bool userInitiated = false)
    {
        if (ApplyScreenProtection()) return;
        // The block is captured before pausing and thrown, so callers can abort their action.
        var reason = screenBlock; PauseScreenReading(userInitiated); throw new ReaderScreenAccessException(reason);
    }

    #region 界面事件
    void ScrollCanvas(int distance) {
            // The offset is clamped at 0; scrolled 300 with distance -500 gives 0.
            canvas.AutoScrollPosition = new Point(0, Math.Max(0, -canvas.AutoScrollPosition.Y + distance));
            QueueVisiblePages();
        }

        /// <summary>
        /// Every rendered page tries to complete the opening trace, but only the first matching
        /// call records it.
        /// </summary>
        void PageRendered(int page) => CompleteOpening();

        void PageZoomRequested(int direction) => ChangePageZoom(direction);

        void CanvasZoomRequested(int direction) => ChangePageZoom(direction);

        void Canvas_Resize(object? sender, EventArgs e) {
            FitPages();
            QueueVisiblePages();
        }

        void Canvas_Scroll(object? sender, ScrollEventArgs e) => QueueVisiblePages();

        void Canvas_MouseWheel(object? sender, MouseEventArgs e) => QueueVisiblePages();

        async void HtmlTimer_Tick(object? sender, EventArgs e) => await PollHtml();

        async void BackRequested()
        {
            // Back cancels a position selection in progress instead of leaving the document.
            if (htmlReader.Selecting)
            {
                await htmlReader.Cancel(); relocatingId = null;
                message.Text = "已取消位置选择。";
            }
            else ReturnToFiles();
        }

        async void Login_Click(object? sender, EventArgs e) => await LoginAndLoad();

        async void Logout_Click(object? sender, EventArgs e)
        {
            if (!ConfirmDiscardLearning()) return;
            // Saving and logout are best effort. Errors are swallowed, and the finally block
            // resets the UI whatever happens.
            try { RecordReadingProgress(); await FlushLearningProgress(); await api.Logout(); }
            catch { }
            finally { timer.Stop(); ClearReading("已退出登录"); documents.Nodes.Clear(); readableDocuments.Clear(); ShowLogin(""); }
        }

        async void Refresh_Click(object? sender, EventArgs e)
        {
            // If the failure also cleared the token, the login screen is shown with the error.
            try { await RefreshLearning(); await LoadCatalog(); }
            catch (Exception ex) { ClearReading(ex.Message); if (api.Token is null) ShowLogin(ex.Message); }
        }

        void Documents_AfterSelect(object? sender, TreeViewEventArgs e)
        {
            // Selections raised while expansion is being toggled are ignored.
            if (!documents.TogglingExpansion && e.Node?.Tag is DirectoryItem node) ShowDirectory(node, false);
        }

        void Documents_NodeMouseClick(object? sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node?.Tag is DirectoryItem node) ShowDirectory(node, false);
        }

        async void Timer_Tick(object? sender, EventArgs e) => await CheckAuthorization(true, true);

        void ScreenStateChanged(object? sender, EventArgs e) => ApplyScreenProtection();

        #endregion

        async void ReaderForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (learningClosing) return; // 已确认必要保存，不应重复拦截窗口关闭。
            // The close is cancelled, and `Task.Yield` lets the handler return. Progress is then
            // flushed for at most 2.5 s before the flag is set and `Close` runs again, which the
            // first check lets through.
            if (!CanCloseLearning()) { e.Cancel = true; return; }
            e.Cancel = true; await Task.Yield(); RecordReadingProgress();
            await Task.WhenAny(FlushLearningProgress(), Task.Delay(2500));
            learningClosing = true; Close();
        }

        void ReaderForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // Bumping the generation makes pending async continuations see a stale epoch and skip
            // their updates.
            generation++;
            timer.Stop();
            timer.Dispose();
            htmlTimer.Stop(); htmlTimer.Dispose(); htmlReader.Dispose();
            learningTimer.Stop(); learningTimer.Dispose(); highlightTimer.Dispose();
            pages.Reset(0, null, false); ResetCourseCover(true);
            directoryToolTip.Dispose();
            api.Dispose();
            device.Dispose();
        }

        /// <summary>
        /// Requires `desktopMark` to be set.
        /// </summary>
        bool IsDesktopMark(LearningMark m) => m.Id == desktopMark!.Id;

        void ReadingContextChoice(JsonElement command)
    {
        // Malformed commands, or commands from another menu session, are ignored.
        if (!command.TryGetProperty("session", out var session) || session.ValueKind != JsonValueKind.String || session.GetString() != readingContextSession || !command.TryGetProperty("choice", out var choiceNode) || choiceNode.ValueKind != JsonValueKind.String) return;
        // Only three choices are accepted. "close" just closes the menu; "note" and "resume" are
        // forwarded to the desktop with the session.
        string choice = choiceNode.GetString()!; if (choice is not ("close" or "note" or "resume")) return;
        CloseReadingContext();
        if (choice != "close") desktop?.Send(new { type = "contextChoice", session = readingContextSession, choice });
    }

    void ReadingContextOutsideClick(Point p)
    {
        // The click point is compared in screen coordinates, so the host rectangle is converted to
        // screen space first.
        if (readingContextHost?.Visible == true && !readingContextHost.RectangleToScreen(readingContextHost.ClientRectangle).Contains(p)) CloseReadingContext();
    }
}
