namespace Ralvovia.Cards;

using SkiaSharp;

/// <summary>
/// Contour lines traced with marching squares over the mosaic's height grid.
/// </summary>
public static class Contours
{
    /// <summary>
    /// Card area in square pixels per pixel of contour line. The trace aims for a total edge
    /// length of width × height / (spacing × ui).
    /// </summary>
    public const float Spacing = 15;
    const float MinorWidth = 1;
    const float MajorWidth = 1.6f;

    static readonly SKColor MinorColor = new(150, 185, 205, 62);
    static readonly SKColor MajorColor = new(185, 210, 225, 118);

    /// <summary>The permitted vertical steps in metres, tight to loose.</summary>
    public static readonly int[] Steps = { 20, 50, 100, 200, 500, 1000, 2000 };

    /// <summary>Total edge length at which tracing stops; far above any working card.</summary>
    public const double MaxLength = 400_000;

    /// <summary>
    /// The outcome of tracing. Truncation ends the drawing loudly rather than producing a card
    /// with tens of thousands of segments.
    /// </summary>
    /// <param name="Step">The vertical step actually traced in metres, which may be coarser
    /// than requested after a truncation.</param>
    /// <param name="Segments">Contour edges drawn across the whole canvas.</param>
    /// <param name="Length">Their total length in pixels.</param>
    /// <param name="Truncated">Whether the edge-length ceiling stopped the trace.</param>
    public readonly record struct Result(int Step, int Segments, double Length, bool Truncated);

    /// <summary>
    /// Draws contour lines in world coordinates. The caller owns the transform and the clip,
    /// so the same method serves a screen card and a 300 dpi print export.
    /// </summary>
    /// <param name="ui">UI-physical pixels per card pixel for stroke widths. A print export
    /// passes the value already folded into its own resolution, so the default keeps direct
    /// card rendering independent of the display scale.</param>
    public static Result Draw(SKCanvas c, Mosaic relief, float ui = 1)
    {
        var plan = relief.Plan;
        float[] grid = Grid(relief);
        // The target is card area over Spacing × ui. For example, 1200 × 900 with ui 1 gives 72
        // 000 pixels of line.
        return Draw(c, grid, plan.GridColumns, plan.GridRows,
            (double)plan.Width * plan.Height / (Spacing * ui), ui);
    }

    /// <summary>
    /// The grid-level trace, separated from <see cref="Draw"/> so the ceiling and the
    /// degradation are testable without constructing a mosaic. After a truncation the trace
    /// is retried one step coarser, at most twice.
    /// </summary>
    internal static Result Draw(SKCanvas c, float[] grid, int gw, int gh, double target, float ui = 1)
    {
        int step = StepFor(Slope(grid, gw, gh), target);
        // Zero means no square was observed, so nothing is drawn and the default result has step
        // 0.
        if (step == 0) return default;
        var minor = new List<float>();
        var major = new List<float>();
        Result result;
        for (int tries = 0; ; tries++)
        {
            // Trace clears both lists first, so a retry replaces the truncated segments rather
            // than adding to them.
            result = Trace(grid, gw, gh, step, minor, major);
            // This relies on step being taken from Steps. The first step comes from StepFor, so
            // IndexOf never returns -1 here.
            int next = Array.IndexOf(Steps, step) + 1;
            // Stops after three traces at most, or at the coarsest step, so the returned result
            // may still be truncated and its partial segments are drawn anyway.
            if (!result.Truncated || tries == 2 || next == Steps.Length) break;
            step = Steps[next];
        }
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
        Stroke(c, minor, paint, MinorColor, MinorWidth * ui);
        // Major lines are stroked after minor ones, so they sit on top where the two touch.
        Stroke(c, major, paint, MajorColor, MajorWidth * ui);
        return result;
    }

    // One path rather than four thousand drawLine calls, which Skia cannot batch.
    static void Stroke(SKCanvas c, List<float> segments, SKPaint paint, SKColor color, float width)
    {
        if (segments.Count == 0) return;
        using var path = new SKPath();
        for (int i = 0; i < segments.Count; i += 4)
        {
            path.MoveTo(segments[i], segments[i + 1]);
            path.LineTo(segments[i + 2], segments[i + 3]);
        }
        paint.Color = color;
        paint.StrokeWidth = width;
        c.DrawPath(path, paint);
    }

    /// <summary>
    /// The mosaic's own heights at card-grid plus points, sampled every three card pixels.
    /// </summary>
    internal static float[] Grid(Mosaic relief)
    {
        var plan = relief.Plan;
        int gw = plan.GridColumns, gh = plan.GridRows;
        var grid = new float[gw * gh];
        for (int j = 0; j < gh; j++)
            for (int i = 0; i < gw; i++)
                grid[j * gw + i] = relief.At(i * TerrainPlan.Cell, j * TerrainPlan.Cell);
        return grid;
    }

    /// <summary>
    /// Σ |∇h| × spacing² over the observed squares: the gradient magnitude summed over the
    /// area, which predicts the contour edge length per metre of vertical step. Null before
    /// any tile is observed.
    /// </summary>
    internal static double? Slope(float[] g, int gw, int gh)
    {
        double sum = 0;
        bool seen = false;
        for (int j = 0; j < gh - 1; j++)
            for (int i = 0; i < gw - 1; i++)
            {
                float nw = g[j * gw + i], ne = g[j * gw + i + 1], se = g[(j + 1) * gw + i + 1],
                    sw = g[(j + 1) * gw + i];
                // Squares whose corners are all at or below zero, or that hold any NaN corner,
                // count as unobserved and add nothing, matching what Trace skips.
                if (Math.Max(Math.Max(nw, ne), Math.Max(se, sw)) <= 0f
                    || float.IsNaN(nw + ne + se + sw)) continue;
                seen = true;
                // Averaged differences across the square, per pixel of its three-pixel side.
                double dx = (ne - nw + se - sw) / (2f * TerrainPlan.Cell),
                    dy = (sw - nw + se - ne) / (2f * TerrainPlan.Cell);
                // Each square's gradient magnitude is weighted by its nine-square-pixel area.
                // Dividing the sum by a step in metres then estimates the edge length, which is
                // how StepFor compares it with the target.
                sum += Math.Sqrt(dx * dx + dy * dy) * TerrainPlan.Cell * TerrainPlan.Cell;
            }
        return seen ? sum : null;
    }

    /// <summary>The finest step whose estimated edge length fits the target; otherwise the
    /// coarsest step. Zero when nothing is observed.</summary>
    internal static int StepFor(double? slope, double target)
    {
        // A null slope yields 0, which the caller treats as nothing to draw.
        if (slope is not double s) return 0;
        foreach (int step in Steps)
            if (s / step <= target) return step;
        // Even when no step fits the target, the coarsest step is still returned, so a line count
        // over the target is possible.
        return Steps[^1];
    }

    /// <summary>
    /// Contour segments for one vertical step, in card pixels, appended as flattened
    /// (x0, y0, x1, y1) quadruples. Every fifth level goes to the major layer.
    /// </summary>
    internal static Result Trace(float[] g, int gw, int gh, int step,
        List<float> minor, List<float> major)
    {
        minor.Clear();
        major.Clear();
        double total = 0;
        int count = 0;
        Span<float> xs = stackalloc float[4], ys = stackalloc float[4];
        for (int j = 0; j < gh - 1; j++)
            for (int i = 0; i < gw - 1; i++)
            {
                float nw = g[j * gw + i], ne = g[j * gw + i + 1], se = g[(j + 1) * gw + i + 1],
                    sw = g[(j + 1) * gw + i];
                float lo = Math.Min(Math.Min(nw, ne), Math.Min(se, sw));
                float hi = Math.Max(Math.Max(nw, ne), Math.Max(se, sw));
                if (float.IsNaN(lo) || float.IsNaN(hi) || hi <= 0) continue;
                // Levels run from the first multiple of step strictly above lo up to the last at
                // or below hi, but never below level 1, so sea level and below get no line.
                // Example: lo 130, hi 260, step 100 gives levels 2 only; lo -40, hi 90 gives none.
                int from = Math.Max(1, (int)Math.Floor(lo / step) + 1);
                int to = (int)Math.Floor(hi / step);
                float cardX = i * TerrainPlan.Cell, cardY = j * TerrainPlan.Cell;
                for (int k = from; k <= to; k++)
                {
                    float level = k * step;
                    // Corner bits run nw 8, ne 4, se 2, sw 1. A corner exactly on the level counts
                    // as above, so code 0 and 15 mean the level does not cross this square.
                    int code = (nw >= level ? 8 : 0) | (ne >= level ? 4 : 0)
                             | (se >= level ? 2 : 0) | (sw >= level ? 1 : 0);
                    if (code is 0 or 15) continue;
                    // Edge points are indexed 0 north, 1 east, 2 south, 3 west, and the pairs from
                    // CardMap.Squares pick from these four.
                    xs[0] = cardX + T(nw, ne, level) * TerrainPlan.Cell; ys[0] = cardY;
                    xs[1] = cardX + TerrainPlan.Cell; ys[1] = cardY + T(ne, se, level) * TerrainPlan.Cell;
                    xs[2] = cardX + T(sw, se, level) * TerrainPlan.Cell; ys[2] = cardY + TerrainPlan.Cell;
                    xs[3] = cardX; ys[3] = cardY + T(nw, sw, level) * TerrainPlan.Cell;
                    var layer = k % 5 == 0 ? major : minor;
                    foreach (var (from_, to_) in CardMap.Squares[code])
                    {
                        layer.Add(xs[from_]); layer.Add(ys[from_]);
                        layer.Add(xs[to_]); layer.Add(ys[to_]);
                        ++count;
                        total += Math.Sqrt((xs[to_] - xs[from_]) * (xs[to_] - xs[from_])
                            + (ys[to_] - ys[from_]) * (ys[to_] - ys[from_]));
                        // The check runs after each segment, so the lists and the result stop
                        // partway through a square, and Length can slightly exceed MaxLength.
                        if (total > MaxLength) return new Result(step, count, total, true);
                    }
                }
            }
        return new Result(step, count, total, false);
    }

    static float T(float a, float b, float level)
    {
        // Near-equal corners would divide by almost zero, so the crossing is placed at the edge
        // midpoint instead.
        if (Math.Abs(b - a) < 1e-7f) return 0.5f;
        return (level - a) / (b - a);
    }
}
