/*
 * Renders a fixed-size PNG preview of a project folder. It lists the project's files, reads them
 * within count and byte limits, and hands them to CardMap to scan, fit and trace. It then draws
 * the result over a terrain relief mosaic when one can be had. Finished pictures are cached on
 * disk under a name made from a hash of the folder path and a hash of the file list, so an
 * unchanged project is served without reading its files. Terrain tiles are cached per project too,
 * and a failed download starts a shared pause during which renders skip the network. A picture is
 * stored only when nothing went wrong, so an incomplete one is drawn again next time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralvovia.Cards;

namespace Ralvovia.Launcher;

/// <summary>Превью карточки проекта: рисунок треков и областей поверх рельефа, с кэшем на диске.</summary>
public static class ProjectPreview
{
    public const int Width = 480;
    public const int Height = 270;
    private const float Ui = 1.25f;
    private const int Look = 1;

    /// <summary>
    /// At most 50,000 listed files, 32 &lt;&lt; 20 = 33,554,432 bytes per file and 64 &lt;&lt; 20 =
    /// 67,108,864 bytes read in total per render.
    /// </summary>
    public static readonly Limits Default = new(Files: 50_000, File: 32 << 20, Total: 64 << 20);

    /// <summary>
    /// Used alone only when the folder has no project.json.
    /// </summary>
    public const string Publication = "publication.geojson";

    /// <summary>
    /// Pictures and tiles share this one flat folder, and every file name starts with the project's
    /// 16-digit hex id and a dot.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Ralvovia", "previews");

    /// <summary>
    /// Read only for the terrain pause, so tests can move time.
    /// </summary>
    internal static TimeProvider Clock = TimeProvider.System;

    /// <summary>Пауза после неудачной загрузки рельефа.</summary>
    private static readonly TimeSpan TerrainPause = TimeSpan.FromSeconds(60);

    /// <summary>
    /// UTC ticks until which tile downloads are skipped, with 0 meaning no pause; it is shared by
    /// all renders and touched only through Interlocked.
    /// </summary>
    private static long _terrainDownUntil;

    /// <summary>
    /// Восстановить доступ к рельефу сразу, без ожидания паузы (тесты).
    /// </summary>
    internal static void ResumeTerrain() => Interlocked.Exchange(ref _terrainDownUntil, 0);

    /// <summary>
    /// Redirects, cookies and decompression are off, each request times out after 10 seconds, and a
    /// body larger than Terrarium.MaxPngBytes fails the read; tile paths resolve against the base
    /// address, which a non-empty RALVOVIA_TILES variable overrides.
    /// </summary>
    private static readonly HttpClient Tiles = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        MaxConnectionsPerServer = 4,
        AutomaticDecompression = DecompressionMethods.None,
    })
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("RALVOVIA_TILES") is { Length: > 0 } tiles ? tiles : "https://tiles.ralvovia.example/terrarium/"),
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = Terrarium.MaxPngBytes,
    };

    /// <summary>
    /// Caps the whole set of tile requests for one plan, on top of the per-request timeout.
    /// </summary>
    private static readonly TimeSpan TilesDeadline = TimeSpan.FromSeconds(15);


    public static Task<Result> RenderAsync(string dir, CancellationToken ct) =>
        RenderAsync(dir, CacheDir, Default, DownloadAsync, ct);

    internal static async Task<Result> RenderAsync(
        string dir, string cacheDir, Limits limits, TileSource tiles, CancellationToken ct)
    {
        var id = Id(dir);
        var (files, complete) = List(dir, limits);
        // For id 0x1f the name is "000000000000001f.<key>.png", so any change in the file list
        // gives a new name.
        var cache = Path.Combine(cacheDir, $"{id:x16}.{Key(files)}.png");

        // A partial listing is never served from cache, because its key does not cover every file;
        // an unreadable cached picture falls through to a fresh render.
        if (complete && File.Exists(cache))
            try { return new Result(File.ReadAllBytes(cache), Stored: true, null); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var problems = new List<string>();
        if (!complete) problems.Add("прочитаны не все файлы проекта");

        var sources = Read(files, limits, problems, ct);
        // Any file skipped over a limit or failing to read makes the result incomplete.
        complete &= problems.Count == 0;

        var scan = CardMap.Scan(sources);
        // The fit box leaves an 8% margin on every side: 38.4 = 0.08 × 480, 21.6 = 0.08 × 270,
        // 441.6 = 0.92 × 480 and 248.4 = 0.92 × 270.
        var fit = CardMap.Fit(scan, new SkiaSharp.SKRect(38.4f, 21.6f, 441.6f, 248.4f));
        var sketch = CardMap.Trace(sources, scan, fit);

        Mosaic? relief = null;
        // When the plan is null no relief is tried, and completeness is not affected.
        var plan = TerrainPlan.For(fit, Width, Height);
        if (plan is not null)
        {
            // Tiles stored earlier for this project are tried first; if any is missing or they do
            // not build, the network path below runs.
            var stored = StoredTiles(cacheDir, id, plan);
            if (stored is not null)
                relief = Mosaic.Build(plan, stored);

            // During the pause the picture is drawn without relief and marked incomplete, so it is
            // not cached and is redrawn once downloads resume.
            if (relief is null && Clock.GetUtcNow().UtcTicks < Interlocked.Read(ref _terrainDownUntil))
                complete = false;
            else if (relief is null)
            {
                try
                {
                    var pngs = await tiles(plan, ct);
                    relief = Mosaic.Build(plan, pngs);
                    if (relief is null)
                        problems.Add("тайл рельефа не разобрался — узор");
                    else
                        StoreTiles(cacheDir, id, plan, pngs);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    problems.Add("рельеф не пришёл — узор (" + ex.Message + ")");
                }

                if (relief is null)
                {
                    complete = false;
                    // A failure at time T blocks downloads for every project until T + 60 seconds.
                    Interlocked.Exchange(ref _terrainDownUntil, (Clock.GetUtcNow() + TerrainPause).UtcTicks);
                }
            }
        }

        // Checked before the costly draw, since the download step may have swallowed nothing but
        // still taken long.
        ct.ThrowIfCancellationRequested();
        var bytes = Draw(sketch, relief, id);

        // A failed store demotes the result to incomplete, so Stored never claims a picture that
        // is not on disk.
        if (complete)
            try { Store(cacheDir, cache, id, bytes); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add("не легло в кэш (" + ex.Message + ")");
                complete = false;
            }

        return new Result(bytes, complete, problems.Count == 0 ? null : string.Join("; ", problems));
    }

    private static ulong Id(string dir)
    {
        // "C:\p\" and "c:\P" both normalise to "C:\P", so they give the same id.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)).ToUpperInvariant();
        return CardMap.Hash(Encoding.UTF8.GetBytes(full));
    }

    /// <summary>
    /// With no project.json and a publication file present, only the publication is listed;
    /// otherwise project.json, the GeoJSON files in tracks and areas, and waypoints.geojson, each
    /// when present. A missing folder gives an empty, incomplete list.
    /// </summary>
    internal static (List<Entry> Files, bool Complete) List(string dir, Limits limits)
    {
        var files = new List<Entry>();
        var complete = true;

        try
        {
            if (!Directory.Exists(dir))
                return (files, false);

            var project = new FileInfo(Path.Combine(dir, "project.json"));
            var publication = new FileInfo(Path.Combine(dir, Publication));
            if (!project.Exists && publication.Exists)
                Add(string.Empty, publication, featureAtRoot: false);
            else
            {
                if (project.Exists)
                    Add(string.Empty, project, featureAtRoot: false);

                AddFolder("tracks");
                AddFolder("areas");
                var waypoints = new FileInfo(Path.Combine(dir, "waypoints.geojson"));
                if (waypoints is { Exists: true })
                    Add(string.Empty, waypoints, featureAtRoot: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            complete = false;
        }

        return (files, complete);

        void AddFolder(string name)
        {
            var folder = new DirectoryInfo(Path.Combine(dir, name));
            if (!folder.Exists)
                return;

            var json = new List<FileInfo>();
            foreach (var f in folder.EnumerateFiles())
            {
                if (!f.Name.EndsWith(".geojson", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Counts files already listed plus those gathered here, so the limit spans both
                // folders and the root files.
                if (files.Count + json.Count >= limits.Files)
                {
                    complete = false;
                    break;
                }

                json.Add(f);
            }

            // Ordinal sort keeps the list, and so the cache key, independent of directory
            // enumeration order.
            json.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (var f in json) Add(name + "/", f, featureAtRoot: true);
        }

        void Add(string prefix, FileInfo f, bool featureAtRoot)
        {
            if (files.Count >= limits.Files)
            {
                complete = false;
                return;
            }

            // The folder prefix keeps same-named files in tracks and areas distinct in the key.
            files.Add(new Entry(prefix + f.Name, f.FullName, f.Length, f.LastWriteTimeUtc, featureAtRoot));
        }
    }

    private static string Key(List<Entry> files)
    {
        var sb = new StringBuilder();
        // The card version, the look and the picture size are part of the key, so changing any
        // gives every project a new key and the old pictures are replaced on the next store.
        sb.Append(CultureInfo.InvariantCulture, $"{CardMap.Version}.{Look} {Width}x{Height}\n");
        foreach (var f in files)
            sb.Append(CultureInfo.InvariantCulture, $"{f.Name}\t{f.Length}\t{f.WrittenUtc.Ticks}\n");
        // Keeps the first 16 hex characters, which is 64 bits of the SHA-256.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16];
    }

    internal static List<CardMap.Source> Read(
        List<Entry> files, Limits limits, List<string> problems, CancellationToken ct)
    {
        var sources = new List<CardMap.Source>(files.Count);
        long total = 0;
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Sharing read, write and delete lets the file be read while another program has
                // it open.
                using var stream = new FileStream(
                    f.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                long len = stream.Length;
                // Length is taken from the open stream, and total counts only files actually read;
                // with 30, 30 and 10 MiB files under the default limits, the third makes 70 MiB
                // and is skipped, though a later smaller file may still fit.
                if (len > limits.File || total + len > limits.Total)
                {
                    problems.Add($"{f.Name}: сверх лимита ({len} байт)");
                    continue;
                }

                var bytes = new byte[len];
                // If the file shrank after opening, ReadExactly throws EndOfStreamException, an
                // IOException, and the file is reported below.
                stream.ReadExactly(bytes);
                total += len;
                sources.Add(new CardMap.Source(bytes, f.FeatureAtRoot));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add(f.Name + ": " + ex.Message);
            }
        }

        return sources;
    }

    internal static byte[] Draw(CardMap.Sketch sketch, Mosaic? relief, ulong seed)
    {
        using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(
            Width, Height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));

        CardMap.Draw(surface.Canvas, Width, Height, sketch, relief, seed, Ui, true);
        using var image = surface.Snapshot();
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// The write is atomic; afterwards every other picture with this project's id is deleted, so
    /// one picture per project remains. A write failure reaches the caller, while a delete failure
    /// is ignored.
    /// </summary>
    private static void Store(string cacheDir, string cache, ulong id, byte[] png)
    {
        Directory.CreateDirectory(cacheDir);
        AtomicFile.Write(cache, png, true);

        foreach (var other in Directory.EnumerateFiles(cacheDir, $"{id:x16}.*.png"))
            if (!string.Equals(other, cache, StringComparison.OrdinalIgnoreCase))
                try { File.Delete(other); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Produces a name of the form "&lt;id&gt;.&lt;Z&gt;-&lt;X&gt;-&lt;Y&gt;.tile".
    /// </summary>
    private static string TileFile(string cacheDir, ulong id, Tile t) =>
        Path.Combine(cacheDir, string.Create(CultureInfo.InvariantCulture, $"{id:x16}.{t.Z}-{t.X}-{t.Y}.tile"));

    /// <summary>
    /// All or nothing: returns null if any planned tile is missing, unreadable or larger than
    /// Terrarium.MaxPngBytes.
    /// </summary>
    private static byte[][]? StoredTiles(string cacheDir, ulong id, TerrainPlan plan)
    {
        var pngs = new byte[plan.Tiles.Count][];
        try
        {
            for (int i = 0; i < pngs.Length; i++)
            {
                using var stream = File.OpenRead(TileFile(cacheDir, id, plan.Tiles[i]));
                // Same ceiling as the HTTP response buffer; an oversized cached tile forces a fresh
                // download.
                if (stream.Length > Terrarium.MaxPngBytes) return null;
                pngs[i] = new byte[stream.Length];
                stream.ReadExactly(pngs[i]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return pngs;
    }

    /// <summary>
    /// Writes every tile, then deletes this project's tiles that are not in the current plan; any
    /// I/O error silently abandons the rest, and a partial set then fails the all-or-nothing read.
    /// </summary>
    private static void StoreTiles(string cacheDir, ulong id, TerrainPlan plan, byte[][] pngs)
    {
        try
        {
            Directory.CreateDirectory(cacheDir);
            var fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pngs.Length; i++)
            {
                var path = TileFile(cacheDir, id, plan.Tiles[i]);
                AtomicFile.Write(path, pngs[i], true);
                fresh.Add(path);
            }

            foreach (var other in Directory.EnumerateFiles(cacheDir, $"{id:x16}.*.tile"))
                if (!fresh.Contains(other))
                    File.Delete(other);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void Tidy(IEnumerable<string> projects) => Tidy(CacheDir, projects);

    internal static void Tidy(string cacheDir, IEnumerable<string> projects)
    {
        try
        {
            if (!Directory.Exists(cacheDir)) return;
            // Each kept prefix is the 16 hex digits plus the dot, 17 characters, matching the
            // start of the cache file names.
            var keep = projects.Select(p => $"{Id(p):x16}.").ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var f in new DirectoryInfo(cacheDir).EnumerateFiles())
            {
                // Pictures and tiles survive only if their prefix belongs to a listed project; any
                // other file survives only if written within the last hour. This uses
                // DateTime.UtcNow, not Clock.
                bool mine = (f.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || f.Name.EndsWith(".tile", StringComparison.OrdinalIgnoreCase))
                    ? f.Name.Length > 17 && keep.Contains(f.Name[..17])
                    : f.LastWriteTimeUtc > DateTime.UtcNow.AddHours(-1);
                if (!mine)
                    try { f.Delete(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static Task<byte[][]> DownloadAsync(TerrainPlan plan, CancellationToken ct) =>
        DownloadAsync(Tiles, plan, ct);

    internal static async Task<byte[][]> DownloadAsync(
        HttpClient tiles, TerrainPlan plan, CancellationToken ct)
    {
        // Either the caller's token or the 15-second deadline cancels every pending tile request.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TilesDeadline);
        // Requests run concurrently, and WhenAll returns the bytes in plan order; one failure
        // faults the whole download.
        return await Task.WhenAll(plan.Tiles.Select(async t =>
        {
            using var response = await tiles.GetAsync(t.Path, deadline.Token);
            // Only 200 is accepted, and since redirects are not followed, a 3xx answer fails too.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException($"ответ {(int)response.StatusCode}");
            return await response.Content.ReadAsByteArrayAsync(deadline.Token);
        }));
    }

    /// <summary>
    /// Lets tests replace the network with their own tile bytes.
    /// </summary>
    internal delegate Task<byte[][]> TileSource(TerrainPlan plan, CancellationToken ct);

    /// <summary>
    /// Files counts listed entries, and File and Total are in bytes.
    /// </summary>
    public sealed record Limits(int Files, long File, long Total);

    /// <summary>
    /// Name, Length and WrittenUtc form the cache key, and FeatureAtRoot is passed on to
    /// CardMap.Source.
    /// </summary>
    public readonly record struct Entry(
        string Name, string FullPath, long Length, DateTime WrittenUtc, bool FeatureAtRoot);

    /// <summary>
    /// Stored is true only for a complete picture that is on disk; Problem joins every recorded
    /// problem with "; ", or is null when there are none.
    /// </summary>
    public readonly record struct Result(byte[] Png, bool Stored, string? Problem);
}
