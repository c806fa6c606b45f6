/*
 * Runs the continuous HTML reader and the shared reader controls. Opening a document loads a chunk
 * manifest, picks the first chunk from a resume anchor, opens the embedded reader with an asset
 * loader, and then polls it. Each poll syncs progress, serves chunk and view requests, and routes
 * context menus, selections and mark clicks. Async steps capture `generation` and give up when it
 * changes, so work from an earlier document is dropped. Idle sampling combines Windows last-input
 * time with foreground focus, and the toolbar routes its buttons through `LearningAction`.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using WinForms = System.Windows.Forms;

namespace CourseDocuments;

sealed partial class ReaderForm : WinForms.Form
{
    private async Task PollHtml()
    {
        // Reentrancy guard: timer ticks can arrive while an earlier poll is still awaiting, and
        // the overlapping tick is skipped.
        if (pollingHtml || !htmlReader.Active || currentId is null) return;
        pollingHtml=true;
        // The epoch is compared after each await; a different `generation` means the reading was
        // reset or replaced, so the results are discarded.
        int epoch=generation;
        try
        {
            HtmlReadingState state=await htmlReader.ReadState();
            // First draw is handled before the staleness check, so opening completes even if the
            // state is otherwise ignored.
            if (state.FirstDraw) CompleteOpening();
            if (epoch!=generation || !htmlReader.Active || IsDisposed || !state.Ready) return;
            // Acts only when `DismissContext` differs from the last value seen, so each new value
            // closes the context once.
            if (state.DismissContext!=lastContextDismiss) { lastContextDismiss=state.DismissContext; CloseReadingContext(false); }
            if (state.ResumeClicked){await htmlReader.Command(new{type="resume-ack"});await GoToReadingResume();}
            if (ValidHtmlAnchor(state.Anchor)&&ValidHtmlAnchor(state.Furthest))
            {
                // Percent uses the furthest point: `Page=3`, `Y=0.5` with 10 pages gives
                // `floor(350/10)=35`. `Max(1,…)` avoids dividing by zero when `pageCount` is 0.
                currentPage=state.Anchor.Page;pageLabel.Text=$"HTML连续阅读 · {(int)Math.Floor((state.Furthest.Page+state.Furthest.Y)*100.0/Math.Max(1,pageCount))}%";
                // Progress is recorded only when the anchor or the furthest point changed since
                // the last poll.
                if(lastHtmlAnchor!=state.Anchor||lastHtmlFurthest!=state.Furthest){lastHtmlAnchor=state.Anchor;lastHtmlFurthest=state.Furthest;RecordReadingProgress();}
            }
            await LoadHtmlRequests(state, epoch);
            if (epoch!=generation || !htmlReader.Active) return;
            HtmlMarkContext? context=state.Context;
            // The context point must be finite and normalized to 0..1. It is scaled to client
            // pixels, so X=0.5 on an 800-pixel-wide reader gives 400.
            if(context!=null&&ValidHtmlAnchor(context.Anchor)&&double.IsFinite(context.X)&&double.IsFinite(context.Y)&&context.X>=0&&context.X<=1&&context.Y>=0&&context.Y<=1)
            {
                await htmlReader.Command(new{type="context-ack"});
                OpenMarkContext(context.Anchor, htmlReader.PointToScreen(new((int)(context.X*htmlReader.ClientSize.Width),(int)(context.Y*htmlReader.ClientSize.Height))),context.Ids.Take(10));
            }
            // A completed selection opens the editor for the mark being relocated, or for a new
            // note, and returns early, so a click in the same state is ignored.
            if (htmlReader.Selecting&&ValidHtmlAnchor(state.Selected)){htmlReader.CompleteSelection();await htmlReader.Command(new{type="ack"});BeginNoteEditor(relocatingId is null?null:learningState.Marks.FirstOrDefault(m=>m.Id==relocatingId),state.Selected);return;}
            // A clicked id opens a mark only if it belongs to the current document.
            if(state.Clicked is {Length:>0}){var mark=learningState.Marks.FirstOrDefault(m=>m.Id==state.Clicked&&m.DocumentId==currentId);if(mark!=null){await htmlReader.Command(new{type="ack"});OpenSavedMark(mark.Id);}}
        }
        catch(Exception ex){if(epoch==generation&&!IsDisposed){if(ex is VaultRequestException rate&&rate.Status==429)NotifyRateLimit(rate);else if(!IsNetworkFailure(ex))ClearReading(ex.Message);}}
        finally{pollingHtml=false;}
    }

    /// <summary>
    /// Forwards to `OpenHtmlChunks`; `targetVersion` is not passed on.
    /// </summary>
    private Task OpenHtmlDocument(DocumentItem item, PageAnchor? target, bool fromBeginning, int? targetVersion,
        JsonElement? bootstrap = null) => OpenHtmlChunks(item, target, fromBeginning, bootstrap);

    private async Task OpenHtmlChunks(DocumentItem item, PageAnchor? target, bool fromBeginning,
        JsonElement? bootstrap = null)
    {
        long planStarted = Environment.TickCount64;
        // Epoch, version and token are snapshotted; a different token later means the session
        // changed during the awaits.
        int epoch=generation,version=currentVersion;
        string id=item.Id, token=api.Token!;
        using JsonDocument manifest = bootstrap is {} start
            ? JsonDocument.Parse(start.GetRawText())
            : await api.Json($"/api/reader/documents/{id}/html-manifest?v={version}");
        if (epoch!=generation||currentId!=id) return;
        var root=manifest.RootElement;
        // The plan key is sent with every chunk, view and asset request for this document.
        htmlChunkKey=root.GetProperty("key").GetString();
        htmlViews.Clear();
        // An explicit target wins; otherwise saved progress for this document and version is used,
        // unless `fromBeginning` is set.
        PageAnchor? resume=target ?? (fromBeginning ? null : learningState.Progress.FirstOrDefault(p=>p.DocumentId==id&&p.Version==version)?.Anchor);
        JsonElement[] all=root.GetProperty("chunks").EnumerateArray().ToArray();
        int first=0;
        if (resume is not null)
        {
            string? key=resume.ElementId;
            // First, look for the chunk whose `ids` list contains the anchor's element id.
            int found=Array.FindIndex(all,c=>key!=null&&c.GetProperty("ids").EnumerateArray().Any(i=>i.GetString()==key));
            // Fallback by fraction: `Page=4`, `Y=0.5` with 10 pages gives 0.45, and the first
            // chunk whose `to` exceeds 0.45 is chosen. If none is found, `first` becomes 0.
            if(found<0)found=Array.FindIndex(all,c=>c.GetProperty("to").GetDouble()>(resume.Page+resume.Y)/Math.Max(1,pageCount));
            first=Math.Max(0,found);
        }
        var initial=new List<JsonElement>();
        // Uses a chunk prepared in the manifest when its index matches, else fetches it. `Clone`
        // keeps the element valid after the document is disposed.
        if(root.TryGetProperty("initial",out var prepared)&&prepared.EnumerateArray().Any(c=>c.GetProperty("index").GetInt32()==first))
            initial.Add(prepared.EnumerateArray().First(c=>c.GetProperty("index").GetInt32()==first).Clone());
        else using(var chunk=await api.Json($"/api/reader/documents/{id}/html-chunks/{first}?v={version}&plan={htmlChunkKey}"))initial.Add(chunk.RootElement.Clone());
        if (epoch!=generation||currentId!=id||api.Token!=token) return;
        // The bootstrap carries the full chunk list, the start index and the initial chunk data.
        JsonElement bootstrapJson=JsonSerializer.SerializeToElement(new{totalPages=pageCount,firstIndex=first,
            sessionToken="__VAULT_NATIVE_SESSION__",chunks=all,
            scripts=root.GetProperty("scripts").Clone(),initial});
        if(openingTrace is not null)openingTrace.Plan=Environment.TickCount64-planStarted;
        pages.Visible=false;emptyState.Visible=false;
        // Captured locally so the asset loader keeps this open's plan even if `htmlChunkKey`
        // changes.
        string? plan=htmlChunkKey;
        await htmlReader.Open(root.GetProperty("skeleton").GetString()!,pageCount,
            root.GetProperty("watermark").GetString()!,root.GetProperty("watermarkMode").GetString()=="strong",
            bootstrapJson,async(chunk,asset)=>
            {
                // Asset loads fail once the generation or token changes.
                if(epoch!=generation||api.Token!=token)throw new Exception("阅读会话已改变");
                return await api.HtmlAsset(id,version,plan,chunk,asset);
            });
        // A reset during `Open` leaves the reader cleared instead of showing a stale document.
        if(epoch!=generation){htmlReader.Clear();return;}
        htmlTimer.Start();
        // Paged anchors are converted first; the flag is true only for an explicit target.
        if(resume is not null)await htmlReader.ScrollToAnchor(HtmlDisplayAnchor(resume),target!=null);
        UpdateLearningOverlays();
        await PollHtml();
        // A resume from a paged anchor is placed proportionally, and the message says so.
        message.Text=resume?.Space=="pages"?"网页阅读已恢复；原分页位置按比例定位，笔记和进度保留。":"网页阅读 · 连续滚动，接近时自动准备相邻内容";
    }
    /// <summary>
    /// Keeps HTML anchors as they are; others keep page and Y but drop the element position.
    /// </summary>
    static PageAnchor HtmlDisplayAnchor(PageAnchor a)=>a.Space=="html-v1"?a:a with{Space="html-v1",ElementId=null,ElementY=0};
    private async Task LoadHtmlRequests(HtmlReadingState state, int epoch)
    {
        string? id=currentId;int version=currentVersion;string? plan=htmlChunkKey;string? token=api.Token;
        if(id is null)return;
        // At most one chunk request is served per poll, and negative indices are ignored.
        var chunk=state.ChunkRequests.FirstOrDefault();
        if(chunk is not null&&chunk.Index>=0)
        {
            using var data=await api.Json($"/api/reader/documents/{id}/html-chunks/{chunk.Index}?v={version}&plan={plan}{(chunk.Prefetch?"&prefetch=1":"")}");
            // A chunk fetched for a stale session or an inactive reader is not delivered.
            if(epoch!=generation||api.Token!=token||!htmlReader.Active)return;
            await htmlReader.Command(new{type="chunk",data=data.RootElement.Clone()});
        }
        // Up to three visible chunks not yet reported. They are added to `htmlViews` only after
        // the post succeeds and the session is still current, so failures are retried on a later
        // poll.
        int[] fresh=state.ChunkVisible.Where(i=>i>=0&&!htmlViews.Contains(i)).Take(3).ToArray();
        if(fresh.Length==0)return;
        using var result=await api.PostJson($"/api/reader/documents/{id}/html-view?v={version}&plan={plan}",new{indices=fresh});
        if(epoch==generation&&api.Token==token)foreach(int i in fresh)htmlViews.Add(i);
    }
    static uint LastInputTick()
    {
        // `GetLastInputInfo` needs `Size` set; on failure the tick is 0.
        var info=new LastInputInfo{Size=(uint)Marshal.SizeOf<LastInputInfo>()};
        return GetLastInputInfo(ref info) ? info.Time : 0;
    }
    bool SampleReaderIdle()
    {
        if(api.Token is null)return false;
        var foreground=GetForegroundWindow();
        // Focused means the root owner of the foreground window is this form.
        bool focused=foreground!=nint.Zero&&IsHandleCreated&&GetAncestor(foreground,3u)==Handle;
        // Observe returning true means the idle limit was reached; the session is expired and
        // false is returned.
        if(!readerIdle.Observe(Environment.TickCount64,LastInputTick(),focused))
        {
            // True means the reader is still within the idle limit.
            return true;
        }
        api.ExpireIdle();
        return false;
    }
    void ConfigureReaderIdle()
    {
        // The tick stops its own timer once the token is gone.
        idleTimer.Tick+=(_,_)=>
        {
            if(api.Token is null)
            {
                idleTimer.Stop();
                return;
            }
            SampleReaderIdle();
        };
        FormClosed+=(_,_)=>
        {
            idleTimer.Stop();
            idleTimer.Dispose();
        };
    }
    void StartReaderIdle()
    {
        // Resets the baseline so idle time counts from this start.
        readerIdle.Reset(Environment.TickCount64,LastInputTick());
        idleTimer.Start();
    }

    private WinForms.Control BuildLearningToolbar()
    {
        var panel=new WinForms.FlowLayoutPanel{Dock=WinForms.DockStyle.Fill,Margin=WinForms.Padding.Empty,WrapContents=false};
        // All buttons get the same flat style, but only three are placed in this panel.
        foreach(var button in new[]{restartReading,bookmarkButton,noteButton,marksButton,allMarksButton,saveNote,cancelNote,locateMark,editMark,relocateMark,deleteMark})
        {
            button.FlatStyle=WinForms.FlatStyle.Flat;button.FlatAppearance.BorderColor=Color.FromArgb(217,217,217);button.BackColor=Color.White;button.ForeColor=Color.FromArgb(70,70,70);button.Font=new Font(Font.FontFamily,10f);
        }
        saveNote.BackColor=Color.FromArgb(22,141,221);saveNote.ForeColor=Color.White;
        panel.Controls.AddRange([restartReading,noteButton,marksButton]);
        bookmarkButton.Visible=false;
        noteButton.Click+=async(_,_)=>await LearningAction(()=>BeginNoteSelection(false));
        marksButton.Click+=async(_,_)=>await LearningAction(async()=>{await RefreshLearning();ShowLearningDrawer(false);});
        allMarksButton.Click+=async(_,_)=>await LearningAction(async()=>{await RefreshLearning();ShowLearningDrawer(true);});
        // Restart navigates to page 0 in the paged space.
        restartReading.Click+=async(_,_)=>await LearningAction(async()=>{if(currentId!=null)await NavigateLearningAnchor(new(0,0,0,0,0,"pages",null,0,false),false,false);});
        // The page reader's region pick follows the same relocation choice as the HTML selection
        // in `PollHtml`.
        pages.RegionChosen+=anchor=>BeginNoteEditor(relocatingId is null?null:learningState.Marks.FirstOrDefault(m=>m.Id==relocatingId),anchor);
        pages.MarkClicked+=id=>OpenSavedMark(id);
        pages.ResumeClicked+=async()=>await LearningAction(GoToReadingResume);
        pages.ContextRequested+=(anchor,point)=>OpenMarkContext(anchor,point,null);
        learningTimer.Tick+=async(_,_)=>await FlushLearningProgress();
        // One-shot: the first tick stops the timer and clears the highlight.
        highlightTimer.Tick+=(_,_)=>{highlightTimer.Stop();pages.Highlight(null);};
        return panel;
    }

    /// <summary>
    /// Shared error handling of the learning buttons: the message goes to the drawer and the
    /// status line, a rate limit is announced once, and a lost session returns to sign-in.
    /// </summary>
    private async Task LearningAction(Func<Task> action)
    {
        try{await action();}
        catch(Exception error)
        {
            learningStatus.Text=message.Text=error.Message;
            if(error is VaultRequestException{Status:429} limited)NotifyRateLimit(limited);
            if(api.Token is null)ShowLogin(error.Message);
            SyncDesktop(true);
        }
    }

    /// <summary>
    /// Starts a location pick in whichever reader is open; PollHtml and RegionChosen complete it
    /// and Escape cancels it. A new note clears any relocation left from before.
    /// </summary>
    private async Task BeginNoteSelection(bool relocate)
    {
        // The exception is shown through `LearningAction`.
        if(currentId is null||(!htmlReader.Active&&!pages.Visible))throw new InvalidOperationException("请先打开一个文件。");
        EnsureScreenAccess(true);
        // Relocation keeps the `relocatingId` already set by the caller.
        if(!relocate)relocatingId=null;
        if(htmlReader.Active)await htmlReader.BeginSelection();else pages.BeginRegionSelection();
        message.Text=relocate?"请在页面上选择笔记的新位置，按 Esc 取消。":"请在页面上选择做笔记的位置，按 Esc 取消。";
        SyncDesktop(true);
    }
}
