namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>Field matching for film carried in interlaced fields: weaves the neighbouring field
/// that its block's votes pick, falling back to bwdif where neither fits.</summary>
internal sealed class FilmDeinterlacer : IDeinterlacer
{
    /// <summary>The side of the square blocks that FilmShader.BlockSource averages votes over.</summary>
    private const int BlockSize = 16;

    public string Name => "Film";

    public ITexture Deinterlace(IRenderer renderer, Field field)
    {
        var samplers = FieldBindings.Samplers(field);
        var votes = FieldBindings.Draw(renderer, FilmShader.VoteSource, field, samplers);
        var blockVotes = renderer.Draw(FilmShader.BlockSource, Blocks(votes.Width), Blocks(votes.Height),
            [votes], [FieldBindings.Dimensions(votes)]);
        return FieldBindings.Draw(renderer, FilmShader.Source, field, [.. samplers, blockVotes]);
    }

    private static int Blocks(int pixels) => (pixels + BlockSize - 1) / BlockSize;
}
