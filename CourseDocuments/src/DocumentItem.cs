/*
 * Defines a document record, displayed by its title and an upper-cased format label, and a
 * double-buffered scrolling panel that turns Ctrl+wheel into zoom steps and keeps its scroll
 * position when a child gets focus.
 */
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CourseDocuments;

internal sealed record DocumentItem(
    string Id,
    string Title,
    int Pages,
    string DirectoryTitle = "课程直属",
    string? CategoryId = null,
    string CourseId = "",
    string Format = "",
    int Version = 1)
{
    public override string ToString() => Title;

    /// <summary>
    /// An empty or whitespace Format shows a dash, while "pdf" shows as "PDF".
    /// </summary>
    public string FormatLabel => string.IsNullOrWhiteSpace(Format) ? "—" : Format.ToUpperInvariant();
}

internal sealed class ReadingCanvas : Panel
{
    public event Action<int>? ZoomBy;

    public ReadingCanvas()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Only the wheel direction is sent (+1, -1, or 0 when Delta is 0), so listeners zoom
            // one step per notch.
            ZoomBy?.Invoke(Math.Sign(e.Delta));
            if (e is HandledMouseEventArgs handled)
            {
                // Marking the event handled and returning before base stops the panel from also
                // scrolling.
                handled.Handled = true;
            }
            return;
        }

        base.OnMouseWheel(e);
    }

    protected override Point ScrollToControl(Control activeControl)
    {
        // WinForms otherwise scrolls the pane just to keep an invisible, focusable child visible.
        return AutoScrollPosition;
    }
}
