/*
 * Keeps one shared company name for reports, which starts at the default and can be replaced
 * through a setter that cleans up its input.
 */
namespace PmsReportPrototype.Engine;

public static class ReportBranding
{
    public const string DefaultCompanyName = "Brilelio Software Private Limited";

    private static string _companyName = DefaultCompanyName;

    public static string CompanyName => _companyName;

    public static void SetCompanyName(string? companyName)
    {
        // Null, empty or whitespace-only input restores the default, and any other input is stored
        // trimmed, so " North Unit " becomes "North Unit".
        _companyName = string.IsNullOrWhiteSpace(companyName)
            ? DefaultCompanyName
            : companyName.Trim();
    }
}
