// Stand-in for the hub's two servers, the terrain tile server and the statistics server, on the
// loopback address that --urls gives it. Tiles are computed from their z/x/y: smooth hills a few
// kilometres across, from sea level to about 3000 m, as Terrarium PNGs.
using SkiaSharp;

var app = WebApplication.Create(args);

app.MapGet("/terrarium/{z:int}/{x:int}/{y:int}.png", (int z, int x, int y) =>
    z is < 0 or > 22 || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z
        ? Results.NotFound()
        : Results.File(Tile(z, x, y), "image/png"));

app.MapPost("/hub/events", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    Console.WriteLine($"событие: {await reader.ReadToEndAsync()}");
    return Results.NoContent();
});

app.Run();

/// Terrarium: height + 32768 = R·256 + G + B/256.
static byte[] Tile(int z, int x, int y)
{
    const int size = 256;
    using var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Opaque));
    var world = (double)size * (1L << z);
    for (var py = 0; py < size; py++)
    {
        var lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (y * size + py + 0.5) / world))) * 180 / Math.PI;
        for (var px = 0; px < size; px++)
        {
            var lon = (x * size + px + 0.5) / world * 360 - 180;
            var value = Math.Round((Height(lon, lat) + 32768) * 256);
            bitmap.SetPixel(px, py, new SKColor((byte)(value / 65536), (byte)(value / 256 % 256), (byte)(value % 256)));
        }
    }
    using var image = SKImage.FromBitmap(bitmap);
    using var data = image.Encode(SKEncodedImageFormat.Png, 100);
    return data.ToArray();
}

/// Hills in metres: waves a few kilometres long over the ground's east and north distances.
static double Height(double lon, double lat)
{
    var east = lon * 111.32 * Math.Cos(lat * Math.PI / 180);
    var north = lat * 110.57;
    var hills = Math.Sin(east / 1.3) * Math.Cos(north / 1.1) + 0.6 * Math.Sin((east + north) / 2.9)
        + 0.4 * Math.Cos((east - 2 * north) / 0.7);
    // hills lies within ±2: from sea level to 3000 m.
    return 1500 + 750 * hills;
}
