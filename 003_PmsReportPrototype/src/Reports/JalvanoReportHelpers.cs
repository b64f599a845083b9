/*
 * Helpers that turn loosely formatted cells of DataRow objects into numbers, text and dates, then
 * aggregate and format the results for reports. Every numeric read goes through TryReadNumber,
 * which takes typed numeric values directly and otherwise strips currency marks, separators and
 * placeholder text before parsing. Column indexes outside the table give 0 or empty text instead
 * of throwing. Results can be summed per date, summarized by median and standard deviation, and
 * shown as Indian-grouped rupee amounts or one-decimal percentages; the methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace PmsReportPrototype.Reports;

internal static class JalvanoReportHelpers
{
    /// <summary>
    /// Keeps only letters and digits, uppercased, so "Room No." and "room no" both compare as
    /// "ROOMNO".
    /// </summary>
    public static string Normalize(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static DateTime? ParseHeaderDate(string value)
    {
        value = value.Trim();
        if (string.IsNullOrWhiteSpace(value)) return null;

        string[] formats =
        {
            "dd/MM/yy",
            "d/M/yy",
            "dd-MM-yy",
            "d-M-yy",
            "dd/MM/yyyy",
            "d/M/yyyy",
            "dd-MM-yyyy",
            "d-M-yyyy",
            "M/d/yyyy h:mm:ss tt",
            "M/d/yyyy hh:mm:ss tt",
            "yyyy-MM-dd HH:mm:ss"
        };

        // The exact day-first formats are tried before the general parse, so "03/04/24" reads as 3
        // April 2024; only the date part is returned.
        if (DateTime.TryParseExact(value, formats, CultureInfo.GetCultureInfo("en-IN"), DateTimeStyles.None, out var parsed))
            return parsed.Date;

        return DateTime.TryParse(value, CultureInfo.GetCultureInfo("en-IN"), DateTimeStyles.None, out parsed) ? parsed.Date : null;
    }

    public static decimal ReadNumber(DataRow row, int columnIndex)
    {
        // Out-of-range columns and unparsable cells both give 0, so a caller cannot tell a blank
        // cell from a real zero.
        if (columnIndex < 0 || columnIndex >= row.Table.Columns.Count) return 0m;
        return TryReadNumber(row[columnIndex], out var value) ? value : 0m;
    }

    public static bool TryReadNumber(object? value, out decimal result)
    {
        result = 0;
        if (value is null || value is DBNull) return false;

        switch (value)
        {
            case double d:
                result = Convert.ToDecimal(d);
                return true;
            case decimal dec:
                result = dec;
                return true;
            case float f:
                result = Convert.ToDecimal(f);
                return true;
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
            case short s:
                result = s;
                return true;
            case byte b:
                result = b;
                return true;
        }

        var raw = value?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Placeholder words and dash marks mean no value rather than zero.
        if (raw is "NA" or "NR" or "N/A" or "NIL" or "NULL" or "-" or "–" or "—") return false;

        var isNegativeByBrackets = false;
        // Accounting-style brackets mark a negative, so "(1,200)" reads as -1200.
        if (raw.StartsWith("(") && raw.EndsWith(")"))
        {
            isNegativeByBrackets = true;
            raw = raw[1..^1].Trim();
        }

        // Only the sign is dropped, so "12.5%" reads as 12.5, not 0.125.
        if (raw.EndsWith("%", StringComparison.Ordinal)) raw = raw[..^1];

        var normalized = NormalizeNumericText(raw);
        if (string.IsNullOrWhiteSpace(normalized) || normalized is "-" or "+" or ".") return false;

        // Invariant culture is tried first, and the current culture only if that fails.
        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out result) ||
            decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out result))
        {
            if (isNegativeByBrackets) result = -Math.Abs(result);
            return true;
        }

        return false;
    }

    public static bool IsNumericValue(object? value, out decimal parsedValue) =>
        TryReadNumber(value, out parsedValue);

    private static string NormalizeNumericText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";

        // Removes currency marks and thousands separators before filtering, so "Rs 1,250.50"
        // becomes "1250.50".
        value = value
            .Replace("Rs", "", StringComparison.InvariantCultureIgnoreCase)
            .Replace("₹", "")
            .Replace(",", "")
            .Replace("\u00A0", "")
            .Replace(" ", "");

        var clean = new System.Text.StringBuilder(value.Length);
        var hasDecimal = false;
        // Any other character is silently dropped and only the first dot is kept, so "1.2.3"
        // becomes "1.23".
        foreach (var ch in value)
        {
            if (char.IsDigit(ch) || ch is '-' or '+')
            {
                clean.Append(ch);
                continue;
            }

            if (ch is '.' && !hasDecimal)
            {
                hasDecimal = true;
                clean.Append('.');
            }
        }

        var text = clean.ToString();
        if (text is "-" or "+")
            return "";

        return text;
    }

    public static string ReadText(DataRow row, int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= row.Table.Columns.Count) return "";
        return row[columnIndex]?.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// Flattens the per-row date maps and adds up every value that shares a date, ordering the
    /// groups by date as the dictionary is built.
    /// </summary>
    public static Dictionary<DateTime, decimal> SumByDate(IEnumerable<IReadOnlyDictionary<DateTime, decimal>> rows) =>
        rows
            .SelectMany(row => row)
            .GroupBy(item => item.Key)
            .OrderBy(group => group.Key)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Value));

    /// <summary>
    /// Expects values already sorted; for [1, 3, 5, 7] the midpoint is 2, giving (3 + 5) / 2 = 4.
    /// </summary>
    public static decimal Median(IReadOnlyList<decimal> orderedValues)
    {
        if (orderedValues.Count == 0) return 0;
        var midpoint = orderedValues.Count / 2;
        return orderedValues.Count % 2 == 1
            ? orderedValues[midpoint]
            : (orderedValues[midpoint - 1] + orderedValues[midpoint]) / 2m;
    }

    public static decimal StandardDeviation(IReadOnlyList<decimal> values)
    {
        // Divides by the count, not count minus one; for [2, 4] the mean is 3, squared deviations
        // sum to 2, 2 / 2 = 1, so the result is 1.
        if (values.Count <= 1) return 0;
        var average = values.Average();
        return (decimal)Math.Sqrt((double)(values.Sum(value => (value - average) * (value - average)) / values.Count));
    }

    public static DataTable CreateTable(params string[] columns)
    {
        var table = new DataTable();
        foreach (var column in columns) table.Columns.Add(column);
        return table;
    }

    public static string Inr(decimal value)
    {
        var sign = value < 0 ? "-" : "";
        value = Math.Abs(value);
        // decimal.Round without a mode rounds halves to even, so 2.5 becomes 2.
        var whole = decimal.Round(value, 0);
        var text = whole.ToString("0", CultureInfo.InvariantCulture);
        // Indian grouping keeps the last three digits together and then pairs: 1234568 splits into
        // "568", then "34" and "12", giving "Rs 12,34,568".
        if (text.Length > 3)
        {
            var last3 = text[^3..];
            var rest = text[..^3];
            var groups = new List<string>();
            while (rest.Length > 2)
            {
                groups.Insert(0, rest[^2..]);
                rest = rest[..^2];
            }
            if (rest.Length > 0) groups.Insert(0, rest);
            text = string.Join(",", groups) + "," + last3;
        }

        return sign + "Rs " + text;
    }

    /// <summary>
    /// A zero denominator gives "0.0%"; otherwise 1 of 3 gives "33.3%".
    /// </summary>
    public static string Percent(decimal numerator, decimal denominator) =>
        denominator == 0 ? "0.0%" : $"{(numerator / denominator) * 100:0.0}%";
}
