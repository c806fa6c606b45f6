/*
 * Defines the serializable data shapes for reading progress, saved marks and resume points, the
 * combined learning state, pending learning records, vault request errors and queued sync
 * operations. The types hold data only and contain no I/O, apart from the exception's retry
 * classification.
 */
using System.Buffers;
using System.IO.Compression;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Drawing;

namespace CourseDocuments;

internal sealed class LearningProgress
{
    public int Version { get; set; }
    public string DocumentId { get; set; } = "";
    public string DocumentTitle { get; set; } = "";
    /// <summary>
    /// Starts with a zero anchor in "pages" mode, so a freshly constructed progress entry never has
    /// a null anchor.
    /// </summary>
    public PageAnchor Anchor { get; set; } = new(0, 0, 0, 0, 0, "pages");
    public int Percent { get; set; }
}

internal sealed class LearningMark
{
    public string Id { get; set; } = "";
    public string DocumentId { get; set; } = "";
    public string DocumentTitle { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Category { get; set; } = "";
    public string Color { get; set; } = "yellow";
    public int Version { get; set; }
    public PageAnchor Anchor { get; set; } = new(0, 0, 0, 0, 0, "pages");
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public int? CurrentVersion { get; set; }
    public string SourceText { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a mark counts as position-compatible unless something sets it
    /// otherwise.
    /// </summary>
    public bool PositionCompatible { get; set; } = true;
    public bool CanRead { get; set; }
}

/// <summary>
/// Groups progress entries, marks and resume entries into one object; each list starts empty rather
/// than null.
/// </summary>
internal sealed class LearningState
{
    public List<LearningProgress> Progress { get; set; } = [];
    public List<LearningMark> Marks { get; set; } = [];
    public List<LearningMark> Resumes { get; set; } = [];
}

/// <summary>
/// Immutable record that carries a token, a document id and version, the current anchor and the
/// furthest anchor reached.
/// </summary>
internal sealed record PendingLearning(string Token, string DocumentId, int Version, PageAnchor Anchor, PageAnchor Furthest);

internal sealed class VaultRequestException : Exception {
    public VaultRequestException(string message, int status = 0, int retryAfterSeconds = 0) : base(message) { Status = status; RetryAfterSeconds = retryAfterSeconds; }
    public int Status { get; }
    public int RetryAfterSeconds { get; }
    /// <summary>
    /// Status 0 means no HTTP status was supplied. For example, 503, 429 or 0 count as transient,
    /// while 404 or 400 do not.
    /// </summary>
    public bool Transient => Status == 0 || Status == 408 || Status == 429 || Status >= 500;
}

sealed class PendingSync
{
    /// <summary>
    /// Each new instance gets a fresh GUID string, so queued entries have distinct ids unless a
    /// deserialized value overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Route { get; set; } = "";
    public string Body { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Error { get; set; } = "";
    public bool Attempted { get; set; }
}
