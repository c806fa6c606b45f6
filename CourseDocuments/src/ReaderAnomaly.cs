/*
 * Holds one reader anomaly: its type, codes, message, outcome and time, plus optional client,
 * policy and evidence details kept as raw JSON.
 */
using System.Text.Json;

namespace CourseDocuments;

internal sealed record ReaderAnomaly(
    string id,
    string type,
    string code,
    string message,
    string outcome,
    long occurredAt,
    string? clientVersion,
    string? deviceName,
    string? origin,
    string? ticket,
    JsonElement? policy,
    string? relatedId,
    string? responseMessage,
    JsonElement? evidence = null,
    string? diagnosticCode = null);
