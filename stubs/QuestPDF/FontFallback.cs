// Part of the replacement for the QuestPDF package (not served here): a family this machine lacks
// (the reports ask for Arial) is drawn in DejaVu Sans, or the system's default, instead of failing.
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;

namespace QuestPDF.Fluent;

internal sealed class FontFallback : IFontResolver
{
    private readonly FontResolver _system = new() { NullIfFontNotFound = true };

    public string DefaultFontName => _system.DefaultFontName;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => _system.ResolveTypeface(familyName, isBold, isItalic)
           ?? _system.ResolveTypeface("DejaVu Sans", isBold, isItalic)
           ?? _system.ResolveTypeface(_system.DefaultFontName, isBold, isItalic);

    public byte[] GetFont(string faceName) => _system.GetFont(faceName);
}
