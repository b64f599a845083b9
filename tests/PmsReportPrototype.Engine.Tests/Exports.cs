using System.Globalization;
using System.Runtime.CompilerServices;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Engine.Tests;

/// <summary>
/// Writes a small export made in a test and runs it through the program's own reader, detection
/// and generation.
/// </summary>
internal static class Exports
{
    // The readers parse dates and numbers in the current culture and keep cells as text, which the
    // handlers read back as Indian dates. Every test runs in the Indian culture with the Windows
    // date and time patterns the product runs under, whatever this machine's culture data says.
    [ModuleInitializer]
    internal static void FixCulture()
    {
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("en-IN").Clone();
        culture.DateTimeFormat.ShortDatePattern = "dd-MM-yyyy";
        culture.DateTimeFormat.LongTimePattern = "HH:mm:ss";
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.CurrentCulture = culture;
    }

    public static string Write(string fileName, string text)
    {
        var directory = Path.Combine(Path.GetTempPath(), "pms-report-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);
        File.WriteAllText(path, text.Replace("\r", ""));
        return path;
    }

    public static ExcelSheet Read(string fileName, string csv) => new ReportFileReader().Read(Write(fileName, csv));

    /// <summary>
    /// Detects by content (or by key) and generates, checking the handler that was picked.
    /// </summary>
    public static ReportResult Generate<THandler>(string fileName, string csv, string? reportKey = null)
    {
        var sheet = Read(fileName, csv);
        var handler = new ReportEngine().Detect(sheet, reportKey);
        Assert.IsType<THandler>(handler);
        return handler!.Generate(sheet);
    }

    public static string Metric(this ReportResult result, string label) => result.Metrics.Single(metric => metric.Label == label).Value;
}
