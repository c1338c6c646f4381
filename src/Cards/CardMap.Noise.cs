/*
 * Fractal value noise: Lattice hashes each integer grid point to a value in [0, 1], Noise blends
 * the four surrounding values smoothly, and Fbm sums octaves of it.
 */
namespace Ralvovia.Cards;

public static partial class CardMap
{
	static double Fbm(double x, double y)
	{
		// Five octaves, each at half the amplitude and twice the frequency, keep the sum within
		// [0, 0.96875].
		double v = 0, amp = 0.5, freq = 1;
		for (var i = 0; i < 5; i++)
		{
			v += amp * Noise(x * freq + i * 1.7, y * freq + i * 2.3);
			amp *= 0.5; freq *= 2;
		}
		return v;
	}

	static double Noise(double x, double y)
	{
		var ix = (int)Math.Floor(x);
		var iy = (int)Math.Floor(y);
		var fx = x - ix;
		var fy = y - iy;

		fx = fx * fx * (3 - 2 * fx);
		fy = fy * fy * (3 - 2 * fy);

		var a = Lattice(ix, iy);
		var b = Lattice(ix + 1, iy);
		var d = Lattice(ix, iy + 1);
		var e = Lattice(ix + 1, iy + 1);

		return a + (b - a) * fx + (d - a) * fy + (a - b - d + e) * fx * fy;
	}

	static double Lattice(int ix, int iy)
	{
		var h = ix * 374761393 + iy * 668265263;
		var v = (h ^ (h >> 13)) * 1274126177;
		return (uint)(v ^ (v >> 16)) / 4294967295.0;
	}
}
