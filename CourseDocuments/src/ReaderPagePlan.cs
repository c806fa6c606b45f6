/*
 * Orders pages for loading: the in-range visible pages come first, then neighbours out to Radius,
 * with the direction's side first at each distance; for example, current 5, count 8 and visible
 * [5] give 5,6,4,7,3,2,1.
 */
namespace CourseDocuments;

internal static class ReaderPagePlan
{
    public const int Radius = 4;
    public static int[] Ordered(int current, int count, IEnumerable<int> visible, int direction = 1)
    {
        var result = visible.Where(p => p >= 0 && p < count).Distinct().ToList();
        for (var distance = 1; distance <= Radius; distance++)
            foreach (var page in new[] { current + Math.Sign(direction) * distance, current - Math.Sign(direction) * distance })
                if (page is >= 0 && page < count && !result.Contains(page)) result.Add(page);
        return result.ToArray();
    }
}
