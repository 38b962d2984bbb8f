using Xunit;

namespace ZalnoTia.Plugin.FieldDeinterlacers.Tests;

/// <summary>The deinterlacers as the player finds them, drawn through the renderer stand-in on
/// small clips made here. The size divides into no 16x16 blocks, so Film's blocks are partial.</summary>
public sealed class DeinterlacerTests : IDisposable
{
    private const int Width = 24, Height = 20;
    private readonly Renderer renderer = new();

    public void Dispose() => renderer.Dispose();

    [Fact]
    public void ThePlayerFindsThePluginWithItsUrlAndDeinterlacers()
    {
        var plugin = Assert.Single(Player.Load(typeof(FieldDeinterlacersPlugin).Assembly.Location));
        Assert.Equal("Field deinterlacers", plugin.Name);
        Assert.Equal("https://www.vendor.example/zalnotia/plugins/", plugin.Url);
        Assert.Equal(["Yadif", "Bwdif", "Film"], plugin.Deinterlacers.Select(d => d.Name));
    }

    /// <summary>Detail across and a smooth ramp down, since a row brighter or darker than both
    /// its neighbours is combing to these filters even when still.</summary>
    [Theory]
    [InlineData("Yadif")]
    [InlineData("Bwdif")]
    public void AStillClipComesBackUnchanged(string name)
    {
        var frame = Frame((x, y, channel) => ((x * 7 + channel * 5) % 17 + (float)y / Height) / 17);
        foreach (int parity in new[] { 0, 1 })
            Assert.Equal(renderer.Read(frame), Deinterlace(name, new Field(frame, frame, frame, parity, parity == 0)));
    }

    /// <summary>Upright stripes moving sideways, each field at its own moment: every column is
    /// flat, so interpolating from the current frame gives back the picture at the field's moment,
    /// while either neighbour's rows are from another.</summary>
    [Theory]
    [InlineData("Yadif")]
    [InlineData("Bwdif")]
    public void MovingRowsAreInterpolatedFromTheCurrentFrame(string name)
    {
        static float Stripes(float time, int x, int channel) => 0.5f + 0.4f * MathF.Sin(0.6f * (x - 2 * time) + channel);
        foreach (var field in Fields(Interlaced((time, x, y, channel) => Stripes(time, x, channel))))
        {
            float[] expected = renderer.Read(Frame((x, y, channel) => Stripes(2 + field.Parity, x, channel)));
            float[] result = Deinterlace(name, field);
            // The two rows at the top and at the bottom follow the shaders' edge rules instead.
            for (int i = 2 * Width * 4; i < (Height - 2) * Width * 4; i++)
                Assert.Equal(expected[i], result[i], 5);
        }
    }

    /// <summary>The neighbouring field half a frame from the kept one (Previous's for the first
    /// field, Next's for the second) is still, while the field on the other side changed: the
    /// still one is woven in. Each missing row lies a quarter of the way between its neighbours,
    /// so interpolating would not give it back.</summary>
    [Theory]
    [InlineData("Yadif", true)]
    [InlineData("Yadif", false)]
    [InlineData("Bwdif", true)]
    [InlineData("Bwdif", false)]
    public void TheStillNeighbouringFieldIsWoven(string name, bool first)
    {
        int parity = first ? 0 : 1;
        ITexture Ramp(float change) =>
            Frame((x, y, channel) => (y + (y % 2 == parity ? 1 : 0.5f + change)) / (2 * Height));
        var current = Ramp(0);
        var field = first ? new Field(current, current, Ramp(2), parity, true) : new Field(Ramp(2), current, current, parity, false);
        Assert.Equal(renderer.Read(current), Deinterlace(name, field));
    }

    /// <summary>Film: progressive pictures moving sideways, each frame's two fields from one
    /// picture.</summary>
    [Fact]
    public void FilmGivesBackTheSourcePictures()
    {
        var pictures = Enumerable.Range(0, 3).Select(k => Frame((x, y, channel) => Moving(k, x, y, channel))).ToArray();
        float[] source = renderer.Read(pictures[1]);
        foreach (var field in Fields(pictures))
        {
            Assert.Equal(source, Deinterlace("Film", field));
            Assert.NotEqual(source, Deinterlace("Bwdif", field));
        }
    }

    /// <summary>True interlaced motion, where neither neighbouring field fits: Film falls back
    /// to bwdif.</summary>
    [Fact]
    public void FilmFallsBackToBwdifWhereNoFieldFits()
    {
        foreach (var field in Fields(Interlaced(Moving)))
            Assert.Equal(Deinterlace("Bwdif", field), Deinterlace("Film", field));
    }

    private static float Moving(float time, int x, int y, int channel) =>
        0.5f + 0.25f * MathF.Sin(0.7f * (x - 3 * time) + channel) + 0.15f * MathF.Cos(0.5f * y + channel);

    private ITexture[] Interlaced(Func<float, int, int, int, float> picture) =>
        Enumerable.Range(0, 3).Select(k => Frame((x, y, channel) => picture(2 * k + y % 2, x, y, channel))).ToArray();

    /// <summary>The two fields of the middle frame, top field first.</summary>
    private static Field[] Fields(ITexture[] clip) =>
        [new(clip[0], clip[1], clip[2], 0, true), new(clip[0], clip[1], clip[2], 1, false)];

    private ITexture Frame(Func<int, int, int, float> picture)
    {
        var pixels = new float[Width * Height * 4];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = i % 4 == 3 ? 1 : picture(i / 4 % Width, i / 4 / Width, i % 4);
        return renderer.Upload(Width, Height, pixels);
    }

    private float[] Deinterlace(string name, Field field) =>
        renderer.Read(new FieldDeinterlacersPlugin().Deinterlacers.Single(d => d.Name == name).Deinterlace(renderer, field));
}
