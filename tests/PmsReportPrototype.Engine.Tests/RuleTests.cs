/*
 * Checks the lower-level rules the handlers depend on: how the file reader finds the title and
 * header row and types cells in CSV and XLSX files, how the engine picks a handler from a report
 * key or falls back to content, how amounts, percents, medians and header dates are read and
 * formatted, and that the HTML writer encodes every piece of report text.
 */
using System.Globalization;
using ClosedXML.Excel;
using PmsReportPrototype.Reports;

namespace PmsReportPrototype.Engine.Tests;

public class RuleTests
{
    [Fact]
    public void ReadersFindTheHeaderRowBelowTheTitleAndTypeTheValues()
    {
        // Two title lines, a repeated header, a blank row and an unparseable date exercise the
        // reader in one file.
        var csv = Exports.Read("bills.csv", "Bill Register,,\n\"From 01/04/24\",,\nS.NO,BILL DATE,PARTY NAME,PARTY NAME\n1,01/02/2024,\"Apollo, Pune\",12.8\n,,,\n2,oops,Medplus,1234.50\n");
        // Both title lines are joined with a space, and the header row number counts from 1.
        Assert.Equal(("Bill Register From 01/04/24", 3), (csv.Title, csv.HeaderRowNumber));
        Assert.Equal(["S.NO", "BILL DATE", "PARTY NAME", "PARTY NAME"], csv.Headers);
        // The repeated header keeps its text in Headers, but the table column gets a " 2" suffix
        // so column names stay unique.
        Assert.Equal(["S.NO", "BILL DATE", "PARTY NAME", "PARTY NAME 2"], csv.Table.Columns.Cast<System.Data.DataColumn>().Select(column => column.ColumnName));
        // The all-empty row is dropped while the row with the bad date "oops" is kept.
        Assert.Equal(2, csv.Table.Rows.Count);
        Assert.Equal("Apollo, Pune", csv.Table.Rows[0][2]);
        // 01/02/2024 is read day first as 1 February and stored as that date's text in the current
        // culture.
        Assert.Equal(new DateTime(2024, 2, 1).ToString(), csv.Table.Rows[0][1]);
        Assert.Equal(12.8m, JalvanoReportHelpers.ReadNumber(csv.Table.Rows[0], 3));
        Assert.Equal(1234.5m, JalvanoReportHelpers.ReadNumber(csv.Table.Rows[1], 3));
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            // With a comma for decimals and a dot for groups, a dot-decimal amount is still 1234.5.
            Assert.Equal(1234.5d.ToString(), Exports.Read("bills.csv", "S.NO,BILL DATE,PARTY NAME\n2,oops,1234.50\n").Table.Rows[0][2]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // Writing empty text only makes a fresh path; ClosedXML then saves the real workbook over
        // it.
        var path = Exports.Write("register.xlsx", "");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Register");
            sheet.Cell(2, 1).Value = "Collection Report";
            sheet.Cell(4, 1).Value = "DATE";
            sheet.Cell(4, 2).Value = "PARTICULARS";
            sheet.Cell(5, 1).Value = new DateTime(2024, 4, 1);
            sheet.Cell(5, 2).Value = "Apollo";
            sheet.Cell(5, 3).Value = 1000;
            workbook.SaveAs(path);
        }

        var xlsx = new ReportFileReader().Read(path);
        // Blank rows above the title and between it and the header are skipped, giving header row
        // 4.
        Assert.Equal(("Register", "Collection Report", 4), (xlsx.SheetName, xlsx.Title, xlsx.HeaderRowNumber));
        Assert.Equal("Apollo", xlsx.Table.Rows[0][1]);
        Assert.Equal(new DateTime(2024, 4, 1), JalvanoReportHelpers.ParseHeaderDate(xlsx.Table.Rows[0][0].ToString()!));
        Assert.Equal(1000m, JalvanoReportHelpers.ReadNumber(xlsx.Table.Rows[0], 2));

        Assert.Throws<NotSupportedException>(() => new ReportFileReader().Read(Exports.Write("notes.txt", "x")));
        Assert.Throws<InvalidOperationException>(() => Exports.Read("plain.csv", "foo,bar\n1,2\n"));
    }

    [Fact]
    public void DetectPrefersANormalisedKeyOrAliasThenFallsBackToContent()
    {
        var engine = new ReportEngine();
        // The title is replaced so content detection cannot lean on the purchase report's title
        // line.
        var purchase = Exports.Read("export.csv", ReportOutputTests.PurchaseCsv.Replace("Purchase Report Bill Wise All", "Register"));

        Assert.IsType<SalesmanSalesSummaryReport>(engine.Detect(purchase, "salesman-summary-sales summary"));
        // A misspelt, oddly cased alias still maps to its handler, so keys are matched after
        // normalising.
        Assert.IsType<SalesmanHqtrMboReport>(engine.Detect(purchase, "SalesMan-Conytibution-H.Qtr Wise MBO Report"));
        Assert.IsType<StockBatchWiseReport>(engine.Detect(purchase, "Stock Batch Wise"));
        // An unknown key does not give null; detection falls back to the sheet's content.
        Assert.IsType<InventoryPurchaseAllReport>(engine.Detect(purchase, "no such report"));
        Assert.IsType<InventoryPurchaseAllReport>(engine.Detect(purchase));
        Assert.Null(engine.Detect(Exports.Read("export.csv", "DATE,NOTE\n01/04/24,hello\n")));
    }

    [Fact]
    public void NumbersAndMoneyFollowTheExportsConventions()
    {
        // -999 marks a value TryReadNumber rejected.
        decimal Read(object value) => JalvanoReportHelpers.TryReadNumber(value, out var number) ? number : -999m;

        Assert.Equal(-1200m, Read("(1,200)"));
        // A minus inside parentheses does not flip the sign back: both forms read as -1200.
        Assert.Equal(-1200m, Read("(-1200)"));
        Assert.Equal(12.5m, Read("12.5%"));
        Assert.Equal(123456.5m, Read("Rs 1,23,456.50"));
        Assert.Equal(99m, Read("₹99"));
        Assert.Equal(-999m, Read("N/A"));
        Assert.Equal(-999m, Read("-"));
        Assert.Equal(2.5m, Read(2.5d));

        Assert.Equal("Rs 1,23,45,678", JalvanoReportHelpers.Inr(12345678m));
        Assert.Equal("-Rs 999", JalvanoReportHelpers.Inr(-999m));
        // Money prints in whole rupees, and 2.5 comes out as 2.
        Assert.Equal("Rs 2", JalvanoReportHelpers.Inr(2.5m));
        Assert.Equal("33.3%", JalvanoReportHelpers.Percent(1, 3));
        Assert.Equal("0.0%", JalvanoReportHelpers.Percent(1, 0));
        // With an even count the two middle values are averaged: (3 + 5) / 2 = 4.
        Assert.Equal(4m, JalvanoReportHelpers.Median([1m, 3m, 5m, 9m]));
        // Two-digit years read day first: 03/04/25 is 3 April 2025.
        Assert.Equal(new DateTime(2025, 4, 3), JalvanoReportHelpers.ParseHeaderDate("03/04/25"));
        Assert.Null(JalvanoReportHelpers.ParseHeaderDate("NET AMT"));
    }

    [Fact]
    public void HtmlOutputEncodesMarkupInReportText()
    {
        var report = new ReportResult
        {
            Title = "<script>alert(1)</script>",
            ReportName = "X & Y",
            Metrics = [new ReportMetric("A<b>", "\"quoted\"")],
            Sections = [new ReportSection { Title = "S<1>", Narrative = "n & m", Table = JalvanoReportHelpers.CreateTable("<th>"), Charts = [new ReportChart { Title = "c\"t" }] }],
        };
        report.Sections[0].Table!.Rows.Add("<td>");
        var path = Exports.Write("report.html", "");
        new HtmlReportService().Save(report, path);
        var html = File.ReadAllText(path);

        Assert.DoesNotContain("<script>alert", html);
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
        Assert.Contains("<title>X &amp; Y</title>", html);
        Assert.Contains("<span>A&lt;b&gt;</span><strong>&quot;quoted&quot;</strong>", html);
        Assert.Contains("<th>&lt;th&gt;</th>", html);
        Assert.Contains("<td>&lt;td&gt;</td>", html);
        Assert.Contains("alt=\"c&quot;t\"", html);
        // With no name set, the page shows the default company name, which relies on the other
        // test resetting it.
        Assert.Contains("<span>" + ReportBranding.DefaultCompanyName + "</span>", html);
    }
}
