/*
 * Declares the records for a hardening manifest (a schema number, testing flag, main hash, hashed
 * library entries, assembly names, publisher thumbprint) and an exception carrying a code and an
 * optional diagnostic code.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CourseDocuments;

internal sealed record HardeningFile(string name, string sha256);

internal sealed record HardeningManifest(int schema, bool testing, string mainSha256,
	HardeningFile[] libraries, string[] assemblies, string publisherThumbprint);

internal sealed class ReaderSafetyException(string code, string message,
	string? diagnosticCode = null) : Exception(message)
{
	public string Code { get; } = code;
	public string? DiagnosticCode { get; } = diagnosticCode;
}
