/*
 * Paints a course directory tree by hand: OnDrawNode draws each full-width row with background,
 * divider, a chevron for parents, a folder glyph coloured by depth, the text, and a file-count
 * badge taken from a DirectoryItem tag. Row height and indent scale with DPI and are recomputed on
 * DPI change; selection, expand, collapse, focus and key events repaint the control. WndProc takes
 * over left clicks so a click anywhere in a row selects it and a click in a parent's left margin
 * toggles it. The focus rectangle shows only after keyboard input.
 */
namespace CourseDocuments;

internal sealed class ReaderDirectoryTree : TreeView
{
    private static readonly Color SelectionColor = Color.FromArgb(240, 248, 255);
    private static readonly Color AccentColor = Color.FromArgb(22, 141, 221);
    private static readonly Color CourseFolderColor = Color.FromArgb(234, 187, 69);
    private static readonly Color CategoryFolderColor = Color.FromArgb(114, 173, 215);
    /// <summary>
    /// Set by any key press and cleared by a handled mouse click; the focus rectangle is drawn only
    /// while it is true.
    /// </summary>
    private bool keyboardNavigation;

    public ReaderDirectoryTree()
    {
        DrawMode = TreeViewDrawMode.OwnerDrawAll;
        ShowLines = ShowPlusMinus = ShowRootLines = false;
        HideSelection = false;
        FullRowSelect = ShowNodeToolTips = true;
        BorderStyle = BorderStyle.None;
        BackColor = Color.White;
        Margin = Padding.Empty;
        UpdateMetrics();
    }

    /// <summary>
    /// Scales 96-DPI design pixels to the current DPI, e.g. 46 at 120 DPI is 57.5, rounded to 58.
    /// </summary>
    private int Px(int value) => (int)Math.Round(value * DeviceDpi / 96d);
    protected override CreateParams CreateParams
    {
        get { var parameters = base.CreateParams; parameters.Style |= 0x8000; return parameters; }
    }
    private void UpdateMetrics()
    {
        ItemHeight = Px(46);
        Indent = Px(18);
    }
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        UpdateMetrics();
        Invalidate();
    }
    /// <summary>
    /// The whole control repaints because selection, expansion and focus change how several rows
    /// draw, not just the node in the event.
    /// </summary>
    protected override void OnAfterSelect(TreeViewEventArgs e)
    {
        base.OnAfterSelect(e);
        Invalidate();
    }
    protected override void OnAfterExpand(TreeViewEventArgs e)
    {
        base.OnAfterExpand(e);
        Invalidate();
    }
    protected override void OnAfterCollapse(TreeViewEventArgs e)
    {
        base.OnAfterCollapse(e);
        Invalidate();
    }
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        keyboardNavigation = true;
        base.OnKeyDown(e);
        Invalidate();
    }
    /// <summary>
    /// True only while WndProc toggles a node from the arrow margin, letting expand and collapse
    /// handlers tell that toggle apart.
    /// </summary>
    public bool TogglingExpansion { get; private set; }

    /// <summary>
    /// The folder glyph starts 32 design pixels in plus 18 per level, the same step as Indent.
    /// </summary>
    private int FolderX(TreeNode node) => Px(32 + node.Level * 18);
    /// <summary>
    /// A row spans the full client width and ItemHeight, whatever the node's own text bounds.
    /// </summary>
    private Rectangle RowBounds(TreeNode node) => new Rectangle(0, node.Bounds.Top, ClientSize.Width, ItemHeight);

    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
        var node = e.Node;
        if (node is null || node.Bounds.Height == 0) return;
        var row = RowBounds(node);
        bool selected = node == SelectedNode;
        using (var background = new SolidBrush(selected ? SelectionColor : BackColor))
            e.Graphics.FillRectangle(background, row);
        using (var divider = new Pen(Color.FromArgb(238, 238, 238)))
            e.Graphics.DrawLine(divider, 0, row.Bottom - 1, row.Right, row.Bottom - 1);

        int centerY = row.Top + ItemHeight / 2;
        // The chevron points down when expanded and right when collapsed, centred 14 design pixels
        // in with 3-pixel arms; smoothing is turned off afterwards so the later fills draw without
        // it.
        if (node.Nodes.Count > 0)
        {
            using var arrow = new Pen(Color.FromArgb(145, 145, 145), Math.Max(1, Px(1)));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int x = Px(14), y = Px(3);
            Point[] points = node.IsExpanded
                ? [new Point(x - y, centerY - y / 2), new Point(x, centerY + y / 2), new Point(x + y, centerY - y / 2)]
                : [new Point(x - y / 2, centerY - y), new Point(x + y / 2, centerY), new Point(x - y / 2, centerY + y)];
            e.Graphics.DrawLines(arrow, points);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        }

        int folderX = FolderX(node);
        // Top-level nodes get a wider yellow course folder and deeper nodes a narrower blue
        // category folder; each is a small tab over a body.
        bool category = node.Level > 0;
        using (var fill = new SolidBrush(category ? CategoryFolderColor : CourseFolderColor))
        {
            e.Graphics.FillRectangle(fill, folderX, centerY - Px(8), Px(7), Px(5));
            e.Graphics.FillRectangle(fill, folderX, centerY - Px(5), Px(category ? 13 : 16), Px(11));
        }

        // The badge shows a count only when the tag is a DirectoryItem; otherwise it is empty.
        string count = node.Tag is DirectoryItem item ? item.Files.Count.ToString() : "";
        int badgeWidth = Px(36), textX = folderX + Px(24);
        // The text fills the gap between the folder and the 36-pixel badge column, clamped to zero
        // width and ending with an ellipsis.
        TextRenderer.DrawText(e.Graphics, node.Text, Font, new Rectangle(textX, row.Top, Math.Max(0, row.Width - textX - badgeWidth), row.Height),
            selected ? AccentColor : Color.FromArgb(68, 68, 68),
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, count, Font, new Rectangle(Math.Max(0, row.Width - badgeWidth), row.Top, badgeWidth - Px(10), row.Height),
            Color.FromArgb(153, 153, 153),
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        if (selected && Focused && keyboardNavigation)
            ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(Px(1), row.Top + Px(1), Math.Max(0, row.Width - Px(2)), row.Height - Px(2)), AccentColor, SelectionColor);
    }

    /// <summary>
    /// Walks visible nodes from TopNode down and returns the one whose row contains y; it stops
    /// once rows start below y, so blank space under the last row gives null.
    /// </summary>
    private TreeNode? VisibleNodeAt(int y)
    {
        for (var node = TopNode; node is not null; node = node.NextVisibleNode)
        {
            var row = RowBounds(node);
            if (row.Top > y) break;
            if (y >= row.Top && y < row.Bottom) return node;
        }
        return null;
    }

    protected override void WndProc(ref Message m)
    {
        const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONDBLCLK = 0x0203;
        if (m.Msg is WM_LBUTTONDOWN or WM_LBUTTONDBLCLK)
        {
            long value = m.LParam.ToInt64();
            // The message packs x in the low word and y in the high word; the short casts keep
            // negative coordinates signed.
            var point = new Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF));
            if (VisibleNodeAt(point.Y) is { } node)
            {
                keyboardNavigation = false;
                Focus();
                if (m.Msg == WM_LBUTTONDOWN)
                {
                    // A press within the first 28 design pixels of a parent row toggles it without
                    // selecting; pressing the already selected row raises NodeMouseClick, and any
                    // other row becomes selected.
                    if (node.Nodes.Count > 0 && point.X >= 0 && point.X < Px(28))
                    {
                        TogglingExpansion = true;
                        try { if (node.IsExpanded) node.Collapse(); else node.Expand(); }
                        finally { TogglingExpansion = false; }
                    }
                    else if (SelectedNode == node) OnNodeMouseClick(new TreeNodeMouseClickEventArgs(
                        node, MouseButtons.Left, 1, point.X, point.Y));
                    else SelectedNode = node;
                }
                // Skipping base.WndProc keeps the native control from handling these clicks
                // itself; a double click only focuses and repaints.
                Invalidate();
                return;
            }
        }
        // Other messages, and clicks below the last row, get the default handling.
        base.WndProc(ref m);
    }
}
