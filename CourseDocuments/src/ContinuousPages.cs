/*
 * Lays out pages as one vertical strip of bitmaps and draws reading marks over it, turning mouse
 * and keyboard input into events. Each page's height is its height-to-width ratio times the
 * control width, and pageStarts holds the running logical tops. ViewportOffset shifts those tops
 * into control coordinates, and the control's own height is trimmed to the viewport. Bitmaps are
 * cached per page, painted only once marked display-ready, and dropped by Retain or LimitMemory
 * against a byte budget. Reset must set a page count before SetPage is called, because SetPage
 * writes into ratios by index.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CourseDocuments;

internal sealed class ContinuousPages : Control
{
    /// <summary>
    /// Anchor painted with the blue focus fill and outline; null paints nothing.
    /// </summary>
    private PageAnchor? learningHighlight;
    private readonly List<LearningOverlay> learningOverlays = new();
    /// <summary>
    /// The control owns these bitmaps and disposes them when a page is replaced, evicted or reset.
    /// </summary>
    private readonly Dictionary<int, Bitmap> images = new();
    /// <summary>
    /// A cached bitmap missing from this set is not painted; its page shows the loading text
    /// instead.
    /// </summary>
    private readonly HashSet<int> displayReadyPages = new();
    /// <summary>
    /// Holds width*height*4 per page and keeps it after eviction, so CanPrefetch can cost a
    /// re-decode from a known size; only Reset clears it.
    /// </summary>
    private readonly Dictionary<int, long> imageByteEstimates = new();
    /// <summary>
    /// One entry longer than ratios, so pageStarts[PageCount] is the end of the last stride; the
    /// initial single zero makes PageTop return 0 while there are no pages.
    /// </summary>
    private double[] pageStarts = new double[1];
    private double[] ratios = Array.Empty<double>();
    /// <summary>
    /// FitWidth sets this to the viewport height, so outside seamless mode each page takes at least
    /// one full viewport of scroll.
    /// </summary>
    private int minimumPageStride;
    private int viewportHeight;
    /// <summary>
    /// True only when Reset received a complete, valid ratio set; SetPage then leaves ratios alone
    /// instead of taking them from bitmap sizes.
    /// </summary>
    private bool authoritativeRatios;
    private PageAnchor? readingResume;
    /// <summary>
    /// Non-null only while a region drag is in progress; holds control-relative coordinates.
    /// </summary>
    private Point? selectionStart;
    private int selectionPage;
    private Rectangle selectionBounds;
    public bool ChoosingRegion { get; private set; }
    public event Action<PageAnchor>? RegionChosen;
    public event Action<string>? MarkClicked;
    public event Action? ResumeClicked;
    public event Action<PageAnchor, Point>? ContextRequested;
    public void SetReadingResume(PageAnchor? anchor)
    {
        readingResume = anchor;
        Invalidate();
    }
    /// <summary>
    /// Requires readingResume to be set. Sits right of the mark badges on the same line (tops
    /// within 12px), capped at Width-24; for Width 800 it is at 750 with no marks on its line, 774
    /// with one, and 776 with two or more.
    /// </summary>
    private RectangleF ResumeBadgeBounds()
    {
        float y = AnchorBounds(readingResume!).Y;
        int sameLine = learningOverlays.Count(m => Math.Abs(AnchorBounds(m.Anchor).Y - y) < 12);
        return new RectangleF(Math.Min(Width - 24, Width - 50 + sameLine * 24), y - 11, 22, 22);
    }
    public void SetLearningOverlays(IEnumerable<LearningOverlay> items)
    {
        learningOverlays.Clear();
        learningOverlays.AddRange(items);
        Invalidate();
    }
    public void Highlight(PageAnchor anchor) { learningHighlight = anchor; Invalidate(); }
    public void BeginRegionSelection()
    {
        ChoosingRegion = true;
        selectionStart = null;
        Cursor = Cursors.Cross;
        Focus();
    }
    public void CancelRegionSelection()
    {
        ChoosingRegion = false;
        selectionStart = null;
        selectionBounds = Rectangle.Empty;
        Capture = false;
        Cursor = Cursors.Default;
        Invalidate();
    }
    /// <summary>
    /// Anchors store fractions, X and Width of the control width and Y and Height of the page
    /// height; the result is in viewport coordinates. Example: page top 1000, offset 600, Y 0.5,
    /// page height 1100 gives y = 400 + 550 = 950.
    /// </summary>
    private RectangleF AnchorBounds(PageAnchor a) =>
        new((float)(a.X * Width), (float)(ViewPageTop(a.Page) + a.Y * PageHeight(a.Page)),
            (float)(a.Width * Width), (float)(a.Height * PageHeight(a.Page)));
    /// <summary>
    /// Badges whose anchors share a line are right-aligned as a row, with one slot kept for the
    /// resume badge when it is on that line. For Width 800 with two marks on a line, the row starts
    /// at min(750, 746) = 746, giving badges at 746 and 770.
    /// </summary>
    private RectangleF MarkBadgeBounds(LearningOverlay item)
    {
        float y = AnchorBounds(item.Anchor).Y;
        var sameLine = learningOverlays.Where(m => Math.Abs(AnchorBounds(m.Anchor).Y - y) < 12).ToArray();
        int extra = readingResume is not null && Math.Abs(AnchorBounds(readingResume).Y - y) < 12 ? 1 : 0;
        return new RectangleF(Math.Min(Width - 50, Width - 6 - (sameLine.Length + extra) * 24) +
            Math.Max(0, Array.IndexOf(sameLine, item)) * 24, y - 10, 20, 20);
    }
    /// <summary>
    /// Falls back to the default slot at Width-50 when no overlay has this id, and returns the
    /// badge centre in screen coordinates.
    /// </summary>
    public Point BadgeScreenPoint(string id, PageAnchor anchor)
    {
        var item = learningOverlays.FirstOrDefault(m => m.Id == id);
        var rect = item is null ? new RectangleF(Width - 50, AnchorBounds(anchor).Y - 10, 20, 20) :
            MarkBadgeBounds(item);
        return PointToScreen(new Point((int)(rect.X + rect.Width / 2), (int)(rect.Y + rect.Height / 2)));
    }
    /// <summary>
    /// Returns true when the click is consumed, so OnMouseDown skips focusing and the base handler.
    /// The first hit wins, in this order: right-click menu, region drag start, resume badge, then
    /// each mark's badge or area.
    /// </summary>
    private bool HandleLearningMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right && PageCount > 0)
        {
            // PageAt works in logical positions, so the viewport offset is added back.
            int page = PageAt(e.Y + ViewportOffset);
            if (CanDisplayPage(page))
                ContextRequested?.Invoke(new PageAnchor(page, 0,
                    Math.Clamp((double)(e.Y - ViewPageTop(page)) / Math.Max(1, PageHeight(page)), 0, 1),
                    0, 0, "pages", null, 0, true), PointToScreen(e.Location));
            // A right-click is consumed even when the page is not ready and no event is raised.
            return true;
        }
        if (e.Button != MouseButtons.Left || PageCount == 0) return false;
        if (ChoosingRegion)
        {
            int page = PageAt(e.Y + ViewportOffset);
            // A click on a page that is not yet shown is swallowed and starts no drag.
            if (!CanDisplayPage(page)) return true;
            selectionPage = page;
            selectionStart = e.Location;
            selectionBounds = Rectangle.Empty;
            // Capture keeps move and up events coming while the drag leaves the control.
            Capture = true;
            return true;
        }
        if (readingResume is not null && ResumeBadgeBounds().Contains(e.Location))
        {
            ResumeClicked?.Invoke();
            return true;
        }
        foreach (var item in learningOverlays)
        {
            if (MarkBadgeBounds(item).Contains(e.Location))
            {
                MarkClicked?.Invoke(item.Id);
                return true;
            }
            var b = AnchorBounds(item.Anchor);
            // A zero-width anchor gets a 20px hit square around its point; line anchors are hit
            // only through their badge.
            if (!item.Anchor.Line)
            {
                if (b.Width == 0) b = new RectangleF(b.X - 10, b.Y - 10, 20, 20);
                if (b.Contains(e.Location))
                {
                    MarkClicked?.Invoke(item.Id);
                    return true;
                }
            }
        }
        return false;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!ChoosingRegion)
            Cursor = learningOverlays.Any(m => MarkBadgeBounds(m).Contains(e.Location)) ||
                (readingResume is not null && ResumeBadgeBounds().Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        if (selectionStart is not { } start) return;
        // The end point is clamped to the control width and between this page's top and the next
        // page's top, so a region cannot reach into another page.
        var end = new Point(Math.Clamp(e.X, 0, Width), Math.Clamp(e.Y, ViewPageTop(selectionPage), ViewPageTop(selectionPage + 1)));
        selectionBounds = Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
            Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
        Invalidate();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (selectionStart is not { } start || e.Button != MouseButtons.Left) return;
        var rect = selectionBounds;
        // A drag under 5px in either direction becomes a point anchor at the press location with
        // zero size; for example, a 3x40 drag gives a point.
        bool point = rect.Width < 5 || rect.Height < 5;
        var anchor = new PageAnchor(selectionPage,
            Math.Clamp((double)(point ? start.X : rect.Left) / Math.Max(1, Width), 0, 1),
            Math.Clamp((double)((point ? start.Y : rect.Top) - ViewPageTop(selectionPage)) / Math.Max(1, PageHeight(selectionPage)), 0, 1),
            point ? 0 : (double)rect.Width / Math.Max(1, Width),
            point ? 0 : (double)rect.Height / Math.Max(1, PageHeight(selectionPage)),
            "pages", null, 0, false);
        // Selection mode is already cleared when RegionChosen runs, so a handler can start a new
        // selection.
        CancelRegionSelection();
        RegionChosen?.Invoke(anchor);
    }
    /// <summary>
    /// Draws mark shapes and badges, then the resume badge, then the highlight, then the live
    /// selection, so each later layer covers the earlier ones.
    /// </summary>
    private void DrawLearningOverlay(Graphics g)
    {
        using var accent = new Pen(Color.FromArgb(182, 137, 46), 2);
        using var focus = new Pen(Color.FromArgb(22, 141, 221), 3);
        using var fill = new SolidBrush(Color.FromArgb(32, 22, 141, 221));
        foreach (var item in learningOverlays)
        {
            var a = item.Anchor; var b = AnchorBounds(a);
            using var stroke = new Pen(ReaderForm.MarkColor(item.Color), 1.5F);
            using var badgeFill = new SolidBrush(ReaderForm.MarkColor(item.Color));
            // Line anchors get only a badge, with no shape at the anchor.
            if (!a.Line)
            {
                if (a.Width > 0) g.DrawRectangle(stroke, b.X, b.Y, b.Width, b.Height);
                else g.DrawEllipse(stroke, b.X - 5, b.Y - 5, 10, 10);
            }
            var badge = MarkBadgeBounds(item);
            g.FillRectangle(Brushes.White, badge);
            g.FillPolygon(badgeFill, new[] { new PointF(badge.X + 5, badge.Y + 3), new PointF(badge.X + 15, badge.Y + 3),
                new PointF(badge.X + 15, badge.Y + 17), new PointF(badge.X + 10, badge.Y + 13),
                new PointF(badge.X + 5, badge.Y + 17) });
        }
        if (readingResume is not null)
        {
            var badge = ResumeBadgeBounds();
            g.FillEllipse(Brushes.White, badge);
            using var pen = new Pen(Color.FromArgb(22, 143, 136), 1.6F);
            g.DrawEllipse(pen, badge.X + 5, badge.Y + 3, 12, 12);
            g.DrawEllipse(pen, badge.X + 9, badge.Y + 7, 4, 4);
            g.DrawLine(pen, badge.X + 6, badge.Y + 13, badge.X + 11, badge.Y + 20);
            g.DrawLine(pen, badge.X + 16, badge.Y + 13, badge.X + 11, badge.Y + 20);
        }
        if (learningHighlight is { } h)
        {
            var b = AnchorBounds(h);
            // A line highlight becomes a 52x24 box over the badge column at the right edge; a
            // point highlight becomes a 26px square around the point.
            if (h.Line) b = new RectangleF(Width - 54, b.Y - 12, 52, 24);
            else if (b.Width == 0) b = new RectangleF(b.X - 13, b.Y - 13, 26, 26);
            g.FillRectangle(fill, b);
            g.DrawRectangle(focus, b.X, b.Y, b.Width, b.Height);
        }
        if (selectionStart is not null)
        {
            g.FillRectangle(fill, selectionBounds);
            g.DrawRectangle(focus, selectionBounds);
        }
    }
    public int ViewportOffset { get; private set; }
    /// <summary>
    /// The bottom of the last page image, without its trailing gap or minimum-stride padding.
    /// </summary>
    public int LogicalHeight => PageCount > 0 ? PageTop(PageCount - 1) + PageHeight(PageCount - 1) : 0;
    public int PageCount => ratios.Length;
    public double[] SnapshotRatios() => ratios.ToArray();
    public int CachedPages => images.Count;
    public bool SeamlessSlices { get; private set; }
    /// <summary>
    /// Recomputed from every cached bitmap at 4 bytes per pixel on each read; LimitMemory calls it
    /// once per eviction step.
    /// </summary>
    public long DecodedBytes => images.Values.Sum(i => (long)i.Width * i.Height * 4);

    /// <summary>
    /// The page index is clamped; with no pages the default ratio is 1.2.
    /// </summary>
    public double RatioAt(int page) => ratios.Length == 0 ? 1.2 : ratios[Math.Clamp(page, 0, ratios.Length - 1)];
    public Bitmap? ImageAt(int page) => images.GetValueOrDefault(page);
    public bool CanDisplayPage(int page) =>
        images.ContainsKey(page) && displayReadyPages.Contains(page);
    /// <summary>
    /// Lets a bitmap stored with displayAuthorized false be painted later; it does nothing for
    /// pages that are not cached.
    /// </summary>
    public void AuthorizePage(int page)
    {
        if (!images.ContainsKey(page)) return;
        displayReadyPages.Add(page);
        Invalidate(new Rectangle(0, ViewPageTop(page), Width, PageHeight(page)));
    }
    /// <summary>
    /// The control only raises these; its offset changes only through SetViewportOffset.
    /// </summary>
    public event Action<int>? ScrollBy, ZoomBy;

    public ContinuousPages()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        TabStop = true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Clicks consumed by marks or selection do not take focus.
        if (HandleLearningMouseDown(e)) return;
        Focus();
        base.OnMouseDown(e);
    }
    protected override void OnMouseWheel(MouseEventArgs e) => HandleWheel(e, (ModifierKeys & Keys.Control) != 0);
    private void HandleWheel(MouseEventArgs e, bool control)
    {
        if (control)
        {
            ZoomBy?.Invoke(Math.Sign(e.Delta));
            if (e is HandledMouseEventArgs handled) handled.Handled = true;
        }
        else
        {
            // A negative scroll-lines setting means page-at-a-time scrolling, so a notch moves the
            // parent height minus 60. Otherwise each line is 48px: with 3 lines, one notch up
            // (delta 120) gives -144.
            int pixelsPerNotch = SystemInformation.MouseWheelScrollLines < 0 ? Parent!.ClientSize.Height - 60 :
                Math.Max(1, SystemInformation.MouseWheelScrollLines) * 48;
            ScrollBy?.Invoke((int)Math.Round(-e.Delta / 120.0 * pixelsPerNotch));
            if (e is HandledMouseEventArgs handled) handled.Handled = true;
        }
    }
    // The arrow keys would otherwise move focus to the next control and never reach OnKeyDown.
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrows move 60px; page keys move the parent height minus 60, so 60px of the previous
        // view stays visible.
        int delta = e.KeyCode switch { Keys.Down => 60, Keys.Up => -60,
            Keys.PageDown or Keys.Space => Parent!.ClientSize.Height - 60, Keys.PageUp => -Parent!.ClientSize.Height + 60, _ => 0 };
        if (delta != 0)
        {
            ScrollBy?.Invoke(delta);
            e.Handled = e.SuppressKeyPress = true;
        }
        else base.OnKeyDown(e);
    }

    /// <summary>
    /// Clears all cached bitmaps, overlays and selection. Each ratio must be finite and in (0,
    /// 100], or it falls back to 1.2. For example, count 3 with [1.4, NaN, 1.3] gives [1.4, 1.2,
    /// 1.3] and leaves authoritativeRatios false, so loaded bitmaps will still set ratios.
    /// </summary>
    public void Reset(int count = 0, double[]? initialRatios = null, bool seamlessSlices = false)
    {
        CancelRegionSelection();
        SetLearningOverlays(Array.Empty<LearningOverlay>());
        SetReadingResume(null);
        learningHighlight = null;
        foreach (var image in images.Values) image.Dispose();
        images.Clear();
        imageByteEstimates.Clear();
        displayReadyPages.Clear();
        authoritativeRatios = initialRatios is not null && initialRatios.Length > 0 &&
            initialRatios.Length == count && initialRatios.All(r => double.IsFinite(r) && r > 0 && r <= 100);
        SeamlessSlices = seamlessSlices;
        ViewportOffset = 0;
        ratios = Enumerable.Range(0, count).Select(i =>
            initialRatios is { } values && values.Length == count &&
            double.IsFinite(values[i]) && values[i] > 0 && values[i] <= 100 ? values[i] : 1.2).ToArray();
        UpdateHeight();
        Invalidate();
    }

    /// <summary>
    /// The page is clamped to 0..PageCount, so PageTop(PageCount) is the end of the last stride.
    /// The upper bound keeps the int cast from overflowing and leaves headroom for later additions.
    /// </summary>
    public int PageTop(int page) => (int)Math.Clamp(Math.Round(pageStarts[Math.Clamp(page, 0, PageCount)]), 0, int.MaxValue - 1000);
    public int ViewPageTop(int page) => PageTop(page) - ViewportOffset;
    /// <summary>
    /// The offset stays at 0 until FitWidth has provided a viewport height, and is limited to the
    /// logical height.
    /// </summary>
    public void SetViewportOffset(int logicalTop)
    {
        int offset = viewportHeight > 0
            ? Math.Clamp(logicalTop, 0, Math.Max(0, LogicalHeight - 1))
            : 0;
        if (offset != ViewportOffset)
        {
            // A drag in progress is dropped on scroll, because its screen coordinates would no
            // longer match the page it started on; the location pick itself goes on.
            selectionStart = null; selectionBounds = Rectangle.Empty; Capture = false;
            ViewportOffset = offset;
            Invalidate();
        }
        UpdateSurfaceHeight();
    }
    /// <summary>
    /// The control is never taller than the viewport (30000 without one) or the content left below
    /// the offset, so it covers only the visible slice of the document.
    /// </summary>
    private void UpdateSurfaceHeight()
    {
        Height = Math.Max(1, Math.Min(
            viewportHeight > 0 ? viewportHeight : 30000,
            Math.Max(1, LogicalHeight - ViewportOffset)));
    }
    public int PageHeight(int page) => Math.Max(1, (int)Math.Round(RatioAt(page) * Width));
    /// <summary>
    /// Binary search for the first page whose next top lies past the position. A position in the
    /// gap or padding below a page image then moves on to the next page. Example: pages 1000 high
    /// with stride 1040 and position 1020 give page 0 from the search, then page 1. Positions past
    /// the end clamp to the last page.
    /// </summary>
    public int PageAt(int position)
    {
        int low = 0, high = PageCount;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (PageTop(middle + 1) <= position) low = middle + 1;
            else high = middle;
        }
        int candidate = Math.Clamp(low, 0, Math.Max(0, PageCount - 1));
        if (candidate + 1 < PageCount &&
            position >= PageTop(candidate) + PageHeight(candidate)) return candidate + 1;
        return candidate;
    }
    public int[] VisiblePages(int top, int height) =>
        Enumerable.Range(0, PageCount).Where(page => PageTop(page) < top + height && PageTop(page) + PageHeight(page) > top).ToArray();

    public void FitWidth(int width, int viewportHeight = 0)
    {
        Width = width;
        // Width is set before UpdateHeight because every page height derives from it.
        this.viewportHeight = minimumPageStride = Math.Max(0, viewportHeight);
        UpdateHeight();
    }

    private void UpdateHeight()
    {
        pageStarts = new double[ratios.Length + 1];
        for (int i = 0; i < ratios.Length; i++)
            pageStarts[i + 1] = pageStarts[i] + (SeamlessSlices
                ? Math.Round(ratios[i] * Width)
                : Math.Max(minimumPageStride, Math.Round(ratios[i] * Width) + PageGap));
        // An offset beyond the new end returns to the top.
        if (ViewportOffset > LogicalHeight) ViewportOffset = 0;
        UpdateSurfaceHeight();
    }

    public const int PageGap = 40;

    public void SetPage(int page, Bitmap image, bool displayAuthorized = true)
    {
        if (images.Remove(page, out var old)) old.Dispose();
        images[page] = image;
        // Without authoritative ratios, the page takes its ratio from the bitmap, and everything
        // below it shifts on load.
        if (!authoritativeRatios) ratios[page] = (double)image.Height / image.Width;
        if (displayAuthorized) displayReadyPages.Add(page); else displayReadyPages.Remove(page);
        imageByteEstimates[page] = (long)image.Width * image.Height * 4;
        UpdateHeight();
        // Invalidates after UpdateHeight so the repaint uses the new layout.
        Invalidate(new Rectangle(0, ViewPageTop(page), Width, PageHeight(page)));
    }
    public void Retain(HashSet<int> pages)
    {
        // Byte estimates stay for the dropped pages.
        foreach (var page in images.Keys.Where(page => !pages.Contains(page)).ToArray())
        {
            images[page].Dispose(); images.Remove(page); displayReadyPages.Remove(page);
        }
    }
    /// <summary>
    /// Evicts non-visible pages, farthest from current first, until the cache is at most 192 MiB;
    /// visible pages are never evicted, so the total can stay above the limit. With current 10 and
    /// non-visible 2, 9 and 15 cached, the order is 2, 15, 9.
    /// </summary>
    public void LimitMemory(HashSet<int> visible, int current)
    {
        const long Limit = 192L * 1024 * 1024;
        foreach (var page in images.Keys.Where(p => !visible.Contains(p)).OrderByDescending(p => Math.Abs(p - current)).ToArray())
        {
            if (DecodedBytes <= Limit) break;
            if (images.Remove(page, out var image)) image.Dispose(); displayReadyPages.Remove(page);
        }
    }
    public bool CanPrefetch(int page)
    {
        // Unknown pages are costed as the widest cached width squared times this page's ratio
        // times 4, so width 1000 and ratio 1.4 give 5.6 MB. With nothing cached the estimate is 0.
        long estimate = imageByteEstimates.TryGetValue(page, out long known) ? known :
            images.Count == 0 ? 0 :
            (long)(Math.Pow(images.Values.Max(i => i.Width), 2) * RatioAt(page) * 4);
        return DecodedBytes + estimate <= 192L * 1024 * 1024;
    }
    public event Action<int>? PageDrawn;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        for (int i = 0; i < PageCount; i++)
        {
            var rect = new Rectangle(0, ViewPageTop(i), Width, PageHeight(i));
            // Every page is checked against the clip, and PageDrawn fires for each page image
            // painted in this pass.
            if (!rect.IntersectsWith(e.ClipRectangle)) continue;
            if (CanDisplayPage(i) && images.TryGetValue(i, out var image))
            {
                // Save and Restore keep the quality settings out of the overlay drawing that
                // follows.
                var state = e.Graphics.Save();
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.DrawImage(image, rect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
                e.Graphics.Restore(state);
                PageDrawn?.Invoke(i);
            }
            else
            {
                // The placeholder shows a 1-based page number and the page count.
                TextRenderer.DrawText(e.Graphics, $"正在加载内容（{i + 1}/{PageCount}）…", Font, rect,
                    Color.FromArgb(0x88, 0x88, 0x88), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
        DrawLearningOverlay(e.Graphics);
    }

    protected override void Dispose(bool disposing)
    {
        // Reset disposes every cached bitmap.
        if (disposing) Reset();
        base.Dispose(disposing);
    }
}
