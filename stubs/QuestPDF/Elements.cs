// Part of the replacement for the QuestPDF package (not served here): the fluent element calls that
// PdfReportService makes, each turned into MigraDocCore paragraphs, tables and images.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

internal sealed record Container(DocumentElements Target, float Width, TextStyle Style) : IContainer
{
    public float Top { get; init; }
    public float Bottom { get; init; }
    public float Left { get; init; }
    public float Right { get; init; }
    public ParagraphAlignment? Alignment { get; init; }
    public Cell? Cell { get; init; }

    /// <summary>
    /// The width left for content inside the left and right padding.
    /// </summary>
    public float InnerWidth => Math.Max(1, Width - Left - Right);

    public Paragraph AddParagraph()
    {
        var paragraph = Target.AddParagraph();
        paragraph.Format.LeftIndent = Unit.FromPoint(Left);
        paragraph.Format.RightIndent = Unit.FromPoint(Right);
        paragraph.Format.SpaceBefore = Unit.FromPoint(Top);
        paragraph.Format.SpaceAfter = Unit.FromPoint(Bottom);
        if (Alignment is not null)
        {
            paragraph.Format.Alignment = Alignment.Value;
        }

        return paragraph;
    }

    /// <summary>
    /// Vertical padding around content that is not a single paragraph: an empty line of that height.
    /// </summary>
    public static void AddSpace(DocumentElements target, float height)
    {
        if (height <= 0)
        {
            return;
        }

        var paragraph = target.AddParagraph();
        paragraph.Format.Font.Size = Unit.FromPoint(1);
        paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
        paragraph.Format.LineSpacing = Unit.FromPoint(height);
    }

    public static Color ParseColor(string hex)
    {
        var value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return new Color((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    public static void ApplyStyle(FormattedText text, TextStyle style)
    {
        if (style.Size is not null) text.Size = Unit.FromPoint(style.Size.Value);
        if (style.Family is not null) text.FontName = style.Family;
        if (style.Color is not null) text.Color = ParseColor(style.Color);
        if (style.Bold is not null) text.Bold = style.Bold.Value;
    }
}

public static class ElementExtensions
{
    public static IContainer Padding(this IContainer container, float value)
        => Of(container) with { Top = Of(container).Top + value, Bottom = Of(container).Bottom + value, Left = Of(container).Left + value, Right = Of(container).Right + value };

    public static IContainer PaddingTop(this IContainer container, float value) => Of(container) with { Top = Of(container).Top + value };

    public static IContainer PaddingVertical(this IContainer container, float value)
        => Of(container) with { Top = Of(container).Top + value, Bottom = Of(container).Bottom + value };

    public static IContainer AlignLeft(this IContainer container) => Of(container) with { Alignment = ParagraphAlignment.Left };

    public static IContainer AlignRight(this IContainer container) => Of(container) with { Alignment = ParagraphAlignment.Right };

    public static IContainer Background(this IContainer container, string color)
    {
        if (Of(container).Cell is { } cell) cell.Shading.Color = Container.ParseColor(color);
        return container;
    }

    public static IContainer Border(this IContainer container, float width)
    {
        if (Of(container).Cell is { } cell) cell.Borders.Width = Unit.FromPoint(width);
        return container;
    }

    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (Of(container).Cell is { } cell) cell.Borders.Color = Container.ParseColor(color);
        return container;
    }

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style)
        => Of(container) with { Style = style(TextStyle.Default).Over(Of(container).Style) };

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var parent = Of(container);
        Container.AddSpace(parent.Target, parent.Top);
        handler(new ColumnDescriptor(parent with { Top = 0, Bottom = 0 }));
        Container.AddSpace(parent.Target, parent.Bottom);
    }

    /// <summary>
    /// Items of equal relative width side by side: a one-row table without borders.
    /// </summary>
    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var parent = Of(container);
        var row = new RowDescriptor(parent);
        handler(row);
        if (row.Items.Count == 0)
        {
            return;
        }

        Container.AddSpace(parent.Target, parent.Top);
        var table = parent.Target.AddTable();
        table.Rows.LeftIndent = Unit.FromPoint(parent.Left);
        foreach (var _ in row.Items)
        {
            table.AddColumn(Unit.FromPoint(parent.InnerWidth / row.Items.Count));
        }

        var tableRow = table.AddRow();
        for (var index = 0; index < row.Items.Count; index++)
        {
            foreach (DocumentObject element in row.Items[index])
            {
                tableRow.Cells[index].Elements.Add(element.Clone() as DocumentObject);
            }
        }

        Container.AddSpace(parent.Target, parent.Bottom);
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var parent = Of(container);
        var paragraph = parent.AddParagraph();
        var formatted = paragraph.AddFormattedText(text ?? "");
        Container.ApplyStyle(formatted, parent.Style);
        return new TextBlockDescriptor(paragraph, formatted);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var parent = Of(container);
        handler(new TextDescriptor(parent.AddParagraph(), parent.Style));
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        var paragraph = Of(container).AddParagraph();
        paragraph.Format.Font.Size = Unit.FromPoint(1);
        paragraph.Format.Borders.Bottom.Width = Unit.FromPoint(thickness);
        return new LineDescriptor(paragraph);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] imageData)
    {
        var parent = Of(container);
        var source = ImageSource.FromBinary("image-" + Guid.NewGuid().ToString("N") + ".png", () => imageData, 100);
        return new ImageDescriptor(parent.AddParagraph().AddImage(source), parent.InnerWidth);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var parent = Of(container);
        Container.AddSpace(parent.Target, parent.Top);
        var table = parent.Target.AddTable();
        table.Rows.LeftIndent = Unit.FromPoint(parent.Left);
        table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = Unit.Zero;
        handler(new TableDescriptor(table, parent with { Top = 0, Bottom = 0, Left = 0, Right = 0, Width = parent.InnerWidth }));
        Container.AddSpace(parent.Target, parent.Bottom);
    }

    private static Container Of(IContainer container) => (Container)container;
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };

    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };

    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };

    public static TextStyle Bold(this TextStyle style) => style with { Bold = true };

    public static TextStyle SemiBold(this TextStyle style) => style with { Bold = true };
}

public sealed class ColumnDescriptor
{
    private readonly Container _container;
    private float _spacing;
    private bool _hasItems;

    internal ColumnDescriptor(Container container)
    {
        _container = container;
    }

    public void Spacing(float value) => _spacing = value;

    public IContainer Item()
    {
        if (_hasItems)
        {
            Container.AddSpace(_container.Target, _spacing);
        }

        _hasItems = true;
        return _container;
    }
}

public sealed class RowDescriptor
{
    private readonly Container _container;

    internal RowDescriptor(Container container)
    {
        _container = container;
    }

    internal List<DocumentElements> Items { get; } = new();

    /// <summary>
    /// Each item is laid out on its own first and moved into its table cell once the row is known.
    /// </summary>
    public IContainer RelativeItem()
    {
        var elements = new DocumentElements();
        Items.Add(elements);
        return new Container(elements, _container.InnerWidth, _container.Style);
    }
}

public sealed class TableDescriptor
{
    private readonly Table _table;
    private readonly Container _container;
    private int _cellCount;

    internal TableDescriptor(Table table, Container container)
    {
        _table = table;
        _container = container;
    }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        var columns = new TableColumnsDefinitionDescriptor();
        handler(columns);
        var total = columns.RelativeSizes.Sum();
        foreach (var size in columns.RelativeSizes)
        {
            _table.AddColumn(Unit.FromPoint(_container.Width * size / total));
        }
    }

    /// <summary>
    /// Cells fill the columns left to right; a new row starts when a row is full, and rows flow
    /// onto further pages.
    /// </summary>
    public IContainer Cell()
    {
        var columnCount = _table.Columns.Count;
        if (_cellCount % columnCount == 0)
        {
            _table.AddRow();
        }

        var cell = _table.Rows[_table.Rows.Count - 1].Cells[_cellCount++ % columnCount];
        return _container with { Target = cell.Elements, Width = (float)_table.Columns[cell.Column.Index].Width.Point, Cell = cell };
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<float> RelativeSizes { get; } = new();

    public void RelativeColumn(float size = 1) => RelativeSizes.Add(size);
}

public sealed class TextDescriptor
{
    private readonly Paragraph _paragraph;
    private readonly TextStyle _style;

    internal TextDescriptor(Paragraph paragraph, TextStyle style)
    {
        _paragraph = paragraph;
        _style = style;
    }

    public void Span(string text) => Container.ApplyStyle(_paragraph.AddFormattedText(text), _style);

    public void CurrentPageNumber() => Styled().AddPageField();

    public void TotalPages() => Styled().AddNumPagesField();

    private FormattedText Styled()
    {
        var text = _paragraph.AddFormattedText();
        Container.ApplyStyle(text, _style);
        return text;
    }
}

public sealed class TextBlockDescriptor
{
    private readonly Paragraph _paragraph;
    private readonly FormattedText _text;

    internal TextBlockDescriptor(Paragraph paragraph, FormattedText text)
    {
        _paragraph = paragraph;
        _text = text;
    }

    public TextBlockDescriptor FontSize(float size) => Apply(new TextStyle { Size = size });

    public TextBlockDescriptor FontFamily(string family) => Apply(new TextStyle { Family = family });

    public TextBlockDescriptor FontColor(string color) => Apply(new TextStyle { Color = color });

    public TextBlockDescriptor Bold() => Apply(new TextStyle { Bold = true });

    public TextBlockDescriptor SemiBold() => Bold();

    public TextBlockDescriptor LineHeight(float factor)
    {
        _paragraph.Format.LineSpacingRule = LineSpacingRule.Multiple;
        _paragraph.Format.LineSpacing = factor;
        return this;
    }

    private TextBlockDescriptor Apply(TextStyle style)
    {
        Container.ApplyStyle(_text, style);
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly Paragraph _paragraph;

    internal LineDescriptor(Paragraph paragraph)
    {
        _paragraph = paragraph;
    }

    public void LineColor(string color) => _paragraph.Format.Borders.Bottom.Color = Container.ParseColor(color);
}

public sealed class ImageDescriptor
{
    private readonly Image _image;
    private readonly float _width;

    internal ImageDescriptor(Image image, float width)
    {
        _image = image;
        _width = width;
    }

    /// <summary>
    /// The image takes the full width of its place and keeps its aspect ratio.
    /// </summary>
    public void FitWidth()
    {
        _image.LockAspectRatio = true;
        _image.Width = Unit.FromPoint(_width);
    }
}
