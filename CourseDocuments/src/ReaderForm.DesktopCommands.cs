/*
 * Handles commands that the desktop page sends as JSON, choosing a branch by the "action" string
 * and answering many of them with a "result" message that echoes the request's "seq". Window,
 * layout, alert and scroll commands run at once, and several of them send no reply. Any other
 * action goes through a gated path: it is refused while another gated action runs or while a note
 * edit is unsaved, and it sets desktopWorking before awaiting. The finally block clears that flag
 * and resyncs. Any exception becomes a result with ok=false and the exception's message.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Buffers;
using System.IO.Compression;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;
#pragma warning disable WFDEV005

namespace CourseDocuments;

internal sealed partial class ReaderForm : Form
{
    /// <summary>
    /// Each request's outcome reaches the page only through desktop.Send, so a thrown exception is
    /// a normal way to refuse a command; the catch turns it into a failure reply.
    /// </summary>
    private async Task HandleDesktopCommand(JsonElement request)
    {
        // Set only after the gated path has claimed desktopWorking, so a request refused by the
        // busy check does not clear the flag owned by the action still running.
        var needLayoutSync = false;
        // A missing or non-integer "seq" becomes 0, which is still echoed back so the page can
        // match the reply.
        int seq = request.TryGetProperty("seq", out var seqElement) && seqElement.TryGetInt32(out var value) ? value : 0;
        try
        {
            string action = DesktopString(request, "action", 40);
            switch (action)
            {
                case "diagnostics":
                    await RunDiagnosticsAsync();
                    desktop?.Send(new { type = "result", seq, ok = true });
                    break;
                case "copyDiagnostics":
                    CopyReaderDiagnostics();
                    desktop?.Send(new { type = "result", seq, ok = true });
                    break;
                case "layout":
                    var wasDesktopModal = desktopModal;
                    // A missing "covered" or "dialog" counts as false; a value that is not a JSON
                    // boolean makes GetBoolean throw, and the catch reports it as a failed result.
                    desktopModal = request.TryGetProperty("covered", out var covered) && covered.GetBoolean();
                    desktopDialog = request.TryGetProperty("dialog", out var dialog) && dialog.GetBoolean();
                    ApplyDesktopLayout(request);
                    SuppressNotePopover(desktopDialog);
                    FitPages();
                    SyncDesktop(false);
                    // Visible pages are queued again only when the view changes from covered to
                    // uncovered, not on every layout message.
                    if (wasDesktopModal && !desktopModal) QueueVisiblePages();
                    break;
                case "closeContext":
                    CloseReadingContext(false);
                    break;
                case "prepareFirstPage":
                    await WarmFirstPage(DesktopString(request, "id", 64));
                    break;
                case "pageZoom":
                    // The step is clamped to -1, 0 or 1, so 5 becomes 1 and -3 becomes -1; a
                    // missing or non-integer value gives 0. Fit is on only for a literal JSON
                    // true.
                    var pageDirection = request.TryGetProperty("direction", out var pageDirectionElement) && pageDirectionElement.TryGetInt32(out var pageDirectionNumber) ? Math.Clamp(pageDirectionNumber, -1, 1) : 0;
                    var pageFit = request.TryGetProperty("fit", out var pageFitElement) && pageFitElement.ValueKind == JsonValueKind.True;
                    // The same zoom request changes the font size in the HTML reader and the page
                    // zoom otherwise.
                    if (htmlReader.Active)
                        await ChangeHtmlFont(pageDirection, pageFit);
                    else
                        ChangePageZoom(pageDirection, pageFit);
                    desktop?.Send(new { type = "result", seq, ok = true });
                    break;
                case "acknowledgeProtection":
                    // An id that does not match the current alert is ignored without a reply, so a
                    // late acknowledgement cannot clear a newer alert.
                    if (DesktopString(request, "id", 64) == protectionAlertId)
                    {
                        protectionAlertId = "";
                        protectionAlertText = "";
                        SyncDesktop(true);
                    }
                    break;
                case "acknowledgeSession":
                    if (DesktopString(request, "id", 64) == sessionAlertId)
                    {
                        sessionAlertId = "";
                        sessionAlertText = "";
                        SyncDesktop(true);
                        // After the session alert is cleared, the login form is refilled with a
                        // null account id.
                        FillSavedReaderLogin(null);
                    }
                    break;
                case "dirty":
                    // GetProperty throws when "value" is absent, which ends as a failure reply
                    // rather than a silent change.
                    desktopDirty = request.GetProperty("value").GetBoolean();
                    break;
                case "imageScroll":
                    // Scroll sync from the page applies only to the page-image view of an open
                    // document while logged in.
                    if (api.Token == null || currentId == null || htmlReader.Active) break;
                    var desktopImageTop = request.GetProperty("top").GetDouble();
                    // NaN or infinite positions are dropped so they never reach the clamp or the
                    // int cast.
                    if (!double.IsFinite(desktopImageTop)) break;
                    // The top is clamped to the scrollable range: with a content height of 5000
                    // and a client height of 800, a request for 6000 becomes 4200 and a negative
                    // request becomes 0.
                    canvas.AutoScrollPosition = new Point(0, (int)Math.Clamp(desktopImageTop, 0, Math.Max(0, canvas.AutoScrollMinSize.Height - canvas.ClientSize.Height)));
                    HideDesktopScrollbars();
                    QueueVisiblePages();
                    break;
                case "drag":
                    ReleaseCapture();
                    // Mouse capture is released first, then the message goes to this window's
                    // handle with 2 as its parameter.
                    SendMessage(Handle, 0xa1, 2, nint.Zero);
                    break;
                case "resize":
                    var edge = request.GetProperty("edge").GetInt32();
                    // Only edge values 10 through 17 are passed on, and only while the window is
                    // neither minimized nor maximized.
                    if (WindowState == FormWindowState.Normal && edge is >= 10 and <= 17)
                    {
                        ReleaseCapture();
                        SendMessage(Handle, 0xa1, edge, nint.Zero);
                    }
                    break;
                case "window":
                    switch (DesktopString(request, "value", 20))
                    {
                        case "minimize":
                            WindowState = FormWindowState.Minimized;
                            break;
                        case "maximize":
                            // The "maximize" value toggles, so a second request restores the
                            // normal size.
                            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                            break;
                        case "close":
                            // Close is called only when DesktopTryClose returns true.
                            if (DesktopTryClose()) Close();
                            break;
                        case "closeApproved":
                            // The page has already confirmed here, so the dirty flag is cleared
                            // and desktopClosing set before Close is called.
                            desktopDirty = false;
                            desktopClosing = true;
                            Close();
                            break;
                    }
                    break;
                case "cancelNote":
                    // Cancelling is refused while the note popover is still saving, so the popover
                    // stays open until the save ends.
                    if (notePopupSaving) throw new InvalidOperationException("正在保存，请稍候。");
                    CloseNotePopover(true);
                    desktop?.Send(new { type = "result", seq, ok = true });
                    break;
                default:
                    // Only one gated action may run at a time; a second one fails at once instead
                    // of waiting in a queue.
                    if (desktopWorking) throw new InvalidOperationException("正在处理，请稍候。");
                    // While a note edit is unsaved, only saveNote and deleteNote may pass; every
                    // other action must wait for the editor to be saved or cancelled.
                    if (desktopDirty && !new[] { "saveNote", "deleteNote" }.Contains(action)) throw new InvalidOperationException("请先保存或取消正在编辑的笔记。");
                    CloseReadingContext(false);
                    // The busy flag is set and pushed to the page with SyncDesktop(false) before
                    // the first await, so the page shows the working state during network calls.
                    desktopWorking = true;
                    needLayoutSync = true;
                    SyncDesktop(false);
                    if (action == "login")
                    {
                        // Login is refused while a token exists; the page must log out or switch
                        // accounts first.
                        if (api.Token != null) throw new InvalidOperationException("请先切换账号或退出登录。");
                        rememberReaderPassword = request.TryGetProperty("rememberPassword", out var remember) && remember.ValueKind == JsonValueKind.True;
                        server.Text = ReaderEndpoint.ResolveSavedServer(DesktopString(request, "server", 500), null);
                        username.Text = DesktopString(request, "username", 128);
                        password.Text = DesktopString(request, "password", 128);
                        await LoginAndLoad();
                        // LoginAndLoad reports failure through form labels rather than by
                        // throwing, so a missing token is turned into an exception here. The login
                        // label's text is used when it is non-empty, otherwise the general message
                        // text.
                        if (api.Token == null) throw new InvalidOperationException(loginMessage.Text.Length > 0 ? loginMessage.Text : message.Text);
                    }
                    else if (action is "selectSavedAccount" or "removeSavedAccount" or "forgetSavedPassword")
                    {
                        // Saved accounts can be managed only from the login state: no token and no
                        // pending session alert.
                        if (api.Token != null || sessionAlertId.Length > 0) throw new InvalidOperationException("请返回登录页后管理本机账号。");
                        var accountId = DesktopString(request, "id", 64);
                        if (action == "selectSavedAccount") FillSavedReaderLogin(accountId);
                        else if (action == "removeSavedAccount") savedAccounts.Remove(accountId);
                        else savedAccounts.ForgetPassword(accountId);
                    }
                    else
                    {
                        // Every remaining action needs a token; without one the catch may also
                        // show the login view.
                        if (api.Token == null) throw new InvalidOperationException("请重新登录。");
                        switch (action)
                        {
                            case "retrySync":
                                // Resetting the next check time to 0 makes CheckAuthorization run
                                // now rather than waiting for its schedule.
                                nextNetworkCheck = 0;
                                await CheckAuthorization(true, true);
                                await api.FlushPendingLearning(true);
                                await RefreshLearning();
                                break;
                            case "discardFailedSync":
                                // Only a literal JSON true for "confirmed" allows local failed
                                // sync records to be discarded.
                                if (!request.TryGetProperty("confirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True) throw new InvalidOperationException("请确认后再丢弃本机失败记录。");
                                api.DiscardFailedSync();
                                break;
                            case "refresh":
                                // A refresh flushes pending learning with false, where retrySync
                                // passes true, then reloads learning data and the catalog in that
                                // order.
                                await api.FlushPendingLearning(false);
                                await RefreshLearning();
                                await LoadCatalog();
                                break;
                            case "directory":
                                var course = DesktopString(request, "courseId", 64);
                                // A non-string or missing categoryId becomes null, which matches
                                // only directories whose CategoryId is also null.
                                var category = request.TryGetProperty("categoryId", out var categoryId) && categoryId.ValueKind == JsonValueKind.String ? categoryId.GetString() : null;
                                // The search covers the top-level tree nodes and their direct
                                // children only, so deeper nodes are not found.
                                var directory = documents.Nodes.Cast<TreeNode>().SelectMany(t => new[] { t }.Concat(t.Nodes.Cast<TreeNode>())).Select(t => t.Tag).OfType<DirectoryItem>().FirstOrDefault(d => d.CourseId == course && d.CategoryId == category) ?? throw new InvalidOperationException("目录不存在，请刷新。");
                                ShowDirectory(directory, false);
                                break;
                            case "open":
                                var openingDocument = readableDocuments.FirstOrDefault(d => d.Id == DesktopString(request, "id", 64)) ?? throw new InvalidOperationException("文件不存在，请刷新。");
                                await OpenDocument(openingDocument);
                                break;
                            case "back":
                                ReturnToFiles();
                                break;
                            case "restart":
                                ResetDesktopNoteNavigation();
                                CloseNotePopover(false);
                                // Restart goes to an all-zero anchor whose format is "html-v1" in
                                // the HTML reader and "pages" otherwise; with no open document it
                                // only resets note navigation and closes the popover.
                                if (currentId != null) await NavigateLearningAnchor(new PageAnchor(0, 0, 0, 0, 0, htmlReader.Active ? "html-v1" : "pages", null, 0, false), false, false);
                                break;
                            case "pageJump":
                                await JumpToPage(request);
                                break;
                            case "continueReading":
                                await GoToReadingResume();
                                break;
                            case "contextNote":
                                ReadingContextAnchor(request);
                                await BeginNoteSelection(false);
                                break;
                            case "contextResume":
                                await SaveReadingResume(request);
                                break;
                            case "stepNote":
                                // The direction is passed through as sent, without the clamp used
                                // for page zoom.
                                await StepDesktopNote(request.GetProperty("direction").GetInt32());
                                break;
                            case "newNote":
                                if (currentId == null) throw new InvalidOperationException("请先打开一个文件。");
                                await BeginNoteSelection(false);
                                break;
                            case "editNote":
                                var editingMark = learningState.Marks.FirstOrDefault(m => m.Id == DesktopString(request, "id", 64)) ?? throw new InvalidOperationException("笔记不存在。");
                                DesktopEditNote(editingMark, editingMark.DocumentId, editingMark.Version, editingMark.Anchor);
                                break;
                            case "viewNote":
                                var viewingMark = learningState.Marks.FirstOrDefault(m => m.Id == DesktopString(request, "id", 64)) ?? throw new InvalidOperationException("笔记不存在。");
                                // The reader jumps to the note only when it is readable, on the
                                // current version and position-compatible; the popover is shown in
                                // every case.
                                if (viewingMark.CanRead && viewingMark.Version == viewingMark.CurrentVersion && MarkPositionCompatible(viewingMark)) await JumpToMark(viewingMark);
                                await ShowNotePopover(viewingMark, viewingMark.DocumentId, viewingMark.Version, viewingMark.Anchor, false);
                                break;
                            case "saveNote":
                                // Saving needs the document and anchor captured when the edit
                                // began; without them the selection must be made again.
                                if (desktopDoc == null || desktopAnchor == null) throw new InvalidOperationException("笔记位置已失效，请重新选择。");
                                var color = DesktopString(request, "color", 12);
                                // The color must be one of the markColors keys.
                                if (!markColors.Any(item => item.Key == color)) throw new InvalidOperationException("请选择书签颜色。");
                                // An empty or blank title becomes a page label numbered from one,
                                // so an anchor on page 0 gives "第1页笔记".
                                var body = new Dictionary<string, object?>
                                {
                                    ["kind"] = "note", ["title"] = string.IsNullOrWhiteSpace(DesktopString(request, "title", 120)) ? $"第{desktopAnchor.Page + 1}页笔记" : DesktopString(request, "title", 120),
                                    ["text"] = DesktopString(request, "text", 5000), ["color"] = color, ["category"] = desktopMark?.Category ?? ""
                                };
                                // A new note sends its document, version and anchor; an existing
                                // note sends version and anchor only when they differ from the
                                // stored mark, so plain text edits keep its position.
                                if (desktopMark == null) { body["documentId"] = desktopDoc; body["version"] = desktopVersion; body["anchor"] = desktopAnchor; }
                                else if (desktopVersion != desktopMark.Version || desktopAnchor != desktopMark.Anchor) { body["version"] = desktopVersion; body["anchor"] = desktopAnchor; }
                                // New notes go to the collection path and edits to the path with
                                // the note id; the response is disposed without being read.
                                using (var saved = await api.PostJson(desktopMark == null ? "/api/reader/learning/marks" : $"/api/reader/learning/marks/{desktopMark.Id}", body)) { }
                                await RefreshLearning();
                                // The editing state is cleared only after the post and the refresh
                                // both succeed, so a failed save leaves the editor's data in
                                // place.
                                desktopDirty = false; desktopDoc = null; desktopMark = null; desktopAnchor = null;
                                desktop?.Send(new { type = "editorClosed" });
                                break;
                            case "jump":
                                var jumpMark = learningState.Marks.FirstOrDefault(m => m.Id == DesktopString(request, "id", 64)) ?? throw new InvalidOperationException("笔记不存在。");
                                await JumpToMark(jumpMark);
                                break;
                            case "relocate":
                                var old = learningState.Marks.FirstOrDefault(m => m.Id == DesktopString(request, "id", 64)) ?? throw new InvalidOperationException("笔记不存在。");
                                if (!old.CanRead) throw new InvalidOperationException("正文授权已失效。");
                                var targetDocument = readableDocuments.FirstOrDefault(d => d.Id == old.DocumentId) ?? throw new InvalidOperationException("请刷新课程。");
                                await OpenDocument(targetDocument);
                                // relocatingId is set after the document has opened, so the
                                // following selection is tied to this note.
                                relocatingId = old.Id;
                                await BeginNoteSelection(true);
                                break;
                            case "deleteNote":
                                var deleted = learningState.Marks.FirstOrDefault(m => m.Id == DesktopString(request, "id", 64)) ?? throw new InvalidOperationException("笔记不存在。");
                                await DeleteLearningMark(deleted);
                                // Only the dirty flag and the document are cleared here, not the
                                // mark or anchor that saveNote also resets.
                                desktopDirty = false; desktopDoc = null;
                                desktop?.Send(new { type = "editorClosed" });
                                break;
                            case "logout":
                                await SwitchReaderAccount(false);
                                break;
                            case "switchAccount":
                                await SwitchReaderAccount(true);
                                break;
                            default:
                                throw new InvalidOperationException("不支持的操作。");
                        }
                    }
                    // One success reply covers every gated action; an action that threw has
                    // already jumped to the catch.
                    desktop?.Send(new { type = "result", seq, ok = true });
                    break;
            }
        }
        catch (Exception failure)
        {
            var displayMessage = failure.Message;
            // If the failure leaves no token while the reading view is showing, the login view is
            // shown with the same message.
            if (api.Token == null && desktopReading) ShowLogin(displayMessage);
            desktop?.Send(new { type = "result", seq, ok = false, message = displayMessage });
        }
        finally
        {
            // Only a request that claimed the busy flag releases it, and the following
            // SyncDesktop(true) tells the page the work has ended, whether it succeeded or failed.
            if (needLayoutSync)
            {
                desktopWorking = false;
                SyncDesktop(true);
            }
        }
    }
}
