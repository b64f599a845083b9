// Part of the replacement for the QuestPDF package (not served here): only the types and members
// that PmsReportPrototype's PdfReportService calls. Layout and writing go to MigraDocCore.Rendering.
namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// A document is generated only after a licence type has been chosen.
        /// </summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
        Enterprise
    }

    /// <summary>
    /// A place in the document that takes one piece of content, with the padding, alignment, text
    /// style and cell look that the calls before it set.
    /// </summary>
    public interface IContainer
    {
    }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    /// <summary>
    /// Text settings; each call returns a new style, so a default style can be extended per use.
    /// </summary>
    public sealed record TextStyle
    {
        internal static readonly TextStyle Default = new();

        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal string? Color { get; init; }
        internal bool? Bold { get; init; }

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Family = Family ?? parent.Family,
            Color = Color ?? parent.Color,
            Bold = Bold ?? parent.Bold
        };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>
    /// Width and height in points.
    /// </summary>
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";

        public static class Grey
        {
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
        }
    }
}
