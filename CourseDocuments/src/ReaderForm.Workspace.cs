/*
 * Builds and drives the reader window's course workspace. A catalog view (cover header, search
 * bar, file grid) and a reading view (title bar, toolbar, reader body with a notes drawer) share
 * one shell panel, and visibility decides which one shows. ShowDirectory and PopulateFileList fill
 * the grid, a row opens through OpenDocument, and ReturnToFiles or Escape goes back to the grid. A
 * timer polls environment, display and capture observations and flushes anomaly reports, while
 * ObserveProtection reports remote-session and remote-tool state only when that state changes.
 * Course covers load asynchronously, and a generation counter drops stale results.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
namespace CourseDocuments {
internal sealed partial class ReaderForm : Form {
 /// <summary>
 /// The timer starts only once the form is shown, and it is stopped and disposed when the form
 /// closes. Each tick runs the three observations first and then awaits FlushAnomalies, so whatever
 /// they reported is flushed on the same tick.
 /// </summary>
 private void ConfigureAnomalies() {
  anomalyTimer.Tick += async(_,_) => { api.ObserveEnvironment(); api.ObserveDisplays(false); api.ObserveCapture(); await api.FlushAnomalies(); };
  Shown += (_, _) => anomalyTimer.Start();
  FormClosed += (_, _) => { anomalyTimer.Stop(); anomalyTimer.Dispose(); };
 }
 private void ObserveProtection(bool remoteActive) {
  // Without a token, all remembered remote state is cleared and the history gets an empty token
  // and an empty tool list. After the next login every state is therefore compared from scratch.
  if(api.Token is null) {
   remoteIncidentState=remoteQueryState="";
   priorWindowsRemote=false;
   remoteHistory.Accept("",true,Array.Empty<(string,string,string)>());
   return;
  }
  var session=ReaderRemoteSession.Current;
  // The key joins the token with whether the session query succeeded, so query problems are
  // reported once per change rather than on every tick. For example, with token "t" a failed query
  // stores "t:False", and a later success sees that previous key and reports the recovery once.
  // After a token change, an earlier failure does not count as recovered.
  var query=api.Token+":"+session.Known;
  if(query!=remoteQueryState) {
   var failed=remoteQueryState==api.Token+":False";
   remoteQueryState=query;
   if(!session.Known) api.ReportAnomaly("REMOTE_DESKTOP","session-query-failed","","none",null,null,null,"REMOTE_QUERY_FAILED");
   else if(failed) api.ReportAnomaly("REMOTE_DESKTOP","session-query-recovered","","recovered",null,null,null,"REMOTE_QUERY_RECOVERED");
  }
  var tools=ReaderRemoteTools.Current;
  // A tool snapshot counts only if it was taken within the last 15,000 ms of TickCount64. A stale
  // snapshot marks the history input as not fresh and yields no active vendors below.
  var fresh=Environment.TickCount64-tools.tick<15_000;
  // The history returns only the tool changes it derives from this input. Each change is reported
  // with its vendor and reason joined by a colon, plus its diagnostic code.
  foreach(var change in remoteHistory.Accept(api.Token,fresh,tools.tools.Select(t=>(t.vendor,t.state,t.reason))))
   api.ReportAnomaly("REMOTE_TOOL",change.Vendor+":"+change.Reason,"","none",null,null,null,change.Diagnostic);
  var windowsActive=session.Active;
  // This is a comma-joined list of distinct vendors whose fresh state is "active". For example,
  // two active entries for the same vendor give that name once, and a stale snapshot gives an
  // empty list.
  var vendors=string.Join(",",tools.tools.Where(t=>fresh&&t.state=="active").Select(t=>t.vendor).Distinct());
  // An end of a Windows remote session is reported only when the last known state was active and a
  // successful query now says inactive. A failed query leaves priorWindowsRemote unchanged, so the
  // end is still caught by the next successful query.
  if(priorWindowsRemote&&session.Known&&!windowsActive) api.ReportAnomaly("REMOTE_DESKTOP","Windows:连接结束","","none");
  if(session.Known) priorWindowsRemote=windowsActive;
  // The "allowed" reports fire once per change of this key. They also need the caller's
  // remoteActive flag plus a valid policy that allows remote use. If the key changes while the
  // policy forbids remote use, the key is still stored and nothing is reported here.
  var state=$"{windowsActive}:{vendors}:{api.ScreenPolicy.Valid}:{api.ScreenPolicy.AllowRemote}";
  if(state!=remoteIncidentState) {
   remoteIncidentState=state;
   if(remoteActive&&api.ScreenPolicy.Valid&&api.ScreenPolicy.AllowRemote) {
    if(windowsActive) api.ReportAnomaly("REMOTE_DESKTOP","remote-session","","allowed");
    if(vendors.Length>0) api.ReportAnomaly("REMOTE_TOOL",vendors,"","allowed");
   }
  }
 }
 /// <summary>
 /// Builds both views into one shell. The catalog goes into browserPanel and the reader with its
 /// toolbar goes into readingPanel. Event wiring comes last, once every control exists.
 /// </summary>
 private Control BuildReaderWorkspace(Control continuousReader) {
  directoryTitle.Font = new Font(Font.FontFamily,15,FontStyle.Regular);
  var header=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new Padding(18,12,18,6)};
  header.Controls.Add(BuildCourseCoverHeader(directoryTitle));
  var tools=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18,8,18,0),Margin=Padding.Empty,WrapContents=false};
  tools.Controls.AddRange(new Control[]{new Label{Text="搜索",AutoSize=true,Margin=new Padding(0,7,8,0),ForeColor=Color.FromArgb(100,100,100)},fileSearch,includeCategories,fileCount});
  files.GridColor=Color.FromArgb(232,232,232);
  files.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(250,250,250),ForeColor=Color.FromArgb(100,100,100),Padding=new Padding(10,8,10,8),Font=Font,SelectionBackColor=Color.FromArgb(250,250,250),SelectionForeColor=Color.FromArgb(100,100,100)};
  files.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
  files.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.Single;
  files.ColumnHeadersHeight=44;
  files.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.White,ForeColor=Color.FromArgb(55,55,55),SelectionBackColor=Color.FromArgb(239,247,253),SelectionForeColor=Color.FromArgb(22,125,195),Padding=new Padding(10,8,10,8),WrapMode=DataGridViewTriState.True,Font=Font};
  files.Columns.Add(new DataGridViewTextBoxColumn{Name="title",HeaderText="文件名称",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=62,MinimumWidth=180});
  files.Columns.Add(new DataGridViewTextBoxColumn{Name="format",HeaderText="格式",Width=88,MinimumWidth=80,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter,WrapMode=DataGridViewTriState.False}});
  files.Columns.Add(new DataGridViewTextBoxColumn{Name="directory",HeaderText="所在目录",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=38,MinimumWidth=160});
  files.Columns.Add(new DataGridViewTextBoxColumn{Name="pages",HeaderText="页数",Width=64,MinimumWidth=64,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter,WrapMode=DataGridViewTriState.False}});
  files.Columns.Add(new DataGridViewTextBoxColumn{Name="progress",HeaderText="阅读进度",Width=104,MinimumWidth=104,SortMode=DataGridViewColumnSortMode.NotSortable,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter,WrapMode=DataGridViewTriState.False}});
  files.Columns.Add(new DataGridViewButtonColumn{Name="open",HeaderText="操作",Width=108,MinimumWidth=108,FlatStyle=FlatStyle.Flat});
  foreach(var name in new[]{"format","pages","progress","open"}) files.Columns[name].HeaderCell.Style.Alignment=DataGridViewContentAlignment.MiddleCenter;
  var list=new Panel{Dock=DockStyle.Fill,Padding=new Padding(18,4,18,18),Margin=Padding.Empty};
  list.Controls.Add(files);list.Controls.Add(fileEmpty);
  var catalog=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};
  catalog.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  // Catalog rows are 104 px for the cover header, 52 px for the search bar, and the rest for the
  // file list.
  catalog.RowStyles.Add(new RowStyle(SizeType.Absolute,104));
  catalog.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
  catalog.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  catalog.Controls.Add(header,0,0);catalog.Controls.Add(tools,0,1);catalog.Controls.Add(list,0,2);
  browserPanel.Controls.Add(catalog);
  backToFiles.FlatStyle=FlatStyle.Flat;backToFiles.FlatAppearance.BorderColor=Color.FromArgb(217,217,217);backToFiles.BackColor=Color.White;
  var bar=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Padding=new Padding(16,10,16,8),Margin=Padding.Empty,BackColor=Color.White};
  // Bar columns give 160 px to the back button, let the title fill the middle, and give 380 px to
  // the learning toolbar.
  bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,380));
  bar.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  bar.Controls.Add(backToFiles,0,0);bar.Controls.Add(readingTitle,1,0);bar.Controls.Add(BuildLearningToolbar(),2,0);
  var reader=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};
  reader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  reader.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
  reader.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  reader.Controls.Add(bar,0,0);reader.Controls.Add(BuildLearningBody(continuousReader),0,1);
  readingPanel.Controls.Add(reader);
  var shell=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
  // Both panels fill the shell and overlap. ShowDirectory, EnterReading and ReturnToFiles pick the
  // visible one by toggling Visible and calling BringToFront.
  shell.Controls.Add(readingPanel);shell.Controls.Add(browserPanel);
  backToFiles.Click += (_, _) => ReturnToFiles();
  // ShowDirectory sets changingDirectory while it clears the search box and toggles the checkbox.
  // That keeps these handlers from repopulating the list mid-change, and ShowDirectory then
  // populates the list once itself.
  fileSearch.TextChanged += (_, _) => { if(!changingDirectory) PopulateFileList(); };
  includeCategories.CheckedChanged += (_, _) => { if(!changingDirectory) PopulateFileList(); };
  // A negative RowIndex means the header row, and only a click in the button column opens a file.
  files.CellContentClick += async(_, e) => { if(e.RowIndex>=0 && e.ColumnIndex==files.Columns["open"]!.Index) await OpenFileRow(e.RowIndex); };
  files.CellDoubleClick += async(_, e) => { if(e.RowIndex>=0) await OpenFileRow(e.RowIndex); };
  // The key is marked handled and suppressed so the grid does not also move its current row on
  // Enter before the open runs.
  files.KeyDown += async(_, e) => { if(e.KeyCode==Keys.Enter) { e.Handled=e.SuppressKeyPress=true; if(files.CurrentRow is not null) await OpenFileRow(files.CurrentRow.Index); } };
  return shell;
 }
 /// <summary>
 /// The reader fills the body and the notes drawer docks on its right. The drawer's seven rows are
 /// header, search, filters, list, empty text, details (with the note editor over the preview)
 /// and status; RefreshMarkDrawerLayout sizes rows 3 to 5.
 /// </summary>
 private Control BuildLearningBody(Control continuousReader) {
  var body=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
  // The handler object keeps references to the form and the body, and every drawer event below is
  // routed through it.
  var handlers=new MarkDrawerHandlers{form=this,body=body};
  var close=new Button{Text="关闭",Width=64,Height=30,Dock=DockStyle.Right,FlatStyle=FlatStyle.Flat,BackColor=Color.White};
  close.FlatAppearance.BorderColor=Color.FromArgb(217,217,217);
  var header=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
  header.Controls.Add(new Label{Text="我的笔记",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font(Font,FontStyle.Bold)});header.Controls.Add(close);
  var filters=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};
  filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  filters.Controls.Add(currentMarksOnly,0,0);filters.Controls.Add(markKindFilter,1,0);
  // Index 0 of each list is the "none" entry: all kinds, no colour yet (Save stays disabled), no
  // category. Lists are filled before the handlers are wired, so no filter runs while building.
  markKindFilter.Items.AddRange(new object[]{"全部类型","笔记","书签"});markKindFilter.SelectedIndex=0;
  // Colour items sit one position after their markColors entry, because index 0 is the
  // required-choice prompt.
  noteColor.Items.Add("请选择书签颜色（必选）");noteColor.Items.AddRange(markColors.Select(c=>(object)c.Name).ToArray());noteColor.SelectedIndex=0;
  noteCategory.Items.Add("不分类");noteCategory.SelectedIndex=0;
  markList.ColumnHeadersVisible=false;markList.GridColor=Color.FromArgb(238,238,238);
  markList.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.White,ForeColor=Color.FromArgb(55,55,55),SelectionBackColor=Color.FromArgb(239,247,253),SelectionForeColor=Color.FromArgb(22,125,195),Padding=new Padding(4,6,4,6),WrapMode=DataGridViewTriState.True,Font=Font};
  // Column 0 only carries the colour bar that PaintMarkCell draws.
  markList.Columns.Add(new DataGridViewTextBoxColumn{Name="color",Width=12,MinimumWidth=12});
  markList.Columns.Add(new DataGridViewTextBoxColumn{Name="title",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill});
  markList.Columns.Add(new DataGridViewTextBoxColumn{Name="page",Width=72,MinimumWidth=64});
  var markActions=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,WrapContents=false};
  markActions.Controls.AddRange(new Control[]{locateMark,editMark,relocateMark,deleteMark});
  markDetailsPreview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  markDetailsPreview.RowStyles.Add(new RowStyle(SizeType.Percent,100));markDetailsPreview.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
  markDetailsPreview.Controls.Add(markDetails,0,0);markDetailsPreview.Controls.Add(markActions,0,1);
  var editorActions=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
  editorActions.Controls.AddRange(new Control[]{saveNote,cancelNote});
  var editor=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Margin=Padding.Empty,Padding=new Padding(0,8,0,0)};
  editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  foreach(var height in new[]{34,34,34}) editor.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
  editor.RowStyles.Add(new RowStyle(SizeType.Percent,100));editor.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
  editor.Controls.Add(noteTitle,0,0);editor.Controls.Add(noteColor,0,1);editor.Controls.Add(noteCategory,0,2);editor.Controls.Add(noteText,0,3);editor.Controls.Add(editorActions,0,4);
  noteEditor.Controls.Add(editor);
  markDetailsArea.Controls.Add(markDetailsPreview);markDetailsArea.Controls.Add(noteEditor);
  markDrawerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  // Rows 3 to 5 (list, empty text, details) start at height 0. RefreshMarkDrawerLayout, called at
  // the end, gives them their real sizes.
  foreach(var height in new[]{36,34,36,0,0,0,28}) markDrawerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
  markDrawerLayout.Controls.Add(header,0,0);markDrawerLayout.Controls.Add(markSearch,0,1);markDrawerLayout.Controls.Add(filters,0,2);markDrawerLayout.Controls.Add(markList,0,3);
  markDrawerLayout.Controls.Add(markEmpty,0,4);markDrawerLayout.Controls.Add(markDetailsArea,0,5);markDrawerLayout.Controls.Add(learningStatus,0,6);
  learningDrawer.Controls.Add(markDrawerLayout);
  // The reader is added first so it fills what the right-docked drawer leaves.
  body.Controls.Add(continuousReader);body.Controls.Add(learningDrawer);
  close.Click+=handlers.CloseDrawer;
  markList.CellPainting+=handlers.PaintMarkCell;
  noteColor.SelectedIndexChanged+=handlers.NoteColorChanged;
  markSearch.TextChanged+=handlers.MarkSearchChanged;currentMarksOnly.CheckedChanged+=handlers.CurrentMarksOnlyChanged;markKindFilter.SelectedIndexChanged+=handlers.MarkKindFilterChanged;
  body.Resize+=handlers.BodyResized;learningDrawer.Resize+=handlers.DrawerResized;
  markList.SelectionChanged+=handlers.MarkSelectionChanged;markList.CellDoubleClick+=handlers.MarkCellActivated;markList.KeyDown+=handlers.MarkListKeyDown;
  saveNote.Click+=handlers.SaveNoteClicked;cancelNote.Click+=handlers.CancelNoteClicked;
  locateMark.Click+=handlers.JumpClicked;editMark.Click+=handlers.EditClicked;relocateMark.Click+=handlers.RelocateClicked;deleteMark.Click+=handlers.DeleteClicked;
  RefreshMarkDrawerLayout();
  return body;
 }
 /// <summary>
 /// The reading state is cleared with a hint message before the directory switch. The category
 /// checkbox is shown only at course level, where CategoryId is null.
 /// </summary>
 private void ShowDirectory(DirectoryItem directory,bool preserveSearch=false) {
  ClearReading("选择文件后点击「打开阅读」，或双击文件行。");
  currentDirectory = directory;changingDirectory=true;
  try { if(!preserveSearch) fileSearch.Clear();includeCategories.Visible=directory.CategoryId is null; }finally{changingDirectory=false;}
  // At category level the title reads course and category joined by " / "; at course level it is
  // just the course title.
  directoryTitle.Text = directory.CategoryId is null ? directory.CourseTitle : directory.CourseTitle + " / " + directory.Title;
  readingPanel.Visible=false;browserPanel.Visible=true;browserPanel.BringToFront();
  // LoadCourseCover is not awaited. Its generation check discards the result if another directory
  // or a reset comes first.
  PopulateFileList();LoadCourseCover(directory);
 }
 private void PopulateFileList() {
  // With no directory the list is empty. At course level with the checkbox ticked, it holds every
  // readable document of the course; otherwise it holds the directory's own files.
  var source = currentDirectory is null ? Enumerable.Empty<DocumentItem>() :
   currentDirectory.CategoryId is null&&includeCategories.Checked ? readableDocuments.Where(d=>d.CourseId==currentDirectory.CourseId) : currentDirectory.Files;
  // Titles are matched by a case-insensitive substring test against the trimmed search text.
  var filtered = source.Where(d=>d.Title.Contains(fileSearch.Text.Trim(),StringComparison.OrdinalIgnoreCase)).ToArray();
  files.Rows.Clear();
  // The button reads "continue" when cloud progress has an anchor with Page above 0 or Y above
  // 0.01; otherwise it reads "open". For example, Page 0 with Y 0.005 still counts as unread. The
  // row Tag keeps the document for OpenFileRow.
  foreach(var document in filtered) files.Rows[files.Rows.Add(document.Title,document.FormatLabel,document.DirectoryTitle,document.Pages,ProgressLabel(document),CloudProgress(document)?.Anchor is {Page:>0}or{Y:>0.01}?"继续阅读":"打开阅读")].Tag=document;
  fileCount.Text = $"{filtered.Length} 个文件";files.Visible=filtered.Length>0;fileEmpty.Visible=filtered.Length==0;
  // The empty message depends on the case: no directory means no authorised courses, non-blank
  // search text means no match, and otherwise the directory is empty.
  fileEmpty.Text=currentDirectory is null ? "暂无已授权课程\n请联系教练授权，然后点击「刷新资料」。" : fileSearch.Text.Trim().Length>0 ? "没有匹配的文件\n换个名称试试，或清空搜索。" : "本目录暂无文件\n可以选择左侧其他分类，或刷新资料。";
 }
 private async Task OpenFileRow(int index) {
  // Indexes outside the current rows are ignored, and so are rows whose Tag is not a DocumentItem.
  if(index<0||index>=files.Rows.Count) return;
  if(files.Rows[index].Tag is DocumentItem item) await OpenDocument(item);
 }
 private void EnterReading(DocumentItem item) {
  DesktopReading(true);
  // With no current directory, the null course title concatenates as empty, so the title starts
  // with " / ".
  readingTitle.Text=currentDirectory?.CourseTitle+" / "+item.Title;
  browserPanel.Visible=false;readingPanel.Visible=true;readingPanel.BringToFront();
 }
 private void ReturnToFiles() {
  networkTarget=null;
  // With a directory, the catalog is rebuilt through ShowDirectory and the search text is kept.
  // Without one, the reading state is cleared and the list shows its empty message.
  if(currentDirectory is not null) { ShowDirectory(currentDirectory,true); return; }
  ClearReading("选择左侧课程，查看文件。");readingPanel.Visible=false;browserPanel.Visible=true;PopulateFileList();
 }
 protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
  // In the modern desktop every Escape is consumed. It closes the note popover first, then cancels
  // an HTML position selection, then cancels a page region selection, and otherwise forwards the
  // key to the desktop.
  if(ModernDesktop && keyData==Keys.Escape) {
   if(notePopupHost?.Visible==true) RequestNotePopoverClose();
   else if(htmlReader.Selecting) { htmlReader.Cancel();relocatingId=null;message.Text="已取消位置选择。"; }
   else if(pages.ChoosingRegion) { pages.CancelRegionSelection();relocatingId=null;message.Text="已取消位置选择。"; }
   else desktop?.Send(new { type="escape" });
   return true;
  }
  if(keyData==Keys.Escape && readingContextHost?.Visible==true) { CloseReadingContext(false);return true; }
  // While the HTML reader is active, Escape only cancels a pending selection. Otherwise it goes to
  // default handling, so it never leaves the reading view from here.
  if(keyData==Keys.Escape && htmlReader.Active) {
   if(htmlReader.Selecting) { htmlReader.Cancel();relocatingId=null;return true; }
   return base.ProcessCmdKey(ref msg,keyData);
  }
  if(keyData==Keys.Escape && pages.ChoosingRegion) { pages.CancelRegionSelection();relocatingId=null;message.Text="已取消位置选择。";return true; }
  // Escape returns to the file list only when the reader shell and the reading panel are both
  // visible.
  if(keyData==Keys.Escape && readerShell.Visible && readingPanel.Visible) { ReturnToFiles();return true; }
  return base.ProcessCmdKey(ref msg,keyData);
 }
 private Control BuildCourseCoverHeader(Control title) {
  // The cover cell is 132 px wide and stacks the image and the placeholder; only one of the two is
  // visible at a time.
  var cover=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,0,16,0),BorderStyle=BorderStyle.FixedSingle};
  cover.Controls.Add(courseCoverImage);cover.Controls.Add(courseCoverPlaceholder);
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};
  layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,132));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.Controls.Add(cover,0,0);layout.Controls.Add(title,1,0);
  return layout;
 }
 private void UpdateCourseCoverCatalog(JsonElement courses) {
  // The map is rebuilt on each call, so courses that disappear lose their revision. Only positive
  // Int32 revisions are kept, and a course without one shows no cover.
  courseCoverRevisions.Clear();
  foreach(var course in courses.EnumerateArray()) if(course.TryGetProperty("coverRevision",out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var revision)&&revision>0) courseCoverRevisions[course.GetProperty("id").GetString()!]=revision;
 }
 private void ResetCourseCover(bool clearCatalog=false) {
  // Bumping the generation makes any in-flight load discard its result. The image is detached
  // before it is disposed so the picture box never paints a disposed image.
  coverGeneration++;
  var image=courseCoverImage.Image;courseCoverImage.Image=null;image?.Dispose();
  courseCoverImage.Visible=false;courseCoverPlaceholder.Text="暂无封面";courseCoverPlaceholder.Visible=true;
  if(clearCatalog) courseCoverRevisions.Clear();
 }
 private async Task LoadCourseCover(DirectoryItem directory) {
  // The generation is captured after the reset, so only this call's own result is applied.
  ResetCourseCover();var generation=coverGeneration;
  if(!courseCoverRevisions.TryGetValue(directory.CourseId,out var revision)) return;
  courseCoverPlaceholder.Text="正在加载封面…";
  try {
   var data=await api.CourseCover(directory.CourseId,revision);
   if(IsDisposed||generation!=coverGeneration) return;
   // The decoded image is copied into a new Bitmap because an image read from a stream needs that
   // stream kept alive. The copy lets the stream and the original be disposed here.
   using var stream=new MemoryStream(data);using var image=Image.FromStream(stream);
   courseCoverImage.Image=new Bitmap(image);courseCoverImage.Visible=true;courseCoverPlaceholder.Visible=false;
  } catch(Exception error) {
   if(IsDisposed||generation!=coverGeneration) return;
   courseCoverPlaceholder.Text="封面暂不可用";
   // A failure while the token is gone means the session ended, so the login view is shown with
   // the error text.
   if(api.Token==null) ShowLogin(error.Message);
  }
 }
 private bool ModernDesktop=>desktop is not null;
 private void EndReaderSession(string reason) {
  if(IsDisposed) return;
  // Calls from another thread are posted back to the UI thread before any controls are touched.
  if(InvokeRequired) { BeginInvoke(new Action(()=>EndReaderSession(reason))); return; }
  ResetReaderSession(reason,true);
 }
 private void ResetReaderSession(string reason,bool notify) {
  protectionAlertId="";protectionAlertText="";
  // A notified end gets a fresh 32-hex-digit alert id, so the reason shows as a new alert; a
  // silent reset clears both the id and the text.
  sessionAlertId=notify?Guid.NewGuid().ToString("N"):"";sessionAlertText=notify?reason:"";
  networkTarget=null;
  networkSuspended=false;
  timer.Stop();idleTimer.Stop();refresh.Enabled=false;
  ClearReading(reason);ShowLogin(reason);
  // Learning data, pending changes and the selection are dropped so nothing from the ended session
  // carries into the next login.
  learningState=new();learningPending.Clear();learningAvailable=false;selectedLearningMark=null;editorDocumentId=null;editorAnchor=null;
  noteText.Clear();noteTitle.Clear();markDetails.Clear();markList.Rows.Clear();
  noteEditor.Visible=false;learningDrawer.Visible=false;
  allMarksButton.Enabled=false;
  password.Clear();accountLabel.Text="";
  SyncDesktop(true);
 }
 private void HideDesktopScrollbars() {
  // The value 3 selects both bars in ShowScrollBar. The Handle is read only once it exists,
  // because reading it earlier would force the handle to be created.
  const int bothScrollBars=3;
  if(ModernDesktop && canvas.IsHandleCreated) ShowScrollBar(canvas.Handle,bothScrollBars,false);
 }
}
}
