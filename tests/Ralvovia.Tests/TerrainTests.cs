using Ralvovia.Cards;
using SkiaSharp;

namespace Ralvovia.Tests;

public class TerrainTests
{
    static readonly byte[] Ramp = Sandbox.TerrariumPng((x, y) => x * 10 + y / 256f);

    [Fact]
    public void Terrarium_png_decodes_to_its_heights()
    {
        var heights = new float[256 * 256];

        Assert.True(Terrarium.TryDecode(Ramp, heights));
        Assert.Equal(0f, heights[0]);
        Assert.Equal(2550 + 7 / 256f, heights[7 * 256 + 255]);
    }

    [Theory]
    [InlineData("cut")]
    [InlineData("trailing")]
    [InlineData("signature")]
    [InlineData("size")]
    public void Malformed_png_is_refused(string fault)
    {
        var png = fault switch
        {
            "cut" => Ramp[..^20],
            "trailing" => [.. Ramp, 0],
            "signature" => [0, .. Ramp[1..]],
            _ => Sandbox.TerrariumPng((x, y) => 100, 128),
        };

        Assert.False(Terrarium.TryDecode(png, new float[256 * 256]));
    }

    [Theory]
    [InlineData(500, 3000, 500, 500)]   // a spike on land is bridged
    [InlineData(0, -300, 500, -300)]    // a trench beside the sea is a coastline, left alone
    public void Repair_bridges_spikes_but_not_coastlines(float left, float odd, float right, float expected)
    {
        var heights = new float[256 * 256];
        for (var i = 0; i < heights.Length; i++) heights[i] = (i % 256) switch { < 100 => left, 100 => odd, _ => right };

        Terrarium.Repair(heights, texelMeters: 1);

        Assert.Equal(expected, heights[5 * 256 + 100]);
    }

    [Fact]
    public void Frame_across_the_antimeridian_reuses_tiles()
    {
        // The whole world is 512 card pixels wide, and longitude 180 sits at the card's middle.
        var plan = TerrainPlan.For(new CardMap.Frame(512, 240 - 512, 0, false), 480, 270);

        Assert.Equal(new Tile(0, 0, 0), Assert.Single(plan.Tiles));
        Assert.Equal(2, plan.Columns);
        Assert.Equal("0/0/0.png", plan.Tiles[0].Path);

        var mosaic = Mosaic.Build(plan, [Ramp]);
        // West of the seam the tile's east side, east of it the same tile's west side again.
        Assert.Equal(1855.2f, mosaic.At(100, 100), 1);
        Assert.Equal(795.2f, mosaic.At(400, 100), 1);
        Assert.True(float.IsNaN(mosaic.At(100, 600)));
        Assert.Null(Mosaic.Build(plan, [Ramp[..^20]]));
    }

    [Theory]
    [InlineData(null, 100, 0)]
    [InlineData(1000.0, 100, 20)]
    [InlineData(10_000.0, 100, 100)]
    [InlineData(1e9, 1, 2000)]
    public void Contours_pick_the_finest_step_that_fits(double? slope, double target, int step)
        => Assert.Equal(step, Contours.StepFor(slope, target));

    [Fact]
    public void Contours_retry_a_coarser_step_past_MaxLength()
    {
        // 30 m a square: at 20 m the lines would run past MaxLength, at 50 m they fit.
        const int n = 400;
        var grid = new float[n * n];
        for (var i = 0; i < grid.Length; i++) grid[i] = 1 + 30 * (i % n);
        using var card = new SKBitmap(n * 3, n * 3);
        using var canvas = new SKCanvas(card);

        var result = Contours.Draw(canvas, grid, n, n, double.MaxValue);

        Assert.Equal((50, false), (result.Step, result.Truncated));
        Assert.InRange(result.Length, 1, Contours.MaxLength);
    }
}
