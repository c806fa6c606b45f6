// Stands in for the course-vault server's HTML documents and course covers (the window's OpenHtmlChunks and
// LoadCourseCover, HtmlDocumentReader, VaultApi.HtmlAsset and PrepareFirstPage): an HTML document in
// catalog.json carries its chunks' HTML, and the manifest, chunks, pictures and covers are computed from it.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CourseVault;

partial class VaultServer
{
    static Document Html(Document document) => document.Chunks.Count > 0 ? document : throw Refuse(404, "资料不是网页格式。");
    /// <summary>The plan key the manifest hands out: bound to the session and the document's current version.</summary>
    static string Plan(Document document, Session session)
        => VaultKey.Sha256(Encoding.UTF8.GetBytes(session.Token + "\n" + document.Id + "\n" + document.Version)).Substring(0, 32);
    /// <summary>Chunk, picture and view requests name the current version and the plan key of this session.</summary>
    static void Planned(Document document, Session session, Dictionary<string, string> query)
    {
        Current(Html(document), query);
        if (!query.TryGetValue("plan", out var plan) || plan != Plan(document, session)) throw Refuse(409, "阅读计划已失效，请重新打开。");
    }
    static int Index(string number, int count)
        => int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < count ? index : throw Refuse(404, "内容不存在。");
    /// <summary>
    /// Each chunk lists the element ids in its HTML and ends ("to") at its share of the document's HTML; the
    /// first chunk comes inline, and the watermark names the account.
    /// </summary>
    static object Manifest(Document document, Account account, Session session)
    {
        long total = document.Chunks.Sum(c => (long)c.Length), end = 0;
        return new
        {
            key = Plan(document, session),
            chunks = document.Chunks.Select((html, index) => new
            {
                index, ids = Regex.Matches(html, "\\bid=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList(), to = (double)(end += html.Length) / total
            }).ToList(),
            scripts = Array.Empty<string>(),
            skeleton = "<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(document.Title) +
                "</title></head><body><div id=\"vault-chunks\"></div></body></html>",
            watermark = (account.Name ?? account.Username) + " " + account.UserId,
            watermarkMode = "normal",
            initial = new[] { Chunk(document, 0) }
        };
    }
    static object Chunk(Document document, int index) => new { index, html = document.Chunks[index] };
    /// <summary>Picture n of a chunk is its &lt;img data-asset="n"&gt;, drawn at that tag's width and height.</summary>
    static Answer Asset(Document document, int chunk, string number)
    {
        foreach (Match image in Regex.Matches(document.Chunks[chunk], "<img\\b[^>]*>"))
            if (Attribute(image.Value, "data-asset") == number &&
                int.TryParse(Attribute(image.Value, "width"), NumberStyles.None, CultureInfo.InvariantCulture, out int width) &&
                int.TryParse(Attribute(image.Value, "height"), NumberStyles.None, CultureInfo.InvariantCulture, out int height))
                return new(200, Picture(width, height, int.Parse(number, CultureInfo.InvariantCulture) + 1), "image/png");
        throw Refuse(404, "图片不存在。");
    }
    static string? Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return match.Success ? match.Groups[1].Value : null;
    }
    /// <summary>A course's cover at its current revision (v), with one bar a revision.</summary>
    Answer Cover(string id, Account account, Dictionary<string, string> query)
    {
        var course = Courses.FirstOrDefault(c => c.Id == id);
        if (course == null || course.CoverRevision <= 0 || !query.TryGetValue("v", out var revision) || revision != course.CoverRevision.ToString(CultureInfo.InvariantCulture))
            throw Refuse(404, "封面不存在。");
        if (!account.Courses.Contains(course.Id)) throw Refuse(403, "无权阅读该资料。");
        return new(200, Picture(300, 400, course.CoverRevision), "image/png");
    }
}
