/*
 * Renders a ReportChart into PNG bytes with SkiaSharp on a white surface. RenderPng draws the
 * title, and a legend for charts with several series. It then takes one drawing path by chart
 * kind: a "No data" placeholder, a pie, a Pareto chart, or a line, bar or stacked chart over
 * shared category slots. The axis-based paths share AxisRange, DrawAxes and ToY, so gridlines, the
 * zero line and every bar or point map values onto the same vertical scale. The helper methods
 * only paint on the canvas they are given, and the surface is snapshotted and encoded once at the
 * end.
 */
using System.Globalization;
using SkiaSharp;

namespace PmsReportPrototype.Engine;

/// <summary>
/// Draws a ReportChart as a PNG for both outputs: title, legend, value axis with a zero line,
/// category labels, and the series in their own colours.
/// </summary>
public static class ChartImageRenderer
{
    /// <summary>
    /// Fallback palette. Pie slices after the first take entries from it by index, and ParseColor
    /// falls back to its first entry. Example: with 10 slices, slice 8 takes entry 0 and slice 9
    /// takes entry 1.
    /// </summary>
    private static readonly SKColor[] SliceColors =
    [
        SKColor.Parse("#2E5E8C"), SKColor.Parse("#C8643C"), SKColor.Parse("#3C8C5E"), SKColor.Parse("#9C6FB0"),
        SKColor.Parse("#D9A441"), SKColor.Parse("#4BA3C3"), SKColor.Parse("#B5485D"), SKColor.Parse("#7A8B99")
    ];

    private static readonly SKColor AxisColor = SKColor.Parse("#5B6B7A");
    private static readonly SKColor GridColor = SKColor.Parse("#E1E7ED");
    private static readonly SKColor TextColor = SKColor.Parse("#24313D");

    /// <summary>
    /// Nothing is kept between calls: each call builds its own surface, fonts and paints and
    /// returns the whole image as encoded PNG bytes.
    /// </summary>
    public static byte[] RenderPng(ReportChart chart, int width, int height)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        using var titleFont = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 16);
        using var font = new SKFont(SKTypeface.Default, 11);
        using var textPaint = new SKPaint { Color = TextColor, IsAntialias = true };
        canvas.DrawText(chart.Title, 16, 24, SKTextAlign.Left, titleFont, textPaint);

        // Series with no points are dropped first, so they get no legend entry and do not count
        // toward series.Count. If every series is empty, the "No data" branch is taken.
        var series = chart.Series.Where(item => item.Points.Count > 0).ToList();
        // Pie and Pareto draw only the first series, so they need no legend.
        if (series.Count > 1 && chart.Kind is not (ChartKind.Pie or ChartKind.Pareto))
        {
            DrawLegend(canvas, series.Select(item => (item.Name, ParseColor(item.Color))).ToList(), width, font, textPaint);
        }

        // Plot area in pixels, inset from the image edges. The right margin is wider for Pareto to
        // leave room for the percent labels. Example: a 920 x 360 image gives x 76..900 (76..864
        // for Pareto) and y 52..302.
        var plot = new SKRect(76, 52, width - (chart.Kind == ChartKind.Pareto ? 56 : 20), height - 58);
        if (series.Count == 0)
        {
            // The 0..1 range gives the empty chart a valid scale, with its zero line on the bottom
            // edge.
            DrawAxes(canvas, plot, 0, 1, font, textPaint);
            canvas.DrawText("No data", plot.MidX, plot.MidY, SKTextAlign.Center, font, textPaint);
        }
        else if (chart.Kind == ChartKind.Pie)
        {
            // The pie is laid out against the whole image size, not the plot rectangle.
            DrawPie(canvas, series[0], width, height, font, textPaint);
        }
        else if (chart.Kind == ChartKind.Pareto)
        {
            DrawPareto(canvas, plot, series[0], font, textPaint);
        }
        else
        {
            DrawCategoryChart(canvas, plot, chart.Kind, series, font, textPaint);
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Lays every series over one shared list of categories, ordered by first appearance. A series'
    /// value for a category is the sum of its points with that label, or 0 when it has none.
    /// Example: A = (Jan 5, Feb 3, Jan 2) and B = (Feb 4, Mar 1) give categories Jan, Feb, Mar,
    /// with A = [7, 3, 0] and B = [0, 4, 1].
    /// </summary>
    private static void DrawCategoryChart(SKCanvas canvas, SKRect plot, ChartKind kind, IReadOnlyList<ReportSeries> series, SKFont font, SKPaint textPaint)
    {
        var categories = series.SelectMany(item => item.Points.Select(point => point.Label)).Distinct().ToList();
        var values = series.Select(item => categories.Select(category =>
            item.Points.Where(point => point.Label == category).Sum(point => point.Value)).ToArray()).ToList();
        // Stacked bars pile positive values upward and negative values downward from zero.
        var stacked = kind == ChartKind.StackedBar;
        // For stacked bars the axis must reach the tallest positive pile and the deepest negative
        // pile of any category, not just the largest single value. Example: A = [7, 3, 0] and B =
        // [0, 4, -2] give positive piles 7, 7, 0 (high 7) and negative piles 0, 0, -2 (low -2).
        var high = stacked
            ? categories.Select((_, index) => values.Sum(row => Math.Max(0, row[index]))).Max()
            : values.SelectMany(row => row).Max();
        var low = stacked
            ? categories.Select((_, index) => values.Sum(row => Math.Min(0, row[index]))).Min()
            : values.SelectMany(row => row).Min();
        // AxisRange widens the range to take in zero, so bars always start from a visible zero
        // line.
        var (min, max) = AxisRange(low, high);
        DrawAxes(canvas, plot, min, max, font, textPaint);
        DrawCategoryLabels(canvas, plot, categories, font, textPaint);

        // Each category gets an equal slot. Points sit at the slot centre, and bars fill the
        // middle 70%, leaving 15% on each side. Categories cannot be empty here because every
        // remaining series has at least one point.
        var slot = plot.Width / categories.Count;
        for (var s = 0; s < series.Count; s++)
        {
            // The same paint fills bars and strokes lines; the stroke width only takes effect once
            // the line branch switches the style to Stroke.
            using var paint = new SKPaint { Color = ParseColor(series[s].Color), IsAntialias = true, StrokeWidth = 2.5f };
            if (kind == ChartKind.Line)
            {
                paint.Style = SKPaintStyle.Stroke;
                using var path = new SKPath();
                for (var c = 0; c < categories.Count; c++)
                {
                    // A category this series lacks was summed as 0, so the line drops to the zero
                    // line there rather than breaking.
                    var point = new SKPoint(plot.Left + slot * (c + 0.5f), ToY(plot, values[s][c], min, max));
                    if (c == 0) path.MoveTo(point); else path.LineTo(point);
                    // The dot uses the stroke paint, so it is drawn as an outlined circle of
                    // radius 3.
                    canvas.DrawCircle(point, 3, paint);
                }

                canvas.DrawPath(path, paint);
                continue;
            }

            for (var c = 0; c < categories.Count; c++)
            {
                var value = values[s][c];
                if (stacked)
                {
                    // The base is what the earlier series already piled up on the same side of zero.
                    var below = values.Take(s).Sum(row => value >= 0 ? Math.Max(0, row[c]) : Math.Min(0, row[c]));
                    // Example: earlier series hold 5 and -2 at this category. A value of 3 stacks
                    // on 5 and runs from 5 to 8; a value of -1 stacks on -2 and runs from -2 to
                    // -3.
                    DrawBar(canvas, paint, plot.Left + slot * (c + 0.15f), slot * 0.7f, ToY(plot, below, min, max), ToY(plot, below + value, min, max));
                }
                else
                {
                    // Bar and GroupedBar: the series of a category stand side by side.
                    var barWidth = slot * 0.7f / series.Count;
                    // The 70% band is split among the series, and series s is shifted s bar widths
                    // to the right. Example: with a 100 px slot and three series, each bar is
                    // 23.33 px wide and series 2 starts 15 + 46.67 px into the slot.
                    DrawBar(canvas, paint, plot.Left + slot * (c + 0.15f) + barWidth * s, barWidth, ToY(plot, 0, min, max), ToY(plot, value, min, max));
                }
            }
        }
    }

    /// <summary>
    /// Bars of the first series in falling order, with their cumulative share as a line on a
    /// 0-100% axis on the right.
    /// </summary>
    private static void DrawPareto(SKCanvas canvas, SKRect plot, ReportSeries series, SKFont font, SKPaint textPaint)
    {
        // Sorting by value descending puts the positive values first, so the cumulative line rises
        // only across the leading bars. The axis spans the smallest to the largest value with zero
        // included, so negative values draw below the zero line.
        var points = series.Points.OrderByDescending(point => point.Value).ToList();
        var (min, max) = AxisRange(points.Min(point => point.Value), points.Max(point => point.Value));
        DrawAxes(canvas, plot, min, max, font, textPaint);
        DrawCategoryLabels(canvas, plot, points.Select(point => point.Label).ToList(), font, textPaint);
        // Negative values are left out of both the total and the running sum. The cumulative share
        // therefore reaches 1 at the last positive bar. With no positive values the total is 0,
        // and the line stays on the bottom edge.
        var total = points.Sum(point => Math.Max(0, point.Value));
        var slot = plot.Width / points.Count;
        using var barPaint = new SKPaint { Color = ParseColor(series.Color), IsAntialias = true };
        using var linePaint = new SKPaint { Color = SKColor.Parse("#C8643C"), IsAntialias = true, StrokeWidth = 2.5f, Style = SKPaintStyle.Stroke };
        using var path = new SKPath();
        decimal running = 0;
        for (var index = 0; index < points.Count; index++)
        {
            DrawBar(canvas, barPaint, plot.Left + slot * (index + 0.15f), slot * 0.7f, ToY(plot, 0, min, max), ToY(plot, points[index].Value, min, max));
            running += Math.Max(0, points[index].Value);
            var share = total == 0 ? 0 : running / total;
            // The share line has its own 0..1 scale over the full plot height, independent of min
            // and max, which is what the right-hand 0-100% labels describe. Example: values 50,
            // 30, 20 give shares 0.5, 0.8, 1.0.
            var point = new SKPoint(plot.Left + slot * (index + 0.5f), plot.Bottom - (float)share * plot.Height);
            if (index == 0) path.MoveTo(point); else path.LineTo(point);
            canvas.DrawCircle(point, 3, linePaint);
        }

        canvas.DrawPath(path, linePaint);
        for (var step = 0; step <= 4; step++)
        {
            // The +4 moves the baseline down so each label sits roughly level with its quarter of
            // the plot height.
            canvas.DrawText((step * 25).ToString(CultureInfo.InvariantCulture) + "%", plot.Right + 6, plot.Bottom - plot.Height * step / 4 + 4, SKTextAlign.Left, font, textPaint);
        }
    }

    /// <summary>
    /// The slices of the first series; values at or below zero have no share of a whole and are
    /// left out.
    /// </summary>
    private static void DrawPie(SKCanvas canvas, ReportSeries series, int width, int height, SKFont font, SKPaint textPaint)
    {
        var points = series.Points.Where(point => point.Value > 0).ToList();
        var total = points.Sum(point => point.Value);
        // The pie sits in the left half of the image. Its diameter is the smaller of half the
        // width less 40 and the height less 90. Its centre is at a quarter of the width, halfway
        // down the area below the top 40 px. Example: 920 x 360 gives a diameter of min(420, 270)
        // = 270, radius 135, centre (230, 200).
        var radius = Math.Min(width / 2f - 40, height - 90) / 2f;
        var oval = SKRect.Create(width / 4f - radius, 40 + (height - 40) / 2f - radius, radius * 2, radius * 2);
        // -90 degrees starts the first slice at the top. Each slice then begins where the previous
        // sweep ended.
        var start = -90f;
        var legend = new List<(string Name, SKColor Color)>();
        for (var index = 0; index < points.Count; index++)
        {
            // Slice 0 takes the series colour instead of palette entry 0, so that entry is first
            // used at slice 8.
            var color = index == 0 ? ParseColor(series.Color) : SliceColors[index % SliceColors.Length];
            var sweep = total == 0 ? 0 : (float)(points[index].Value / total) * 360f;
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            using var path = new SKPath();
            path.MoveTo(oval.MidX, oval.MidY);
            // With forceMoveTo false the arc is joined to the centre point, and Close turns the
            // path into a wedge.
            path.ArcTo(oval, start, sweep, false);
            path.Close();
            canvas.DrawPath(path, paint);
            start += sweep;
            // The legend text shows the label and its share to one decimal. Example: values 3 and
            // 1 give "75.0%" and "25.0%".
            legend.Add((points[index].Label + "  " + (total == 0 ? "0.0" : (points[index].Value / total * 100).ToString("0.0", CultureInfo.InvariantCulture)) + "%", color));
        }

        // Legend rows are 18 px apart in the right half. Rows whose baseline would fall within 10
        // px of the bottom are not drawn, so a 360 px image shows at most 17 rows.
        for (var index = 0; index < legend.Count && 56 + index * 18 < height - 10; index++)
        {
            using var paint = new SKPaint { Color = legend[index].Color };
            canvas.DrawRect(width / 2f, 46 + index * 18, 12, 12, paint);
            canvas.DrawText(legend[index].Name, width / 2f + 18, 56 + index * 18, SKTextAlign.Left, font, textPaint);
        }
    }

    private static void DrawLegend(SKCanvas canvas, IReadOnlyList<(string Name, SKColor Color)> entries, int width, SKFont font, SKPaint textPaint)
    {
        // The legend is right-aligned. Each entry takes its measured name width plus 30 px for the
        // swatch and spacing, and x starts that far left of the 20 px right margin.
        var x = width - 20f - entries.Sum(entry => font.MeasureText(entry.Name) + 30);
        foreach (var (name, color) in entries)
        {
            using var paint = new SKPaint { Color = color };
            canvas.DrawRect(x, 30, 12, 12, paint);
            canvas.DrawText(name, x + 16, 40, SKTextAlign.Left, font, textPaint);
            x += font.MeasureText(name) + 30;
        }
    }

    private static void DrawAxes(SKCanvas canvas, SKRect plot, decimal min, decimal max, SKFont font, SKPaint textPaint)
    {
        using var gridPaint = new SKPaint { Color = GridColor, StrokeWidth = 1 };
        using var axisPaint = new SKPaint { Color = AxisColor, StrokeWidth = 1.2f };
        for (var step = 0; step <= 4; step++)
        {
            // Five gridlines at 0, 25, 50, 75 and 100% of the range. Example: min -2 and max 7
            // give -2, 0.25, 2.5, 4.75 and 7.
            var value = min + (max - min) * step / 4;
            var y = ToY(plot, value, min, max);
            canvas.DrawLine(plot.Left, y, plot.Right, y, gridPaint);
            canvas.DrawText(Compact(value), plot.Left - 6, y + 4, SKTextAlign.Right, font, textPaint);
        }

        canvas.DrawLine(plot.Left, plot.Top, plot.Left, plot.Bottom, axisPaint);
        // The zero line separates negative values, drawn below it, from positive ones.
        var zero = ToY(plot, 0, min, max);
        // When min is 0, this line lies on the bottom gridline.
        canvas.DrawLine(plot.Left, zero, plot.Right, zero, axisPaint);
    }

    private static void DrawCategoryLabels(SKCanvas canvas, SKRect plot, IReadOnlyList<string> categories, SKFont font, SKPaint textPaint)
    {
        // Max(1, …) keeps the slot finite when the category list is empty.
        var slot = plot.Width / Math.Max(1, categories.Count);
        // Labels that would overlap are drawn at a slant.
        var slanted = categories.Any(category => font.MeasureText(category) > slot - 4);
        // One label wider than its slot less 4 px slants every label, so the row stays uniform.
        for (var index = 0; index < categories.Count; index++)
        {
            var x = plot.Left + slot * (index + 0.5f);
            if (!slanted)
            {
                canvas.DrawText(categories[index], x, plot.Bottom + 16, SKTextAlign.Center, font, textPaint);
                continue;
            }

            canvas.Save();
            // Rotation is about a point 10 px below the axis at the slot centre. Right alignment
            // makes each label end there and run down to the left.
            canvas.Translate(x, plot.Bottom + 10);
            canvas.RotateDegrees(-30);
            canvas.DrawText(categories[index], 0, 0, SKTextAlign.Right, font, textPaint);
            canvas.Restore();
        }
    }

    private static void DrawBar(SKCanvas canvas, SKPaint paint, float left, float width, float fromY, float toY)
    {
        // Min and Max let callers pass the ends in either order. Bars for negative values, whose
        // end lies below the zero line, still form a proper rectangle.
        canvas.DrawRect(new SKRect(left, Math.Min(fromY, toY), left + width, Math.Max(fromY, toY)), paint);
    }

    /// <summary>
    /// The axis always takes in zero, and a flat range is widened so nothing divides by zero.
    /// </summary>
    private static (decimal Min, decimal Max) AxisRange(decimal low, decimal high)
    {
        // Because zero is always included, min equals max only when every value is 0; that case
        // becomes 0..1. Example: low 3 and high 5 give 0..5.
        var min = Math.Min(0, low);
        var max = Math.Max(0, high);
        return max == min ? (min, min + 1) : (min, max);
    }

    /// <summary>
    /// Linear map: min lands on plot.Bottom and max on plot.Top; it needs max &gt; min, which
    /// AxisRange provides. Example: plot y 52..302 with range -2..7 puts value 0 at 302 - (2/9)*250
    /// ≈ 246.4.
    /// </summary>
    private static float ToY(SKRect plot, decimal value, decimal min, decimal max)
        => plot.Bottom - (float)((value - min) / (max - min)) * plot.Height;

    /// <summary>
    /// A colour string that does not parse falls back to the first palette entry instead of failing
    /// the render.
    /// </summary>
    private static SKColor ParseColor(string color) => SKColor.TryParse(color, out var parsed) ? parsed : SliceColors[0];

    /// <summary>
    /// Axis values in the Indian units the reports use: thousands, lakhs and crores.
    /// </summary>
    private static string Compact(decimal value)
    {
        // The unit is chosen on the absolute value, so negatives get the same unit. The result
        // keeps up to two decimals and drops trailing zeros. Example: 2,550,000 gives "25.5L",
        // -1,500 gives "-1.5K", and 120,000,000 gives "12Cr".
        var magnitude = Math.Abs(value);
        var (divisor, unit) = magnitude >= 10_000_000m ? (10_000_000m, "Cr")
            : magnitude >= 100_000m ? (100_000m, "L")
            : magnitude >= 1_000m ? (1_000m, "K")
            : (1m, "");
        return (value / divisor).ToString("0.##", CultureInfo.InvariantCulture) + unit;
    }
}
