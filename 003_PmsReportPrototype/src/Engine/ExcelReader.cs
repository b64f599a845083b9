/*
 * Reads the first worksheet of a workbook with ClosedXML into an ExcelSheet, using the same header
 * labels and dimension-plus-metric heuristic as the CSV reader. FindHeaderRow returns a one-based
 * worksheet row number, and that number drives the title, header and data reads that follow.
 * Values are pulled out of the cells into the DataTable before the workbook is disposed when Read
 * returns.
 */
using ClosedXML.Excel;
using System.Data;

namespace PmsReportPrototype.Engine;

public sealed class ExcelReader
{
    public ExcelSheet Read(string path)
    {
        using var workbook = new XLWorkbook(path);
        var worksheet = workbook.Worksheets.First();
        // RangeUsed is null for a sheet with no used cells, which is reported as an empty file.
        var headerRowNumber = FindHeaderRow(worksheet.RangeUsed() ?? throw new InvalidOperationException("The Excel file is empty."));
        var title = BuildTitle(worksheet, headerRowNumber);
        var headers = ReadHeaders(worksheet, headerRowNumber);
        var table = ReadTable(worksheet, headerRowNumber, headers);

        return new ExcelSheet
        {
            FilePath = path,
            FileName = Path.GetFileName(path),
            SheetName = worksheet.Name,
            Title = title,
            HeaderRowNumber = headerRowNumber,
            Headers = headers,
            Table = table
        };
    }

    private static int FindHeaderRow(IXLRange usedRange)
    {
        // The ten rows counted are rows of the used range, so a used range starting at row 5 is
        // scanned over worksheet rows 5 to 14. The returned number is the worksheet row, not a
        // position within the range.
        foreach (var row in usedRange.Rows().Take(10))
        {
            // Only cells inside the used range's columns are compared; empty cells give empty
            // strings.
            var cells = row.Cells().Select(c => c.GetString().Trim()).ToList();
            if (cells.Any(c => string.Equals(c, "DATE", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "DATE / SALESMAN", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "INV DATE", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "BILL DATE", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "LIABILITIES", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "PCODE", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => IsHeader(c, "P NO"))) return row.RowNumber();
            if (cells.Any(c => IsHeader(c, "PRODUCT / HQtr"))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "PRODUCT NAME", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "COMPANY / PRODUCT NAME", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "SALESMAN NAME", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "HQtr NAME", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "OVERALL / COMPANY / SALESMAN DETAILS", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "COMPANY", StringComparison.OrdinalIgnoreCase)) &&
                cells.Any(h => string.Equals(h, "PUR AMT", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "COMPANY NAME", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (cells.Any(c => string.Equals(c, "PARTY NAME", StringComparison.OrdinalIgnoreCase))) return row.RowNumber();
            if (LooksLikeAnalyticsHeaderRow(cells)) return row.RowNumber();
        }

        throw new InvalidOperationException("Could not find a supported report header row.");
    }

    /// <summary>
    /// Same rule as the CSV reader: at least two non-blank normalized cells, one holding a
    /// dimension marker and one holding a metric marker.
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
    /// Containment is tested both ways, so a short header like "AMT" matches and so does "SAL"
    /// inside "SALE".
    /// </summary>
    private static bool ContainsAny(string value, IEnumerable<string> markers)
        => markers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
                                 marker.Contains(value, StringComparison.OrdinalIgnoreCase));

    private static bool IsHeader(string value, string expected)
        => string.Equals(NormalizeHeader(value), NormalizeHeader(expected), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeHeader(string value)
        => new(value.Trim().Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Rows 1 up to the header are read, including rows above the used range. CellsUsed skips empty
    /// cells, so unlike the CSV title no runs of spaces appear between values.
    /// </summary>
    private static string BuildTitle(IXLWorksheet worksheet, int headerRowNumber)
    {
        var titleParts = new List<string>();
        for (var rowNumber = 1; rowNumber < headerRowNumber; rowNumber++)
        {
            var rowText = string.Join(" ", worksheet.Row(rowNumber).CellsUsed().Select(c => c.GetString().Trim())).Trim();
            if (!string.IsNullOrWhiteSpace(rowText))
                titleParts.Add(rowText);
        }

        return string.Join(" ", titleParts);
    }

    /// <summary>
    /// Columns run from 1 to the last used column of the sheet, whatever column the header row
    /// starts at. A blank header is named after its worksheet column number, for example "Column
    /// 4".
    /// </summary>
    private static IReadOnlyList<string> ReadHeaders(IXLWorksheet worksheet, int headerRowNumber)
    {
        var lastColumn = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        var headers = new List<string>();
        for (var columnNumber = 1; columnNumber <= lastColumn; columnNumber++)
        {
            var value = worksheet.Cell(headerRowNumber, columnNumber).GetString().Trim();
            headers.Add(string.IsNullOrWhiteSpace(value) ? $"Column {columnNumber}" : value);
        }

        return headers;
    }

    private static DataTable ReadTable(IXLWorksheet worksheet, int headerRowNumber, IReadOnlyList<string> headers)
    {
        var table = new DataTable();
        foreach (var header in headers)
            table.Columns.Add(MakeUniqueColumnName(table, header));

        // With no used rows, the header row number is used as the last row, so the loop does not
        // run.
        var lastRow = worksheet.LastRowUsed()?.RowNumber() ?? headerRowNumber;
        for (var rowNumber = headerRowNumber + 1; rowNumber <= lastRow; rowNumber++)
        {
            var values = new object?[headers.Count];
            var hasContent = false;
            for (var columnNumber = 1; columnNumber <= headers.Count; columnNumber++)
            {
                var cell = worksheet.Cell(rowNumber, columnNumber);
                // The cell's text is the default; date and number cells are replaced by a DateTime
                // or a double, and all other types stay as text.
                object? value = cell.Value.ToString();
                if (cell.DataType == XLDataType.DateTime)
                    value = cell.GetDateTime();
                else if (cell.DataType == XLDataType.Number)
                    value = cell.GetDouble();

                if (!string.IsNullOrWhiteSpace(value?.ToString()))
                    hasContent = true;
                values[columnNumber - 1] = value ?? "";
            }

            // Rows whose cells are all blank are skipped, so table rows do not match worksheet row
            // numbers.
            if (hasContent)
                table.Rows.Add(values);
        }

        return table;
    }

    /// <summary>
    /// A repeated header gets a suffix starting at 2, e.g. "Qty" then "Qty 2".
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
