/*
 * Rebuilds the course tree from the reader API's catalog JSON and hosts the two web popovers laid
 * over the reading view. The catalog load remembers which course nodes were collapsed and which
 * directory was selected, then restores both on the rebuilt tree. Note popover commands are
 * accepted only when their session string matches the current popup session; they drive editing,
 * closing, deleting and saving of a learning mark through the API. The reading context menu is
 * created once, sized by DPI and shown only after its web content reports the current session.
 * Fields such as desktopDirty, notePopupEditing and desktopWorking carry state between these
 * handlers and the main desktop surface.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CourseDocuments;

internal sealed partial class ReaderForm : Form
{
    /// <summary>
    /// Fetches the catalog, updates cover data, then rebuilds the tree. The previous selection and
    /// collapsed state must be read before the nodes and currentDirectory are cleared.
    /// </summary>
    private async Task LoadCatalog()
    {
        using var catalog = await api.Json("/api/reader/coursewares");
        UpdateCourseCoverCatalog(catalog.RootElement);
        var previous = currentDirectory;
        // Keyed by CourseId, so a course that was collapsed stays collapsed after the refresh.
        // Courses that are new to the tree open expanded.
        var collapsed = documents.Nodes.Cast<TreeNode>()
            .Where(n => !n.IsExpanded)
            .Select(n => (n.Tag as DirectoryItem)?.CourseId)
            .ToHashSet();
        ClearReading("资料目录已刷新。");
        documents.Nodes.Clear();
        readableDocuments.Clear();
        currentDirectory = null;
        TreeNode? selected = null;
        // BeginUpdate suppresses repainting while nodes are added. EndUpdate sits in finally so a
        // malformed catalog entry cannot leave the tree frozen.
        documents.BeginUpdate();
        try
        {
            foreach (var course in catalog.RootElement.EnumerateArray())
            {
                var courseId = course.GetProperty("id").GetString();
                var courseTitle = course.GetProperty("title").GetString();
                // A missing or non-string description becomes an empty string instead of throwing.
                var description = course.TryGetProperty("description", out var desc) && desc.ValueKind == JsonValueKind.String
                    ? desc.GetString() ?? ""
                    : "";
                var rootFiles = new List<DocumentItem>();
                var chapters = new List<DirectoryItem>();
                foreach (var chapter in course.GetProperty("chapters").EnumerateArray())
                {
                    // Root chapters are never asked for an id or title. Their files are merged
                    // into the course's own file list under the fixed category label.
                    var isRoot = chapter.TryGetProperty("isRoot", out var root) && root.GetBoolean();
                    var categoryId = isRoot ? null : chapter.GetProperty("id").GetString();
                    var categoryTitle = isRoot ? "课程直属" : chapter.GetProperty("title").GetString();
                    var files = new List<DocumentItem>();
                    foreach (var document in chapter.GetProperty("documents").EnumerateArray())
                    {
                        var type = document.TryGetProperty("type", out var typeValue) && typeValue.ValueKind == JsonValueKind.String
                            ? typeValue.GetString() ?? ""
                            : "";
                        // An absent version counts as 1. A present but non-numeric version throws
                        // from GetInt32.
                        var version = document.TryGetProperty("version", out var versionValue) ? versionValue.GetInt32() : 1;
                        var item = new DocumentItem(
                            document.GetProperty("id").GetString(),
                            document.GetProperty("title").GetString(),
                            document.GetProperty("pageCount").GetInt32(),
                            categoryTitle,
                            categoryId,
                            courseId,
                            type,
                            version);
                        // readableDocuments collects every document across all courses, not only
                        // those of the selected directory.
                        readableDocuments.Add(item);
                        files.Add(item);
                    }
                    if (isRoot)
                    {
                        rootFiles.AddRange(files);
                    }
                    else
                    {
                        chapters.Add(new DirectoryItem(courseId, categoryId, categoryTitle, courseTitle, files, description));
                    }
                }

                // A null CategoryId marks the course-level item, which is how selection matching
                // below tells it apart from chapters.
                var courseItem = new DirectoryItem(courseId, null, courseTitle, courseTitle, rootFiles, description);
                var courseNode = new TreeNode(courseTitle) { Tag = courseItem };
                // For example, 2 root files plus chapters holding 3 and 4 files give a tooltip
                // count of 9.
                courseNode.ToolTipText = $"{courseTitle} · {rootFiles.Count + chapters.Sum(d => d.Files.Count)} 个文件";
                // The course node matches only when the previous selection had no category. A
                // chapter matches on its non-null CategoryId, so at most one of the two can match.
                if (previous?.CourseId == courseId && previous.CategoryId == null)
                {
                    selected = courseNode;
                }
                foreach (var chapter in chapters)
                {
                    var chapterNode = new TreeNode(chapter.Title) { Tag = chapter };
                    chapterNode.ToolTipText = $"{chapter.Title} · {chapter.Files.Count} 个文件";
                    courseNode.Nodes.Add(chapterNode);
                    if (previous?.CourseId == courseId && previous.CategoryId == chapter.CategoryId)
                    {
                        selected = chapterNode;
                    }
                }
                documents.Nodes.Add(courseNode);
                if (!collapsed.Contains(courseId))
                {
                    courseNode.Expand();
                }
            }
        }
        finally
        {
            documents.EndUpdate();
        }

        if (documents.Nodes.Count > 0)
        {
            // If the previous directory no longer exists, the first course is selected instead.
            documents.SelectedNode = selected ?? documents.Nodes[0];
            // Runs only when the selection handler did not already show this directory, so
            // ShowDirectory is not called twice.
            if (ModernDesktop && documents.SelectedNode?.Tag is DirectoryItem directory && currentDirectory != directory)
            {
                ShowDirectory(directory, false);
            }
        }
        else
        {
            // With an empty catalog the browser panel is shown with a generic title and an empty
            // file list.
            readingPanel.Visible = false;
            browserPanel.Visible = true;
            directoryTitle.Text = "我的课程";
            PopulateFileList();
        }
    }

    private async Task HandleNotePopoverCommand(JsonElement command)
    {
        // True only once this call has taken the saving flags, so the finally block never clears
        // flags owned by a concurrent save.
        var saving = false;
        try
        {
            try
            {
                // Commands from a stale or missing session are dropped, and so is everything while
                // no session is set.
                if (!command.TryGetProperty("session", out var session) || session.ValueKind != JsonValueKind.String
                    || session.GetString() != notePopupSession || notePopupSession.Length == 0)
                {
                    return;
                }
                var action = DesktopString(command, "action", 20);
                if (action == "size")
                {
                    // Height is clamped to 130–560: 700 becomes 560 and 90 becomes 130. Non-finite
                    // or non-positive values are ignored. A missing height throws and is reported
                    // as an error.
                    var height = command.GetProperty("height").GetDouble();
                    if (double.IsFinite(height) && height > 0)
                    {
                        notePopupHeight = (int)Math.Clamp(height, 130d, 560d);
                        PlaceNotePopover();
                    }
                    return;
                }
                if (action == "dirty")
                {
                    // The dirty flag is mirrored to the desktop surface so it can show unsaved
                    // state for this mark.
                    desktopDirty = command.GetProperty("value").GetBoolean();
                    desktop?.Send(new { type = "popupState", id = desktopMark?.Id, dirty = desktopDirty });
                    return;
                }
                // Size and dirty updates still pass while a save or delete is running; every other
                // action is ignored.
                if (notePopupSaving)
                {
                    return;
                }
                if (action == "edit")
                {
                    if (!notePopupEditing)
                    {
                        notePopupEditing = true;
                        SendNotePopover();
                    }
                    return;
                }
                if (action == "close" || action == "cancel")
                {
                    // Only a JSON true counts as discard. Otherwise a dirty note prompts the popup
                    // to confirm, and the popup can resend the command with discard set.
                    var discard = command.TryGetProperty("discard", out var discardValue) && discardValue.ValueKind == JsonValueKind.True;
                    if (desktopDirty && !discard)
                    {
                        notePopupWeb?.Send(new { type = "confirmCancel" });
                        return;
                    }
                    desktopDirty = false;
                    // Cancelling an existing mark returns to view mode. Cancelling a new note, or
                    // closing, removes the popover.
                    if (action == "cancel" && desktopMark != null)
                    {
                        notePopupEditing = false;
                        SendNotePopover();
                        desktop?.Send(new { type = "popupState", id = desktopMark.Id, dirty = false });
                    }
                    else
                    {
                        CloseNotePopover(false);
                    }
                    return;
                }
                // Exceptions thrown from here on are sent to the popup as error messages by the
                // catch below.
                if (desktopDoc == null || desktopAnchor is null || api.Token == null)
                {
                    throw new Exception("请重新打开笔记。");
                }
                if (!notePopupEditing)
                {
                    throw new Exception("请先点击编辑。");
                }
                // The flags are set before the first await, so a repeated save command arriving
                // meanwhile is ignored by the check above.
                notePopupSaving = true;
                desktopWorking = true;
                saving = true;
                SyncDesktop(false);
                if (action == "delete")
                {
                    if (desktopMark == null)
                    {
                        throw new Exception("笔记不存在。");
                    }
                    await DeleteLearningMark(desktopMark);
                    desktopDirty = false;
                    CloseNotePopover(true);
                    return;
                }
                if (action != "save")
                {
                    throw new Exception("不支持的笔记操作。");
                }
                var color = DesktopString(command, "color", 12);
                // The color must be one of the markColors keys; any other value is rejected.
                if (!markColors.Any(x => x.Key == color))
                {
                    throw new Exception("请选择书签颜色。");
                }
                var title = DesktopString(command, "title", 120);
                var body = new Dictionary<string, object>
                {
                    { "kind", "note" },
                    { "title", string.IsNullOrWhiteSpace(title) ? $"第{desktopAnchor.Page + 1}页笔记" : title },
                    { "text", DesktopString(command, "text", 5000) },
                    { "color", color },
                    { "category", desktopMark?.Category ?? "" },
                };
                // A new mark carries document, version and anchor. An existing mark resends
                // version and anchor only when either differs from what is stored.
                if (desktopMark == null)
                {
                    body["documentId"] = desktopDoc;
                    body["version"] = desktopVersion;
                    body["anchor"] = desktopAnchor;
                }
                else if (desktopVersion != desktopMark.Version || desktopAnchor != desktopMark.Anchor)
                {
                    body["version"] = desktopVersion;
                    body["anchor"] = desktopAnchor;
                }
                // New marks post to the collection and existing ones to their own id.
                using (var result = await api.PostJson(
                    desktopMark == null ? "/api/reader/learning/marks" : "/api/reader/learning/marks/" + desktopMark.Id,
                    body))
                {
                    desktopMark = JsonSerializer.Deserialize<LearningMark>(result, learningJson) ?? throw new Exception("保存失败，请重试。");
                    await RefreshLearning();
                    // Prefers the copy from the refreshed learning state, falling back to the
                    // server's reply if it is not found.
                    desktopMark = learningState.Marks.FirstOrDefault(m => m.Id == desktopMark.Id) ?? desktopMark;
                    desktopDirty = false;
                    notePopupEditing = false;
                    RememberDesktopNote(desktopMark);
                    SendNotePopover();
                    desktop?.Send(new { type = "popupState", id = desktopMark.Id, dirty = false });
                }
            }
            catch (Exception ex)
            {
                notePopupWeb?.Send(new { type = "error", message = ex.Message });
            }
        }
        finally
        {
            // Releases the saving flags and resyncs the desktop whether the save succeeded or
            // failed.
            if (saving)
            {
                notePopupSaving = false;
                desktopWorking = false;
                SyncDesktop(true);
            }
        }
    }

    private async Task ShowReadingContext(PageAnchor anchor, Point point)
    {
        try
        {
            // Nothing is shown while no document is open or a desktop save is running.
            if (currentId == null || desktopWorking)
            {
                return;
            }
            CloseReadingContext(true);
            // An open note is kept if it is dirty or being edited, so unsaved text is not lost.
            if (!desktopDirty && !notePopupEditing)
            {
                CloseNotePopover(false);
            }
            // A fresh session plus the captured document, version, account and anchor let later
            // steps detect that something changed across the awaits.
            var session = Guid.NewGuid().ToString("N");
            readingContextSession = session;
            readingContextDocument = currentId;
            readingContextVersion = currentVersion;
            readingContextAccount = api.UserName;
            readingContextAnchor = anchor;
            // The host, its command handler and its outside-click filter are created once and
            // reused by later calls.
            if (readingContextHost is null)
            {
                readingContextHost = new Panel { Visible = false, BackColor = Color.White };
                readingContextWeb = new DesktopSurface(false, true) { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
                readingContextHost.Controls.Add(readingContextWeb);
                Controls.Add(readingContextHost);
                readingContextWeb.Command += c =>
                {
                    // Only string choices from the current session are handled, and only close,
                    // note and resume are accepted.
                    if (!c.TryGetProperty("session", out var sessionValue) || sessionValue.ValueKind != JsonValueKind.String
                        || sessionValue.GetString() != readingContextSession
                        || !c.TryGetProperty("choice", out var choiceValue) || choiceValue.ValueKind != JsonValueKind.String)
                    {
                        return;
                    }
                    var choice = choiceValue.GetString();
                    if (choice != "close" && choice != "note" && choice != "resume")
                    {
                        return;
                    }
                    CloseReadingContext(false);
                    if (choice != "close")
                    {
                        desktop?.Send(new { type = "contextChoice", session = readingContextSession, choice });
                    }
                };
                // A click anywhere outside the visible host's screen rectangle closes the menu.
                readingContextOutside = new NoteOutsideClickFilter(p =>
                {
                    if (readingContextHost.Visible && !readingContextHost.RectangleToScreen(readingContextHost.ClientRectangle).Contains(p))
                    {
                        CloseReadingContext(false);
                    }
                });
                Application.AddMessageFilter(readingContextOutside);
            }

            // At 144 DPI the scale is 1.5, giving a 357×138 menu with a top limit of 81.
            var scale = DeviceDpi / 96d;
            var width = (int)(238d * scale);
            var height = (int)(92d * scale);
            var local = PointToClient(point);
            var top = (int)(54d * scale);
            // Keeps the menu 8 pixels inside the form and below the top band. Math.Max stops the
            // upper bound falling under the lower one when the window is small.
            readingContextHost.Bounds = new Rectangle(
                Math.Clamp(local.X, 8, Math.Max(8, ClientSize.Width - width - 8)),
                Math.Clamp(local.Y, top, Math.Max(top, ClientSize.Height - height - 8)),
                width,
                height);
            await readingContextWeb.Start();
            // A newer call may have replaced the session during Start, in which case this call
            // gives up.
            if (IsDisposed || session != readingContextSession)
            {
                return;
            }
            readingContextWeb.Send(new { type = "context", session });
            // Polls up to 30 times, 15 ms apart, until the page reports this session as applied.
            // If it never does, the menu is still shown.
            for (var attempt = 0; attempt < 30 && session == readingContextSession; attempt++)
            {
                if (await readingContextWeb.CoreWebView2.ExecuteScriptAsync("window.__contextApplied") == JsonSerializer.Serialize(session))
                {
                    break;
                }
                await Task.Delay(15);
            }
            // The menu is abandoned if the reader moved to another document or version while it
            // loaded.
            if (IsDisposed || session != readingContextSession || readingContextDocument != currentId || readingContextVersion != currentVersion)
            {
                return;
            }
            // The viewport and form location are recorded when the menu opens.
            readingContextViewport = CaptureReadingAnchor();
            readingContextOrigin = Location;
            readingContextHost.Visible = true;
            readingContextHost.BringToFront();
            readingContextWeb.Focus();
        }
        catch (Exception ex)
        {
            // Any failure hides the menu and reports the message as a notice on the desktop
            // surface.
            CloseReadingContext(true);
            desktop?.Send(new { type = "notice", text = ex.Message });
        }
    }

    /// <summary>
    /// Wraps ShowNotePopover so failures appear as a desktop notice instead of escaping an async
    /// caller.
    /// </summary>
    private async Task OpenNotePopover(LearningMark? mark, string doc, int version, PageAnchor anchor, bool editing)
    {
        try
        {
            await ShowNotePopover(mark, doc, version, anchor, editing);
        }
        catch (Exception ex)
        {
            desktop?.Send(new { type = "notice", text = ex.Message });
        }
    }

    /// <summary>
    /// Sequential layout keeps the five Points in declared order, matching the Win32 MINMAXINFO
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct DesktopMinMaxInfo
    {
        public Point Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize;
    }
    /// <summary>
    /// Sequential layout matches the Win32 LASTINPUTINFO pair of size and tick count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct LastInputInfo { public uint Size, Time; }
}
