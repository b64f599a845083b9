/*
 * Keeps the program's settings in one SQLite file: free text by area and key, checklist results,
 * section templates, and per-copy display settings with their ordered rows. Every public call
 * opens its own connection, and each opening creates any missing table, so the calls need no setup
 * and can come in any order. Multi-row writes run in one transaction; single writes do not. Sets
 * are stored as newline-joined text in the settings area, and reads fall back to defaults when
 * nothing is stored.
 */
using Microsoft.Data.Sqlite;
using PmsCustomTopmostDisplay.Memory.Floting;
using PmsCustomTopmostDisplay.Production;

namespace PmsCustomTopmostDisplay.Memory;

/// <summary>
/// The program's memory: one SQLite file beside the executable, shared by both copies and by every
/// start, so what one run writes is there for the next.
/// </summary>
internal sealed class FlotingMemoryStore
{
    /// <summary>
    /// Area and keys of rows in memory_text; both stored sets share SettingsArea.
    /// </summary>
    private const string SettingsArea = "settings";
    private const string EnabledSaleMetricsKey = "enabled_sale_report_metrics";
    private const string DisabledDisplayLabelsKey = "disabled_display_labels";
    private const string OpenStateArea = "floting_display_open";

    private readonly string _connectionString = new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(AppContext.BaseDirectory, "FlotingMemory.db")
    }.ToString();

    public string? ReadText(string area, string key)
    {
        // When no row exists this returns null, which the set readers and the open state treat as
        // not stored.
        return ReadRows("SELECT value FROM memory_text WHERE area = $area AND key = $key",
                reader => reader.GetString(0), ("$area", area), ("$key", key))
            .FirstOrDefault();
    }

    public void WriteText(string area, string key, string? value)
    {
        // Replaces any row with the same area and key. A null value is stored as an empty string,
        // so it reads back as empty and not as null.
        Execute("INSERT OR REPLACE INTO memory_text (area, key, value, updated_at) VALUES ($area, $key, $value, $time)",
            ("$area", area), ("$key", key), ("$value", value ?? ""), ("$time", Now()));
    }

    /// <summary>
    /// Each item keeps only its latest result, with the time it was checked.
    /// </summary>
    public void WriteChecklistItem(string area, string itemKey, string status, string? value, string description)
    {
        // Follows the same replace rule, keyed by area and item key.
        Execute("INSERT OR REPLACE INTO checklist (area, item_key, status, value, description, checked_at) " +
                "VALUES ($area, $item, $status, $value, $description, $time)",
            ("$area", area), ("$item", itemKey), ("$status", status), ("$value", value ?? ""),
            ("$description", description), ("$time", Now()));
    }

    public HashSet<string> ReadEnabledSaleReportMetrics()
    {
        // Only a missing row gives the catalog defaults; a stored empty list reads back as an
        // empty set and enables no metric.
        return ReadSet(EnabledSaleMetricsKey) ?? SaleReportMetricCatalog.DefaultEnabledKeys();
    }

    public void WriteEnabledSaleReportMetrics(IEnumerable<string> keys) => WriteSet(EnabledSaleMetricsKey, keys);

    public HashSet<string> ReadDisabledDisplayLabels()
    {
        // When nothing is stored, no label is hidden.
        return ReadSet(DisabledDisplayLabelsKey) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public void WriteDisabledDisplayLabels(IEnumerable<string> labels) => WriteSet(DisabledDisplayLabelsKey, labels);

    public IReadOnlyList<FlotingSectionTemplate> ReadSectionTemplates()
    {
        // The enabled column is an integer read back as a bool, and the rows come sorted by
        // display_order.
        var templates = ReadRows(
            "SELECT section_key, title, display_order, enabled, label_prefixes FROM section_template ORDER BY display_order",
            reader => new FlotingSectionTemplate(reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                reader.GetInt64(3) != 0, reader.GetString(4)));
        // An empty table gives the defaults, so writing an empty template list brings the defaults
        // back on the next read.
        return templates.Count == 0 ? FlotingSectionTemplate.Defaults : templates;
    }

    public void WriteSectionTemplates(IEnumerable<FlotingSectionTemplate> templates)
    {
        InTransaction(connection =>
        {
            // The old templates are deleted and the new ones inserted in one transaction, so a
            // reader sees either the whole old set or the whole new one. A repeated SectionKey
            // keeps its last template.
            Execute(connection, "DELETE FROM section_template");
            foreach (var template in templates)
            {
                Execute(connection,
                    "INSERT OR REPLACE INTO section_template (section_key, title, display_order, enabled, label_prefixes) " +
                    "VALUES ($key, $title, $order, $enabled, $prefixes)",
                    ("$key", template.SectionKey), ("$title", template.Title), ("$order", template.DisplayOrder),
                    ("$enabled", template.Enabled ? 1 : 0), ("$prefixes", template.LabelPrefixes));
            }
        });
    }

    /// <summary>
    /// False until stored, so copy B does not start by itself on a machine that never opened it.
    /// </summary>
    public bool ReadFlotingDisplayOpenState(string copyKey) => ReadText(OpenStateArea, copyKey) == "1";

    /// <summary>
    /// Stored as "1" or "0"; only "1" reads as open.
    /// </summary>
    public void WriteFlotingDisplayOpenState(string copyKey, bool open) => WriteText(OpenStateArea, copyKey, open ? "1" : "0");

    /// <summary>
    /// Null until the panel has stored this copy once.
    /// </summary>
    public FlotingDisplaySettings? ReadFlotingDisplaySettings(string copyKey)
    {
        // The values query runs only when the settings row exists. A copy with a settings row but
        // no values gives an empty Values list, which ApplyRequest treats as nothing stored.
        var settings = ReadRows("SELECT title, top_most FROM display_settings WHERE copy_key = $copy",
            reader => new FlotingDisplaySettings(reader.GetString(0), reader.GetInt64(1) != 0, Array.Empty<FlotingDisplaySettingValue>()),
            ("$copy", copyKey)).FirstOrDefault();
        return settings is null
            ? null
            : settings with
            {
                Values = ReadRows("SELECT value_order, label, value FROM display_value WHERE copy_key = $copy ORDER BY value_order",
                    reader => new FlotingDisplaySettingValue(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)),
                    ("$copy", copyKey))
            };
    }

    public void WriteFlotingDisplaySettings(string copyKey, string title, bool topMost, IEnumerable<CustomDisplayValue> values)
    {
        InTransaction(connection =>
        {
            // Replaces the copy's settings row and all of its value rows. Values get orders 0, 1,
            // 2 and so on in enumeration order, so three values are stored as 0, 1 and 2.
            Execute(connection, "INSERT OR REPLACE INTO display_settings (copy_key, title, top_most, updated_at) VALUES ($copy, $title, $top, $time)",
                ("$copy", copyKey), ("$title", title), ("$top", topMost ? 1 : 0), ("$time", Now()));
            Execute(connection, "DELETE FROM display_value WHERE copy_key = $copy", ("$copy", copyKey));
            var order = 0;
            foreach (var value in values)
            {
                Execute(connection, "INSERT INTO display_value (copy_key, value_order, label, value) VALUES ($copy, $order, $label, $value)",
                    ("$copy", copyKey), ("$order", order++), ("$label", value.Label), ("$value", value.Value));
            }
        });
    }

    private HashSet<string>? ReadSet(string key)
    {
        // Splits on newlines and drops empty pieces: the lines a, an empty line and B give the set
        // {a, B}, in which "b" then matches B.
        var text = ReadText(SettingsArea, key);
        return text?.Split('\n').Where(item => item.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Items are joined with newlines, the separator ReadSet splits on.
    /// </summary>
    private void WriteSet(string key, IEnumerable<string> items) => WriteText(SettingsArea, key, string.Join("\n", items));

    /// <summary>
    /// Local time written as sortable text.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// The caller owns and disposes the returned connection.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // The tables are created on first use, so a new machine needs no setup step.
        Execute(connection,
            "CREATE TABLE IF NOT EXISTS memory_text (area TEXT NOT NULL, key TEXT NOT NULL, value TEXT NOT NULL, updated_at TEXT NOT NULL, PRIMARY KEY (area, key));" +
            "CREATE TABLE IF NOT EXISTS checklist (area TEXT NOT NULL, item_key TEXT NOT NULL, status TEXT NOT NULL, value TEXT NOT NULL, description TEXT NOT NULL, checked_at TEXT NOT NULL, PRIMARY KEY (area, item_key));" +
            "CREATE TABLE IF NOT EXISTS section_template (section_key TEXT PRIMARY KEY, title TEXT NOT NULL, display_order INTEGER NOT NULL, enabled INTEGER NOT NULL, label_prefixes TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS display_settings (copy_key TEXT PRIMARY KEY, title TEXT NOT NULL, top_most INTEGER NOT NULL, updated_at TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS display_value (copy_key TEXT NOT NULL, value_order INTEGER NOT NULL, label TEXT NOT NULL, value TEXT NOT NULL, PRIMARY KEY (copy_key, value_order));");
        return connection;
    }

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        // Each one-shot write opens and closes its own connection, so separate writes do not share
        // a transaction.
        using var connection = Open();
        Execute(connection, sql, parameters);
    }

    /// <summary>
    /// Runs on a connection the caller holds, as the work inside InTransaction does.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = CreateCommand(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    private void InTransaction(Action<SqliteConnection> work)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // Commit runs only after the work returns. If the work throws, disposing the uncommitted
        // transaction rolls every statement back.
        work(connection);
        transaction.Commit();
    }

    private List<T> ReadRows<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        // Rows are copied into a list before the reader and connection are disposed, so the result
        // outlives them.
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(read(reader));
        }

        return rows;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Values are bound as named parameters and never pasted into the SQL text.
            command.Parameters.AddWithValue(name, value);
        }

        return command;
    }
}

/// <summary>
/// What the panel last showed for one copy: its title, Topmost and rows in their order.
/// </summary>
internal sealed record FlotingDisplaySettings(string Title, bool TopMost, IReadOnlyList<FlotingDisplaySettingValue> Values);

/// <summary>
/// Order comes from value_order, and ApplyRequest sorts rows by it.
/// </summary>
internal sealed record FlotingDisplaySettingValue(int Order, string Label, string Value);
