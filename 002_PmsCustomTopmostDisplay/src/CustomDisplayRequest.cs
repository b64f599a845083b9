/*
 * Turns a command-line argument list into one immutable display request: window placement, timing,
 * topmost and close flags, data lookup keys, an owner window handle, sale fields and labelled
 * values. Parse walks the tokens once from left to right, and its private helpers consume each
 * flag's following token and split label=value text. Unrecognised tokens without '=' are ignored,
 * and a later repeat of a single-valued flag overwrites the earlier one. After the loop, Parse
 * fills defaults that depend on what was or wasn't supplied.
 */
namespace PmsCustomTopmostDisplay;

/// <summary>
/// HasExplicitDisplayData is true only when a title, a --value or a bare label=value token was
/// given; lookup keys such as database, party or invoice don't set it. OwnerWindowHandle is 0 when
/// no handle was parsed.
/// </summary>
internal sealed record CustomDisplayRequest(
    string CopyKey,
    string Title,
    IReadOnlyList<CustomDisplayValue> Values,
    int? Left,
    int? Top,
    int? Width,
    int? Height,
    int StartupDelayMs,
    int? AutoCloseSeconds,
    bool TopMost,
    bool CloseRequested,
    bool HasExplicitDisplayData,
    string? DatabasePath,
    string? DatabaseDirectory,
    string? PartyId,
    string? ProductId,
    string? InvoiceNo,
    long OwnerWindowHandle,
    string EventName,
    string ReportView,
    IReadOnlyDictionary<string, string> SaleFields)
{
    /// <summary>
    /// Each recognised flag is tested together with its reader, and the reader moves i past the
    /// flag's argument. For a numeric flag whose argument fails to parse, the argument token is
    /// still consumed, so the flag has no effect and the token is lost. For example, "--left abc
    /// x=1" yields no left value, and x=1 still becomes a value; "--left x=1" drops x=1.
    /// </summary>
    public static CustomDisplayRequest Parse(IReadOnlyList<string> args)
    {
        var copyKey = "default";
        var title = "PMS Custom Values";
        var values = new List<CustomDisplayValue>();
        int? left = null;
        int? top = null;
        int? width = null;
        int? height = null;
        var startupDelayMs = 1200;
        int? autoCloseSeconds = null;
        var topMost = true;
        var closeRequested = false;
        var hasExplicitData = false;
        string? databasePath = null;
        string? databaseDirectory = null;
        string? partyId = null;
        string? productId = null;
        string? invoiceNo = null;
        long ownerWindowHandle = 0;
        var eventName = "";
        var reportView = "";
        // Sale field names are matched without regard to case, so "Total" and "total" share one
        // slot and the last one parsed wins.
        var saleFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if ((arg.Equals("--copy", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--instance", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out var value))
            {
                // A value with no letters, digits, '-' or '_' normalises back to "default".
                copyKey = NormalizeCopyKey(value);
                continue;
            }

            if (arg.Equals("--title", StringComparison.OrdinalIgnoreCase) &&
                TryReadValue(args, ref i, out value))
            {
                title = value;
                hasExplicitData = true;
                continue;
            }

            if ((arg.Equals("--database", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--db", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out value))
            {
                databasePath = value;
                continue;
            }

            if ((arg.Equals("--database-dir", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--db-dir", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out value))
            {
                databaseDirectory = value;
                continue;
            }

            if ((arg.Equals("--party-id", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--party", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out value))
            {
                partyId = value;
                continue;
            }

            if ((arg.Equals("--product-id", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--product", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out value))
            {
                productId = value;
                continue;
            }

            if ((arg.Equals("--invoice-no", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--invoice", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out value))
            {
                invoiceNo = value;
                continue;
            }

            if ((arg.Equals("--owner-hwnd", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--owner-window", StringComparison.OrdinalIgnoreCase)) &&
                TryReadLong(args, ref i, out var handle))
            {
                ownerWindowHandle = handle;
                continue;
            }

            if ((arg.Equals("--report-view", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--view", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out value))
            {
                reportView = value;
                continue;
            }

            if ((arg.Equals("--event", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("--command", StringComparison.OrdinalIgnoreCase)) &&
                TryReadValue(args, ref i, out value))
            {
                eventName = value;
                continue;
            }

            if (arg.Equals("--sale-field", StringComparison.OrdinalIgnoreCase) &&
                TryReadValue(args, ref i, out value))
            {
                var field = ParseField(value);
                saleFields[field.Key] = field.Value;
                continue;
            }

            if (arg.Equals("--value", StringComparison.OrdinalIgnoreCase) &&
                TryReadValue(args, ref i, out value))
            {
                values.Add(ParseValue(value));
                hasExplicitData = true;
                continue;
            }

            if (arg.Equals("--left", StringComparison.OrdinalIgnoreCase) &&
                TryReadInt(args, ref i, out var parsed))
            {
                left = parsed;
                continue;
            }

            if (arg.Equals("--top", StringComparison.OrdinalIgnoreCase) &&
                TryReadInt(args, ref i, out parsed))
            {
                top = parsed;
                continue;
            }

            if (arg.Equals("--width", StringComparison.OrdinalIgnoreCase) &&
                TryReadInt(args, ref i, out parsed))
            {
                width = parsed;
                continue;
            }

            if (arg.Equals("--height", StringComparison.OrdinalIgnoreCase) &&
                TryReadInt(args, ref i, out parsed))
            {
                height = parsed;
                continue;
            }

            if (arg.Equals("--startup-delay", StringComparison.OrdinalIgnoreCase) &&
                TryReadInt(args, ref i, out parsed))
            {
                // Negative delays are clamped to 0, but --auto-close takes any integer, including
                // zero or negatives.
                startupDelayMs = Math.Max(0, parsed);
                continue;
            }

            if (arg.Equals("--auto-close", StringComparison.OrdinalIgnoreCase) &&
                TryReadInt(args, ref i, out parsed))
            {
                autoCloseSeconds = parsed;
                continue;
            }

            if (arg.Equals("--not-topmost", StringComparison.OrdinalIgnoreCase))
            {
                topMost = false;
                continue;
            }

            if (arg.Equals("--close", StringComparison.OrdinalIgnoreCase))
            {
                closeRequested = true;
                continue;
            }

            // Tokens that match no flag but contain '=' become display values, so "Qty=3" and
            // "--value Qty=3" behave the same. Such a token also counts as explicit data.
            if (arg.Contains('='))
            {
                values.Add(ParseValue(arg));
                hasExplicitData = true;
            }
        }

        // The two placeholder rows are added only when nothing was supplied, and they leave
        // hasExplicitData false. Callers can still tell that these rows are defaults.
        if (values.Count == 0)
        {
            values.Add(new CustomDisplayValue("Status", "Ready"));
            values.Add(new CustomDisplayValue("Mode", "Topmost"));
        }

        // Only copy key B gets a view by default, and an explicit --report-view or --view always
        // takes precedence. The comparison runs on the normalised key, so "--copy b" also matches.
        if (string.IsNullOrWhiteSpace(reportView) && copyKey.Equals("B", StringComparison.OrdinalIgnoreCase))
        {
            reportView = "sale-history";
        }

        return new CustomDisplayRequest(
            copyKey,
            title,
            values,
            left,
            top,
            width,
            height,
            startupDelayMs,
            autoCloseSeconds,
            topMost,
            closeRequested,
            hasExplicitData,
            databasePath,
            databaseDirectory,
            partyId,
            productId,
            invoiceNo,
            ownerWindowHandle,
            eventName,
            reportView,
            saleFields);
    }

    /// <summary>
    /// Trims and returns the token after index and advances index onto it. At the end of the list
    /// it returns false with an empty string and leaves index unchanged, so a trailing flag with no
    /// argument is skipped.
    /// </summary>
    private static bool TryReadValue(IReadOnlyList<string> args, ref int index, out string value)
    {
        value = "";
        if (index + 1 >= args.Count)
        {
            return false;
        }

        value = args[++index].Trim();
        return true;
    }

    /// <summary>
    /// Parsing uses the current culture's int.TryParse. On failure value is 0, but index has
    /// already moved past the token.
    /// </summary>
    private static bool TryReadInt(IReadOnlyList<string> args, ref int index, out int value)
    {
        value = 0;
        return TryReadValue(args, ref index, out var text) &&
               int.TryParse(text, out value);
    }

    /// <summary>
    /// Behaves like TryReadInt, but with a 64-bit range for window handles.
    /// </summary>
    private static bool TryReadLong(IReadOnlyList<string> args, ref int index, out long value)
    {
        value = 0;
        return TryReadValue(args, ref index, out var text) &&
               long.TryParse(text, out value);
    }

    /// <summary>
    /// Splits at the first '=', so any later '=' signs stay in the value. For example, "Total = a=b
    /// " gives label "Total" and value "a=b". With no '=' or a leading '=', the whole trimmed text
    /// becomes the value under label "Value", so "=5" shows "=5". A label that trims to empty, as
    /// in "  =5", also becomes "Value", with value "5".
    /// </summary>
    private static CustomDisplayValue ParseValue(string text)
    {
        var separator = text.IndexOf('=');
        if (separator <= 0)
        {
            return new CustomDisplayValue("Value", text.Trim());
        }

        var label = text[..separator].Trim();
        var value = text[(separator + 1)..].Trim();
        return new CustomDisplayValue(label.Length == 0 ? "Value" : label, value);
    }

    /// <summary>
    /// Splits the same way as ParseValue, but the fallback key is lowercase "value". A
    /// whitespace-only key such as " =x" is kept as an empty string rather than replaced.
    /// </summary>
    private static KeyValuePair<string, string> ParseField(string text)
    {
        var separator = text.IndexOf('=');
        if (separator <= 0)
        {
            return new KeyValuePair<string, string>("value", text.Trim());
        }

        return new KeyValuePair<string, string>(
            text[..separator].Trim(),
            text[(separator + 1)..].Trim());
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_' after trimming, so " a b/1 " becomes "ab1". An empty
    /// result falls back to "default".
    /// </summary>
    private static string NormalizeCopyKey(string value)
    {
        var key = new string(value.Trim().Where(character =>
            char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        return key.Length == 0 ? "default" : key;
    }
}

/// <summary>
/// One labelled row of the display, with the label and value already trimmed by ParseValue.
/// </summary>
internal sealed record CustomDisplayValue(string Label, string Value);
