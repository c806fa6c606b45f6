/*
 * Builds the whole reader window: it creates every control, timer and state field, creates the API
 * client, and runs the account, anomaly, idle, network and hardening setup. It then lays out two
 * top-level views. One is a centred login card, and the other is a hidden reader shell holding a
 * student bar, a resizable directory tree, the workspace and a status line. Event handlers route
 * user actions into the form's other methods: login loads content, tree clicks show a directory,
 * and scroll or resize re-queues visible pages. Closing happens in two passes: progress is saved
 * and flushed first, then the form closes again for real and FormClosed disposes timers and
 * clients.
 */
namespace CourseDocuments;

sealed partial class ReaderForm : Form
{
    /// <summary>
    /// When fixture is non-null, it goes to ConfigureReaderAccounts and ConfigureDesktopSurface,
    /// and its folder also sets the API's sync directory. When it is null, those calls receive null
    /// and the API gets no directory.
    /// </summary>
    public ReaderForm(string? fixture = null, string? result = null)
    {
        server = new TextBox { Text = "https://reader.example", Width = 260 };
        username = new TextBox { Width = 140, PlaceholderText = "学员账号" };
        password = new TextBox { Width = 150, UseSystemPasswordChar = true, PlaceholderText = "密码" };
        login = new Button { Text = "登录", Width = 82, Height = 32 };
        refresh = new ReaderDirectoryRefresh { Enabled = false };
        directoryToolTip = new ToolTip();
        // FixedPanel.Panel1 keeps the directory column at its width when the window is resized, so
        // only the workspace panel grows or shrinks.
        directorySplit = new SplitContainer { Dock = DockStyle.Fill, Margin = Padding.Empty, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, IsSplitterFixed = false, SplitterWidth = 6, BackColor = Color.FromArgb(232, 232, 232), AccessibleName = "目录栏宽度" };
        documents = new ReaderDirectoryTree { Dock = DockStyle.Fill };
        readableDocuments = [];
        loginPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 247, 247) };
        loginMessage = new Label { AutoSize = true, MaximumSize = new(365, 65), ForeColor = Color.FromArgb(163, 63, 47) };
        accountLabel = new Label { AutoSize = true, Padding = new(6, 8, 0, 0) };
        logout = new Button { Text = "退出登录", Width = 90, Height = 32 };
        priorityPage = -1;
        pages = new() { Visible = false };
        emptyState = new()
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "请先登录，然后在左侧选择课程资料",
            ForeColor = Color.FromArgb(136, 136, 136)
        };
        canvas = new()
        {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(240, 242, 244), Padding = new(20)
        };
        pageLabel = new() { Text = "请选择资料", AutoSize = true, Padding = new(10, 7, 10, 0) };
        message = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new(20, 7, 10, 0), Text = "在线阅读 · 页面含个人水印 · 首次登录登记设备" };
        protection = new Label { AutoSize = true, Padding = new(8, 8, 0, 0) };
        // Each tick of this 5 s timer runs CheckAuthorization(true, true) through the handler
        // wired below, and logout stops it.
        timer = new System.Windows.Forms.Timer { Interval = 5000 };
        downloadingPage = -1;
        anomalyTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        remoteIncidentState = "";
        remoteQueryState = "";
        remoteHistory = new ReaderRemoteHistory();
        browserPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        readingPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
        files = new ReaderFileGrid
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, EnableHeadersVisualStyles = false,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable
        };
        fileSearch = new TextBox { Width = 250, PlaceholderText = "搜索文件名称" };
        includeCategories = new CheckBox { Text = "包含二级分类文件", Checked = true, AutoSize = true, Margin = new(18, 7, 0, 0) };
        directoryTitle = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Text = "我的课程" };
        fileCount = new Label { Text = "", AutoSize = true, ForeColor = Color.FromArgb(136, 136, 136), Margin = new(12, 7, 0, 0) };
        fileEmpty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(120, 120, 120), Text = "暂无已授权文件，请联系教练后刷新。" };
        readingTitle = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        backToFiles = new Button { Text = "← 返回文件列表", Width = 146, Height = 36 };
        courseCoverImage = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(247, 249, 250), Visible = false };
        courseCoverPlaceholder = new Label { Dock = DockStyle.Fill, Text = "暂无封面", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(153, 153, 153), BackColor = Color.FromArgb(247, 249, 250) };
        courseCoverRevisions = new Dictionary<string, int>();
        desktopViewport = new Panel { Visible = false, BackColor = Color.FromArgb(246, 247, 249) };
        desktopTimer = new System.Windows.Forms.Timer { Interval = 180 };
        desktopSnapshot = "";
        desktopCover = "";
        sessionAlertId = "";
        sessionAlertText = "";
        safetyTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        htmlReader = new HtmlDocumentReader();
        htmlTimer = new System.Windows.Forms.Timer { Interval = 500 };
        htmlChunkKey = "";
        htmlViews = new HashSet<int>();
        readerIdle = new ReaderIdleClock();
        idleTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        bookmarkButton = new Button { Text = "加书签", Width = 82, Height = 34 };
        noteButton = new Button { Text = "做笔记", Width = 82, Height = 34 };
        marksButton = new Button { Text = "我的笔记", Width = 92, Height = 34 };
        allMarksButton = new Button { Text = "我的笔记", Width = 92, Height = 32, Enabled = false };
        restartReading = new Button { Text = "从头阅读", Width = 92, Height = 34 };
        learningDrawer = new Panel { Dock = DockStyle.Right, Width = 380, Visible = false, BackColor = Color.White, Padding = new(12) };
        markSearch = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "搜索笔记名称和内容" };
        currentMarksOnly = new CheckBox { Text = "仅当前课件", AutoSize = true, Checked = true };
        markList = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None, ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable, EnableHeadersVisualStyles = false
        };
        markDetails = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
        learningStatus = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Color.FromArgb(130, 130, 130) };
        markKindFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        markEmpty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(130, 130, 130), Visible = false };
        markDetailsArea = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Visible = false };
        markDetailsPreview = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty, Padding = new(0, 8, 0, 0) };
        markDrawerLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Margin = Padding.Empty };
        noteEditor = new Panel { Dock = DockStyle.Fill, Visible = false };
        noteTitle = new TextBox { Dock = DockStyle.Fill, MaxLength = 120 };
        noteText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 5000 };
        noteCategory = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        noteColor = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        saveNote = new Button { Text = "保存", Width = 70, Height = 32 };
        cancelNote = new Button { Text = "取消", Width = 70, Height = 32 };
        locateMark = new Button { Text = "定位", Width = 58, Height = 30 };
        editMark = new Button { Text = "编辑", Width = 58, Height = 30 };
        relocateMark = new Button { Text = "重新定位", Width = 90, Height = 30 };
        deleteMark = new Button { Text = "删除", Width = 58, Height = 30 };
        learningTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        highlightTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        learningPending = new Dictionary<string, PendingLearning>();
        learningState = new LearningState();
        // It starts as an already completed task, so awaiting it before any sync has been started
        // returns at once instead of failing on a null task.
        learningSyncTask = Task.CompletedTask;
        editorKind = "note";
        editorBaseline = "";
        learningRefreshRevision = -1L;
        floatingBaseline = "";
        networkRetryDelay = 1000;
        notePopupSession = "";
        notePopupBadgeRequest = "";
        notePopupHeight = 150;
        pageSourceWidths = [];
        preloadDirection = 1;
        pendingPageViews = new HashSet<int>();
        pageWarmUntil = new Dictionary<string, long>();
        pageZoom = new ReaderPageZoom();
        progressAccount = "";
        readingContextSession = "";
        screenTimer = new System.Windows.Forms.Timer { Interval = 500 };
        captureFailure = "";
        captureRunning = [];
        captureWhitelistState = "";
        displayWhitelistState = "";
        protectionAlertId = "";
        protectionAlertText = "";
        // The same device instance is handed to the API client on the next line and disposed in
        // FormClosed.
        device = new(null); readingProgress = new(null);
        // With a fixture, the sync folder is a "reader-sync" sibling of the fixture file. For
        // example, "C:\tests\case.json" gives "C:\tests\reader-sync".
        api = new(device, fixture == null ? null : Path.Combine(Path.GetDirectoryName(fixture)!, "reader-sync"));
        ConfigureReaderAccounts(fixture);
        ConfigureAnomalies();
        // Any session end raised by the API client is routed to EndReaderSession. The subscription
        // only becomes possible once api exists on the line above.
        api.SessionEnded += EndReaderSession;
        ConfigureReaderIdle();
        ConfigureNetworkRecovery();
        ConfigureReaderHardening();
        Text = "青禾阅读器"; Icon = ReaderBranding.LoadIcon(); Size = new(1280, 850); MinimumSize = new(1040, 650);
        // With Dpi scaling against a 96×96 design base, WinForms multiplies sizes by the screen
        // ratio. On a 144 DPI screen, the 1280×850 size becomes about 1920×1275.
        StartPosition = FormStartPosition.CenterScreen; AutoScaleDimensions = new(96, 96); AutoScaleMode = AutoScaleMode.Dpi; Font = new("Microsoft YaHei UI", 11); BackColor = Color.FromArgb(247, 247, 247);
        // The array holds only logout, so just that button gets the flat white-and-grey look. The
        // login button is styled separately further down.
        foreach (var button in new[] { logout })
        {
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(217, 217, 217);
            button.BackColor = Color.White; button.ForeColor = Color.FromArgb(90, 90, 90);
        }
        var studentBar = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new(16, 10, 10, 0), BackColor = Color.White, WrapContents = false };
        // WrapContents is false on this bar, so the title, account label, logout, notes button and
        // protection label stay on one row even when the window is narrow.
        studentBar.Controls.AddRange([new Label { Text = "我的课程", AutoSize = true, Font = new(Font, FontStyle.Bold), Padding = new(2, 7, 30, 0) }, accountLabel, logout, allMarksButton, protection]);
        var directoryPane = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 2, Padding = Padding.Empty, BackColor = Color.White };
        directoryPane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The header row is fixed at 44 px and the tree takes all remaining height.
        directoryPane.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); directoryPane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var directoryHeader = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new(0, 0, 12, 0), ColumnCount = 2, RowCount = 1 };
        directoryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A fixed 40 px column holds the refresh button at the right edge of the header, and the
        // title label takes the rest.
        directoryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
        directoryHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        directoryHeader.Controls.Add(new Label { Text = "课程目录", Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new(16, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, Font = Font }, 0, 0);
        directoryHeader.Controls.Add(refresh, 1, 0);
        directoryToolTip.SetToolTip(refresh, "刷新资料");
        directoryPane.Controls.Add(directoryHeader, 0, 0);
        directoryPane.Controls.Add(documents, 0, 1);
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new(20, 7, 10, 0),
            BackColor = Color.White, WrapContents = false
        };
        bar.Controls.Add(pageLabel);
        canvas.Margin = Padding.Empty; canvas.Controls.Add(pages);
        // AutoScrollPosition reads back as negative offsets but is set with positive ones, so the
        // current Y is negated before adding distance. For example, at 300 px down, a distance of
        // 120 gives 420, while a distance of -500 gives max(0, -200) = 0.
        pages.ScrollBy += distance =>
        {
            canvas.AutoScrollPosition = new(0, Math.Max(0, -canvas.AutoScrollPosition.Y + distance));
            // After a programmatic scroll, the newly exposed pages are queued the same way as
            // after a user scroll.
            QueueVisiblePages();
        };
        // Every drawn page calls CompleteOpening. The page argument is not used here.
        pages.PageDrawn += page => CompleteOpening();
        pages.ZoomBy += direction => ChangePageZoom(direction, false);
        // Wheel-zoom requests from the page control and from the canvas around it both go to
        // ChangePageZoom with false as the second argument.
        canvas.ZoomBy += direction => ChangePageZoom(direction, false);
        // FitPages runs before QueueVisiblePages, so queueing sees the page layout after the
        // resize.
        canvas.Resize += (_, _) => { FitPages(); QueueVisiblePages(); };
        canvas.Scroll += (_, _) => QueueVisiblePages();
        // Resize, scrollbar movement and wheel scrolling all re-queue pages, so any change to the
        // visible region leads to a QueueVisiblePages call.
        canvas.MouseWheel += (_, _) => QueueVisiblePages();
        var readingPane = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 2
        };
        readingPane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        readingPane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The page area takes all remaining height above a fixed 42 px bar that holds the page
        // label.
        readingPane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        var canvasHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = canvas.BackColor };
        emptyState.BackColor = canvas.BackColor;
        canvasHost.Controls.Add(canvas);
        canvasHost.Controls.Add(emptyState);
        canvasHost.Controls.Add(htmlReader);
        // Every 500 ms the HTML reader is polled through PollHtml.
        htmlTimer.Tick += async (_, _) => await PollHtml();
        // Escape has two meanings. During a position selection it cancels the selection and clears
        // relocatingId; otherwise it leaves the document and returns to the file list.
        htmlReader.EscapeRequested += async () =>
        {
            if (htmlReader.Selecting) { await htmlReader.Cancel(); relocatingId = null; message.Text = "已取消位置选择。"; }
            else ReturnToFiles();
        };
        readingPane.Controls.Add(canvasHost, 0, 0);
        readingPane.Controls.Add(bar, 0, 1);
        // SplitContainer rejects minimum sizes and splitter distances that do not fit its current
        // width, so it is given a 1200 px width first. Then 220 + 6 + 760 = 986 fits, and a
        // distance of 320 leaves 1200 − 320 − 6 = 874 px, which is at least 760, for the
        // workspace.
        directorySplit.Size = new(1200, 700);
        directorySplit.Panel1MinSize = 220;
        directorySplit.Panel2MinSize = 760;
        directorySplit.SplitterDistance = 320;
        directorySplit.Panel1.BackColor=directorySplit.Panel2.BackColor=Color.White;
        directorySplit.Panel1.Controls.Add(directoryPane);
        // The right panel gets the workspace that BuildReaderWorkspace wraps around the reading
        // pane.
        directorySplit.Panel2.Controls.Add(BuildReaderWorkspace(readingPane));
        directoryToolTip.SetToolTip(directorySplit, "左右拖动分隔线，调整目录栏宽度");
        var shellLayout = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 3 };
        shellLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shellLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        shellLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The shell has three rows: the student bar (62 px), the split view (remaining height) and
        // the status message (38 px).
        shellLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        shellLayout.Controls.Add(studentBar, 0, 0);
        shellLayout.Controls.Add(directorySplit, 0, 1);
        shellLayout.Controls.Add(message, 0, 2);
        readerShell = shellLayout;
        // The shell starts hidden, so only the login panel is visible when the form opens.
        readerShell.Visible=false;
        var loginCard = new FlowLayoutPanel { Width = 420, Height = 540, Padding = new(28), Font = new("Microsoft YaHei UI", 10), BackColor = Color.White, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        loginCard.Controls.Add(new Label { Text = "青禾阅读器", AutoSize = true, ForeColor = Color.FromArgb(22, 141, 221), Margin = new(0, 0, 0, 10) });
        loginCard.Controls.Add(new Label { Text = "登录课件阅读器", AutoSize = true, Font = new("Microsoft YaHei UI", 16), Margin = new(0, 0, 0, 10) });
        loginCard.Controls.Add(new Label { Text = "使用教练提供的学员账号登录", AutoSize = true, ForeColor = Color.FromArgb(136, 136, 136), Margin = new(0, 0, 0, 20) });
        // The chained assignment sets all three text boxes to the same 330 px width as the login
        // button.
        username.Width = server.Width = password.Width = 330;
        login.Width = 330; login.Height = 34; login.FlatStyle = FlatStyle.Flat; login.FlatAppearance.BorderSize = 0;
        login.BackColor = Color.FromArgb(22, 141, 221); login.ForeColor = Color.White;
        loginCard.Controls.Add(new Label { Text = "学员账号", AutoSize = true }); loginCard.Controls.Add(username);
        loginCard.Controls.Add(new Label { Text = "密码", AutoSize = true, Margin = new(3, 12, 3, 0) }); loginCard.Controls.Add(password);
        login.Margin = new(3, 16, 3, 10); loginCard.Controls.Add(login);
        var connection = new CheckBox { Text = "高级设置：服务地址", AutoSize = true };
        // The server box stays hidden but keeps its default address until the advanced checkbox is
        // ticked.
        server.Visible = false; connection.CheckedChanged += (_, _) => server.Visible = connection.Checked;
        loginCard.Controls.Add(connection); loginCard.Controls.Add(server); loginCard.Controls.Add(loginMessage);
        loginPanel.Controls.Add(loginCard);
        // The card is centred on each resize. With a 1280×800 panel and a 420×540 card it sits at
        // (430, 130). If the panel is smaller than the card, Math.Max pins it at 0 instead of
        // pushing it off-screen.
        loginPanel.Resize += (_, _) => loginCard.Location = new(Math.Max(0, (loginPanel.Width - loginCard.Width) / 2), Math.Max(0, (loginPanel.Height - loginCard.Height) / 2));
        Controls.Add(readerShell); Controls.Add(loginPanel);
        login.Click += async (_, _) => await LoginAndLoad();
        // Pressing Enter anywhere on the form clicks login.
        AcceptButton = login;
        // ConfirmDiscardLearning can abort the logout before anything is saved.
        logout.Click += async (_, _) =>
        {
            if (!ConfirmDiscardLearning()) return;
            try
            {
                // Progress is recorded before the flush, so the flush can include the latest
                // position. Logout is sent to the server last.
                RecordReadingProgress();
                await FlushLearningProgress();
                await api.Logout();
            }
            catch
            {
            }
            finally
            {
                // Authorization polling stops first, so a tick cannot run against the cleared
                // session while the view is reset.
                timer.Stop();
                ClearReading("已退出登录");  documents.Nodes.Clear();  readableDocuments.Clear();
                ShowLogin("");
            }
        };
        refresh.Click += async (_, _) =>
        {
            // Learning data is refreshed before the catalog, and a failure in either skips the
            // rest.
            try { await RefreshLearning(); await LoadCatalog(); }
            catch (Exception exception) { ClearReading(exception.Message); if (api.Token==null) ShowLogin(exception.Message); }
        };
        // Selections caused by expanding or collapsing a node are ignored while TogglingExpansion
        // is set.
        documents.AfterSelect += (_, e) => { if (!documents.TogglingExpansion && e.Node?.Tag is DirectoryItem item) ShowDirectory(item, false); };
        // TreeView raises no AfterSelect when the already-selected node is clicked again, so the
        // mouse click also calls ShowDirectory to reopen it.
        documents.NodeMouseClick += (_, e) => { if (e.Node?.Tag is DirectoryItem item) ShowDirectory(item, false); };
        timer.Tick += async (_, _) => await CheckAuthorization(true, true);
        // Screen protection is applied once the window is first shown, when its handle and
        // position exist.
        Shown += (_, _) => ApplyScreenProtection();
        FormClosing += async (_, e) =>
        {
            // On the second pass, started by Close below, learningClosing is already true, so the
            // handler returns without cancelling and the form closes.
            if (learningClosing) return;
            // When CanCloseLearning refuses, the form simply stays open.
            if (!CanCloseLearning()) { e.Cancel = true; return; }
            // e.Cancel must be set before the first await, because WinForms reads it as soon as
            // the handler returns at that await. Task.Yield lets the closing event finish before
            // progress is saved.
            e.Cancel = true; await Task.Yield(); RecordReadingProgress();
            // The flush gets at most 2.5 s; after that the form closes anyway.
            await Task.WhenAny(FlushLearningProgress(), Task.Delay(2500));
            learningClosing = true; Close();
        };
        FormClosed += (_, _) =>
        {
            // Timers are stopped before disposal so no tick runs against disposed readers or
            // clients, and the page control is reset to zero pages.
            generation++; timer.Stop(); timer.Dispose();   htmlTimer.Stop(); htmlTimer.Dispose(); htmlReader.Dispose(); learningTimer.Stop(); learningTimer.Dispose(); highlightTimer.Dispose(); pages.Reset(0, null, false);
            ResetCourseCover(true); directoryToolTip.Dispose(); api.Dispose(); device.Dispose();
        };
        // The desktop surface and screen policy are configured last, after every control, timer
        // and handler above exists.
        ConfigureDesktopSurface(fixture);
        ConfigureScreenPolicy();
    }
}
