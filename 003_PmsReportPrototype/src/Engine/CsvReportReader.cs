/*
 * Reads a comma-separated report export into an ExcelSheet. It loads every record with
 * TextFieldParser, then finds the header row among the first ten records, either by a known column
 * label or by a row that names both a dimension and a metric. The records above that row are
 * joined into a title, and the records below it become a DataTable of parsed values. All helpers
 * are static and share no state; they pass along the record list and the zero-based header index.
 */
using System.Data;
using System.Globalization;
using Microsoft.VisualBasic.FileIO;

namespace PmsReportPrototype.Engine;

public sealed class CsvReportReader
{
    /// <summary>
    /// Throws InvalidOperationException for an empty file or when no header row is found; for
    /// example, a header on the third record has index 2 and is reported as HeaderRowNumber 3.
    /// </summary>
    public ExcelSheet Read(string path)
    {
        var rows = ReadRows(path);
        // Checked first so that an empty file gets its own message instead of the header-row
        // error.
        if (rows.Count == 0)
            throw new InvalidOperationException("The CSV file is empty.");

        var headerRowIndex = FindHeaderRow(rows);
        var headers = ReadHeaders(rows[headerRowIndex]);
        var table = ReadTable(rows, headerRowIndex, headers);

        return new ExcelSheet
        {
            FilePath = path,
            FileName = Path.GetFileName(path),
            SheetName = "CSV",
            Title = BuildTitle(rows, headerRowIndex),
            HeaderRowNumber = headerRowIndex + 1,
            Headers = headers,
            Table = table
        };
    }

    private static List<string[]> ReadRows(string path)
    {
        // Whitespace is kept here and trimmed later wherever a field is used.
        using var parser = new TextFieldParser(path, System.Text.Encoding.Default)
        {
            TextFieldType = FieldType.Delimited,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(",");
        // A quoted field such as "1,234" stays one field instead of splitting at the comma.
        parser.HasFieldsEnclosedInQuotes = true;

        var rows = new List<string[]>();
        while (!parser.EndOfData)
            rows.Add(parser.ReadFields() ?? []);
        return rows;
    }

    private static int FindHeaderRow(IReadOnlyList<string[]> rows)
    {
        // Only the first ten records are scanned; a header placed lower makes the method throw.
        var scanCount = Math.Min(rows.Count, 10);
        // The first record that passes any of the checks wins, so an earlier row is chosen over a
        // later row even when the later one has a more specific label.
        for (var rowIndex = 0; rowIndex < scanCount; rowIndex++)
        {
            var row = rows[rowIndex];
            // These checks need the whole trimmed cell to equal the label, ignoring case, so
            // "DATE" does not match "DATE OF BILL".
            if (row.Any(value => string.Equals(value.Trim(), "DATE", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "DATE / SALESMAN", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "INV DATE", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "BILL DATE", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "LIABILITIES", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "PCODE", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            // IsHeader compares normalized text, so "P.NO", "p no" and "PNO" all match.
            if (row.Any(value => IsHeader(value, "P NO")))
                return rowIndex;
            if (row.Any(value => IsHeader(value, "PRODUCT / HQtr")))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "PRODUCT NAME", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "COMPANY / PRODUCT NAME", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "SALESMAN NAME", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "HQtr NAME", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "OVERALL COMPANY SALESMAN DETAILS", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "OVERALL / COMPANY / SALESMAN DETAILS", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            // "COMPANY" alone is not enough; the same row must also hold "PUR AMT".
            if (row.Any(value => string.Equals(value.Trim(), "COMPANY", StringComparison.OrdinalIgnoreCase)) &&
                row.Any(value => string.Equals(value.Trim(), "PUR AMT", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "COMPANY NAME", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            if (row.Any(value => string.Equals(value.Trim(), "PARTY NAME", StringComparison.OrdinalIgnoreCase)))
                return rowIndex;
            // The heuristic is tried on each record only after every label check has failed for
            // it.
            if (LooksLikeAnalyticsHeaderRow(rows[rowIndex]))
                return rowIndex;
        }

        throw new InvalidOperationException("Could not find a supported report header row.");
    }

    /// <summary>
    /// Needs at least two non-blank normalized cells, with one matching a dimension marker and one
    /// matching a metric marker. For example, "HQtr Name" and "Net Sale" become "HQTRNAME" and
    /// "NETSALE", which contain "HQTR" and "SALE", so the row qualifies.
    /// </summary>
    private static bool LooksLikeAnalyticsHeaderRow(IReadOnlyList<string> row)
    {
        var headers = row
            .Select(NormalizeHeader)
            .Where(header => !string.IsNullOrWhiteSpace(header))
            .ToList();

        if (headers.Count < 2)
            return false;

        var dimensionMarkers = new[]
        {
            "HQTR", "HEADQTR", "HEADQUARTER", "TERRITORY", "AREA", "STATE", "PRODUCT",
            "PRODUCTHQTR", "PARTICULARS", "PARTICULAR", "PARTY", "COMPANY", "ASM", "RSM",
            "MSR", "DSM", "SALESMAN", "ENTITY", "MONTH", "NAME"
        };
        var metricMarkers = new[]
        {
            "BUDGET", "PLAN", "TARGET", "TGT", "SALE", "SALES", "NETSALE", "PRIMARY",
            "SECONDARY", "SEC", "COLLECTION", "COLL", "EXPENSE", "PROFIT", "AMOUNT",
            "AMT", "VALUE", "GROSS", "COST", "MARGIN", "ACHIEVEMENT", "ACH", "QTY",
            "SHARE", "PERCENT", "RATIO", "SAMPLE", "BILL", "CREDIT", "TOTAL"
        };

        return headers.Any(header => ContainsAny(header, dimensionMarkers)) &&
               headers.Any(header => ContainsAny(header, metricMarkers));
    }

    /// <summary>
    /// Matching works both ways: a header that contains a marker matches, and so does a header that
    /// is part of a marker, so "SAL" matches "SALE".
    /// </summary>
    private static bool ContainsAny(string value, IEnumerable<string> markers)
        => markers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
                                 marker.Contains(value, StringComparison.OrdinalIgnoreCase));

    private static bool IsHeader(string value, string expected)
        => string.Equals(NormalizeHeader(value), NormalizeHeader(expected), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only letters and digits, upper-cased; "Net Sale (Rs.)" becomes "NETSALERS".
    /// </summary>
    private static string NormalizeHeader(string value)
        => new(value.Trim().Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Each record above the header has its trimmed cells joined with single spaces, and non-blank
    /// records are then joined the same way. Empty cells inside a record still leave runs of
    /// spaces, as in "ABC", "", "DEF" giving "ABC  DEF". A header on the first record gives an
    /// empty title.
    /// </summary>
    private static string BuildTitle(IReadOnlyList<string[]> rows, int headerRowIndex)
    {
        var titleParts = new List<string>();
        for (var rowIndex = 0; rowIndex < headerRowIndex; rowIndex++)
        {
            var rowText = string.Join(" ", rows[rowIndex].Select(value => value.Trim())).Trim();
            if (!string.IsNullOrWhiteSpace(rowText))
                titleParts.Add(rowText);
        }

        return string.Join(" ", titleParts);
    }

    /// <summary>
    /// The header record's field count sets the table width; a blank cell at position 3 is named
    /// "Column 3".
    /// </summary>
    private static IReadOnlyList<string> ReadHeaders(IReadOnlyList<string> headerRow)
    {
        var headers = new List<string>();
        for (var columnIndex = 0; columnIndex < headerRow.Count; columnIndex++)
        {
            var value = headerRow[columnIndex].Trim();
            headers.Add(string.IsNullOrWhiteSpace(value) ? $"Column {columnIndex + 1}" : value);
        }

        return headers;
    }

    /// <summary>
    /// Data starts on the record after the header. Fields beyond the header count are dropped, and
    /// a record that has nothing but blanks is skipped, so table row positions do not line up with
    /// file records.
    /// </summary>
    private static DataTable ReadTable(
        IReadOnlyList<string[]> rows,
        int headerRowIndex,
        IReadOnlyList<string> headers)
    {
        var table = new DataTable();
        foreach (var header in headers)
            table.Columns.Add(MakeUniqueColumnName(table, header));

        for (var rowIndex = headerRowIndex + 1; rowIndex < rows.Count; rowIndex++)
        {
            var sourceRow = rows[rowIndex];
            var values = new object[headers.Count];
            var hasContent = false;
            for (var columnIndex = 0; columnIndex < headers.Count; columnIndex++)
            {
                // A record shorter than the header is padded with empty values.
                var rawValue = columnIndex < sourceRow.Length ? sourceRow[columnIndex].Trim() : string.Empty;
                values[columnIndex] = ParseValue(rawValue);
                if (!string.IsNullOrWhiteSpace(rawValue))
                    hasContent = true;
            }

            if (hasContent)
                table.Rows.Add(values);
        }

        return table;
    }

    /// <summary>
    /// Returns string.Empty for blank input, otherwise a double, a DateTime or the trimmed text, in
    /// that order of preference.
    /// </summary>
    internal static object ParseValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Numbers are tried before dates because the date parser also takes "12.8" or "2,200";
        // a value like "01/02/2024" is no number, so it still becomes a date below. The current
        // culture is tried first without group separators, so a "1234.50" under a culture that
        // uses a comma for decimals and a dot for groups is not read as 123450: the invariant
        // culture reads it, and the current culture's own grouping, e.g. "1.234,50", comes last.
        if (double.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var number) ||
            double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out number) ||
            double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out number))
        {
            return number;
        }

        // Which day and month a date means depends on the current culture.
        if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date))
            return date;

        return value;
    }

    /// <summary>
    /// Repeated headers get a numeric suffix: "Sale", "Sale", "Sale" become "Sale", "Sale 2", "Sale
    /// 3". The loop keeps counting if a suffixed name is already taken.
    /// </summary>
    private static string MakeUniqueColumnName(DataTable table, string baseName)
    {
        var candidate = baseName;
        var suffix = 2;
        while (table.Columns.Contains(candidate))
        {
            candidate = $"{baseName} {suffix}";
            suffix++;
        }

        return candidate;
    }
}
