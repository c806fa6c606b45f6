/*
 * Manages the reader's private marks (notes with a colour and category) and reading progress, and
 * syncs both with the server API. Notes are edited in one of three places: the modern desktop
 * view, an inline editor panel, or a floating popup. Saving or deleting a mark posts to the API,
 * then calls RefreshLearning, then ShowMarkDetails. RefreshLearning replaces learningState, and
 * the overlays, the mark list and the details panel are rebuilt from it. Progress goes the other
 * way: QueueLearningProgress stages it locally and keys it by document and version in
 * learningPending, and FlushLearningProgress later posts those entries one by one on a debounce
 * timer.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CourseDocuments;

internal sealed partial class ReaderForm
{
    /// <summary>
    /// Opens the editor for an existing mark, or for a new note at newAnchor. The version is the
    /// mark's own only when the mark keeps its anchor. A new note, or an existing mark given a new
    /// anchor (relocation), takes currentVersion.
    /// </summary>
    private void BeginNoteEditor(LearningMark? mark, PageAnchor? newAnchor = null)
    {
        if (ModernDesktop)
        {
            // The modern desktop view applies the same document, anchor and version rules, but
            // hands them to DesktopEditNote instead of the inline panel.
            if ((newAnchor ?? mark?.Anchor) is { } anchor && (mark?.DocumentId ?? currentId) is { } documentId) DesktopEditNote(mark, documentId, newAnchor is null ? mark?.Version ?? currentVersion : currentVersion, anchor);
            return;
        }
        // Nothing to edit without a document and an anchor. This returns before any editor field
        // is set: editorDocumentId stays null, which the discard check and save both treat as
        // "no editor open", and an editor already open keeps its target.
        if ((mark?.DocumentId ?? currentId) is null || (newAnchor ?? mark?.Anchor) is null) return;
        // A null editorId makes SaveNoteEditor create a mark instead of updating one.
        editorId = mark?.Id;
        editorDocumentId = mark?.DocumentId ?? currentId;
        editorVersion = newAnchor is null && mark is not null ? mark.Version : currentVersion;
        editorAnchor = newAnchor ?? mark?.Anchor;
        editorKind = mark?.Kind ?? "note";
        editorKind = "note";
        noteTitle.Text = mark is null ? $"第{editorAnchor!.Page + 1}页笔记" : UnifiedNoteTitle(mark);
        // Colour index 0 means no colour, so markColors is offset by one. For an unknown colour
        // key, FindIndex gives -1, and -1 + 1 = 0, so the mark opens with no colour chosen.
        noteColor.SelectedIndex = mark is null ? 0 : Array.FindIndex(markColors, c => c.Key == mark.Color) + 1;
        // A mark cannot be saved without a colour; SaveNoteEditor checks the same rule.
        saveNote.Enabled = noteColor.SelectedIndex > 0;
        noteText.Text = mark?.Text ?? "";
        // If the mark's category is not in the list, IndexOf gives -1 and Math.Max turns it into
        // index 0.
        noteCategory.SelectedIndex = Math.Max(0, noteCategory.Items.IndexOf(mark?.Category is { Length: > 0 } c ? c : "不分类"));
        noteText.Visible = noteCategory.Visible = true;
        // This snapshot must use exactly the same format as the one rebuilt in
        // ConfirmDiscardLearning, or an unchanged editor would be reported as modified.
        editorBaseline = $"{noteTitle.Text}\n{noteText.Text}\n{noteCategory.SelectedIndex}\n{noteColor.SelectedIndex}";
        relocatingId = null;
        noteEditor.Visible = true;
        noteEditor.BringToFront();
        // Shows the drawer with only the current document's marks.
        ShowLearningDrawer(false);
        noteTitle.Focus();
    }
    /// <summary>
    /// Checks the desktop view first, then the floating popup, then the inline editor. If any of
    /// them is declined, the others are not asked.
    /// </summary>
    private bool ConfirmDiscardLearning()
    {
        if (!ConfirmDesktopDiscard() || !ConfirmFloatingNote()) return false;
        return editorDocumentId is null || editorBaseline == $"{noteTitle.Text}\n{noteText.Text}\n{noteCategory.SelectedIndex}\n{noteColor.SelectedIndex}" || MessageBox.Show(this, "当前记录尚未保存，是否放弃修改？", "未保存的记录", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }
    /// <summary>
    /// Which check runs depends on the view that is active; both return false to keep the reader
    /// open.
    /// </summary>
    private bool CanCloseLearning() => ModernDesktop ? DesktopTryClose() : ConfirmDiscardLearning();
    /// <summary>
    /// A new mark posts every field. An existing mark sends version and anchor only when they
    /// differ from the stored mark.
    /// </summary>
    private async Task SaveNoteEditor()
    {
        if (editorDocumentId is null || editorAnchor is null) return;
        if (noteColor.SelectedIndex <= 0) { learningStatus.Text = "请选择一种书签颜色。"; return; }
        // The button stays disabled while the request runs, so the note cannot be posted twice.
        // The finally block enables it again according to the colour rule, even if the request
        // throws.
        saveNote.Enabled = false;
        try
        {
            // A blank title is saved as the page's default title. Category index 0 is sent as an
            // empty string. Colour index n is saved as markColors[n - 1].
            var values = new Dictionary<string, object?> { ["kind"] = "note", ["title"] = string.IsNullOrWhiteSpace(noteTitle.Text) ? $"第{editorAnchor.Page + 1}页笔记" : noteTitle.Text, ["text"] = noteText.Text, ["category"] = noteCategory.SelectedIndex > 0 ? noteCategory.Text : "", ["color"] = markColors[noteColor.SelectedIndex - 1].Key };
            // For an existing mark, version and anchor are added only after a relocation has
            // changed them, so a plain text edit leaves the mark's position as it is.
            if (editorId is null) { values["documentId"] = editorDocumentId; values["kind"] = editorKind; values["version"] = editorVersion; values["anchor"] = editorAnchor; }
            else if (learningState.Marks.FirstOrDefault(m => m.Id == editorId) is { } editingMark && (editingMark.Version != editorVersion || editingMark.Anchor != editorAnchor)) { values["version"] = editorVersion; values["anchor"] = editorAnchor; }
            // New marks are posted to the collection; edits are posted to the mark's own id.
            using var response = await api.PostJson(editorId is null ? "/api/reader/learning/marks" : $"/api/reader/learning/marks/{editorId}", values);
            selectedLearningMark = JsonSerializer.Deserialize<LearningMark>(response, learningJson);
            // Clearing editorDocumentId marks the editor as closed. It happens before the refresh,
            // so a later discard check does not ask about a note that is already saved.
            editorDocumentId = null;
            noteEditor.Visible = false;
            // RefreshLearning looks up selectedLearningMark again by id, so the details panel
            // shows the server's copy of the mark.
            await RefreshLearning();
            ShowMarkDetails();
            message.Text = "私人记录已保存并同步。";
        }
        finally { if (!IsDisposed) saveNote.Enabled = noteColor.SelectedIndex > 0; }
    }
    /// <summary>
    /// Asks for no confirmation and catches nothing; errors from the request reach the caller. The
    /// selection is cleared because the mark no longer exists.
    /// </summary>
    private async Task DeleteLearningMark(LearningMark mark)
    {
        using var result = await api.PostJson($"/api/reader/learning/marks/{mark.Id}/delete", new { });
        selectedLearningMark = null;
        await RefreshLearning();
        ShowMarkDetails();
    }
    /// <summary>
    /// Checks run in the same order as the locateMark rule in ShowMarkDetails: the text must be
    /// readable, the mark's version must be the current one, and the position must be compatible.
    /// Each failed check shows a status message instead of navigating.
    /// </summary>
    private async Task JumpToMark(LearningMark? mark)
    {
        if (mark is null) return;
        if (!mark.CanRead) { learningStatus.Text = "正文授权已失效；可查看、编辑私人记录。"; return; }
        if (mark.Version != mark.CurrentVersion) { learningStatus.Text = "旧版本位置需要核对，请选择「重新定位」。"; return; }
        if (!MarkPositionCompatible(mark)) { learningStatus.Text = "阅读方式已更新，旧位置需要核对，请选择「重新定位」。"; return; }
        // A mark in another document reloads the catalog first. If that document is no longer
        // readable, a refresh updates the mark's CanRead state instead of opening it.
        if (currentId != mark.DocumentId)
        {
            await LoadCatalog();
            if (readableDocuments.FirstOrDefault(d => d.Id == mark.DocumentId) is not { } target) { await RefreshLearning(); ShowMarkDetails(); return; }
            await OpenDocument(target, mark.Anchor, false, mark.Version);
        }
        else
        {
            // In the same document, authorization is checked again first. If that closes the
            // document (currentId becomes null), only the marks are refreshed.
            await CheckAuthorization(false, false);
            if (currentId is null) { await RefreshLearning(); return; }
            await NavigateLearningAnchor(mark.Anchor);
        }
        UpdateLearningOverlays();
        ShowMarkDetails();
    }
    /// <summary>
    /// Does nothing for a page outside 0..pageCount-1. The HTML reader scrolls itself. The page
    /// canvas waits until it is at least 160×120 pixels and visible, with one 20-second deadline
    /// shared by every wait.
    /// </summary>
    private async Task NavigateLearningAnchor(PageAnchor anchor, bool highlight = true, bool alignPageStart = false)
    {
        if (currentId is null || anchor.Page is < 0 || anchor.Page >= pageCount) return;
        EnsureScreenAccess(false);
        var id = currentId;
        // If generation changes, another document or navigation has started, and each wait loop
        // stops quietly.
        var startGeneration = generation;
        if (htmlReader.Active) { await htmlReader.ScrollToAnchor(HtmlDisplayAnchor(anchor), highlight); await PollHtml(); return; }
        var deadline = Environment.TickCount64 + 20000;
        SyncDesktop(true);
        while (!canvas.Visible || canvas.ClientSize.Width < 160 || canvas.ClientSize.Height < 120 || (ModernDesktop && !desktopViewport.Visible))
        {
             if (IsDisposed || currentId != id || generation != startGeneration) return;
             // Network retry, lost connection or an open dialog end the wait without an error;
             // only the deadline throws.
             if (api.ContentRetrySeconds > 0 || api.NetworkUnavailable || desktopDialog) return;
             if (Environment.TickCount64 >= deadline) throw new Exception("阅读区域暂时未能显示，请返回课程后重试。");
             await Task.Delay(15);
        }
        FitPages();
        // Makes the page loader fetch the target page first. The finally block resets it to -1.
        priorityPage = anchor.Page;
        try
        {
            // Loading images in the first pass can change the page heights through FitPages, so a
            // second pass scrolls to the anchor again.
            for (var pass = 0; pass < 2; pass++)
            {
                positioningPages = true;
                // The scroll offset is the page top plus the anchor's Y fraction of the page
                // height, less 60 px of headroom when highlighting. For example, top 5000, Y 0.5,
                // height 1200 gives 5600 - 60 = 5540. alignPageStart uses the page top plus 20
                // instead, and the offset never goes below 0.
                canvas.AutoScrollPosition = new Point(0, Math.Max(0, pages.PageTop(anchor.Page) + (alignPageStart ? 20 : (int)Math.Round(anchor.Y * pages.PageHeight(anchor.Page)) - (highlight ? 60 : 0))));
                FitPages();
                positioningPages = false;
                SyncDesktop(true);
                QueueVisiblePages();
                // Keeps loading until every page visible from 20 px above the scroll offset has an
                // image.
                while (currentId == id && generation == startGeneration && (canvas.ClientSize.Width < 160 || canvas.ClientSize.Height < 120 || pages.VisiblePages(Math.Max(0, -canvas.AutoScrollPosition.Y - 20), canvas.ClientSize.Height).Any(p => pages.ImageAt(p) is null)))
                {
                    if (api.ContentRetrySeconds > 0 || api.NetworkUnavailable || desktopDialog) return;
                    if (Environment.TickCount64 >= deadline) throw new Exception("页面暂时未能加载，请返回课程后重试；原笔记和阅读进度已保留。");
                    // While a load is running, only pendingPages is set, so a second load does not
                    // start at the same time.
                    if (loading) pendingPages = true; else await LoadVisiblePages(true);
                    await Task.Delay(15);
                    if (IsDisposed || currentId != id || generation != startGeneration) return;
                }
                if (currentId != id || generation != startGeneration) return;
            }
            FitPages();
            // The current page is measured at the same offset that was used to check which pages
            // are visible.
            currentPage = pages.PageAt(Math.Max(0, -canvas.AutoScrollPosition.Y - 20));
            pageLabel.Text = $"连续阅读 · {currentPage + 1} / {pageCount} · 向下滚动继续";
            ReportVisiblePageViews();
            // Restarting the timer gives each new highlight its full duration.
            if (highlight) { pages.Highlight(anchor); highlightTimer.Stop(); highlightTimer.Start(); }
        }
        finally { priorityPage = -1; positioningPages = false; }
    }
    private void UpdateLearningOverlays()
    {
        // Only marks of the open document and its current version are drawn.
        var localMarks = learningState.Marks.Where(m => m.DocumentId == currentId && m.Version == currentVersion).Select(m => new LearningOverlay(m.Id, m.Anchor, m.Color, "bookmark"));
        // The page canvas receives only anchors in "pages" space; the HTML reader gets every mark,
        // converted with HtmlDisplayAnchor.
        pages.SetLearningOverlays(localMarks.Where(m => m.Anchor.Space == "pages"));
        pages.SetReadingResume(CurrentReadingResume() is { Anchor.Space: "pages" } resume ? resume.Anchor : null);
        if (htmlReader.Active)
        {
            var readingResume = CurrentReadingResume();
            htmlReader.Marks(localMarks.Select(m => m with { Anchor = HtmlDisplayAnchor(m.Anchor) }), readingResume is null ? null : HtmlDisplayAnchor(readingResume.Anchor));
        }
    }
    private async Task RefreshLearning()
    {
        // The sync revision is read before the request; a refresh that started from an older
        // revision than one already applied, or under another sign-in, drops its result.
        var token = api.Token; var revision = api.LearningSyncRevision;
        try
        {
            using var result = await api.Json("/api/reader/learning");
            // The result is dropped if the sign-in changed during the request or a newer revision
            // was applied. For example, if revision 5 is applied and this request read 4, it is
            // dropped. Exceptions other than a session ending propagate to the caller.
            if (api.Token != token || learningRefreshRevision > revision) return;
            learningState = JsonSerializer.Deserialize<LearningState>(result, learningJson) ?? new();
            learningRefreshRevision = revision; learningAvailable = true;
        }
        // A refresh that ends the session leaves its message on the login screen instead of
        // throwing; LoginAndLoad reads it from there.
        catch (Exception exception) when (api.Token is null) { ShowLogin(exception.Message); return; }
        // A mark that was deleted on the server resolves to null here, which clears the selection.
        selectedLearningMark = learningState.Marks.FirstOrDefault(m => m.Id == selectedLearningMark?.Id);
        // Categories are only appended, so an editor that is open keeps its selected index.
        foreach (var category in learningState.Marks.Select(m => m.Category).Where(c => c.Length > 0 && !noteCategory.Items.Contains(c)).Distinct().ToArray()) noteCategory.Items.Add(category);
        // Progress labels in the file list are recomputed from the new state.
        foreach (DataGridViewRow row in files.Rows)
            if (row.Tag is DocumentItem item) row.Cells["progress"].Value = ProgressLabel(item);
        UpdateLearningOverlays(); PopulateLearningMarks(); ShowMarkDetails();
        allMarksButton.Enabled = true;
        SyncDesktop(true);
    }
    /// <summary>
    /// Rebuilds the details text and the action buttons from selectedLearningMark; with no
    /// selection the text is empty and every action is disabled.
    /// </summary>
    private void ShowMarkDetails()
    {
        var mark = selectedLearningMark;
        // A colour key that is not found falls back to the same default name that OpenSavedMark
        // uses.
        markDetails.Text = mark is null ? "" : $"{markColors.FirstOrDefault(c => c.Key == mark.Color).Name ?? "黄色"} · {UnifiedNoteTitle(mark)}\r\n{mark.DocumentTitle} · 第{mark.Anchor.Page + 1}页\r\n\r\n{(mark.Text.Length > 0 ? mark.Text : "未填写笔记内容。")}";
        // Locating follows JumpToMark's rules; relocating needs a readable text, editing and
        // deleting only a mark.
        locateMark.Enabled = mark is { CanRead: true } && mark.Version == mark.CurrentVersion && MarkPositionCompatible(mark);
        relocateMark.Enabled = mark is { CanRead: true };
        editMark.Enabled = deleteMark.Enabled = mark is not null;
        RefreshMarkDrawerLayout();
    }
    /// <summary>
    /// When allDocuments is false, the list is filtered to the current document.
    /// </summary>
    private void ShowLearningDrawer(bool allDocuments)
    {
        // The drawer sits in the reading panel, so it is brought forward when the file list shows.
        if (!readingPanel.Visible) { browserPanel.Visible = false; readingPanel.Visible = true; readingPanel.BringToFront(); }
        currentMarksOnly.Checked = !allDocuments;
        learningDrawer.Visible = true;
        PopulateLearningMarks();
        ShowMarkDetails();
    }
    /// <summary>
    /// A blank title shows as the page's default note title.
    /// </summary>
    private static string UnifiedNoteTitle(LearningMark mark) => string.IsNullOrWhiteSpace(mark.Title) ? $"第{mark.Anchor.Page + 1}页笔记" : mark.Title;
    /// <summary>
    /// Prefers progress for the same document and version in "pages" space, and falls back to
    /// progress in any space.
    /// </summary>
    private LearningProgress? CloudProgress(DocumentItem doc) =>
        learningState.Progress.FirstOrDefault(p => p.DocumentId == doc.Id && p.Version == doc.Version && p.Anchor.Space == "pages") ??
        learningState.Progress.FirstOrDefault(p => p.DocumentId == doc.Id && p.Version == doc.Version);
    /// <summary>
    /// Within one sign-in, furthest is compared as page plus Y and never goes backwards. For
    /// example, a pending 3 + 0.8 = 3.8 is kept over a new 3 + 0.5 = 3.5. An entry is queued only
    /// after local staging succeeds, and restarting the timer pushes the upload back.
    /// </summary>
    private void QueueLearningProgress(PageAnchor furthest)
    {
        if (!learningAvailable || api.Token is null || currentId is null) return;
        // There is one pending entry per document and version; a newer one replaces the older.
        var key = $"{currentId}:{currentVersion}";
        if (learningPending.GetValueOrDefault(key) is { } prior && prior.Token == api.Token && prior.Furthest.Page + prior.Furthest.Y > furthest.Page + furthest.Y) furthest = prior.Furthest;
        var pending = new PendingLearning(api.Token, currentId, currentVersion, CaptureReadingAnchor(), furthest);
        try { api.StageLearningProgress(new { documentId = pending.DocumentId, version = pending.Version, anchor = pending.Anchor, furthest = pending.Furthest }); }
        catch (Exception exception) { message.Text = "阅读位置暂未保存于本机：" + exception.Message; return; }
        learningPending[key] = pending;
        learningTimer.Stop();
        learningTimer.Start();
    }
    /// <summary>
    /// While a flush is running, every caller gets the same task instead of starting a second
    /// flush.
    /// </summary>
    private Task FlushLearningProgress()
    {
        if (syncingLearning) return learningSyncTask!;
        learningSyncTask = FlushLearningProgressCore();
        return learningSyncTask;
    }
    private async Task FlushLearningProgressCore()
    {
        if (syncingLearning) return;
        syncingLearning = true;
        // The timer stays stopped during the flush; the finally block starts it again if entries
        // remain.
        learningTimer.Stop();
        try
        {
            // The loop works on a copy because entries are removed, and new ones may be queued,
            // while a request is awaited.
            foreach (var item in learningPending.ToArray())
            {
                var pending = item.Value;
                // Entries from an earlier sign-in are dropped without being sent.
                if (pending.Token != api.Token) { learningPending.Remove(item.Key); continue; }
                try
                {
                    LearningProgress? saved;
                    using (var response = await api.PostJson("/api/reader/learning/progress", new { documentId = pending.DocumentId, version = pending.Version, anchor = pending.Anchor, furthest = pending.Furthest }))
                        saved = JsonSerializer.Deserialize<LearningProgress>(response, learningJson);
                    // The local progress is replaced only if the sign-in did not change while the
                    // request ran.
                    if (api.Token == pending.Token && saved is not null)
                    {
                        learningState.Progress.RemoveAll(v => v.DocumentId == pending.DocumentId && v.Version == pending.Version);
                        learningState.Progress.Add(saved);
                    }
                    // An entry is removed only if QueueLearningProgress did not replace it during
                    // the await; a replacement stays for the next flush.
                    if (learningPending.GetValueOrDefault(item.Key) == pending) learningPending.Remove(item.Key);
                }
                catch (Exception exception)
                {
                    if (!IsDisposed) learningStatus.Text = "阅读位置尚未同步：" + exception.Message;
                    // A VaultRequestException drops the entry, while other failures keep it. A
                    // network failure stops the whole flush, and the entries left are retried when
                    // the timer fires.
                    if (exception is VaultRequestException && learningPending.GetValueOrDefault(item.Key) == pending) learningPending.Remove(item.Key);
                    if (IsNetworkFailure(exception)) return;
                }
            }
        }
        finally
        {
            syncingLearning = false;
            if (learningPending.Count > 0 && !IsDisposed) learningTimer.Start();
        }
    }

    /// <summary>
    /// Any unknown key gets the last colour in the switch.
    /// </summary>
    internal static Color MarkColor(string key) => key switch { "blue" => Color.FromArgb(56, 139, 220), "green" => Color.FromArgb(57, 158, 113), "orange" => Color.FromArgb(228, 138, 58), "purple" => Color.FromArgb(147, 108, 203), _ => Color.FromArgb(213, 175, 58) };
    /// <summary>
    /// Opens a mark only if it belongs to the open document and version and its position is
    /// compatible. Otherwise nothing happens.
    /// </summary>
    private void OpenSavedMark(string id)
    {
        if (ModernDesktop)
        {
            if (learningState.Marks.FirstOrDefault(m => m.Id == id && m.DocumentId == currentId && m.Version == currentVersion && MarkPositionCompatible(m)) is { } mark) QueueNotePopover(mark, mark.DocumentId, mark.Version, mark.Anchor, false);
            return;
        }
        // Stops if the user keeps unsaved changes in the inline editor or the popup.
        if (learningState.Marks.FirstOrDefault(m => m.Id == id && m.DocumentId == currentId && m.Version == currentVersion && MarkPositionCompatible(m)) is not { } selected || !ConfirmDiscardLearning()) return;
        CloseFloatingMark(false);
        markContext?.Close();
        var color = markColors.FirstOrDefault(c => c.Key == selected.Color).Name ?? "黄色";
        var body = $"{color} · {UnifiedNoteTitle(selected)}\r\n\r\n{(selected.Text.Length > 0 ? selected.Text : "未填写笔记内容。")}";
        var pop = new Form { Text = "查看笔记", FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, ClientSize = new(350, 280), BackColor = Color.White, Font = Font };
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), ColumnCount = 1, RowCount = 3 };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 28));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 40));
        var info = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = body, BackColor = Color.White, BorderStyle = BorderStyle.None };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var edit = new Button { Text = "编辑笔记", Width = 96, Height = 30, FlatStyle = FlatStyle.Flat };
        edit.FlatAppearance.BorderColor = Color.FromArgb(217, 217, 217);
        edit.Click += (_, _) => OpenFloatingMark(selected, selected.DocumentId, selected.Version, selected.Anchor, "note", pop.Location); buttons.Controls.Add(edit);
        var close = new Button { Text = "关闭", Width = 70, Height = 30, FlatStyle = FlatStyle.Flat };
        close.FlatAppearance.BorderColor = Color.FromArgb(217, 217, 217);
        close.Click += (_, _) => pop.Close();
        buttons.Controls.Add(close);
        root.Controls.Add(new Label { Text = $"第{selected.Anchor.Page + 1}页 · 仅本人可见", Dock = DockStyle.Fill, ForeColor = Color.DimGray }, 0, 0);
        root.Controls.Add(info, 0, 1); root.Controls.Add(buttons, 0, 2); pop.Controls.Add(root);
        // Places the popup 12 px right of and 8 px below the cursor, kept inside the screen's
        // working area. Math.Max keeps the clamp range valid when the popup is wider or taller
        // than that area.
        var cursor = Cursor.Position; var area = Screen.FromPoint(cursor).WorkingArea; pop.Location = new(Math.Clamp(cursor.X + 12, area.Left, Math.Max(area.Left, area.Right - pop.Width)), Math.Clamp(cursor.Y + 8, area.Top, Math.Max(area.Top, area.Bottom - pop.Height)));
        // The text is read-only, so the snapshot always equals the baseline and closing never asks
        // to discard. floatingSave is null because this popup has no save action.
        floatingNote = pop; floatingText = info; floatingSave = null; floatingSnapshot = () => info.Text; floatingBaseline = info.Text;
        // The fields are cleared only if this popup is still the current one, so a popup opened
        // later keeps its state.
        pop.FormClosed += (_, _) => { if (floatingNote == pop) { floatingNote = null; floatingText = null; floatingSnapshot = null; } pop.Dispose(); }; pop.Show(this); info.SelectionStart = 0; info.SelectionLength = 0;
    }
    /// <summary>
    /// Considers only point marks (width and height 0) in the anchor's space, with marks that have
    /// text first. A mark listed in ids wins; otherwise the nearest mark by page + Y is taken
    /// within a tolerance. In "pages" space the tolerance is 8 px (8/1000 = 0.008 for a 1000-px
    /// page); otherwise it is 0.002.
    /// </summary>
    private LearningMark? LineMark(PageAnchor anchor, string kind, IEnumerable<string>? ids = null)
    {
        var candidates = learningState.Marks.Where(m => m.DocumentId == currentId && m.Version == currentVersion && m.Anchor.Space == anchor.Space && m.Anchor.Width == 0 && m.Anchor.Height == 0).OrderByDescending(m => m.Text.Length > 0);
        return candidates.FirstOrDefault(m => ids is not null && ids.Contains(m.Id)) ??
            candidates.OrderBy(m => Math.Abs(m.Anchor.Page + m.Anchor.Y - anchor.Page - anchor.Y)).FirstOrDefault(m => Math.Abs(m.Anchor.Page + m.Anchor.Y - anchor.Page - anchor.Y) < (anchor.Space == "pages" ? 8.0 / Math.Max(1, pages.PageHeight(anchor.Page)) : .002));
    }
    /// <summary>
    /// The anchor is reduced to a whole line. Document, version and sign-in are captured so the
    /// menu action runs only if none of them has changed.
    /// </summary>
    private void OpenMarkContext(PageAnchor anchor, Point point, IEnumerable<string>? ids = null)
    {
        if (!learningAvailable || currentId is null || floatingSaving) return;
        anchor = anchor with { X = 0, Width = 0, Height = 0, Line = true };
        if (ModernDesktop) { OpenReadingContext(anchor, point); return; }
        var docId = currentId; var version = currentVersion; var token = api.Token;
        var note = LineMark(anchor, "note", ids);
        markContext?.Dispose(); markContext = new ContextMenuStrip { ShowImageMargin = false };
        var edit = new ToolStripMenuItem(note is null ? "做笔记" : "编辑笔记"); edit.Click += (_, _) => { if (currentId == docId && currentVersion == version && api.Token == token) OpenFloatingMark(note, docId, version, anchor, "note", point); }; markContext.Items.Add(edit);
        // A disabled menu item shows the first 40 characters of the note, followed by an ellipsis.
        if (note is not null) { var stored = note.Text.Length > 0 ? note.Text : "未填写内容"; markContext.Items.Add(new ToolStripMenuItem(stored.Length > 40 ? stored[..40] + "…" : stored) { Enabled = false }); }
        markContext.Show(point);
    }
    /// <summary>
    /// Always refuses while a popup is saving; otherwise it asks only if the snapshot differs from
    /// the baseline.
    /// </summary>
    private bool ConfirmFloatingNote() => !floatingSaving && (floatingNote is null || floatingSnapshot is null || floatingBaseline == floatingSnapshot() || MessageBox.Show(floatingNote, "记录尚未保存，是否放弃修改？", "未保存的记录", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
    /// <summary>
    /// Setting the baseline to the current snapshot first makes ConfirmFloatingNote see no changes.
    /// floatingClosing holds the force value only while Close runs.
    /// </summary>
    private void CloseFloatingMark(bool force = false) { if (floatingNote is not null) { floatingBaseline = floatingSnapshot?.Invoke() ?? ""; floatingClosing = force; try { floatingNote.Close(); } finally { floatingClosing = false; } } }
}
