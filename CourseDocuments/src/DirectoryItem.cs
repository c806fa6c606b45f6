/*
 * Immutable record of one course directory entry and its documents; Description defaults to empty.
 */
namespace CourseDocuments;

internal sealed record DirectoryItem(
    string CourseId,
    string CategoryId,
    string Title,
    string CourseTitle,
    IReadOnlyList<DocumentItem> Files,
    string Description = "");
