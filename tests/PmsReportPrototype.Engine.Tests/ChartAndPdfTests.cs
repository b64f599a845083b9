/*
 * Renders every chart kind to PNG with ChartImageRenderer and decodes it with SkiaSharp to check
 * its size and colours. It then saves a PDF with PdfReportService and reads it back two ways:
 * PdfSharpCore gives the page count, and poppler's pdftotext gives the text. The PDF test needs
 * pdftotext on the PATH.
 */
using System.Data;
using System.Diagnostics;
using PdfSharpCore.Pdf.IO;
using SkiaSharp;

namespace PmsReportPrototype.Engine.Tests;

public class ChartAndPdfTests
{
    [Theory]
    [InlineData(ChartKind.Bar)]
    [InlineData(ChartKind.GroupedBar)]
    [InlineData(ChartKind.StackedBar)]
    [InlineData(ChartKind.Line)]
    [InlineData(ChartKind.Pie)]
    [InlineData(ChartKind.Pareto)]
    public void EachChartKindDrawsAPngOfTheAskedSize(ChartKind kind)
    {
        // The series mix a negative value with unequal lengths, three points against two, so each
        // kind has to cope with both.
        var chart = new ReportChart
        {
            Title = "Bridge",
            Kind = kind,
            Series =
            [
                new ReportSeries("Profit", "#2E5E8C", [new ReportPoint("Q1", 120), new ReportPoint("Q2", -40), new ReportPoint("Q3", 75)]),
                new ReportSeries("Loss", "#C8643C", [new ReportPoint("Q1", 30), new ReportPoint("Q2", 60)]),
            ],
        };

        using var bitmap = SKBitmap.Decode(ChartImageRenderer.RenderPng(chart, 920, 360));
        Assert.Equal((920, 360), (bitmap.Width, bitmap.Height));
        // More than two distinct colours means more than a plain background was drawn. At least
        // one pixel must carry the first series' colour exactly.
        Assert.True(bitmap.Pixels.Distinct().Count() > 2);
        Assert.Contains(bitmap.Pixels, pixel => pixel == SKColor.Parse("#2E5E8C"));
    }

    [Fact]
    public void AChartWithNoPointsDrawsItsTitleOverAnEmptyPlot()
    {
        var png = ChartImageRenderer.RenderPng(new ReportChart { Title = "Nothing yet", Kind = ChartKind.Pie, Series = [new ReportSeries("S", "#2E5E8C", [])] }, 400, 200);
        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal((400, 200), (bitmap.Width, bitmap.Height));
        // More than one colour shows the title is drawn even with no points.
        Assert.True(bitmap.Pixels.Distinct().Count() > 1);
    }

    [Fact]
    public void APdfHasTheHeaderFooterAndContentAndALongTableRunsOntoMorePages()
    {
        var table = new DataTable();
        table.Columns.Add("Bill");
        table.Columns.Add("Amount");
        // 120 rows are enough to push the table past the first page.
        for (var index = 1; index <= 120; index++)
        {
            table.Rows.Add("B-" + index, index * 10);
        }

        var report = new ReportResult
        {
            Title = "Long Register",
            ReportName = "Long",
            PeriodText = "Period: April 2024",
            Metrics = [new ReportMetric("Bills", "120")],
            Sections =
            [
                new ReportSection
                {
                    Title = "1. Every bill",
                    Narrative = "All the bills of the month.",
                    Charts = [new ReportChart { Title = "Amounts", Series = [new ReportSeries("Amount", "#2E5E8C", [new ReportPoint("B-1", 10)])] }],
                    Table = table,
                },
            ],
        };
        var path = Path.Combine(Path.GetTempPath(), "pms-report-tests", Guid.NewGuid().ToString("N"), "long.pdf");
        // ReportBranding's company name is static, shared state, so it is cleared in finally for
        // the other tests.
        ReportBranding.SetCompanyName("Acme Pharma");
        try
        {
            new PdfReportService().Save(report, path);
        }
        finally
        {
            ReportBranding.SetCompanyName(null);
        }

        var pages = PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount;
        // The 2 to 6 range allows for layout differences while still requiring the table to
        // overflow.
        Assert.InRange(pages, 2, 6);
        var text = PdfText(path);
        Assert.Contains("Acme Pharma", text);
        Assert.Contains("Long Register", text);
        Assert.Contains("Period: April 2024", text);
        Assert.Contains("B-120", text);
        // Page 1 and the last page both show the total count, which checks the footer numbering.
        Assert.Contains($"Page 1 of {pages}", text);
        Assert.Contains($"Page {pages} of {pages}", text);
    }

    /// <summary>
    /// The text on the pages, as poppler's pdftotext reads it.
    /// </summary>
    private static string PdfText(string path)
    {
        // The "-" argument makes pdftotext write to standard output, which is read to the end
        // before waiting for the process.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
