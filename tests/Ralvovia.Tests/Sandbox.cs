using System.Runtime.CompilerServices;
using SkiaSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvovia.Tests;

/// <summary>
/// The user's data folders point into a temporary folder before any class of the hub reads them:
/// on Linux LocalApplicationData follows XDG_DATA_HOME, UserProfile and MyDocuments follow HOME.
/// </summary>
static class Sandbox
{
    public static readonly string Root = Directory.CreateTempSubdirectory("ralvovia-tests-").FullName;

    /// <summary>The hub's data folder, LocalApplicationData/Ralvovia.</summary>
    public static string Data => Path.Combine(Root, "data", "Ralvovia");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        // Statistics go to this machine, where nothing listens unless a test does.
        Environment.SetEnvironmentVariable("RALVOVIA_TELEMETRY", "http://127.0.0.1:9/hub/events");
    }

    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A Terrarium PNG: height + 32768 = R·256 + G + B/256.</summary>
    public static byte[] TerrariumPng(Func<int, int, float> height, int size = 256)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Opaque));
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var v = (int)Math.Round((height(x, y) + 32768) * 256);
                bitmap.SetPixel(x, y, new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v));
            }
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
