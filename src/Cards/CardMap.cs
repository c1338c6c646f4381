using SkiaSharp;
using System.Text.Json;

namespace Ralvovia.Cards;

/// <summary>
/// Turns a GeoJSON document into a map card in two passes over the same bytes: a survey
/// of every feature's style, visibility, bounds and length, then a trace that projects
/// the shown features into a frame, within a budget of ink.
/// </summary>
public static partial class CardMap
{
	public const int Version = 1;

	/// Vertices the trace takes at full detail; past it only every stride-th one is considered.
	public const int MaxVertices = 150_000;

	/// Hops followed up a folder chain, so a loop written in the file ends.
	public const int MaxDepth = 64;

	/// The trace's ink budget in screen units: the length of every stroke plus PartCost per part.
	public const double MaxStroke = 250_000;

	/// A part always costs, even an empty one.
	public const double PartCost = 12;
	public const int MaxIcons = 300;

	/// Points that draw their own dot; past it only every n-th point gets one.
	public const int MaxDots = 4_000;

	/// Folders recorded; past it further folders are not remembered.
	public const int MaxFolders = 10_000;

	/// Web Mercator's latitude limit; positions beyond it are skipped.
	public const double MaxLatitude = 85.05112878;
	/// The largest scale Fit returns.
	public const double MaxScale = 8_388_608;

	const int MaxToken = 96;

	public enum Geom : byte { None, Point, LineString, MultiLineString, Polygon, MultiPolygon }

	/// One feature as the survey saw it.
	public sealed class Item
	{
		public Geom Geom;
		public int Icon = NoIcon;
		public bool Hidden;
		public ulong Folder;

		/// A color field that is absent, "none", or malformed is none, and the renderer falls
		/// back to its own colors.
		public SKColor? Stroke, Fill;
		public double StrokeWidth = double.NaN;
		public double StrokeOpacity = double.NaN;
		public double FillOpacity = double.NaN;

		/// Each feature has one geometry type. Every position must be at the container depth
		/// that type requires; any other nesting means the declared type does not match, and
		/// the feature is dropped. Point uses depth zero, LineString one, MultiLineString and
		/// Polygon two, and MultiPolygon three.
		public int Depth = -1;
		public int ExpectedDepth => Geom switch
		{
			Geom.Point => 0,
			Geom.LineString => 1,
			Geom.MultiLineString or Geom.Polygon => 2,
			Geom.MultiPolygon => 3,
			_ => -2,
		};

		/// Bounds in two longitude frames, one split at the antimeridian and one at the prime
		/// meridian, so Fit can take whichever is narrower.
		public double MinX = double.MaxValue,  MaxX = double.MinValue;   // split at the antimeridian
		public double MinX2 = double.MaxValue, MaxX2 = double.MinValue;  // split at the prime meridian
		public double MinY = double.MaxValue,  MaxY = double.MinValue;   // Mercator y, unit square

		/// Great-circle length, and the last position it was measured from and its part.
		public double Meters;
		public double LastLat, LastLon = double.NaN;
		public long LastPart;

		/// Resolved visibility and the count of accepted positions.
		public bool Shown;
		public int Vertices;

		public bool IsTrack => Geom is Geom.LineString or Geom.MultiLineString;
		public bool IsArea => Geom is Geom.Polygon or Geom.MultiPolygon;
	}

	/// What a walk over a document reports, in document order.
	public abstract class Sink
	{
		public virtual void Folder(ulong id, ulong parent, bool visible) { }
		public virtual void FeatureStart() { }
		public virtual void Property(ReadOnlySpan<byte> key, JsonTokenType type,
			ReadOnlySpan<byte> text, double number) { }
		public virtual void GeometryType(ReadOnlySpan<byte> type) { }
		public virtual void Position(int depth, long part, double lon, double lat) { }
		public virtual void FeatureEnd() { }
	}

	/// <summary>
	/// Collects one Item per feature in document order. Trace matches features to items by that
	/// order alone, so both walks must cover the same bytes with the same FeatureAtRoot settings.
	/// </summary>
	public sealed class Survey : Sink
	{
		public readonly List<Item> Items = [];
		public readonly Dictionary<ulong, (ulong Parent, bool Shown)> Folders = [];
		public int Tracks, Areas, Points;
		public double Meters;    // total track length
		public int Vertices;     // vertices of the shown features

		Item _item;

		public override void Folder(ulong id, ulong parent, bool visible)
		{
			// Past MaxFolders further folders are dropped, and a repeated id keeps its first
			// entry.
			if (Folders.Count < MaxFolders) Folders.TryAdd(id, (parent, visible));
		}

		public override void FeatureStart() => Items.Add(_item = new Item());

		public override void Property(ReadOnlySpan<byte> key, JsonTokenType type,
			ReadOnlySpan<byte> text, double number)
		{
			var f = _item;

			if (key.SequenceEqual("stroke"u8))      f.Stroke = Color(text);
			else if (key.SequenceEqual("fill"u8))   f.Fill = Color(text);

			else if (key.SequenceEqual("stroke-width"u8))   f.StrokeWidth = number is >= 0 and <= 100 ? number : double.NaN;
			else if (key.SequenceEqual("stroke-opacity"u8)) f.StrokeOpacity = number is >= 0 and <= 1 ? number : double.NaN;
			else if (key.SequenceEqual("fill-opacity"u8))   f.FillOpacity = number is >= 0 and <= 1 ? number : double.NaN;

			else if (key.SequenceEqual("visible"u8))  f.Hidden = type == JsonTokenType.False;
			else if (key.SequenceEqual("folder"u8))   f.Folder = type == JsonTokenType.String ? Hash(text) : 0;
			else if (key.SequenceEqual("marker-symbol"u8)) f.Icon = type == JsonTokenType.String ? IconOf(text) : NoIcon;
		}

		public override void GeometryType(ReadOnlySpan<byte> type) => _item.Geom = GeomOf(type);

		public override void Position(int depth, long part, double lon, double lat)
		{
			var f = _item;
			// The first position fixes the depth, even one later rejected as out of range.
			// Positions at any other depth are ignored.
			if (f.Depth < 0) f.Depth = depth;
			if (depth != f.Depth || !InRange(lon, lat)) return;

			f.Vertices++;
			var x = (lon + 180) / 360;
			// The second frame moves negative longitudes up by 360, so it runs from 0.5 to 1.5.
			// Longitude -170 lands at 1.028 there, against 0.028 in the first frame.
			var x2 = ((lon < 0 ? lon + 360 : lon) + 180) / 360;
			var my = MercY(lat);

			f.MinX = Math.Min(f.MinX, x);  f.MaxX = Math.Max(f.MaxX, x);
			f.MinX2 = Math.Min(f.MinX2, x2); f.MaxX2 = Math.Max(f.MaxX2, x2);
			f.MinY = Math.Min(f.MinY, my); f.MaxY = Math.Max(f.MaxY, my);

			// Length runs from the feature's previous accepted position in the same part.
			if (!double.IsNaN(f.LastLon) && part == f.LastPart) f.Meters += CardMap.Meters(f.LastLat, f.LastLon, lat, lon);
			f.LastPart = part;
			f.LastLon = lon;
			f.LastLat = lat;
		}

		public override void FeatureEnd()
		{
			var f = _item;

			// A feature whose nesting does not match its type keeps neither vertices nor length.
			if (f.Depth != f.ExpectedDepth) { f.Vertices = 0; f.Meters = 0; }

			if (f.IsTrack) { Tracks++; Meters += f.Meters; }
			else if (f.IsArea) Areas++;
			else if (f.Geom == Geom.Point) Points++;
		}

		/// Folders first: a feature's visibility is that of its ancestors. Walked upward,
		/// capped, so a loop written in the file is a loop, not a hang.
		public void Resolve()
		{
			Vertices = 0;
			foreach (var f in Items)
			{
				// Hidden, untyped, empty or mismatched features, and those under a hidden folder,
				// are not shown and add no vertices.
				f.Shown = !f.Hidden && f.Geom != Geom.None && f.Vertices > 0 && FolderShown(f.Folder);
				if (f.Shown) Vertices += f.Vertices;
			}
		}

		bool FolderShown(ulong id)
		{
			// Id 0 ends the walk. A chain still going after MaxDepth hops counts as shown.
			for (var hops = 0; id != 0 && hops < MaxDepth; hops++)
			{
				if (!Folders.TryGetValue(id, out var folder)) return true;   // a parent we never saw: no word against it
				if (!folder.Shown) return false;
				id = folder.Parent;
			}
			return true;
		}
	}

	/// <summary>Surveys one document.</summary>
	public static Survey Scan(ReadOnlySpan<byte> json)
	{
		var survey = new Survey();
		Walk(json, survey, false);
		survey.Resolve();
		return survey;
	}

	/// <summary>One GeoJSON document to be walked.</summary>
	public readonly record struct Source(ReadOnlyMemory<byte> Json, bool FeatureAtRoot = false);

	/// <summary>Surveys several documents as one.</summary>
	public static Survey Scan(IReadOnlyList<Source> sources)
	{
		var survey = new Survey();
		foreach (var source in sources)
			Walk(source.Json.Span, survey, source.FeatureAtRoot);
		survey.Resolve();
		return survey;
	}

	/// <summary>
	/// A value's text: as it stands when unescaped, copied into `buffer` when escaped,
	/// and empty when it is longer than the buffer.
	/// </summary>
	static ReadOnlySpan<byte> Text(in Utf8JsonReader r, Span<byte> buffer)
	{
		var raw = r.ValueSpan;
		// Unescaped text is never longer than the raw value, so once the raw value fits,
		// CopyString stays inside the buffer.
		if (raw.Length > buffer.Length) return default;
		return r.ValueIsEscaped ? buffer[..r.CopyString(buffer)] : r.ValueSpan;
	}

	/// <summary>The geometry types the survey knows; any other is None.</summary>
	static Geom GeomOf(ReadOnlySpan<byte> type) =>
		type.SequenceEqual("Point"u8)           ? Geom.Point :
		type.SequenceEqual("LineString"u8)      ? Geom.LineString :
		type.SequenceEqual("MultiLineString"u8) ? Geom.MultiLineString :
		type.SequenceEqual("Polygon"u8)         ? Geom.Polygon :
		type.SequenceEqual("MultiPolygon"u8)    ? Geom.MultiPolygon : Geom.None;

	/// <summary>
	/// Reports one document to `sink` in document order: the root's "features" and "folders",
	/// or, with featureAtRoot, the root object as one feature. A document that is not
	/// well-formed is walked up to the fault; a feature open there is still ended.
	/// </summary>
	static void Walk(ReadOnlySpan<byte> json, Sink sink, bool featureAtRoot)
	{
		var r = new Utf8JsonReader(json);
		try
		{
			if (!r.Read() || r.TokenType != JsonTokenType.StartObject) return;
			if (featureAtRoot)
			{
				Feature(ref r, sink);
				return;
			}
			while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
			{
				var features = r.ValueTextEquals("features"u8);
				var folders = r.ValueTextEquals("folders"u8);
				r.Read();
				if (!(features || folders) || r.TokenType != JsonTokenType.StartArray)
				{
					r.Skip();
					continue;
				}
				while (r.Read() && r.TokenType != JsonTokenType.EndArray)
				{
					if (r.TokenType != JsonTokenType.StartObject) r.Skip();
					else if (folders) Folder(ref r, sink);
					else Feature(ref r, sink);
				}
			}
		}
		catch (JsonException)
		{
			// The walk ends at the fault; ProjectPreview must not lose a project to one broken file.
		}
	}

	/// A folder object; a missing parent is 0, and only a written false hides it.
	static void Folder(ref Utf8JsonReader r, Sink sink)
	{
		Span<byte> buffer = stackalloc byte[MaxToken];
		ulong id = 0, parent = 0;
		var visible = true;
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var isId = r.ValueTextEquals("id"u8);
			var isParent = r.ValueTextEquals("parent"u8);
			var isVisible = r.ValueTextEquals("visible"u8);
			r.Read();
			if (r.TokenType == JsonTokenType.String && (isId || isParent))
			{
				if (isId) id = Hash(Text(r, buffer));
				else parent = Hash(Text(r, buffer));
			}
			else if (isVisible) visible = r.TokenType != JsonTokenType.False;
			r.Skip();
		}
		sink.Folder(id, parent, visible);
	}

	/// A feature object's members, in any order; the reader ends on its closing brace.
	static void Feature(ref Utf8JsonReader r, Sink sink)
	{
		Span<byte> key = stackalloc byte[MaxToken], text = stackalloc byte[MaxToken];
		sink.FeatureStart();
		try
		{
			while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
			{
				var properties = r.ValueTextEquals("properties"u8);
				var geometry = r.ValueTextEquals("geometry"u8);
				r.Read();
				if (r.TokenType != JsonTokenType.StartObject) r.Skip();
				else if (geometry) Geometry(ref r, sink, text);
				else if (properties) Properties(ref r, sink, key, text);
				else r.Skip();
			}
		}
		// A feature cut by a fault is still ended, so Scan and Trace, which walk the same bytes
		// to the same fault, stay in step.
		finally { sink.FeatureEnd(); }
	}

	/// A "properties" object: each value that is not an object or array is reported.
	static void Properties(ref Utf8JsonReader r, Sink sink, scoped Span<byte> key, scoped Span<byte> text)
	{
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var name = Text(r, key);
			r.Read();
			if (r.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray) r.Skip();
			else sink.Property(name, r.TokenType, Text(r, text),
				r.TokenType == JsonTokenType.Number ? Number(r) : double.NaN);
		}
	}

	/// A geometry object; only a type the survey knows gives positions. Coordinates after the
	/// type are walked where they stand, up to any fault; coordinates before it are walked from
	/// a copy of the reader once the object has ended.
	static void Geometry(ref Utf8JsonReader r, Sink sink, scoped Span<byte> buffer)
	{
		var known = false;
		var coordinates = r;
		var found = false;
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var type = r.ValueTextEquals("type"u8);
			var isCoordinates = r.ValueTextEquals("coordinates"u8);
			r.Read();
			if (type && r.TokenType == JsonTokenType.String)
			{
				var name = Text(r, buffer);
				sink.GeometryType(name);
				known = GeomOf(name) != Geom.None;
			}
			else if (isCoordinates && r.TokenType == JsonTokenType.StartArray)
			{
				// At depth 0 the position's part is its own array.
				if (known) Positions(ref r, sink, 0, r.TokenStartIndex);
				else
				{
					coordinates = r;
					found = true;
				}
			}
			r.Skip();
		}
		if (known && found) Positions(ref coordinates, sink, 0, coordinates.TokenStartIndex);
	}

	/// <summary>
	/// One array of "coordinates", depth arrays below it: a position when it starts with two
	/// numbers (lon, lat; more are ignored), else a container whose arrays are one level deeper.
	/// `part` is the array that holds this one.
	/// </summary>
	static void Positions(ref Utf8JsonReader r, Sink sink, int depth, long part)
	{
		var self = r.TokenStartIndex;
		var position = false;
		var lon = double.NaN;
		for (var i = 0; r.Read() && r.TokenType != JsonTokenType.EndArray; i++)
		{
			var number = r.TokenType == JsonTokenType.Number;
			if (i == 0 && number)
			{
				position = true;
				lon = Number(r);
			}
			else if (i == 1 && position && number) sink.Position(depth, part, lon, Number(r));
			else if (!position && r.TokenType == JsonTokenType.StartArray) Positions(ref r, sink, depth + 1, self);
			else r.Skip();
		}
	}

	/// A number token's value; NaN where it does not fit a double.
	static double Number(in Utf8JsonReader r) => r.TryGetDouble(out var d) ? d : double.NaN;

	/// <summary>Where a position lands on the card: scale and offset over the Mercator unit square.</summary>
	public readonly record struct Frame(double Scale, double OffsetX, double OffsetY, bool Wrap)
	{
		public SKPoint Map(double lon, double lat)
		{
			// Moves negative longitudes past 180 to match the MinX2 bounds that Fit chose when it
			// set Wrap.
			if (Wrap && lon < 0) lon += 360;
			return new SKPoint((float)((lon + 180) / 360 * Scale + OffsetX), (float)(MercY(lat) * Scale + OffsetY));
		}
	}

	/// <summary>The traced geometry in screen space: each part starts at an index into Vertices.</summary>
	public sealed class Sketch
	{
		public int Stride;
		public bool Truncated;
		public readonly List<SKPoint> Vertices = [];
		public readonly List<int> Parts = [];
		public readonly List<(Item Item, int First, int Count)> Lines = [];
		public readonly List<(Item Item, int First, int Count)> Areas = [];
		public readonly List<(SKPoint At, int Icon)> Points = [];
	}

	/// <summary>
	/// Projects `json` against a survey taken of the same bytes; `json` is only read.
	/// </summary>
	public static Sketch Trace(ReadOnlySpan<byte> json, Survey survey, Frame frame)
	{
		var tracer = new Tracer(survey, frame, StrideOf(survey));
		if (survey.Vertices > 0) Walk(json, tracer, false);
		return tracer.Sketch;
	}

	public static Sketch Trace(IReadOnlyList<Source> sources, Survey survey, Frame frame)
	{
		var tracer = new Tracer(survey, frame, StrideOf(survey));
		if (survey.Vertices > 0)
			foreach (var source in sources)
				Walk(source.Json.Span, tracer, source.FeatureAtRoot);
		return tracer.Sketch;
	}

	/// The survey's total is the most the trace will ask for; past MaxVertices only every
	/// stride-th vertex is considered.
	static int StrideOf(Survey survey) => Math.Max(1, (int)Math.Ceiling(survey.Vertices / (double)MaxVertices));

	sealed class Tracer(Survey survey, Frame frame, int stride) : Sink
	{
		public readonly Sketch Sketch = new() { Stride = stride };

		int _feature = -1;
		int _firstPart;
		int _n;
		Item _item;
		long _part;
		bool _skip;
		SKPoint _last;
		SKPoint? _pending;
		double _budget = MaxStroke;

		// Features arrive in the survey's order; only the shown ones are traced.
		public override void FeatureStart()
		{
			// An item past the survey's end, or one not shown, leaves _item null, and the whole
			// feature is skipped.
			_item = ++_feature < survey.Items.Count && survey.Items[_feature] is { Shown: true } item ? item : null;
			_firstPart = Sketch.Parts.Count;
			// long.MinValue marks that no part has started, so the first accepted position always
			// opens one.
			_part = long.MinValue;
			_pending = null;
		}

		public override void Position(int depth, long part, double lon, double lat)
		{
			var f = _item;
			if (f == null || depth != f.Depth || !InRange(lon, lat)) return;

			// A point feature draws once, at its first position.
			if (f.Geom == Geom.Point)
			{
				if (_part == long.MinValue)
				{
					_part = part;
					Sketch.Points.Add((frame.Map(lon, lat), f.Icon));
				}
				return;
			}

			if (part != _part)
			{
				Flush();
				// The part is charged before its first vertex. Once the budget is spent, every
				// later part is refused and its positions are dropped.
				_skip = !Spend(PartCost);
				_part = part;
				if (_skip) return;

				var start = frame.Map(lon, lat);
				Sketch.Parts.Add(Sketch.Vertices.Count);
				Sketch.Vertices.Add(start);
				_last = start;
				_n = 0;
				return;
			}
			if (_skip) return;

			// Off-stride vertices and those under a pixel from the last kept one wait as pending,
			// so a part still ends where it ends.
			var at = frame.Map(lon, lat);
			// The part's first vertex is not counted in _n, so with stride 3 the third, sixth and
			// later following vertices are kept.
			if (++_n % stride != 0 || Math.Abs(at.X - _last.X) < 0.7f && Math.Abs(at.Y - _last.Y) < 0.7f)
			{
				_pending = at;
				return;
			}
			Add(at);
		}

		public override void FeatureEnd()
		{
			var f = _item;
			if (f == null || f.Geom == Geom.Point) return;

			Flush();
			var parts = Sketch.Parts.Count - _firstPart;
			// Only a feature that afforded at least one part is listed. Its parts are consecutive
			// from _firstPart.
			if (parts > 0) (f.IsTrack ? Sketch.Lines : Sketch.Areas).Add((f, _firstPart, parts));
		}

		void Add(SKPoint at)
		{
			_pending = null;
			// A vertex the budget refuses is not added, and _last does not move.
			if (!Spend(SKPoint.Distance(_last, at))) return;
			Sketch.Vertices.Add(at);
			_last = at;
		}

		bool Spend(double cost)
		{
			// The check comes before the charge, so the last accepted cost can take the budget
			// below zero. Truncated records that something was refused.
			if (_budget <= 0)
			{
				Sketch.Truncated = true;
				return false;
			}
			_budget -= cost;
			return true;
		}

		void Flush()
		{
			if (_pending is { } at) Add(at);
			_pending = null;
		}
	}

	/// <summary>The plate behind everything, and the default area and line colors.</summary>
	public static readonly SKColor Plate = new(7, 23, 30);
	public static readonly SKColor Sunset = new(255, 139, 51);
	public static readonly SKColor Harbor = new(82, 130, 199);

	/// <summary>
	/// The whole card: the plate, the relief when there is one or generated topography
	/// when there is none, then the geometry.
	/// </summary>
	public static void Draw(SKCanvas c, int width, int height, Sketch sketch, Mosaic relief,
		ulong seed, float ui = 1, bool dotsOnly = false)
	{
		var assets = CardAssets.Get();
		DrawPlate(c, width, height, assets);

		if (relief != null) Contours.Draw(c, relief, ui);
		else Topo(c, width, height, seed, ui);

		DrawGeometry(c, sketch, assets, ui, dotsOnly);
	}

	public static void DrawPlate(SKCanvas c, int width, int height, CardAssets assets)
	{
		c.Clear(Plate);
		using var grain = new SKPaint();
		using (var shader = assets.Grain.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat))
		{
			grain.Shader = shader;
			c.DrawRect(0, 0, width, height, grain);
		}
		// The second tiling is shifted by 64 units so that its repeat does not line up with the
		// first.
		using (var shader = assets.Grain.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat,
			SKMatrix.CreateTranslation(64, 64)))
		{
			grain.Shader = shader;
			c.DrawRect(0, 0, width, height, grain);
		}
		grain.Shader = null;
	}

	/// Great-circle distance in meters, by the haversine formula.
	public static double Meters(double lat1, double lon1, double lat2, double lon2)
	{
		// Mean Earth radius in meters. At this radius one degree of latitude comes to about
		// 111,195 m.
		const double R = 6_371_008.8;
		double D(double d) => d * Math.PI / 180;
		var dLat = D(lat2 - lat1) / 2;
		var dLon = D(lon2 - lon1) / 2;
		var a = Math.Sin(dLat) * Math.Sin(dLat)
			+ Math.Cos(D(lat1)) * Math.Cos(D(lat2)) * Math.Sin(dLon) * Math.Sin(dLon);
		// Rounding can push a slightly past 1, and Asin would then return NaN.
		return 2 * R * Math.Asin(Math.Sqrt(Math.Min(1, a)));
	}

	public static Frame Fit(Survey survey, SKRect box)
	{
		var lo = double.MaxValue;  var hi = double.MinValue;      // split at the antimeridian
		var lo2 = double.MaxValue; var hi2 = double.MinValue;     // split at the prime meridian
		var ty0 = double.MaxValue; var ty1 = double.MinValue;
		var any = false;

		// Every shown feature, not only the ones traced: a feature cut by the budget
		// still lands inside the frame.
		foreach (var f in survey.Items) { if (!f.Shown) continue; any = true;
			lo = Math.Min(lo, f.MinX); hi = Math.Max(hi, f.MaxX);
			lo2 = Math.Min(lo2, f.MinX2); hi2 = Math.Max(hi2, f.MaxX2);
			ty0 = Math.Min(ty0, f.MinY); ty1 = Math.Max(ty1, f.MaxY); }

		// With nothing shown, the frame maps the unit square unscaled.
		if (!any) return new Frame(1, 0, 0, false);

		// Example: features at longitudes 170 and -170 span 0.944 in the first frame but 0.056 in
		// the second, so the second frame is used and Wrap is set.
		var wrap = hi2 - lo2 < hi - lo;
		if (wrap) (lo, hi) = (lo2, hi2);

		var w = hi - lo;
		var h = ty1 - ty0;
		// A zero span, as for a single point, leaves that axis unconstrained. With both spans zero
		// the scale is MaxScale.
		var scale = Math.Min(MaxScale, Math.Min(w > 0 ? box.Width / w : double.MaxValue,
			h > 0 ? box.Height / h : double.MaxValue));
		// Puts the midpoint of the bounds on the middle of the box.
		return new Frame(scale, box.MidX - (lo + hi) / 2 * scale, box.MidY - (ty0 + ty1) / 2 * scale, wrap);
	}

	public static ulong Hash(ReadOnlySpan<byte> s)
	{
		// FNV-1a over the bytes. 0 is kept for no folder, so empty text returns it and a hash that
		// comes out as 0 becomes 1.
		if (s.IsEmpty) return 0;
		var h = 0xCBF29CE484222325UL;
		foreach (var b in s) { h = (h ^ b) * 0x100000001B3UL; }
		return h == 0 ? 1 : h;
	}
}
