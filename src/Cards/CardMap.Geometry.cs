/*
 * Draws a traced Sketch onto a Skia canvas in layers: area fills and outlines, then lines, then
 * point dots, then icons. PathOf turns a run of parts into one SKPath, reading each part's start
 * from Parts as an index into Vertices. LineWidth, Opacity and Alpha turn a feature's optional
 * style values into pixel widths and alpha bytes, with NaN falling back to a default. One shared
 * paint serves areas, lines and dots, so each step sets its style, width and color before drawing.
 */
using SkiaSharp;

namespace Ralvovia.Cards;

public static partial class CardMap
{
	/// <summary>
	/// The geometry, not the plate. Areas are filled and outlined; each line is drawn over a
	/// wider dark underside in its own color; points are a dark dot with a white halo and,
	/// where the file names a symbol, its icon above. Past MaxIcons the icons stop and the
	/// dots stay.
	/// </summary>
	public static void DrawGeometry(SKCanvas c, Sketch sketch, CardAssets assets, float ui = 1, bool dotsOnly = false)
	{
		using var paint = new SKPaint { IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };

		foreach (var (area, first, n) in sketch.Areas)
		{
			using var path = PathOf(sketch, first, n, true);

			paint.Style = SKPaintStyle.Fill;
			// A NaN fill opacity means unset and gives 0.25, so a Harbor fill draws at alpha 64
			// (255 × 0.25 = 63.75, rounded).
			paint.Color = (area.Fill ?? Harbor).WithAlpha(Alpha(double.IsNaN(area.FillOpacity) ? 0.25 : area.FillOpacity));
			c.DrawPath(path, paint);

			paint.Style = SKPaintStyle.Stroke;
			paint.StrokeWidth = 2.5f * ui;
			paint.Color = (area.Stroke ?? Harbor).WithAlpha(Alpha(Opacity(area)));
			c.DrawPath(path, paint);
		}

		paint.Style = SKPaintStyle.Stroke;
		// Each line path is built once and drawn twice: every underside first, then every colored
		// stroke, so no underside covers a line drawn earlier.
		var lines = new SKPath[sketch.Lines.Count];
		try
		{
			for (var i = 0; i < lines.Length; i++)
			{
				var (line, first, n) = sketch.Lines[i];
				lines[i] = PathOf(sketch, first, n, false);
				paint.StrokeWidth = (LineWidth(line) + 3) * ui;
				// SKColor.Empty is transparent black, so this is a dark underside; at full opacity
				// its alpha is 110.
				paint.Color = SKColor.Empty.WithAlpha(Alpha(110 / 255.0 * Opacity(line)));
				c.DrawPath(lines[i], paint);
			}
			for (var i = 0; i < lines.Length; i++)
			{
				var line = sketch.Lines[i].Item;
				paint.StrokeWidth = LineWidth(line) * ui;
				paint.Color = (line.Stroke ?? Sunset).WithAlpha(Alpha(Opacity(line)));
				c.DrawPath(lines[i], paint);
			}
		}
		finally { foreach (var p in lines) p?.Dispose(); }

		var points = sketch.Points;
		// Icons appear only when dotsOnly is off and there are at most MaxIcons points.
		var icons = !dotsOnly && points.Count <= MaxIcons;
		// Past MaxDots only every stride-th point gets its dot.
		var stride = Math.Max(1, (int)Math.Ceiling(points.Count / (double)MaxDots));

		paint.Style = SKPaintStyle.Fill;
		// With 10,000 points and MaxDots at 4,000, stride is 3, so points 0, 3, 6 and so on get
		// dots: 3,334 in all.
		for (var i = 0; i < points.Count; i += stride)
		{
			// A point that will get an icon gets no dot.
			if (icons && points[i].Icon != NoIcon) continue;

			paint.Color = new SKColor(0, 0, 0, 150);
			c.DrawCircle(points[i].At, 5 * ui, paint);
			paint.Color = new SKColor(255, 255, 255, 230);
			c.DrawCircle(points[i].At, 3.2f * ui, paint);
		}

		if (!icons) return;

		var px = 36 * ui;
		using var glyph = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
		foreach (var (at, id) in points)
		{
			if (id == NoIcon) continue;

			// A 36 × ui square, centered on the point horizontally, whose bottom edge sits 2 × ui
			// below it, so the icon stands above the point.
			c.DrawImage(assets.Icons[id],
				new SKRect(at.X - px / 2, at.Y - px + 2 * ui, at.X + px / 2, at.Y + 2 * ui), glyph);
		}
	}

	static SKPath PathOf(Sketch sketch, int firstPart, int partCount, bool close)
	{
		// EvenOdd leaves inner rings of a polygon unfilled as holes.
		var path = new SKPath { FillType = SKPathFillType.EvenOdd };
		for (var p = firstPart; p < firstPart + partCount; p++)
		{
			var a = sketch.Parts[p];
			// A part runs up to the next part's start, or to the end of Vertices if it is the last
			// part.
			var b = p + 1 < sketch.Parts.Count ? sketch.Parts[p + 1] : sketch.Vertices.Count;

			path.MoveTo(sketch.Vertices[a]);
			for (var i = a + 1; i < b; i++) path.LineTo(sketch.Vertices[i]);
			if (close) path.Close();
		}
		return path;
	}

	/// <summary>
	/// A NaN width becomes 4 and then 4.4; the result is clamped to 2.5–8, so a width of 10 draws
	/// at 8.
	/// </summary>
	static float LineWidth(Item f) => (float)Math.Clamp((double.IsNaN(f.StrokeWidth) ? 4 : f.StrokeWidth) * 1.1, 2.5, 8);
	static double Opacity(Item f) => double.IsNaN(f.StrokeOpacity) ? 1 : f.StrokeOpacity;
	static byte Alpha(double opacity) => (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1));
}
