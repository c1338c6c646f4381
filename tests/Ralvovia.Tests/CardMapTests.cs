using System.Text;
using Ralvovia.Cards;
using Ralvovia.Launcher;
using SkiaSharp;

namespace Ralvovia.Tests;

public class CardMapTests
{
    static CardMap.Source Doc(string json, bool featureAtRoot = false) => new(Encoding.UTF8.GetBytes(json), featureAtRoot);

    /// Survey, fit and trace, as ProjectPreview joins them.
    static (CardMap.Survey Scan, CardMap.Sketch Sketch) Card(params CardMap.Source[] sources)
    {
        var scan = CardMap.Scan(sources);
        return (scan, CardMap.Trace(sources, scan, CardMap.Fit(scan, new SKRect(38.4f, 21.6f, 441.6f, 248.4f))));
    }

    const string Line = """{"type":"Feature","properties":{},"geometry":{"type":"LineString","coordinates":[[10,45],[10,46]]}}""";

    [Fact]
    public void Collection_lands_in_lines_areas_and_points()
    {
        // Members in any order: geometry before properties, type after coordinates.
        var (scan, sketch) = Card(Doc("""
            {"type":"FeatureCollection","features":[
              {"geometry":{"coordinates":[[10,45],[10,46,1200]],"type":"LineString"},"properties":{"stroke":"#f00","name":{"ru":"x"}}},
              {"type":"Feature","properties":{},"geometry":{"type":"Polygon","coordinates":[
                [[10,45],[11,45],[11,46],[10,45]],[[10.2,45.2],[10.4,45.2],[10.4,45.4],[10.2,45.2]]]}},
              {"type":"Feature","properties":{"marker-symbol":"camp"},"geometry":{"type":"Point","coordinates":[10.5,45.5]}}]}
            """));

        Assert.Equal((1, 1, 1), (scan.Tracks, scan.Areas, scan.Points));
        // One degree of latitude by the haversine formula.
        Assert.Equal(111_195.08, scan.Items[0].Meters, 0.01);
        Assert.Equal(SKColors.Red, scan.Items[0].Stroke);
        Assert.Equal(1, Assert.Single(sketch.Lines).Count);
        Assert.Equal(2, Assert.Single(sketch.Areas).Count);   // outer ring and hole
        Assert.Equal(Array.IndexOf(CardMap.IconIds, "camp"), Assert.Single(sketch.Points).Icon);
    }

    [Fact]
    public void Track_length_leaves_out_the_gap_between_its_lines()
    {
        var scan = CardMap.Scan([Doc("""{"features":[{"properties":{},"geometry":{"type":"MultiLineString","coordinates":""" +
            """[[[10,45],[10,46]],[[20,45],[20,46]]]}}]}""")]);

        Assert.Equal(2 * 111_195.08, scan.Meters, 0.02);
    }

    [Theory]
    [InlineData("""{"folders":[{"id":"a","visible":false},{"id":"b","parent":"a"}],"features":[""" +
        """{"properties":{"folder":"b"},"geometry":{"type":"LineString","coordinates":[[10,45],[10,46]]}}]}""")]
    [InlineData("""{"features":[{"properties":{},"geometry":{"type":"Polygon","coordinates":[[10,45],[11,45],[11,46]]}}]}""")]
    [InlineData("""{"features":[{"properties":{"visible":false},"geometry":{"type":"LineString","coordinates":[[10,45],[10,46]]}}]}""")]
    [InlineData("""{"features":[{"properties":{},"geometry":{"type":"MultiPoint","coordinates":[[10,45],[10,46]]}}]}""")]
    public void Feature_not_shown(string json)
    {
        var (scan, sketch) = Card(Doc(json));

        Assert.False(Assert.Single(scan.Items).Shown);
        Assert.Empty(sketch.Lines);
        Assert.Empty(sketch.Areas);
    }

    [Theory]
    [InlineData("""{"features":[""" + Line + """,{"properties":{},"geometry":{"type":"LineString","coordinates":[[10,45],[1""", 3)]
    [InlineData("""{"features":[""" + Line + """,]}""", 2)]
    public void Broken_document_keeps_what_comes_before_the_fault(string json, int vertices)
    {
        var (scan, sketch) = Card(Doc(json));

        Assert.Equal(vertices, scan.Vertices);
        Assert.True(scan.Items[0].Shown);
        Assert.Same(scan.Items[0], sketch.Lines[0].Item);
    }

    [Fact]
    public void Sources_survey_as_one()
    {
        var (scan, sketch) = Card(
            Doc("""{"folders":[{"id":"hidden","visible":false}],"features":[]}"""),
            Doc(Line, featureAtRoot: true),
            Doc(Line.Replace("{}", """{"folder":"hidden"}"""), featureAtRoot: true),
            Doc("""{"features":[{"properties":{},"geometry":{"type":"Point","coordinates":[10,45]}}]}"""));

        Assert.Equal(3, scan.Items.Count);
        Assert.Equal((2, 1), (scan.Tracks, scan.Points));
        Assert.Equal([true, false, true], scan.Items.Select(i => i.Shown));
        Assert.Single(sketch.Lines);
        Assert.Single(sketch.Points);
    }

    [Fact]
    public void Card_without_relief_gets_its_own_topography()
    {
        var a = ProjectPreview.Draw(new CardMap.Sketch(), null, 1);
        var b = ProjectPreview.Draw(new CardMap.Sketch(), null, 0xDEADBEEF);

        using var card = SKBitmap.Decode(a);
        Assert.Contains(card.Pixels, p => p != CardMap.Plate);
        Assert.NotEqual(a, b);
        Assert.Equal(a, ProjectPreview.Draw(new CardMap.Sketch(), null, 1));
    }

    [Theory]
    [InlineData(CardMap.MaxIcons, false)]
    [InlineData(CardMap.MaxIcons + 1, true)]
    public void Icons_replace_dots_up_to_MaxIcons(int count, bool dots)
    {
        var sketch = new CardMap.Sketch();
        for (var i = 1; i < count; i++) sketch.Points.Add((new SKPoint(100, 100), 0));
        sketch.Points.Add((new SKPoint(300, 100), CardMap.NoIcon));

        using var card = new SKBitmap(480, 270);
        using (var canvas = new SKCanvas(card))
            CardMap.Draw(canvas, 480, 270, sketch, null, 1, dotsOnly: false);

        // The art's icons are blank, so a point drawn as an icon leaves no dot.
        Assert.Equal(dots, card.GetPixel(100, 100).Red > 200);
        Assert.True(card.GetPixel(300, 100).Red > 200);
    }
}
