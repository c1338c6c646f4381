namespace Ralvovia.Cards;

public static partial class CardMap
{
	struct Level
	{
		public float Value;
	}

	/// <summary>
	/// Where in [a, b] the level crosses. A tie is the middle.
	/// </summary>
	static float Crossing(float a, float b, ref Level level) => Math.Abs(b - a) < 1e-7f
		? .5f : (level.Value - a) / (b - a);

	/// <summary>
	/// One square's arms for each of the sixteen corner masks, as pairs of edges joined.
	/// </summary>
	internal static readonly (int From, int To)[][] Squares =
	[
		[], [(3, 2)], [(2, 1)], [(3, 1)], [(0, 1)], [(0, 1), (3, 2)], [(0, 2)], [(0, 3)],
		[(0, 3)], [(0, 2)], [(0, 3), (2, 1)], [(0, 1)], [(3, 1)], [(2, 1)], [(3, 2)], [],
	];
}
