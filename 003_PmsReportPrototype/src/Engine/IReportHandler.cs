/*
 * Contract for a report type: a name, a test for whether a sheet fits, and report generation from
 * that sheet.
 */
namespace PmsReportPrototype.Engine;

public interface IReportHandler
{
    string ReportName { get; }
    bool CanHandle(ExcelSheet sheet);
    ReportResult Generate(ExcelSheet sheet);
}
