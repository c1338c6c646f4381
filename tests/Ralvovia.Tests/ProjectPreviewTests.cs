using System.Net;
using Ralvovia.Cards;
using Ralvovia.Launcher;

namespace Ralvovia.Tests;

public class ProjectPreviewTests
{
    readonly string _cache = Sandbox.NewDir();
    int _fetches;

    static readonly byte[] Hills = Sandbox.TerrariumPng((x, y) => 1000 + 500 * MathF.Sin(x / 20f) * MathF.Cos(y / 25f));

    Task<byte[][]> Tiles(TerrainPlan plan, CancellationToken ct)
    {
        _fetches++;
        return Task.FromResult(plan.Tiles.Select(_ => Hills).ToArray());
    }

    Task<byte[][]> Down(TerrainPlan plan, CancellationToken ct)
    {
        _fetches++;
        throw new HttpRequestException("нет сети");
    }

    const string Track = """{"type":"Feature","properties":{},"geometry":{"type":"LineString","coordinates":[[42.40,43.24],[42.46,43.27]]}}""";

    static string Project()
    {
        var dir = Sandbox.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "tracks"));
        File.WriteAllText(Path.Combine(dir, "project.json"), """{"folders":[],"features":[]}""");
        File.WriteAllText(Path.Combine(dir, "tracks", "a.geojson"), Track);
        return dir;
    }

    Task<ProjectPreview.Result> Render(string dir, ProjectPreview.TileSource tiles, ProjectPreview.Limits? limits = null) =>
        ProjectPreview.RenderAsync(dir, _cache, limits ?? ProjectPreview.Default, tiles, CancellationToken.None);

    string[] Cached(string pattern) => Directory.Exists(_cache) ? Directory.GetFiles(_cache, pattern) : [];

    [Fact]
    public async Task Project_renders_with_relief_and_then_comes_from_the_cache()
    {
        ProjectPreview.ResumeTerrain();
        var dir = Project();

        var first = await Render(dir, Tiles);
        var second = await Render(dir, Tiles);

        Assert.Equal((true, null), (first.Stored, first.Problem));
        Assert.Single(Cached("*.png"));
        Assert.NotEmpty(Cached("*.tile"));
        Assert.Equal(first.Png, second.Png);
        Assert.Equal(1, _fetches);
    }

    [Fact]
    public async Task File_over_a_limit_is_reported_and_nothing_is_cached()
    {
        ProjectPreview.ResumeTerrain();

        var result = await Render(Project(), Tiles, ProjectPreview.Default with { File = 64 });

        Assert.Contains("tracks/a.geojson: сверх лимита", result.Problem);
        Assert.False(result.Stored);
        Assert.Empty(Cached("*.png"));
    }

    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task Failing_tiles_give_a_card_without_relief_and_a_pause()
    {
        var clock = new Clock(DateTimeOffset.UtcNow);
        ProjectPreview.Clock = clock;
        try
        {
            var dir = Project();
            var down = await Render(dir, Down);
            var paused = await Render(dir, Tiles);
            clock.Now += TimeSpan.FromMinutes(2);
            var back = await Render(dir, Tiles);

            Assert.StartsWith("рельеф не пришёл — узор (нет сети)", down.Problem);
            Assert.False(down.Stored);
            Assert.NotEqual(down.Png, back.Png);
            // In the pause nothing is fetched and nothing is cached; after it the tiles come.
            Assert.Equal((false, null), (paused.Stored, paused.Problem));
            Assert.Equal(down.Png, paused.Png);
            Assert.Equal(2, _fetches);
            Assert.True(back.Stored);
        }
        finally
        {
            ProjectPreview.Clock = TimeProvider.System;
            ProjectPreview.ResumeTerrain();
        }
    }

    [Fact]
    public void Folder_with_only_a_publication_is_read_as_that_file()
    {
        var dir = Sandbox.NewDir();
        File.WriteAllText(Path.Combine(dir, ProjectPreview.Publication), "{}");

        var (files, complete) = ProjectPreview.List(dir, ProjectPreview.Default);

        Assert.True(complete);
        Assert.Equal((ProjectPreview.Publication, false), (Assert.Single(files).Name, files[0].FeatureAtRoot));
        Assert.DoesNotContain(ProjectPreview.List(Project(), ProjectPreview.Default).Files, f => f.Name == ProjectPreview.Publication);
    }

    sealed class Server(HttpStatusCode status) : HttpMessageHandler
    {
        public readonly List<string> Asked = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(Hills) });
        }
    }

    [Fact]
    public async Task Download_asks_each_tile_and_fails_on_anything_but_200()
    {
        var plan = TerrainPlan.For(new CardMap.Frame(512, 240 - 512, 0, false), 480, 270);
        var ok = new Server(HttpStatusCode.OK);
        using var client = new HttpClient(ok) { BaseAddress = new Uri("http://127.0.0.1/terrarium/") };

        Assert.Equal([Hills], await ProjectPreview.DownloadAsync(client, plan, CancellationToken.None));
        Assert.Equal(["/terrarium/0/0/0.png"], ok.Asked);

        using var moved = new HttpClient(new Server(HttpStatusCode.Found)) { BaseAddress = client.BaseAddress };
        await Assert.ThrowsAsync<HttpRequestException>(() => ProjectPreview.DownloadAsync(moved, plan, CancellationToken.None));
    }

    [Fact]
    public async Task Tidy_keeps_listed_projects_and_fresh_unfinished_writes()
    {
        ProjectPreview.ResumeTerrain();
        var kept = Project();
        await Render(kept, Tiles);
        var ours = Directory.GetFiles(_cache);
        var gone = Path.Combine(_cache, "0123456789abcdef.0-0-0.tile");
        var fresh = Path.Combine(_cache, "0123456789abcdef.key.png.1.tmp");
        var old = Path.Combine(_cache, "0123456789abcdef.key.png.2.tmp");
        foreach (var f in new[] { gone, fresh, old }) File.WriteAllText(f, "");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-2));

        ProjectPreview.Tidy(_cache, [kept + Path.DirectorySeparatorChar]);

        Assert.Equal(ours.Append(fresh).Order(), Directory.GetFiles(_cache).Order());
        Assert.Equal(2, ours.Length);
    }
}
