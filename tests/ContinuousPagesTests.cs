using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CourseDocuments.Tests;

/// <summary>
/// The reader's page control and the zoom and page planning it relies on; no reader window.
/// </summary>
public sealed class ContinuousPagesTests
{
	/// <summary>
	/// Pages of the given height-to-width ratios at width 800, each with an authorized image.
	/// </summary>
	static ContinuousPages Shown(params double[] ratios)
	{
		var pages = new ContinuousPages();
		pages.Reset(ratios.Length, ratios);
		pages.FitWidth(800);
		for (var page = 0; page < ratios.Length; page++) pages.SetPage(page, new Bitmap(80, (int)(80 * ratios[page])));
		return pages;
	}

	/// <summary>
	/// Mouse input goes through the control's own handlers, as Windows would deliver it.
	/// </summary>
	static void Mouse(ContinuousPages pages, string handler, MouseButtons button, int x, int y) =>
		typeof(ContinuousPages).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!
			.Invoke(pages, new object[] { new MouseEventArgs(button, 1, x, y, 0) });

	static Bitmap Paint(ContinuousPages pages)
	{
		var target = new Bitmap(pages.Width, 200);
		using var graphics = Graphics.FromImage(target);
		typeof(ContinuousPages).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)!
			.Invoke(pages, new object[] { new PaintEventArgs(graphics, new Rectangle(0, 0, target.Width, target.Height)) });
		return target;
	}

	[Fact]
	public void PagesAreStackedWithAGapAndPositionsMapBackToPages()
	{
		using var pages = new ContinuousPages();
		pages.Reset(3, new[] { 1.5, 1.0, 2.0 });
		pages.FitWidth(800);
		Assert.Equal(new[] { 0, 1240, 2080 }, Enumerable.Range(0, 3).Select(pages.PageTop));
		Assert.Equal(3680, pages.LogicalHeight);
		Assert.Equal(0, pages.PageAt(1199));
		// The gap below a page's image counts as the next page.
		Assert.Equal(1, pages.PageAt(1200));
		Assert.Equal(2, pages.PageAt(9000));
		Assert.Equal(new[] { 0, 1 }, pages.VisiblePages(1000, 500));
	}

	[Fact]
	public void AViewportHeightGivesEachPageAScreenUnlessTheSlicesAreSeamless()
	{
		using var pages = new ContinuousPages();
		pages.Reset(2, new[] { 1.0, 1.0 });
		pages.FitWidth(800, 1500);
		Assert.Equal(1500, pages.PageTop(1));
		Assert.Equal(1500, pages.Height);
		pages.Reset(2, new[] { 1.0, 1.0 }, seamlessSlices: true);
		pages.FitWidth(800, 1500);
		Assert.Equal(800, pages.PageTop(1));
	}

	[Fact]
	public void ADecodedImageReplacesThePlaceholderRatioButNotAGivenPageSize()
	{
		using var pages = new ContinuousPages();
		pages.Reset(2);
		pages.FitWidth(100);
		pages.SetPage(0, new Bitmap(100, 300));
		Assert.Equal(340, pages.PageTop(1));
		pages.Reset(2, new[] { 1.0, 1.0 });
		pages.FitWidth(100);
		pages.SetPage(0, new Bitmap(100, 300));
		Assert.Equal(140, pages.PageTop(1));
	}

	[Fact]
	public void AnAuthorizedPageImageIsDrawnOverThePageAndReported()
	{
		using var pages = new ContinuousPages();
		pages.Reset(1, new[] { 0.5 });
		pages.FitWidth(200);
		var red = new Bitmap(20, 10);
		using (var fill = Graphics.FromImage(red)) fill.Clear(Color.Red);
		pages.SetPage(0, red, displayAuthorized: false);
		var drawn = new List<int>();
		pages.PageDrawn += drawn.Add;
		using (var loading = Paint(pages))
		{
			Assert.Empty(drawn);
			Assert.NotEqual(Color.Red.ToArgb(), loading.GetPixel(100, 50).ToArgb());
		}
		pages.AuthorizePage(0);
		using var shown = Paint(pages);
		Assert.Equal(new[] { 0 }, drawn);
		Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(100, 50).ToArgb());
		Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(150, 30).ToArgb());
	}

	[Fact]
	public void ADragInSelectionModeChoosesARegionAsFractionsOfItsPage()
	{
		using var pages = Shown(1.5, 1.5);
		PageAnchor? chosen = null;
		pages.RegionChosen += anchor => chosen = anchor;
		pages.BeginRegionSelection();
		Mouse(pages, "OnMouseDown", MouseButtons.Left, 80, 1340);
		Mouse(pages, "OnMouseMove", MouseButtons.Left, 400, 1640);
		Mouse(pages, "OnMouseUp", MouseButtons.Left, 400, 1640);
		Assert.False(pages.ChoosingRegion);
		Assert.Equal(new PageAnchor(1, 80 / 800.0, 100 / 1200.0, 320 / 800.0, 300 / 1200.0, "pages", null!, 0, false), chosen);
	}

	[Fact]
	public void AClickMarksAPointAndADragNeverLeavesItsPage()
	{
		using var pages = Shown(1.5, 1.5);
		var chosen = new List<PageAnchor>();
		pages.RegionChosen += chosen.Add;
		pages.BeginRegionSelection();
		Mouse(pages, "OnMouseDown", MouseButtons.Left, 200, 600);
		Mouse(pages, "OnMouseMove", MouseButtons.Left, 203, 602);
		Mouse(pages, "OnMouseUp", MouseButtons.Left, 203, 602);
		pages.BeginRegionSelection();
		Mouse(pages, "OnMouseDown", MouseButtons.Left, 0, 1100);
		Mouse(pages, "OnMouseMove", MouseButtons.Left, 800, 3000);
		Mouse(pages, "OnMouseUp", MouseButtons.Left, 800, 3000);
		Assert.Equal(new PageAnchor(0, 200 / 800.0, 600 / 1200.0, 0, 0, "pages", null!, 0, false), chosen[0]);
		Assert.Equal(new PageAnchor(0, 0, 1100 / 1200.0, 1, 140 / 1200.0, "pages", null!, 0, false), chosen[1]);
	}

	[Fact]
	public void APageStillLoadingCannotBePickedAndScrollingDropsADrag()
	{
		using var pages = new ContinuousPages();
		pages.Reset(2, new[] { 1.5, 1.5 });
		pages.FitWidth(800, 600);
		pages.SetPage(0, new Bitmap(80, 120));
		var chosen = new List<PageAnchor>();
		pages.RegionChosen += chosen.Add;
		pages.BeginRegionSelection();
		Mouse(pages, "OnMouseDown", MouseButtons.Left, 100, 1300);
		Mouse(pages, "OnMouseUp", MouseButtons.Left, 300, 1500);
		Assert.True(pages.ChoosingRegion);
		Mouse(pages, "OnMouseDown", MouseButtons.Left, 100, 100);
		pages.SetViewportOffset(50);
		Mouse(pages, "OnMouseUp", MouseButtons.Left, 300, 300);
		Assert.Empty(chosen);
		// The pick goes on after the scroll, so the next click chooses.
		Mouse(pages, "OnMouseDown", MouseButtons.Left, 100, 100);
		Mouse(pages, "OnMouseUp", MouseButtons.Left, 100, 100);
		Assert.Equal(0, Assert.Single(chosen).Page);
		Assert.False(pages.ChoosingRegion);
	}

	[Fact]
	public void TheArrowKeysReachThePagesAndScrollThem()
	{
		using var pages = Shown(1.5, 1.5);
		var scrolled = new List<int>();
		pages.ScrollBy += scrolled.Add;
		// Windows asks IsInputKey before delivering an arrow key; false moves the focus instead.
		foreach (var key in new[] { Keys.Down, Keys.Up })
		{
			Assert.True((bool)typeof(ContinuousPages).GetMethod("IsInputKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(pages, new object[] { key })!);
			typeof(ContinuousPages).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(pages, new object[] { new KeyEventArgs(key) });
		}
		Assert.Equal(new[] { 60, -60 }, scrolled);
	}

	[Fact]
	public void FittingFollowsTheViewportHeightAndThePageRatio()
	{
		var zoom = new ReaderPageZoom();
		Assert.Equal(666, zoom.Resolve(1000, 840, 1.2));
		Assert.Equal(500, zoom.Resolve(500, 840, 1.2));
		Assert.Equal(666, zoom.Resolve(1000, 840, double.NaN));
		Assert.True(zoom.IsFit);
	}

	[Fact]
	public void ZoomStepsStayBetweenHalfTheFitWidthAndTheAvailableWidth()
	{
		var zoom = new ReaderPageZoom();
		zoom.Resolve(1000, 840, 1.2);
		for (var step = 0; step < 10; step++) zoom.Change(1);
		Assert.Equal(1000, zoom.Resolve(1000, 840, 1.2));
		Assert.False(zoom.CanIncrease);
		for (var step = 0; step < 20; step++) zoom.Change(-1);
		Assert.Equal(333, zoom.Resolve(1000, 840, 1.2));
		Assert.False(zoom.CanDecrease);
		zoom.Fit();
		Assert.Equal(666, zoom.Resolve(1000, 840, 1.2));
	}

	[Fact]
	public void AKeptZoomIsClampedAgainWhenTheViewportNarrows()
	{
		var zoom = new ReaderPageZoom();
		zoom.Resolve(1000, 840, 1.2);
		for (var step = 0; step < 3; step++) zoom.Change(1);
		Assert.Equal(866, zoom.Resolve(1000, 840, 1.2));
		Assert.Equal(700, zoom.Resolve(700, 840, 1.2));
		Assert.False(zoom.IsFit);
	}

	[Fact]
	public void VisiblePagesLoadFirstThenNeighboursAlternateOutwardAheadFirst()
	{
		Assert.Equal(new[] { 4, 6, 3, 7, 2, 8, 1, 9 }, ReaderPagePlan.Ordered(5, 20, Array.Empty<int>(), -1));
		Assert.Equal(new[] { 5, 6, 4, 7, 3, 8, 2, 9, 1 }, ReaderPagePlan.Ordered(5, 20, new[] { 5, 6 }));
	}

	[Fact]
	public void ThePlanLeavesOutPagesOutsideTheDocumentAndRepeats()
	{
		Assert.Equal(new[] { 1, 2, 0 }, ReaderPagePlan.Ordered(1, 3, new[] { -1, 1, 1, 7 }));
	}
}
