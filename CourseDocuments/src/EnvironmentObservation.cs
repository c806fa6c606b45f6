/*
 * Stores the results of environment checks as records. An observation can be turned into version 1
 * JSON evidence, or into an uppercase hex SHA-256 fingerprint of its serialized content.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CourseDocuments;

internal sealed record EnvironmentSignal(string id, string label, string source, string confidence);

internal sealed record EnvironmentObservation(
    string type, string state, string summary, EnvironmentSignal[] signals, string checkedAt)
{
    public JsonElement Evidence() => JsonSerializer.SerializeToElement(new {
        version = 1, state, summary, signals, checkedAt
    });

    /// <summary>
    /// The fingerprint leaves out checkedAt, so observations that differ only in their check time
    /// hash the same.
    /// </summary>
    public string Fingerprint() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new {
        type, state, summary, signals
    }))));
}

internal sealed record EnvironmentDisplay(string name, uint flags);

internal sealed record EnvironmentInput(string name, string category, string service = "");
