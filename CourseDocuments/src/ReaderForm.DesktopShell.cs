/*
 * Hosts the reader in a borderless window whose interface is a WebView2-based DesktopSurface, with
 * the native page canvas and HTML reader moved into a separate viewport panel layered above it.
 * The page reports a CSS rectangle. ApplyDesktopLayout converts it into form pixels, and
 * SyncDesktop applies them to that panel. SyncDesktop runs on a timer and on resize; it builds the
 * whole UI state and sends it only when its JSON differs from the last snapshot. Page commands are
 * checked by helpers such as DesktopString and JumpToPage, and a hardening timer can block the
 * session.
 */
using System.Runtime.InteropServices;

namespace CourseDocuments;

sealed partial class ReaderForm:Form
{
    /// <summary>
    /// Swaps the classic login and reader panels for the desktop surface; must run before the form
    /// is shown, because the Shown handler it attaches starts the surface.
    /// </summary>
    void ConfigureDesktopSurface(string fixture)
    {
        Controls.Remove(loginPanel);
        Controls.Remove(readerShell);
        FormBorderStyle=FormBorderStyle.None;
        AcceptButton=null;
        // A one-pixel padding leaves a thin frame of the form's BackColor visible around the
        // docked surface, acting as the window border.
        Padding=new(1);
        BackColor=Color.FromArgb(247,249,251);
        desktop=new DesktopSurface(false,false){Dock=DockStyle.Fill,DefaultBackgroundColor=Color.FromArgb(247,249,251)};
        Controls.Add(desktop);desktop.BringToFront();
        canvas.Parent?.Controls.Remove(canvas);
        htmlReader.Parent?.Controls.Remove(htmlReader);
        // The canvas and HTML reader are reparented into desktopViewport, which sits above the
        // surface and is positioned over the page's reading area.
        desktopViewport.Controls.Add(canvas);desktopViewport.Controls.Add(htmlReader);
        Controls.Add(desktopViewport);desktopViewport.BringToFront();
        desktop.Command+=async command=>await HandleDesktopCommand(command);
        desktopTimer.Tick+=(_,_)=>SyncDesktop();
        // Startup order matters: the surface must start before the timer syncs state, and cleanup
        // runs last; any failure is shown in the window title instead of crashing.
        Shown+=async(_,_)=>{try{await desktop.Start();BackColor=Color.FromArgb(220,224,230);desktopTimer.Start();SyncDesktop();FillSavedReaderLogin();await CleanupAfterSuccessfulStart();}catch(Exception error){Text=error.Message;}};
        // Size, position and DPI changes only ask the page for a fresh layout; the reply reaches
        // ApplyDesktopLayout, which recomputes the viewport bounds.
        desktop.ClientSizeChanged+=(_,_)=>RequestDesktopLayout();
        desktop.LocationChanged+=(_,_)=>RequestDesktopLayout();
        DpiChanged+=(_,_)=>RequestDesktopLayout();
        Resize+=(_,_)=>SyncDesktop();
        FormClosed+=(_,_)=>{desktopTimer.Stop();desktopTimer.Dispose();DisposeReadingContext();DisposeNotePopover();desktop.Dispose();};
    }

    /// <summary>
    /// Skipped after disposal so late resize events during shutdown do not send to a disposed
    /// surface.
    /// </summary>
    void RequestDesktopLayout()
    {
        if(!IsDisposed)desktop?.Send(new {type="layout-request"});
    }

    /// <summary>
    /// Clears the previous bounds first, so any invalid or missing field leaves the viewport empty
    /// and therefore hidden by SyncDesktop.
    /// </summary>
    void ApplyDesktopLayout(System.Text.Json.JsonElement layout)
    {
        static double Read(System.Text.Json.JsonElement data,string name)
        {
            // Returns NaN for a missing, non-numeric, non-finite, negative or over-20000 value, so
            // one finiteness check later rejects all of these cases.
            if(!data.TryGetProperty(name,out var value)||value.ValueKind!=System.Text.Json.JsonValueKind.Number||!value.TryGetDouble(out var number)||!double.IsFinite(number)||number<0||number>20000)return double.NaN;
            return number;
        }
        desktopBounds=Rectangle.Empty;
        desktopPageMaxWidth=0;
        if(desktop is not {} host||host.ClientSize.Width<=0||host.ClientSize.Height<=0)return;
        var viewportWidth=Read(layout,"viewportWidth");var viewportHeight=Read(layout,"viewportHeight");
        var x=Read(layout,"x");var y=Read(layout,"y");var width=Read(layout,"width");var height=Read(layout,"height");
        if(!double.IsFinite(viewportWidth)||!double.IsFinite(viewportHeight)||viewportWidth<1||viewportHeight<1||
            !double.IsFinite(x)||!double.IsFinite(y)||!double.IsFinite(width)||!double.IsFinite(height)||width==0||height==0)return;
        // CSS pixels are scaled per axis to the host's client size; with a host 1600 wide and a
        // viewport of 800, scaleX is 2 and x=100 maps to host.Left+200.
        var scaleX=host.ClientSize.Width/viewportWidth;var scaleY=host.ClientSize.Height/viewportHeight;
        // Coordinates are clamped to the viewport edge before scaling, so a rectangle running past
        // the page cannot extend beyond the host.
        int Left(double css)=>host.Left+(int)Math.Round(Math.Min(css,viewportWidth)*scaleX);
        int Top(double css)=>host.Top+(int)Math.Round(Math.Min(css,viewportHeight)*scaleY);
        var left=Left(x);var top=Top(y);var right=Left(x+width);var bottom=Top(y+height);
        // Intersecting with ClientRectangle keeps the panel inside the form even when the host is
        // offset.
        desktopBounds=Rectangle.Intersect(ClientRectangle,Rectangle.FromLTRB(left,top,right,bottom));
        var maxPageWidth=Read(layout,"maxPageWidth");
        // A page width cap is taken only for reading areas larger than 200×120 CSS pixels and caps
        // of at least 64; otherwise it stays 0.
        if(width>200&&height>120&&double.IsFinite(maxPageWidth)&&maxPageWidth>=64)desktopPageMaxWidth=(int)Math.Round(Math.Min(maxPageWidth,viewportWidth)*scaleX);
    }

    /// <summary>
    /// Runs the post-start cleanup only once the page itself reports ready; every exception is
    /// swallowed so cleanup can never disturb a started reader.
    /// </summary>
    async Task CleanupAfterSuccessfulStart()
    {
        try
        {
            if(desktop?.Ready!=true)return;
            var ready=await desktop.CoreWebView2.ExecuteScriptAsync("window.__desktopReady===true");
            // ExecuteScriptAsync returns JSON, so the result is parsed and must be the literal
            // true, not merely truthy.
            using(System.Text.Json.JsonDocument value=System.Text.Json.JsonDocument.Parse(ready))
                if(value.RootElement.ValueKind!=System.Text.Json.JsonValueKind.True)return;
            ReaderHardening.EnsureAllowed();
            var executable=Environment.ProcessPath;
            var state=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CourseDocumentReader");
            // The cleanup and report writing run off the UI thread, under the per-user local
            // application data folder.
            await Task.Run(()=>{
                var result=ReaderVersionCleanup.AfterStartup(true,executable,Path.Combine(state,"updates"),"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbbVNdS/tHqt/trA9Yt3usKccNNX/vmUOdzuLJW6YQZ8AuyCWr+P8oj3MqkgrfIc1DuSn8eapmZsca2Bs4s67Mg==",ReaderBuildInfo.Version);
                ReaderVersionCleanup.SaveReport(Path.Combine(state,"update-cleanup-status.json"),result,ReaderBuildInfo.Version);
            });
        }
        catch{}
    }

    /// <summary>
    /// Leaving reading mode tears down the reading context and hides the viewport; an open note
    /// popover is kept while it is being edited or saved.
    /// </summary>
    void DesktopReading(bool reading)
    {
        desktopReading=reading;
        if(!reading)
        {
            CloseReadingContext(true);
            ResetDesktopNoteNavigation();
            desktopViewport.Visible=false;
            if(!notePopupEditing&&!notePopupSaving)CloseNotePopover(false);
        }
    }

    /// <summary>
    /// Builds the anonymous object that is serialized and sent to the page as its complete view
    /// model.
    /// </summary>
    object DesktopState()
    {
        // The cover is re-encoded as a PNG data URL only when the image reference changes, so the
        // timer-driven sync avoids repeated encoding.
        if(!ReferenceEquals(courseCoverImage.Image,desktopCoverSource))
        {
            desktopCoverSource=courseCoverImage.Image;desktopCover="";
            var source=desktopCoverSource;
            if(source is not null){using var stream=new MemoryStream();source.Save(stream,System.Drawing.Imaging.ImageFormat.Png);
                desktopCover="data:image/png;base64,"+Convert.ToBase64String(stream.ToArray());}
        }
        var directories=documents.Nodes.Cast<TreeNode>().Select(n=>{var d=(DirectoryItem)n.Tag!;return new{courseId=d.CourseId,courseTitle=d.CourseTitle,files=readableDocuments.Count(f=>f.CourseId==d.CourseId),categories=n.Nodes.Cast<TreeNode>().Select(c=>{var category=(DirectoryItem)c.Tag!;return new{id=category.CategoryId,title=category.Title,count=category.Files.Count};}).ToArray()};}).ToArray();
        // Progress is the numeric part of the progress label, so "42%" becomes 42.
        var documentList=readableDocuments.Select(d=>new{d.Id,d.Title,d.CourseId,d.CategoryId,category=d.DirectoryTitle,format=d.FormatLabel,d.Version,d.Pages,progress=int.Parse(ProgressLabel(d).TrimEnd('%'))}).ToArray();
        var ready=(htmlReader.Active&&htmlReader.State.Ready)||(pages.Visible&&pages.CachedPages>0);
        var navigation=DesktopNoteTargets();
        // Page jumps are offered only for a loaded paged document that has rendered pages, while
        // reading and online.
        var pagejump=new{current=currentPage+1,max=pageCount,available=desktopReading&&currentId!=null&&!htmlReader.Active&&pages.PageCount>0&&ready&&!networkSuspended};
        return new
        {
            state="state",
            server=server.Text,security=securityBlocked,
            health=new{pending=api.PendingCount,failed=api.FailedCount,detail=networkSuspended?"连接中断，阅读已暂停，正在重连。"+api.SyncMessage:api.SyncMessage,offline=networkSuspended,attention=networkSuspended||api.FailedCount>0||(api.NetworkUnavailable&&api.PendingCount>0)},
            accounts=savedAccounts.Accounts.Select(a=>new{a.Id,username=a.Username,hasPassword=a.Password!=null}).ToArray(),
            savedNotice=savedAccounts.Notice,
            sessionAlert=new{id=sessionAlertId,text=sessionAlertText},
            protection=new{id=protectionAlertId,text=protectionAlertText},
            canResume=CurrentReadingResume()!=null,
            navigation=new{previousId=navigation.Previous?.Id,nextId=navigation.Next?.Id,remaining=navigation.Count},
            loggedIn=api.Token!=null&&!loginPanel.Visible,user=api.UserName,appVersion=typeof(ReaderForm).Assembly.GetName().Version?.ToString(3),
            loginMessage=loginMessage.Text,busy=desktopWorking||(!login.Enabled&&!securityBlocked),reading=desktopReading,
            current=currentId,version=currentVersion,ready,pagejump,htmlEnabled=currentId!=null&&htmlReader.Active,
            htmlFont=new{percent=htmlReader.State.FontPercent,canDecrease=htmlReader.State.FontPercent>70,
                canIncrease=htmlReader.State.FontPercent<140,
                available=ready&&!networkSuspended&&!htmlReader.Selecting&&!htmlReader.State.ImagePreview},
            pdfEnabled=currentId!=null&&!htmlReader.Active&&pages.PageCount>0,
            pdfZoom=new{percent=(int)Math.Round(pageZoom.Width*100.0/Math.Max(1,pageZoom.BaseWidth)),width=pageZoom.Width,
                max=pageZoom.MaxWidth,fit=pageZoom.IsFit,canDecrease=pageZoom.CanDecrease,canIncrease=pageZoom.CanIncrease},
            pdfScroll=new{top=Math.Max(0,-canvas.AutoScrollPosition.Y),maximum=Math.Max(0,canvas.AutoScrollMinSize.Height-canvas.ClientSize.Height)},
            title=readableDocuments.FirstOrDefault(d=>d.Id==currentId)?.Title??readingTitle.Text,
            course=currentDirectory==null?null:new{id=currentDirectory.CourseId,categoryId=currentDirectory.CategoryId,title=currentDirectory.Title,courseTitle=currentDirectory.CourseTitle,description=currentDirectory.Description},
            directories,documents=documentList,cover=desktopCover,
            marks=(api.Token!=null?learningState.Marks:Enumerable.Empty<LearningMark>()).Select(m=>
            {
                // Source text and positioning are exposed only when the mark was made on the
                // document version it currently refers to.
                var current=m.Version==m.CurrentVersion;
                return new{id=m.Id,documentId=m.DocumentId,documentTitle=m.DocumentTitle,title=UnifiedNoteTitle(m),text=m.Text,color=m.Color,
                    page=m.Anchor.Page+1,percent=(int)Math.Round(m.Anchor.Y*100),y=m.Anchor.Y,createdAt=m.CreatedAt,updatedAt=m.UpdatedAt,
                    sourceText=m.CanRead&&current?m.SourceText:"",canRead=m.CanRead,positioned=current&&MarkPositionCompatible(m)};
            }).ToArray(),
            page=pageLabel.Text,status=message.Text,
            learningAvailable,
            maximized=WindowState==FormWindowState.Maximized
        };
    }

    /// <summary>
    /// Pass force to resend even when the state JSON matches the last snapshot, as after a security
    /// block or a page jump.
    /// </summary>
    void SyncDesktop(bool force=false)
    {
        if(desktop?.Ready!=true||IsDisposed)return;
        var state=DesktopState();
        var text=System.Text.Json.JsonSerializer.Serialize(state);
        // The serialized text doubles as the change detector: an unchanged state costs a
        // serialization but no message to the page.
        if(force||text!=desktopSnapshot){desktopSnapshot=text;desktop.Send(state);}
        desktopViewport.Bounds=desktopBounds;
        // The native viewport is shown only while reading a document, logged in, with no modal
        // open and a reading area larger than 200×120 pixels; otherwise the surface is brought to
        // front.
        desktopViewport.Visible=desktopReading&&currentId!=null&&api.Token!=null&&!loginPanel.Visible&&!desktopModal&&desktopBounds.Width>200&&desktopBounds.Height>120;
        if(desktopViewport.Visible)desktopViewport.BringToFront();else desktop.BringToFront();
        HideDesktopScrollbars();
        TrackNotePopover();
        TrackReadingContext();
    }

    void DesktopEditNote(LearningMark mark,string doc,int version,PageAnchor anchor)
        => QueueNotePopover(mark,doc,version,anchor,true);

    bool ConfirmDesktopDiscard()=>!ModernDesktop||!desktopDirty;
    /// <summary>
    /// Returning false cancels the close: the page is told to wait while work is running, or asked
    /// to confirm when there are unsaved changes.
    /// </summary>
    bool DesktopTryClose()
    {
        if(ModernDesktop&&desktopWorking){desktop?.Send(new{type="notice",text="正在保存或加载，请稍候再关闭。"});return false;}
        if(!ModernDesktop||desktopClosing||!desktopDirty)return true;
        desktop?.Send(new{type="confirmClose"});return false;
    }

    /// <summary>
    /// Throws rather than returning null, so command handlers abort on a missing, non-string or
    /// over-length argument (5000 characters by default).
    /// </summary>
    static string DesktopString(System.Text.Json.JsonElement command,string name,int max=5000)
    {
        if(!command.TryGetProperty(name,out var value)||value.ValueKind!=System.Text.Json.JsonValueKind.String)throw new Exception("操作参数无效。");
        var text=value.GetString()!;
        if(text.Length>max)throw new Exception("输入内容过长。");
        return text;
    }

    async Task JumpToPage(System.Text.Json.JsonElement command)
    {
        if(currentId==null||htmlReader.Active||!pages.Visible||pageCount<1)throw new Exception("请先打开PDF或DOCX文档。");
        // The command must name the open document and version, so a jump typed before a document
        // switch is rejected.
        if(DesktopString(command,"documentId",64)!=currentId||!command.TryGetProperty("version",out var versionValue)||versionValue.ValueKind!=System.Text.Json.JsonValueKind.Number||!versionValue.TryGetInt32(out var version)||version!=currentVersion)
            throw new Exception("课件已切换，请重新输入页码。");
        if(!command.TryGetProperty("page",out var pageValue)||pageValue.ValueKind!=System.Text.Json.JsonValueKind.Number||!pageValue.TryGetInt32(out var target)||target<1||target>pageCount)
            throw new Exception($"请输入1到{pageCount}之间的整数页码。");
        // The document and generation are captured before the authorization await and rechecked
        // afterwards, because the document may change while awaiting.
        var document=currentId;var epoch=generation;
        await CheckAuthorization(false,false);
        if(currentId!=document||generation!=epoch||networkSuspended||api.NetworkUnavailable)throw new Exception("暂时无法跳转，请检查网络并重新打开文档。");
        EnsureScreenAccess(false);
        ResetDesktopNoteNavigation();CloseNotePopover(false);pages.CancelRegionSelection();
        // The page number entered is 1-based and anchors are 0-based, so page 5 navigates to index
        // 4, at the top of the page.
        await NavigateLearningAnchor(new PageAnchor(target-1,0,0,0,0,"pages",null,0,false),false,true);
        if(currentId==document&&generation==epoch){RecordReadingProgress();SyncDesktop(true);}
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // For WM_GETMINMAXINFO the maximized size and position are set to the monitor's working
        // area, so a borderless window does not cover the taskbar when maximized.
        if(ModernDesktop&&m.Msg==0x24&&m.LParam!=0)
        {
            var screen=Screen.FromHandle(Handle);
            var info=Marshal.PtrToStructure<DesktopMinMaxInfo>(m.LParam);
            info.MaxPosition=new(screen.WorkingArea.Left-screen.Bounds.Left,screen.WorkingArea.Top-screen.Bounds.Top);
            info.MaxSize=new(screen.WorkingArea.Width,screen.WorkingArea.Height);
            Marshal.StructureToPtr(info,m.LParam,false);
            return;
        }
        if(!ModernDesktop||m.Msg!=0x84||WindowState!=FormWindowState.Normal)return;
        // For WM_NCHITTEST the screen point is packed into LParam as signed 16-bit X and Y, which
        // is why each half is cast to short.
        var point=PointToClient(new((short)(m.LParam.ToInt64()&0xffff),(short)(m.LParam.ToInt64()>>16)));
        // The resize band scales with DPI but is never under 5 pixels; at 96 DPI it is 6.
        var border=Math.Max(5,DeviceDpi/16);
        var left=point.X<border;var right=point.X>=ClientSize.Width-border;var top=point.Y<border;var bottom=point.Y>=ClientSize.Height-border;
        // Maps edges to standard hit-test codes: 10–11 left/right, 12 top, 13–14 top corners, 15
        // bottom and 16–17 bottom corners; elsewhere the base result is kept.
        if(left||right||top||bottom)m.Result=(nint)(top?left?13:right?14:12:bottom?left?16:right?17:15:left?10:11);
    }

    void CopyReaderDiagnostics()
    {
        // Copying requires a finished connection check; clipboard failures become a retry message.
        if(diagnosticReport==null||diagnosticWorking)throw new Exception("请先完成一次连接检查。");
        try{Clipboard.SetText(ReaderDiagnostics.Summary(diagnosticReport));}
        catch(ExternalException){throw new Exception("剪贴板暂时不可用，请稍后重试复制。");}
    }

    void ConfigureReaderHardening()
    {
        if(!ReaderHardening.Active)return;
        // SafetyDetected may fire on a background thread, so blocking is marshalled to the UI
        // thread.
        api.SafetyDetected+=error=>
        {
            if(IsDisposed)return;
            if(InvokeRequired)BeginInvoke(()=>BlockReaderSafety(error));
            else BlockReaderSafety(error);
        };
        safetyTimer.Tick+=async(_,_)=>
        {
            // The async tick can overlap a slow inspection; checkingSafety skips ticks until the
            // current one finishes, and nothing runs once blocked.
            if(checkingSafety||securityBlocked)return;
            checkingSafety=true;
            try{await Task.Run(ReaderHardening.Inspect);}
            catch(Exception error){if(!IsDisposed)BlockReaderSafety(error as ReaderSafetyException??ReaderHardening.Failure("H10","INTEGRITY_MANIFEST"));}
            finally{checkingSafety=false;}
        };
        Shown+=(_,_)=>safetyTimer.Start();
        FormClosed+=(_,_)=>{safetyTimer.Stop();safetyTimer.Dispose();};
    }

    void BlockReaderSafety(ReaderSafetyException error)
    {
        // Idempotent: the anomaly is reported and flushed before the block is applied, and later
        // calls return immediately.
        if(securityBlocked)return;
        api.ReportAnomaly(ReaderAnomalyJournal.HardeningType(error.Code),error.Code,error.Message,"signed_out",diagnosticCode:error.DiagnosticCode);
        api.FlushAnomalies();
        securityBlocked=true;
        ReaderHardening.Block(error.Code,error.DiagnosticCode);
        safetyTimer.Stop();
        // A signed-in session is ended through the API; otherwise the local session is reset with
        // the same message.
        if(api.Token!=null)api.EndForSecurity(error.Message);else ResetReaderSession(error.Message,true);
        login.Enabled=false;refresh.Enabled=false;SyncDesktop(true);
    }

    bool ForceImageTest=>false;
    static bool IsHtml(DocumentItem doc)=>new[]{"html","htm","zip"}.Contains(doc.Format.ToLowerInvariant());
    /// <summary>
    /// A mark counts as positionable when it says so, or when it has a page-space anchor on a
    /// document listed as HTML.
    /// </summary>
    bool MarkPositionCompatible(LearningMark mark)=>ForceImageTest?mark.Anchor.Space=="pages":
        mark.PositionCompatible||(mark.Anchor.Space=="pages"&&readableDocuments.Any(d=>d.Id==mark.DocumentId&&IsHtml(d)));
    /// <summary>
    /// Every fraction must lie in [0,1], width and height must be both zero or both nonzero, and
    /// Page+Y+Height may not pass pageCount; with pageCount 3, Page 2, Y 0.9 and Height 0.2 gives
    /// 3.1 and is rejected.
    /// </summary>
    bool ValidHtmlAnchor(PageAnchor? a)=>a!=null&&a.Space=="html-v1"&&a.Page>=0&&a.Page<pageCount&&
        new[]{a.X,a.Y,a.Width,a.Height,a.ElementY}.All(n=>double.IsFinite(n)&&n>=0&&n<=1)&&a.X+a.Width<=1+1e-6&&
        a.Page+a.Y+a.Height<=pageCount+1e-6&&((a.Width==0)==(a.Height==0))&&(a.ElementId?.Length??0)<=300;
}
