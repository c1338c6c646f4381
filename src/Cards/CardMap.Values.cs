using SkiaSharp;

namespace Ralvovia.Cards;

public static partial class CardMap
{
	/// <summary>
	/// The icons a marker-symbol may name; any other name is Marker.
	/// </summary>
	public static readonly string[] IconIds =
		["water", "camp", "ford", "danger", "evacuation", "pass", "signal",
		 "hut", "summit", "bus", "view", "shop", "star", "marker"];

	/// <summary>IconIds as bytes, for comparing against the file's text.</summary>
	static readonly byte[][] IconKeys = IconIds.Select(System.Text.Encoding.ASCII.GetBytes).ToArray();

	/// <summary>Where unknown symbols land: the last id.</summary>
	public static readonly int Marker = IconIds.Length - 1;

	public const int NoIcon = -1;

	static int IconOf(ReadOnlySpan<byte> id)
	{
		// The last key is skipped because any unmatched name, "marker" included, already ends up
		// as Marker.
		for (var i = 0; i < IconKeys.Length - 1; i++) if (id.SequenceEqual(IconKeys[i])) return i;
		return Marker;
	}

	/// <summary>
	/// A color as the file wrote it: "#" then three or six hex digits. Anything else,
	/// "none" included, is none.
	/// </summary>
	public static SKColor? Color(ReadOnlySpan<byte> s)
	{
		// Only "#" followed by 3 or 6 hex digits passes. Names, "none" and forms with alpha return
		// null.
		if (s.Length is not (4 or 7) || s[0] != (byte)'#') return null;

		uint rgb = 0;
		foreach (var b in s[1..])
		{
			var d = b is >= (byte)'0' and <= (byte)'9' ? b - '0'
				: ((b | 0x20) is >= 'a' and <= 'f' ? (b | 0x20) - 'a' + 10 : -1);
			if (d < 0) return null;
			rgb = (rgb << 4) | (uint)d;
		}

		// "#abc" is the #aabbcc shorthand: a nibble means that nibble, twice, so 0xA is
		// AA rather than A0, and "#fff" is the white it says rather than near black.
		if (s.Length == 4) rgb = ((rgb >> 8) & 0xF) * 0x110000 + ((rgb >> 4) & 0xF) * 0x1100 + (rgb & 0xF) * 0x11;

		// The color is always opaque. Opacity comes from the separate opacity fields.
		return new SKColor(0xFF00_0000 | rgb);
	}

	static bool InRange(double lon, double lat) => Math.Abs(lon) <= 180 && Math.Abs(lat) <= MaxLatitude;

	public static double MercY(double lat)
	{
		var s = Math.Sin(lat * Math.PI / 180);
		// Latitude 0 maps to 0.5 and MaxLatitude to about 0. Southern latitudes approach 1.
		return 0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI);
	}
}
