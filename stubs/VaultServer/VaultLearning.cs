// Stands in for the course-vault server's learning records (VaultApi.PostJson and its sync queue; LearningState, LearningMark and
// LearningProgress in LearningState.cs): per user progress, notes and resume points, answered from
// GET /api/reader/learning. Each write carries a clientMutationId; a repeat gets the first answer again.
using System.Text.Json;

namespace CourseVault;

partial class VaultServer
{
    sealed class Mark
    {
        public string Id = Guid.NewGuid().ToString("N"), DocumentId = "", Kind = "", Title = "", Text = "", Category = "", Color = "yellow", CreatedAt = "", UpdatedAt = "";
        public int Version;
        public JsonElement Anchor;
    }
    sealed class Progress
    {
        public string DocumentId = "", UpdatedAt = "";
        public int Version, Furthest;
        public JsonElement Anchor;
    }
    sealed class Learner
    {
        public readonly List<Mark> Marks = new();
        public readonly Dictionary<string, Mark> Resumes = new();
        public readonly Dictionary<string, Progress> Progress = new();
        public readonly Dictionary<string, long> Sequences = new();
        public readonly Dictionary<string, Answer> Replies = new();
    }
    readonly Dictionary<string, Learner> learners = new();
    long lastStamp;

    Learner LearnerOf(Account account)
        => learners.TryGetValue(account.UserId, out var learner) ? learner : learners[account.UserId] = new();
    /// <summary>Millisecond UTC times that always move forward, so every edit gets a new updatedAt.</summary>
    string Stamp()
    {
        lastStamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastStamp + 1);
        return DateTimeOffset.FromUnixTimeMilliseconds(lastStamp).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }
    object Learning(Account account)
    {
        var learner = LearnerOf(account);
        return new
        {
            progress = learner.Progress.Values.Select(p => Show(p, account)).Where(p => p != null),
            marks = learner.Marks.Select(m => Show(m, account)),
            resumes = learner.Resumes.Values.Select(m => Show(m, account))
        };
    }
    Document? Find(string id, Account account, out bool readable)
    {
        var course = Courses.FirstOrDefault(c => c.Chapters.Any(h => h.Documents.Any(d => d.Id == id)));
        readable = course != null && account.Courses.Contains(course.Id);
        return course?.Chapters.SelectMany(h => h.Documents).First(d => d.Id == id);
    }
    /// <summary>canRead and currentVersion follow the catalog now, so a mark on an older version is not jumpable.</summary>
    object Show(Mark mark, Account account)
    {
        var document = Find(mark.DocumentId, account, out bool readable);
        return new
        {
            id = mark.Id, documentId = mark.DocumentId, documentTitle = document?.Title ?? "", kind = mark.Kind, title = mark.Title, text = mark.Text,
            category = mark.Category, color = mark.Color, version = mark.Version, currentVersion = document?.Version, anchor = mark.Anchor,
            createdAt = mark.CreatedAt, updatedAt = mark.UpdatedAt, sourceText = "", positionCompatible = true, canRead = readable
        };
    }
    object? Show(Progress progress, Account account)
    {
        var document = Find(progress.DocumentId, account, out _);
        return document == null ? null : new
        {
            documentId = progress.DocumentId, documentTitle = document.Title, version = progress.Version, anchor = progress.Anchor,
            percent = Math.Min(100, (progress.Furthest + 1) * 100 / document.PageCount), updatedAt = progress.UpdatedAt
        };
    }
    /// <summary>
    /// /progress, /marks, /marks/{id}, /marks/{id}/delete and /resume. Only answers that succeed are kept for
    /// replay, so a refused write sent again is judged again.
    /// </summary>
    Answer LearningWrite(Account account, Session session, string[] parts, JsonElement value)
    {
        var learner = LearnerOf(account);
        string mutation = Text(value, "clientMutationId");
        if (learner.Replies.TryGetValue(mutation, out var reply)) return reply;
        string route = string.Join("/", parts.Skip(4).Select((p, i) => i == 1 ? "{id}" : p));
        var mark = parts.Length > 5 ? learner.Marks.FirstOrDefault(m => m.Id == parts[5]) : null;
        if (route is "marks/{id}" or "marks/{id}/delete")
        {
            if (mark == null) throw Refuse(404, "记录不存在或已删除。");
            Expected(value, mark.UpdatedAt);
        }
        Answer answer;
        switch (route)
        {
            case "progress":
                var (document, _) = Readable(Text(value, "documentId"), account);
                int version = value.GetProperty("version").GetInt32();
                if (version < 1 || version > document.Version) throw Refuse(409, "资料版本已更新，请重新打开。");
                // The stream is the device the session was signed in on; its sequence only moves forward, per
                // document version, and an older write loses to what is already stored. A stream seen for the
                // first time starts its sequence here.
                if (Text(value, "clientStreamId") != session.DeviceId || !value.GetProperty("clientSequence").TryGetInt64(out long sequence) ||
                    sequence is <= 0 or > 9007199254740991)
                    throw Refuse(400, "同步设备或序号无效");
                string key = document.Id + ":" + version, stream = session.DeviceId + "\n" + key;
                learner.Progress.TryGetValue(key, out var progress);
                if (progress == null || !learner.Sequences.TryGetValue(stream, out long last) || sequence > last)
                {
                    learner.Sequences[stream] = sequence;
                    int furthest = Math.Min(document.PageCount - 1, value.GetProperty("furthest").GetProperty("page").GetInt32());
                    learner.Progress[key] = progress = new Progress
                    {
                        DocumentId = document.Id, Version = version, Anchor = value.GetProperty("anchor").Clone(),
                        Furthest = Math.Max(progress?.Furthest ?? 0, furthest), UpdatedAt = Stamp()
                    };
                }
                answer = Json(Show(progress, account)!);
                break;
            case "marks":
                Readable(Text(value, "documentId"), account);
                if (Text(value, "kind") != "note") throw Refuse(400, "记录类型无效。");
                mark = new Mark { DocumentId = Text(value, "documentId"), Kind = "note", Anchor = value.GetProperty("anchor") };
                Edit(mark, value);
                mark.CreatedAt = mark.UpdatedAt;
                learner.Marks.Add(mark);
                answer = Json(Show(mark, account));
                break;
            case "marks/{id}":
                Edit(mark!, value);
                answer = Json(Show(mark!, account));
                break;
            case "marks/{id}/delete":
                learner.Marks.Remove(mark!);
                answer = Json(new { id = mark!.Id, deleted = true });
                break;
            case "resume":
                var (item, _) = Readable(Text(value, "documentId"), account);
                learner.Resumes.TryGetValue(item.Id, out var resume);
                Expected(value, resume?.UpdatedAt);
                resume ??= new Mark { DocumentId = item.Id, Kind = "resume", Title = "阅读起点" };
                resume.Version = value.GetProperty("version").GetInt32();
                resume.Anchor = value.GetProperty("anchor").Clone();
                resume.UpdatedAt = Stamp();
                if (resume.CreatedAt.Length == 0) resume.CreatedAt = resume.UpdatedAt;
                learner.Resumes[item.Id] = resume;
                answer = Json(Show(resume, account));
                break;
            default:
                throw Refuse(404, "接口不存在。");
        }
        learner.Replies[mutation] = answer;
        return answer;
    }
    /// <summary>A note takes its texts, and a new place when version and anchor come with them.</summary>
    void Edit(Mark mark, JsonElement value)
    {
        mark.Title = Text(value, "title");
        mark.Text = Text(value, "text");
        mark.Category = Text(value, "category");
        mark.Color = Text(value, "color");
        if (value.TryGetProperty("anchor", out var anchor))
        {
            mark.Version = value.GetProperty("version").GetInt32();
            mark.Anchor = anchor.Clone();
        }
        mark.UpdatedAt = Stamp();
    }
    /// <summary>expectedUpdatedAt, when sent, must be the record's updatedAt now; null expects no record yet.</summary>
    static void Expected(JsonElement value, string? current)
    {
        if (value.TryGetProperty("expectedUpdatedAt", out var expected) &&
            (expected.ValueKind == JsonValueKind.Null ? current != null : expected.GetString() != current))
            throw Refuse(409, "该记录已在其他设备修改，请刷新后核对。");
    }
}
