/*
 * Result of reading a report file: source path and names, title text from above the header,
 * one-based header row, headers and the data table.
 */
using System.Data;

namespace PmsReportPrototype.Engine;

public sealed class ExcelSheet
{
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    public required string SheetName { get; init; }
    public string Title { get; init; } = "";
    public int HeaderRowNumber { get; init; }
    public required IReadOnlyList<string> Headers { get; init; }
    public required DataTable Table { get; init; }
}
