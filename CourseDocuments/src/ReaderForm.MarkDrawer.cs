/*
 * Runs the reader form's mark drawer and its login layout. Small helper classes hold the values
 * that event handlers and predicates need. The event handlers in MarkDrawerHandlers turn list,
 * button and key events into calls on the form, and they pass their async work through
 * LearningAction. Two values gate selection handling: populatingLearningMarks and a non-null
 * editorDocumentId both stop grid selection events from changing selectedLearningMark.
 * PopulateLearningMarks rebuilds the list, and RefreshMarkDrawerLayout sizes the drawer's rows
 * from the form's fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace CourseDocuments;
internal sealed partial class ReaderForm : Form
{
 /// <summary>
 /// Each predicate compares an item's Id with the "id" value read through
 /// DesktopString(element,"id",64). The five mark variants all compare the same way.
 /// </summary>
 private sealed class JsonIdMatch
 {
  public JsonElement element;
  internal bool MatchesDocument(DocumentItem d){return d.Id==DesktopString(element,"id",64);}
  internal bool MatchesMark(LearningMark m){return m.Id==DesktopString(element,"id",64);}
  internal bool MatchesMarkSecond(LearningMark m){return m.Id==DesktopString(element,"id",64);}
  internal bool MatchesMarkThird(LearningMark m){return m.Id==DesktopString(element,"id",64);}
  internal bool MatchesMarkFourth(LearningMark m){return m.Id==DesktopString(element,"id",64);}
  internal bool MatchesMarkFifth(LearningMark m){return m.Id==DesktopString(element,"id",64);}
 }
 /// <summary>
 /// Holds course, category, color and an old mark so that its methods can serve as predicates.
 /// MatchesOldDocument reads old.DocumentId, so old must be set before it is used.
 /// </summary>
 private sealed class MarkContext
 {
  public string course,category,color;
  public LearningMark old;
  internal bool MatchesDirectory(DirectoryItem d){return d.CourseId==course&&d.CategoryId==category;}
  internal bool MatchesColor((string Color,string Name) v){return v.Color==color;}
  internal bool MatchesOldDocument(DocumentItem d){return d.Id==old.DocumentId;}
 }
 private sealed class MarkDrawerHandlers
 {
  public ReaderForm form;
  public Panel body;
  internal void CloseDrawer(object? sender,EventArgs e)
  {
   if(!form.ConfirmDiscardLearning()){return;}
   form.editorDocumentId=null;
   form.noteEditor.Visible=false;
   form.learningDrawer.Visible=false;
   form.ShowMarkDetails();
  }
  /// <summary>
  /// Paints only column 0 of data rows; header cells arrive with RowIndex -1. The default cell is
  /// painted first, then a 3-pixel stripe in the mark's color, inset 2 from the left and 10 from
  /// the top. Its height is the cell height minus 20, but never below 8: a 30-pixel row gets 10 and
  /// a 24-pixel row gets 8. Setting Handled stops the grid from painting over it.
  /// </summary>
  internal void PaintMarkCell(object? sender,DataGridViewCellPaintingEventArgs e)
  {
   if(e.RowIndex<0||e.ColumnIndex!=0){return;}
   e.Paint(e.ClipBounds,DataGridViewPaintParts.All);
   if(form.markList.Rows[e.RowIndex].Tag is LearningMark m)
   {
    using var brush=new SolidBrush(ReaderForm.MarkColor(m.Color));
    e.Graphics.FillRectangle(brush,e.CellBounds.X+2,e.CellBounds.Y+10,3,Math.Max(8,e.CellBounds.Height-20));
   }
   e.Handled=true;
  }
  /// <summary>
  /// A color must be picked before saving; index 0 counts as no color.
  /// </summary>
  internal void NoteColorChanged(object? sender,EventArgs e){form.saveNote.Enabled=form.noteColor.SelectedIndex>0;}
  internal void MarkSearchChanged(object? sender,EventArgs e){form.PopulateLearningMarks();}
  internal void CurrentMarksOnlyChanged(object? sender,EventArgs e){form.PopulateLearningMarks();}
  internal void MarkKindFilterChanged(object? sender,EventArgs e){form.PopulateLearningMarks();}
  /// <summary>
  /// The drawer takes 45% of the body, clamped between the scaled 300 and 380. At 96 DPI a
  /// 1000-wide body gives 450, cut to 380, and a 600-wide body gives 270, raised to 300.
  /// </summary>
  internal void BodyResized(object? sender,EventArgs e){form.learningDrawer.Width=Math.Min(form.MarkUiSize(380),Math.Max(form.MarkUiSize(300),(int)(body.ClientSize.Width*.45)));form.RefreshMarkDrawerLayout();}
  internal void DrawerResized(object? sender,EventArgs e){form.RefreshMarkDrawerLayout();}
  internal void MarkSelectionChanged(object? sender,EventArgs e)
  {
   // This keeps a list rebuild or an open editor from changing which mark is selected.
   if(form.populatingLearningMarks||form.editorDocumentId!=null){return;}
   form.selectedLearningMark=form.markList.SelectedRows.Count>0?form.markList.SelectedRows[0].Tag as LearningMark:null;
   form.ShowMarkDetails();
  }
  internal async void MarkCellActivated(object? sender,DataGridViewCellEventArgs e)
  {
   if(e.RowIndex<0||form.editorDocumentId!=null){return;}
   form.selectedLearningMark=form.markList.Rows[e.RowIndex].Tag as LearningMark;
   form.ShowMarkDetails();
   // The lambda reads selectedLearningMark when LearningAction runs it, not when the lambda is
   // created.
   await form.LearningAction(()=>form.JumpToMark(form.selectedLearningMark));
  }
  internal async void MarkListKeyDown(object? sender,KeyEventArgs e)
  {
   // As with a mouse activation, Enter does nothing while a note editor is open.
   if(e.KeyCode!=Keys.Enter||form.editorDocumentId!=null){return;}
   // SuppressKeyPress stops the grid's own Enter handling, which would move to the next row.
   e.Handled=e.SuppressKeyPress=true;
   // CurrentRow can be null, and the mark is then null as well.
   form.selectedLearningMark=form.markList.CurrentRow?.Tag as LearningMark;
   form.ShowMarkDetails();
   await form.LearningAction(()=>form.JumpToMark(form.selectedLearningMark));
  }
  internal async void SaveNoteClicked(object? sender,EventArgs e)
  {
   await form.LearningAction(form.SaveNoteEditor);
  }
  internal void CancelNoteClicked(object? sender,EventArgs e)
  {
   if(!form.ConfirmDiscardLearning()){return;}
   form.editorDocumentId=null;
   form.noteEditor.Visible=false;
   form.ShowMarkDetails();
  }
  internal void EditClicked(object? sender,EventArgs e)
  {
   if(form.selectedLearningMark==null||!form.ConfirmDiscardLearning()){return;}
   form.BeginNoteEditor(form.selectedLearningMark,null);
  }
  internal async void JumpClicked(object? sender,EventArgs e)
  {
   await form.LearningAction(()=>form.JumpToMark(form.selectedLearningMark));
  }
  internal async Task RelocateSelectedMark()
  {
   // Nothing happens without a selected mark or when the mark cannot be read.
   if(form.selectedLearningMark is not {} m||!m.CanRead){return;}
   var target=form.readableDocuments.FirstOrDefault(d=>d.Id==m.DocumentId);
   // The catalog is reloaded once and searched again when the mark's document is not among
   // readableDocuments.
   if(target==null)
   {
    await form.LoadCatalog();
    target=form.readableDocuments.FirstOrDefault(d=>d.Id==m.DocumentId);
   }
   if(target==null){return;}
   await form.OpenDocument(target);
   // relocatingId is set after the document opens and before note selection begins, so the new
   // selection is tied to this mark.
   form.relocatingId=m.Id;
   await form.BeginNoteSelection(true);
  }
  internal async void RelocateClicked(object? sender,EventArgs e)
  {
   await form.LearningAction(RelocateSelectedMark);
  }
  internal async void DeleteClicked(object? sender,EventArgs e)
  {
   await form.LearningAction(DeleteSelectedMark);
  }
  internal async Task DeleteSelectedMark()
  {
   if(form.selectedLearningMark is not {} m){return;}
   // Only an explicit Yes deletes the mark.
   if(System.Windows.Forms.MessageBox.Show(form,"删除这条私人标记？","删除标记",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)
   {
    return;
   }
   await form.DeleteLearningMark(m);
  }
 }
 private sealed class ColorMatch
 {
  public string color;
  internal bool Matches((string Color,string Name) v){return v.Color==color;}
 }
 private sealed class LoginLayout
 {
  public CheckBox connection;
  public FlowLayoutPanel loginCard;
  public ReaderForm form;
  internal void ConnectionToggled(object? sender,EventArgs e){form.server.Visible=connection.Checked;}
  /// <summary>
  /// Centers the card in the login panel. Offsets are clamped at 0, so a 600-wide card in a
  /// 400-wide panel sits at x 0 rather than -100.
  /// </summary>
  internal void CenterLoginCard(object? sender,EventArgs e){loginCard.Location=new(Math.Max(0,(form.loginPanel.Width-loginCard.Width)/2),Math.Max(0,(form.loginPanel.Height-loginCard.Height)/2));}
 }
 /// <summary>
 /// Rebuilds the mark list from the search text (title and text), the current-document box and
 /// the kind filter, then reselects the selected mark when it is still listed.
 /// </summary>
 private void PopulateLearningMarks()
 {
  // MarkSelectionChanged ignores the selection events the rebuild raises.
  populatingLearningMarks=true;
  try
  {
   var search=markSearch.Text.Trim();
   // Index 0, and any index other than 1 or 2, sets no kind filter.
   var kind=markKindFilter.SelectedIndex switch{1=>"note",2=>"bookmark",_=>null};
   markList.Rows.Clear();
   // A mark is listed when all apply: it belongs to the current document if the box is checked,
   // its kind matches, and the search text is empty or found in its title or its text, ignoring
   // case.
   foreach(var m in learningState.Marks.Where(m=>(!currentMarksOnly.Checked||m.DocumentId==currentId)&&(kind==null||m.Kind==kind)&&(search.Length==0||UnifiedNoteTitle(m).Contains(search,StringComparison.OrdinalIgnoreCase)||m.Text.Contains(search,StringComparison.OrdinalIgnoreCase))))
   {
    // Page is stored from zero, so page 0 shows as 第1页. The row's Tag holds the mark for the
    // handlers.
    markList.Rows[markList.Rows.Add("",UnifiedNoteTitle(m)+"\n"+m.DocumentTitle,$"第{m.Anchor.Page+1}页")].Tag=m;
   }
   // The empty text tells "no marks at all" apart from "none match the filters".
   markEmpty.Text=learningState.Marks.Count==0?"还没有笔记，打开资料后点击「做笔记」。":"没有符合条件的笔记。";
   markList.ClearSelection();
   // Rows are matched by Id rather than by reference, and at most one row is reselected.
   foreach(DataGridViewRow row in markList.Rows)
   {
    if(row.Tag is LearningMark m&&m.Id==selectedLearningMark?.Id){row.Selected=true;break;}
   }
  }
  finally{populatingLearningMarks=false;}
  // Runs after the finally block, once the guard flag is cleared.
  RefreshMarkDrawerLayout();
 }
 /// <summary>
 /// Rows 3 to 5 of the drawer are the list, the empty text and the details, where the note editor
 /// covers the preview: an open editor takes the whole middle, otherwise the list fills what the
 /// empty text and details leave. State is read from the fields, not from Visible, which stays
 /// false while the drawer is hidden.
 /// </summary>
 private void RefreshMarkDrawerLayout()
 {
  // Changing the rows lays the drawer out again, so the guard stops re-entry.
  if(layingOutMarkDrawer){return;}
  layingOutMarkDrawer=true;
  try
  {
   // The details area shows while editing or whenever a mark is selected.
   var editing=editorDocumentId!=null;var empty=markList.Rows.Count==0;var details=editing||selectedLearningMark!=null;
   markList.Visible=!editing&&!empty;markEmpty.Visible=!editing&&empty;
   markDetailsArea.Visible=details;markDetailsPreview.Visible=!editing;
   var rows=markDrawerLayout.RowStyles;
   // While editing, the list row collapses to an absolute height of 0; otherwise it takes 100
   // percent.
   rows[3].SizeType=editing?SizeType.Absolute:SizeType.Percent;rows[3].Height=editing?0:100;
   rows[4].Height=!editing&&empty?MarkUiSize(64):0;
   rows[5].SizeType=editing?SizeType.Percent:SizeType.Absolute;
   // Details get the smaller of the scaled 240 and half the drawer height. A 400-tall drawer at 96
   // DPI gives 200.
   rows[5].Height=editing?100:details?Math.Min(MarkUiSize(240),learningDrawer.ClientSize.Height/2):0;
  }
  finally{layingOutMarkDrawer=false;}
 }
 /// <summary>
 /// Scales a size given at 96 DPI, as ReaderDirectoryTree does; 300 at 144 DPI gives 450.
 /// </summary>
 private int MarkUiSize(int value)=>(int)Math.Round(value*DeviceDpi/96d);
}
