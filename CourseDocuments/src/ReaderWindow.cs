/// <summary>
/// Imported with "using static" by ReaderClientUpdate and ReaderDiagnosticReport; it has no members
/// they use.
/// </summary>
internal static class ReaderWindow { }
