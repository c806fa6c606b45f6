/*
 * Lists the reasons the reader screen can be blocked, and holds constants for a base64 public key,
 * a service origin and a release identifier.
 */
using Microsoft.Win32;
using System.Text.Json;
namespace CourseDocuments;
internal enum ReaderScreenBlock { None, RemoteConnection, PolicyExpired, CaptureUnavailable, RecordingTool, DisplaySharing, BulkReading }
internal static class ReaderIntegrityKey { public const string PublicKey="MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbbVNdS/tHqt/trA9Yt3usKccNNX/vmUOdzuLJW6YQZ8AuyCWr+P8oj3MqkgrfIc1DuSn8eapmZsca2Bs4s67Mg=="; public const string ServiceOrigin="https://reader-service.example"; public const string Release="bf8e8383385126ca0d3ac77285aba4a5bf4a470f"; }
