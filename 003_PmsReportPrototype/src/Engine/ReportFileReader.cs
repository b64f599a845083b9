/*
 * Loads a report export into an ExcelSheet, choosing the Excel or CSV reader by file extension.
 */
namespace PmsReportPrototype.Engine;

public sealed class ReportFileReader
{
    private readonly ExcelReader _excelReader = new();
    private readonly CsvReportReader _csvReportReader = new();

    public ExcelSheet Read(string path)
    {
        // The extension is lower-cased so ".XLSX" matches. A path with no extension falls to the
        // exception branch.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".xlsx" or ".xlsm" => _excelReader.Read(path),
            ".csv" => _csvReportReader.Read(path),
            _ => throw new NotSupportedException("Unsupported report export file type: " + extension)
        };
    }
}
