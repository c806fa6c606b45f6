/*
 * Handles note editing and the note popover in the reader, and pauses and resumes reading when the
 * network connection drops. Notes are saved through SaveLineMark, either from a small tool window
 * built by OpenFloatingMark (classic mode) or from a web-hosted popover panel managed by
 * ShowNotePopover, PlaceNotePopover, TrackNotePopover and CloseNotePopover. The popover methods
 * share a generation counter and a session id. Any later show or close makes earlier in-flight
 * awaits give up. On a lost connection, SuspendNetworkReading captures the open document and
 * position, and RecoverNetworkReading later re-checks that document's version on the server before
 * restoring it. Most async paths capture api.Token and stop if it changes while they wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CourseDocuments;

internal sealed partial class ReaderForm : Form
{
    /// <summary>
    /// Posts a new mark to the collection endpoint, or an existing mark to its own id path. It
    /// refreshes the learning state, then returns the server's copy. It returns null when the
    /// signed-in token changed or the form was disposed during the request.
    /// </summary>
    private async Task<LearningMark?> SaveLineMark(LearningMark? mark, string docId, int version, PageAnchor anchor, string kind, string title, string text, string color)
    {
        // The token is captured so that a sign-out or account switch during the await discards the
        // response instead of applying it to another session.
        var token = api.Token;
        // An empty title falls back to a one-based page title, so anchor.Page 0 yields page 1; an
        // existing mark keeps its category, and a new one gets an empty category.
        var data = new Dictionary<string, object?> { ["kind"] = "note", ["title"] = string.IsNullOrWhiteSpace(title) ? $"第{anchor.Page + 1}页笔记" : title, ["text"] = text, ["category"] = mark?.Category ?? "", ["color"] = color };
        // Only a new mark sends document, version and anchor; an edit sends just the editable
        // fields.
        if (mark == null) { data["documentId"] = docId; data["version"] = version; data["anchor"] = anchor; data["kind"] = "note"; }
        using var response = await api.PostJson(mark == null ? "/api/reader/learning/marks" : "/api/reader/learning/marks/" + mark.Id, data);
        // A null return leaves the classic editor window open, because its save handler closes it
        // only on a non-null result.
        if (api.Token != token || IsDisposed) return null;
        var saved = JsonSerializer.Deserialize<LearningMark>(response, learningJson);
        await RefreshLearning();
        message.Text = "笔记已保存并同步。";
        return saved;
    }

    /// <summary>
    /// In ModernDesktop mode this hands off to DesktopEditNote. Otherwise it opens a non-modal tool
    /// window near the given screen point with a color list, a text box and save/cancel buttons.
    /// </summary>
    private void OpenFloatingMark(LearningMark? mark, string docId, int version, PageAnchor anchor, string kind, Point point)
    {
        if (ModernDesktop) { DesktopEditNote(mark, docId, version, anchor); return; }
        // If the user declines to discard pending edits, nothing opens. Otherwise any previous
        // floating window closes and the docked editor hides, so only one editor is active.
        if (!ConfirmDiscardLearning()) return; CloseFloatingMark(); editorDocumentId = null; noteEditor.Visible = false; ShowMarkDetails();
        var form = new Form { Text = mark == null ? "做笔记" : "编辑笔记", FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, ClientSize = new Size(380, 320), BackColor = Color.White, Font = Font };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 5 };
        // Rows, top to bottom: caption, color list, text (takes the remaining height), status
        // line, buttons.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        var label = new Label { Text = $"第{anchor.Page + 1}页 · 选择颜色，内容可留空", Dock = DockStyle.Fill, ForeColor = Color.DimGray };
        var input = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 5000, ScrollBars = ScrollBars.Vertical, Text = mark?.Text ?? "", PlaceholderText = "笔记内容（可留空）" };
        var status = new Label { Dock = DockStyle.Fill, ForeColor = Color.DimGray };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var save = new Button { Text = "保存", Width = 72, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(22, 141, 221), ForeColor = Color.White };
        var cancel = new Button { Text = "取消", Width = 72, Height = 30, FlatStyle = FlatStyle.Flat };
        actions.Controls.AddRange([save, cancel]);
        var palette = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        // Item 0 is a placeholder, so list index i maps to markColors[i - 1].
        palette.Items.Add("请选择书签颜色（必选）"); palette.Items.AddRange([.. markColors.Select(c => c.Name)]);
        // If an existing mark's color key is not in markColors, FindIndex returns -1 and the +1
        // lands on the placeholder, so the user must choose a color again.
        palette.SelectedIndex = mark == null ? 0 : Array.FindIndex(markColors, c => c.Key == mark.Color) + 1;
        save.Enabled = palette.SelectedIndex > 0;
        // Save stays disabled while the placeholder is selected or a save is in flight.
        palette.SelectedIndexChanged += (_, _) => save.Enabled = palette.SelectedIndex > 0 && !floatingSaving;
        layout.Controls.Add(label, 0, 0); layout.Controls.Add(palette, 0, 1); layout.Controls.Add(input, 0, 2); layout.Controls.Add(status, 0, 3); layout.Controls.Add(actions, 0, 4); form.Controls.Add(layout);
        // Offsets the window 14 px right of and 12 px below the point, kept inside the screen's
        // working area. Example: with the point at X 1800, a 1920-wide area and a 400-wide form,
        // the left edge clamps to 1520. Math.Max keeps the clamp's upper bound from falling below
        // its lower bound when the form is larger than the area.
        var bounds = Screen.FromPoint(point).WorkingArea; form.Location = new Point(Math.Clamp(point.X + 14, bounds.Left, Math.Max(bounds.Left, bounds.Right - form.Width)), Math.Clamp(point.Y + 12, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - form.Height)));
        // The floating* fields expose the window to the rest of the form; a snapshot joins text
        // and color index, e.g. "abc\n2".
        floatingNote = form; floatingText = input; floatingColor = palette; floatingSave = save; string Snapshot() => input.Text + "\n" + palette.SelectedIndex.ToString();
        // The baseline is the snapshot at open; cancel and a successful save reset it to the
        // current snapshot just before closing.
        floatingSnapshot = Snapshot; floatingBaseline = Snapshot();
        cancel.Click += (_, _) => { floatingBaseline = Snapshot(); form.Close(); };
        // Closing is refused while a save runs, or when ConfirmFloatingNote returns false;
        // floatingClosing bypasses both checks and learningClosing skips the confirmation.
        form.FormClosing += (_, e) => { if (!floatingClosing && (floatingSaving || (!learningClosing && !ConfirmFloatingNote()))) e.Cancel = true; };
        // ReferenceEquals stops an older window's close from clearing fields that already point at
        // a newer window.
        form.FormClosed += (_, _) => { if (ReferenceEquals(floatingNote, form)) { floatingNote = null; floatingText = null; floatingColor = null; floatingSave = null; floatingSnapshot = null; } form.Dispose(); };
        save.Click += async (_, _) => {
            // Guards against a second click while the first save is still awaiting.
            if (floatingSaving) return;
            if (palette.SelectedIndex <= 0) { status.Text = "请选择一种书签颜色。"; return; }
            floatingSaving = true; save.Enabled = cancel.Enabled = false;
            // An existing mark keeps its own anchor rather than the clicked one. floatingSaving is
            // cleared before Close so the FormClosing check does not cancel the close.
            try { if (await SaveLineMark(mark, docId, version, mark?.Anchor ?? anchor, "note", mark == null ? "" : UnifiedNoteTitle(mark), input.Text, markColors[palette.SelectedIndex - 1].Key) != null) { floatingBaseline = floatingSnapshot?.Invoke() ?? ""; floatingSaving = false; form.Close(); } }
            catch (Exception error) { status.Text = error.Message; message.Text = error.Message; }
            finally { floatingSaving = false; if (!form.IsDisposed) { save.Enabled = palette.SelectedIndex > 0; cancel.Enabled = true; } }
        };
        // Puts the caret after any existing text.
        form.Show(this); input.Focus(); input.SelectionStart = input.TextLength; input.SelectionLength = 0;
    }

    /// <summary>
    /// Shows the rate-limit message at most once per retry window; repeated errors inside the
    /// window only update the status line.
    /// </summary>
    private void NotifyRateLimit(VaultRequestException error)
    {
        message.Text = error.Message;
        if (Environment.TickCount64 >= rateAlertUntil)
        {
            // The window is at least one second: RetryAfterSeconds 0 gives 1000 ms, and 30 gives
            // 30000 ms.
            rateAlertUntil = Environment.TickCount64 + Math.Max(1, error.RetryAfterSeconds) * 1000L;
            protectionAlertText = error.Message; protectionAlertId = Guid.NewGuid().ToString("N");
            // Classic mode shows a message box and clears the alert fields at once; in
            // ModernDesktop mode the fields stay set for SyncDesktop to send.
            if (!ModernDesktop) { MessageBox.Show(this, error.Message, "请稍后重试", MessageBoxButtons.OK, MessageBoxIcon.Information); protectionAlertId = protectionAlertText = ""; }
        }
        SyncDesktop(true);
    }

    private static bool IsNetworkFailure(Exception e) => e is VaultRequestException transient && transient.Transient;

    private void ConfigureNetworkRecovery()
    {
        // ConnectionLost may fire off the UI thread, so the suspend is marshalled with
        // BeginInvoke; it is ignored when no one is signed in.
        api.ConnectionLost += () => { if (!IsDisposed && api.Token != null) { if (InvokeRequired) BeginInvoke(new Action(SuspendNetworkReading)); else SuspendNetworkReading(); } };
        // Sync updates are applied only when raised on the UI thread and an account scope is set;
        // calls from other threads are dropped.
        api.SyncChanged += () => { if (!IsDisposed && !InvokeRequired && api.AccountScope.Length > 0) { learningStatus.Text = api.SyncMessage; if (api.PendingCount > 0 || networkSuspended) message.Text = api.SyncMessage; } };
    }

    /// <summary>
    /// The first call captures a restore target and clears the reader. Repeated calls while already
    /// suspended only refresh the message, report the anomaly again and resync.
    /// </summary>
    private void SuspendNetworkReading()
    {
        if (api.Token == null) return;
        if (!networkSuspended)
        {
            var open = currentId is null ? null : readableDocuments.FirstOrDefault(d => d.Id == currentId);
            // A target is captured only when the open document is in readableDocuments. It holds
            // the token, version, page count, reading anchor and page height ratios.
            if (open != null) networkTarget = new NetworkReadingTarget(api.Token, open, currentVersion, pageCount, CaptureReadingAnchor(), pages.SnapshotRatios());
            networkSuspended = true;
            ClearReading("连接中断，阅读已暂停。正在重连；恢复后会重新核验权限。");
        }
        message.Text = "连接中断，阅读已暂停。正在重连；恢复后会重新核验权限。";
        api.ReportAnomaly("NETWORK_SYNC", "disconnected", message.Text, "paused");
        SyncDesktop(true);
    }

    private async Task RecoverNetworkReading()
    {
        var token = api.Token;
        var target = networkTarget;
        if (token == null) return;
        // A target captured under a different token belongs to an earlier session and is dropped.
        if (target != null && target.Token != token) { networkTarget = target = null; }
        if (target != null)
        {
            // Permission and freshness are checked against the server again.
            using var status = await api.Json($"/api/reader/documents/{target.Document.Id}/status");
            if (api.Token != token) return;
            var live = status.RootElement.GetProperty("version").GetInt32();
            // A document whose server version changed is not reopened; the user must open it
            // again.
            if (live != target.Version)
            {
                networkTarget = null; networkSuspended = false;
                ClearReading("网络已恢复，文稿版本已更新，请重新打开；旧位置已保留。");
                return;
            }
        }
        // Pending learning changes are flushed before the refresh. Token and network are
        // re-checked after each await, so a new drop leaves the suspension in place.
        await api.FlushPendingLearning(false);
        if (api.Token != token || api.NetworkUnavailable) return;
        await RefreshLearning();
        if (api.Token != token || api.NetworkUnavailable) return;
        if (target is null)
        {
            // With nothing to restore, the catalog is reloaded only if it is empty.
            if (readableDocuments.Count == 0) await LoadCatalog();
            networkSuspended = false;
            message.Text = api.SyncMessage; return;
        }
        // If generation changes while the document reopens, the recovery is not marked complete.
        var attempt = generation;
        currentId = target.Document.Id; currentVersion = target.Version; pageCount = target.Pages;
        EnterReading(target.Document);
        if (IsHtml(target.Document) && !ForceImageTest)
            await OpenHtmlChunks(target.Document, target.Anchor, false);
        else
        {
            // The ratios saved at suspend time rebuild the page layout, so the saved fraction maps
            // back to the same spot.
            pages.Reset(pageCount, target.Ratios, target.Document.Format.Equals("docx", StringComparison.OrdinalIgnoreCase));
            pages.Visible = true; emptyState.Visible = false; FitPages();
            // HTML anchors are converted to page-relative offsets for the paged reader.
            var viewport = target.Anchor.Space == "html-v1" ? new PageAnchor(
                Math.Clamp(target.Anchor.Page, 0, pageCount - 1), 0, Math.Clamp(target.Anchor.Y, 0, 1), 0, 0, "pages", null, 0) : target.Anchor;
            await NavigateLearningAnchor(viewport, false);
            UpdateLearningOverlays();
        }
        if (api.Token != token || api.NetworkUnavailable || generation != attempt) return;
        // Resets the reconnect backoff to its starting values.
        networkTarget = null; networkSuspended = false; nextNetworkCheck = 0; networkRetryDelay = 1000;
        message.Text = "网络已恢复，已重新验权并恢复阅读位置。";
        api.ReportAnomaly("NETWORK_SYNC", "reconnected", message.Text, "recovered");
        SyncDesktop(true);
    }

    private void RememberDesktopNote(LearningMark? mark)
    {
        // Only marks readable in the open document and version are remembered; other marks leave
        // earlier navigation state untouched.
        if (mark is null || mark.DocumentId != currentId || mark.Version != currentVersion || !mark.CanRead || !MarkPositionCompatible(mark)) return;
        desktopNavigationId = mark.Id; desktopNavigationDocument = currentId; desktopNavigationViewport = CaptureReadingAnchor();
    }

    private void ResetDesktopNoteNavigation() { desktopNavigationId = null; desktopNavigationDocument = null; desktopNavigationViewport = null; }

    /// <summary>
    /// Never null. The HTML reader gives its own anchor, or its current page when that anchor is
    /// not valid; paged reading gives the page at the viewport top (20 px margin, as in FitPages)
    /// and the fraction of that page above it.
    /// </summary>
    private PageAnchor CaptureReadingAnchor()
    {
        if (htmlReader.Active) return ValidHtmlAnchor(htmlReader.State.Anchor) ? htmlReader.State.Anchor : new PageAnchor(currentPage, 0, 0, 0, 0, "html-v1");
        // Example: AutoScrollPosition.Y of -1020 gives top 1000; if page 1 starts at 900 and is
        // 1000 tall, Y becomes 0.1.
        var top = Math.Max(0, -canvas.AutoScrollPosition.Y - 20); var page = pages.PageAt(top);
        return new PageAnchor(page, 0, Math.Clamp((top - pages.PageTop(page)) / (double)Math.Max(1, pages.PageHeight(page)), 0, 1), 0, 0, "pages", null, 0, false);
    }

    /// <summary>
    /// Returns the readable marks before and after the viewport, ordered by page plus in-page
    /// fraction and then by id, along with their count.
    /// </summary>
    private (LearningMark? Previous, LearningMark? Next, int Count) DesktopNoteTargets()
    {
        if (!desktopReading || currentId is null || (!htmlReader.Active && pages.PageCount == 0)) return (null, null, 0);
        var marks = learningState.Marks.Where(m => m.DocumentId == currentId && m.Version == currentVersion && m.CanRead && MarkPositionCompatible(m))
            .OrderBy(m => m.Anchor.Page + m.Anchor.Y).ThenBy(m => m.Id, StringComparer.Ordinal).ToList();
        var viewport = CaptureReadingAnchor(); var position = viewport.Page + viewport.Y;
        // Continue from the note that produced this view while the viewport has not moved since.
        var index = desktopNavigationDocument == currentId && desktopNavigationViewport is { Space: var space } anchor && space == viewport.Space && Math.Abs(anchor.Page + anchor.Y - position) < .00001 ? marks.FindIndex(m => m.Id == desktopNavigationId) : -1;
        // Example: with marks at 1.2, 2.5 and 4.0 and a viewport at 2.5, previous is 1.2 and next
        // is 2.5.
        return index < 0
            ? (marks.LastOrDefault(m => m.Anchor.Page + m.Anchor.Y < position - .00001), marks.FirstOrDefault(m => m.Anchor.Page + m.Anchor.Y >= position - .00001), marks.Count)
            : (index > 0 ? marks[index - 1] : null, index + 1 < marks.Count ? marks[index + 1] : null, marks.Count);
    }

    private async Task StepDesktopNote(int direction)
    {
        if (direction is not (-1 or 1)) throw new Exception("笔记方向无效。");
        if (currentId is null) throw new Exception("请先打开一个文件。");
        // The HTML reader's state is refreshed first so CaptureReadingAnchor reads the current
        // position.
        if (htmlReader.Active) await htmlReader.ReadState();
        var (previous, next, marksInView) = DesktopNoteTargets();
        var target = direction < 0 ? previous : next;
        if (target is null) { desktop?.Send(new { type = "notice", text = marksInView == 0 ? "当前课件还没有可定位的笔记。" : direction < 0 ? "前面没有笔记了。" : "后面没有笔记了。" }); return; }
        await JumpToMark(target);
        // If the jump ended in another document, no popover or navigation state is recorded.
        if (currentId != target.DocumentId) return;
        RememberDesktopNote(target);
        QueueNotePopover(target, target.DocumentId, target.Version, target.Anchor);
    }

    /// <summary>
    /// Starts the popover without awaiting it; the returned task is discarded.
    /// </summary>
    private void QueueNotePopover(LearningMark? mark, string doc, int version, PageAnchor anchor, bool editing = false) { _ = OpenNotePopover(mark, doc, version, anchor, editing); }

    private async Task ShowNotePopover(LearningMark? mark, string doc, int version, PageAnchor anchor, bool editing)
    {
        // A new popover is refused while the current one has unsaved edits or a save running.
        if (desktopDirty || notePopupSaving) { desktop?.Send(new { type = "notice", text = "请先保存或取消当前笔记的修改。" }); return; }
        if (notePopupHost is not null) notePopupHost.Visible = false;
        // The serial and session mark this request. The cursor position is the default anchor, and
        // the owner location is recorded so TrackNotePopover can follow form moves.
        var serial = ++notePopupGeneration; notePopupSession = Guid.NewGuid().ToString("N"); notePopupBadgeRequest = ""; desktopMark = mark; desktopDoc = doc; desktopVersion = version; desktopAnchor = anchor; notePopupEditing = editing; notePopupAnchor = Cursor.Position; notePopupOwnerOrigin = Location; notePopupSuppressed = false;
        if (notePopupHost == null)
        {
            // The host panel, web surface and outside-click filter are created once and reused by
            // later popovers.
            notePopupHost = new Panel { Visible = false, BackColor = Color.White };
            notePopupWeb = new DesktopSurface(note: true) { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
            notePopupHost.Controls.Add(notePopupWeb); Controls.Add(notePopupHost);
            notePopupWeb.Command += async command => await HandleNotePopoverCommand(command);
            noteOutsideFilter = new NoteOutsideClickFilter(point =>
            {
                // The session is passed along so that a delayed close cannot dismiss a popover
                // opened after the click.
                if (notePopupHost.Visible && !notePopupEditing && !notePopupSaving && !notePopupHost.RectangleToScreen(notePopupHost.ClientRectangle).Contains(point)) _ = CloseNoteAfterOutsideClick(notePopupSession);
            });
            Application.AddMessageFilter(noteOutsideFilter);
        }
        // Base heights are in 96-DPI units; PlaceNotePopover scales them.
        notePopupHeight = editing ? 360 : 150;
        PlaceNotePopover();
        if (doc == currentId && version == currentVersion)
        {
            if (htmlReader.Active && anchor.Page < pageCount)
            {
                var badge = await htmlReader.LocateMark(mark?.Id, HtmlDisplayAnchor(anchor));
                if (serial != notePopupGeneration) return;
                // Badge coordinates are fractions of the reader's client size; only finite values
                // in 0..1 are used. For example, 0.5 and 0.25 on an 800×600 reader give client
                // point (400, 150).
                if (badge is not null && double.IsFinite(badge.X) && double.IsFinite(badge.Y) && badge.X is >= 0 and <= 1 && badge.Y is >= 0 and <= 1)
                {
                    notePopupBadgeRequest = badge.Request;
                    notePopupAnchor = htmlReader.PointToScreen(new Point((int)(badge.X * htmlReader.ClientSize.Width), (int)(badge.Y * htmlReader.ClientSize.Height)));
                }
            }
            else if (anchor.Space == "pages" && anchor.Page < pages.PageCount)
                notePopupAnchor = pages.BadgeScreenPoint(mark?.Id, anchor);
        }
        await notePopupWeb.Start();
        if (IsDisposed || serial != notePopupGeneration) return;
        // Re-place immediately before revealing so the first visible frame is the final one.
        PlaceNotePopover();
        SendNotePopover();
        // Polls up to 30 times, 15 ms apart, until the page echoes this session. The session is
        // compared in JSON form because ExecuteScriptAsync returns JSON. The popover is shown even
        // if it never echoes.
        for (var i = 0; i < 30 && serial == notePopupGeneration; i++)
        {
            if (await notePopupWeb.CoreWebView2.ExecuteScriptAsync("window.__noteApplied") == JsonSerializer.Serialize(notePopupSession)) break;
            await Task.Delay(15);
        }
        if (IsDisposed || serial != notePopupGeneration) return;
        // A screen block or open dialog keeps the popover hidden; SuppressNotePopover can reveal
        // it later.
        notePopupSuppressed = screenBlock != 0 || desktopDialog;
        notePopupHost.Visible = !notePopupSuppressed;
        if (!notePopupSuppressed)
        {
            notePopupHost.BringToFront();
            if (editing) notePopupWeb.Focus();
        }
        TrackNotePopover();
        if (serial != notePopupGeneration) return;
        RememberDesktopNote(mark);
        desktop?.Send(new { type = "popupState", id = mark?.Id, dirty = false });
    }

    private void SendNotePopover()
    {
        if (notePopupWeb?.Ready != true || desktopAnchor is null) return;
        // Position is the in-page fraction as a percentage, e.g. Y 0.374 sends 37; a new note
        // defaults to blue.
        notePopupWeb.Send(new
        {
            type = "note", session = notePopupSession,
            markId = desktopMark?.Id,
            title = desktopMark is null ? $"第{desktopAnchor.Page + 1}页笔记" : UnifiedNoteTitle(desktopMark),
            text = desktopMark?.Text ?? "", color = desktopMark?.Color ?? "blue",
            page = desktopAnchor.Page + 1, position = (int)Math.Round(desktopAnchor.Y * 100),
            editing = notePopupEditing
        });
    }

    // Only a native outside click dismisses the popup.
    private async Task CloseNoteAfterOutsideClick(string session)
    {
        // After the delay, the close happens only if the same session is still open and is neither
        // editing nor saving.
        await Task.Delay(120);
        if (!IsDisposed && session == notePopupSession && !notePopupEditing && !notePopupSaving) CloseNotePopover();
    }

    private void PlaceNotePopover()
    {
        if (notePopupHost is null) return;
        // Example at 144 DPI (scale 1.5) with a 1200-wide client: width is min(510, 1176) = 510.
        var scale = DeviceDpi / 96d;
        var width = Math.Min((int)(340 * scale), Math.Max(200, ClientSize.Width - 24));
        var height = Math.Min((int)(notePopupHeight * scale), Math.Max(130, ClientSize.Height - (int)(76 * scale)));
        // Anchor to the readable leading edge.
        var point = PointToClient(notePopupAnchor);
        // Prefers placing the popover right of the anchor; if it would pass the 12 px right
        // margin, it goes to the left instead.
        var left = point.X + 14 + width <= ClientSize.Width - 12 ? point.X + 14 : point.X - width - 14;
        var top = point.Y - 24;
        // Keeps 12 px side and bottom margins and a scaled minimum top of 54 px. Math.Max keeps
        // each clamp's range valid when the client is smaller than the popover.
        notePopupHost.Bounds = new Rectangle(Math.Clamp(left, 12, Math.Max(12, ClientSize.Width - width - 12)), Math.Clamp(top, (int)(54 * scale), Math.Max((int)(54 * scale), ClientSize.Height - height - 12)), width, height);
    }

    private void TrackNotePopover()
    {
        if (notePopupHost?.Visible != true) return;
        // Shifts the anchor by the form's movement; a move from (100,100) to (130,90) offsets it
        // by (30, -10).
        notePopupAnchor.Offset(Location.X - notePopupOwnerOrigin.X, Location.Y - notePopupOwnerOrigin.Y);
        notePopupOwnerOrigin = Location;
        // Re-read the active coordinate source so the popup follows the note badge as it scrolls.
        if (desktopDoc == currentId && desktopAnchor is not null)
        {
            if (htmlReader.Active && htmlReader.State.Badge is { } badge && badge.Request == notePopupBadgeRequest)
            {
                // A badge scrolled out of view closes a viewing popover, but an editing popover
                // stays open.
                if (!badge.Visible && !notePopupEditing) { CloseNotePopover(); return; }
                if (double.IsFinite(badge.X) && double.IsFinite(badge.Y) && badge.X is >= 0 and <= 1 && badge.Y is >= 0 and <= 1)
                    notePopupAnchor = htmlReader.PointToScreen(new Point((int)(badge.X * htmlReader.ClientSize.Width), (int)(badge.Y * htmlReader.ClientSize.Height)));
            }
            else if (!htmlReader.Active && desktopAnchor.Page < pages.PageCount)
            {
                notePopupAnchor = pages.BadgeScreenPoint(desktopMark?.Id, desktopAnchor);
                // In the paged reader, a badge outside the visible canvas likewise closes a
                // viewing popover.
                if (!notePopupEditing && !canvas.RectangleToScreen(canvas.ClientRectangle).Contains(notePopupAnchor)) { CloseNotePopover(); return; }
            }
        }
        PlaceNotePopover();
        notePopupHost.BringToFront();
    }

    private void SuppressNotePopover(bool suppress)
    {
        // Any active screen block forces suppression regardless of the argument.
        suppress |= screenBlock != 0;
        if (notePopupHost == null) return;
        if (suppress && notePopupHost.Visible) { notePopupSuppressed = true; notePopupHost.Visible = false; }
        else if (!suppress && notePopupSuppressed) { notePopupSuppressed = false; notePopupHost.Visible = true; TrackNotePopover(); }
    }

    private void RequestNotePopoverClose()
    {
        if (notePopupSaving) return;
        // Unsaved edits make the web page ask for confirmation instead of closing; during a save
        // the request is ignored.
        if (desktopDirty) notePopupWeb?.Send(new { type = "confirmCancel" });
        else CloseNotePopover();
    }

    private void CloseNotePopover(bool force = false)
    {
        // Without force, a popover that is saving or has unsaved edits stays open.
        if (!force && (notePopupSaving || desktopDirty)) return;
        // Bumping the generation makes any ShowNotePopover still awaiting abandon its steps.
        notePopupGeneration++; notePopupSession = ""; notePopupBadgeRequest = ""; notePopupEditing = false; notePopupSuppressed = false;
        if (notePopupHost != null) notePopupHost.Visible = false;
        // A closed popup must not keep suppressing desktop drag or timeout behavior.
        desktopDirty = false; desktopDoc = null; desktopMark = null; desktopAnchor = null;
        desktop?.Send(new { type = "popupState", id = (string?)null, dirty = false });
    }
}
