using SkiaSharp;

namespace Ralvovia.Cards;

public static partial class CardMap
{
	/// <summary>
	/// Where in [a, b] the level crosses. A tie is the middle.
	/// </summary>
	static float Crossing(float a, float b, float level) => Math.Abs(b - a) < 1e-7f
		? .5f : (level - a) / (b - a);

	/// <summary>Pixels between the samples of generated topography.</summary>
	const int TopoCell = 4;

	/// <summary>Noise units per card pixel: a card spans a few hills.</summary>
	const double TopoScale = 1 / 160.0;

	/// <summary>Contour levels spread over Fbm's range.</summary>
	const int TopoLevels = 12;

	static readonly SKColor TopoColor = new(150, 185, 205, 50);

	/// <summary>
	/// Contours of value noise for a card with no relief. The seed shifts the noise, so each
	/// project gets terrain of its own and the same seed the same picture.
	/// </summary>
	static void Topo(SKCanvas c, int width, int height, ulong seed, float ui)
	{
		int gw = width / TopoCell + 2, gh = height / TopoCell + 2;
		// Twenty bits of the seed on each axis, a quarter of a noise cell apart.
		double ox = (seed & 0xFFFFF) / 4.0, oy = ((seed >> 20) & 0xFFFFF) / 4.0;
		var g = new float[gw * gh];
		for (var j = 0; j < gh; j++)
			for (var i = 0; i < gw; i++)
				g[j * gw + i] = (float)Fbm(ox + i * TopoCell * TopoScale, oy + j * TopoCell * TopoScale);

		using var path = new SKPath();
		Span<float> xs = stackalloc float[4], ys = stackalloc float[4];
		for (var k = 1; k < TopoLevels; k++)
		{
			var level = (float)(k * 0.96875 / TopoLevels);
			for (var j = 0; j < gh - 1; j++)
				for (var i = 0; i < gw - 1; i++)
				{
					float nw = g[j * gw + i], ne = g[j * gw + i + 1], se = g[(j + 1) * gw + i + 1],
						sw = g[(j + 1) * gw + i];
					// Corner bits and edges as in Contours.Trace: nw 8, ne 4, se 2, sw 1; edges
					// 0 north, 1 east, 2 south, 3 west.
					var code = (nw >= level ? 8 : 0) | (ne >= level ? 4 : 0)
						| (se >= level ? 2 : 0) | (sw >= level ? 1 : 0);
					if (code is 0 or 15) continue;
					float x = i * TopoCell, y = j * TopoCell;
					xs[0] = x + Crossing(nw, ne, level) * TopoCell; ys[0] = y;
					xs[1] = x + TopoCell; ys[1] = y + Crossing(ne, se, level) * TopoCell;
					xs[2] = x + Crossing(sw, se, level) * TopoCell; ys[2] = y + TopoCell;
					xs[3] = x; ys[3] = y + Crossing(nw, sw, level) * TopoCell;
					foreach (var (from, to) in Squares[code])
					{
						path.MoveTo(xs[from], ys[from]);
						path.LineTo(xs[to], ys[to]);
					}
				}
		}

		using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
			StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, Color = TopoColor, StrokeWidth = ui };
		c.DrawPath(path, paint);
	}

	/// <summary>
	/// One square's arms for each of the sixteen corner masks, as pairs of edges joined.
	/// </summary>
	internal static readonly (int From, int To)[][] Squares =
	[
		[], [(3, 2)], [(2, 1)], [(3, 1)], [(0, 1)], [(0, 1), (3, 2)], [(0, 2)], [(0, 3)],
		[(0, 3)], [(0, 2)], [(0, 3), (2, 1)], [(0, 1)], [(3, 1)], [(2, 1)], [(3, 2)], [],
	];
}
