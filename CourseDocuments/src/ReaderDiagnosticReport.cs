/*
 * Holds one diagnostic snapshot as text: versions, check time, environment, network, service,
 * session, code, advice and last failure.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms.VisualStyles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CourseDocuments;

internal sealed record ReaderDiagnosticReport(
  string Version,
  string CheckedAt,
  string Environment,
  string Network,
  string Service,
  string ServerVersion,
  string Session,
  string Code,
  string Advice,
  string LastFailure,
  string LastFailureAt);
