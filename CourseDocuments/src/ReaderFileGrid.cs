/*
 * A DataGridView subclass that adds only an empty parameterless constructor.
 */
namespace CourseDocuments;

internal sealed class ReaderFileGrid : DataGridView
{
    public ReaderFileGrid() { }
}
