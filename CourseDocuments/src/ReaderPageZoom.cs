/*
 * Tracks a zoom scale relative to a page width fitted to the viewport height, and turns that scale
 * into a pixel width each time Resolve runs.
 */
namespace CourseDocuments;

internal sealed class ReaderPageZoom
{
    public double Scale { get; private set; } = 1;
    public int BaseWidth { get; private set; } = 1;
    public int MaxWidth { get; private set; } = 1;
    public int Width { get; private set; } = 1;
    public bool IsFit { get; private set; } = true;
    public bool CanDecrease => Scale > .5001;
    public bool CanIncrease => Width < MaxWidth;
    public void Reset() { Scale = 1; IsFit = true; }
    public int Resolve(int availableWidth, int viewportHeight, double ratio)
    {
        MaxWidth = Math.Max(1, availableWidth);
        ratio = double.IsFinite(ratio) && ratio > 0 ? ratio : 1.2;
        // For example, height 840 and ratio 1.4 give 800/1.4, which floors to 571; capping at
        // MaxWidth keeps the scale's upper bound at 1 or more.
        BaseWidth = Math.Max(1, Math.Min(MaxWidth, (int)Math.Floor(Math.Max(1, viewportHeight - 40) / ratio)));
        Scale = Math.Clamp(IsFit ? 1 : Scale, .5, MaxWidth / (double)BaseWidth);
        Width = Math.Clamp((int)Math.Round(BaseWidth * Scale), Math.Max(1, (int)Math.Ceiling(BaseWidth * .5)), MaxWidth);
        return Width;
    }
    public void Change(int direction)
    {
        IsFit = false;
        // Steps the scale by 0.1; the next Resolve clamps it again against the new widths.
        Scale = Math.Clamp(Scale + Math.Sign(direction) * .1, .5, Math.Max(1, MaxWidth / (double)BaseWidth));
    }
    public void Fit() { IsFit = true; Scale = 1; }
}
