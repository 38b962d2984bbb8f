namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>The film shaders: the vote pass, which measures how each neighbouring field combs
/// when woven with the retained one, and the matching pass built on its block votes.</summary>
internal static class FilmShader
{
    /// <summary>The shared bwdif functions plus the per-pixel combing of a candidate field
    /// woven with the retained one, averaged over the three channels.</summary>
    internal const string Combing = BwdifShader.Functions + "\n" +
        "static const float3 ChannelAverage = float3(1.0, 1.0, 1.0) / 3.0;\n" +
        "\n" +
        "// The five-row combing of a candidate field woven with the retained one, at this pixel, in\n" +
        "// every channel: a field can fit in brightness and still bring the wrong colour.\n" +
        "float combing(sampler2D candidate, float2 uv, float up, float down)\n" +
        "{\n" +
        "    float3 woven = at(candidate, uv, -2) + 4 * at(candidate, uv, 0) + at(candidate, uv, 2);\n" +
        "    float3 retained = at(currentFrame, uv, up) + at(currentFrame, uv, down);\n" +
        "    return dot(abs(woven - 3 * retained), ChannelAverage);\n" +
        "}";

    /// <summary>The matching pass's body, which expects UNMATCHED to be defined before it:
    /// a block's vote picks the field to weave, unless this pixel combs clearly worse with it.</summary>
    internal const string Matching = "\n" +
        "sampler2D blockVotes : register(s5); // the vote pass averaged over 16x16 blocks\n" +
        "\n" +
        "// A block's neighbour wins when it combs at most this share of the other's combing...\n" +
        "static const float ClearWinner = 0.5;\n" +
        "// ...and at least this much less, so noise does not decide between two that both fit.\n" +
        "static const float BlockMargin = 0.01;\n" +
        "// Both neighbours fit a block that combs this little either way.\n" +
        "static const float BlockFits = 0.03;\n" +
        "// A pixel overrules its block only when the block's choice combs clearly worse there: the\n" +
        "// guard is for video moving inside a film block, not for noise between two good fits.\n" +
        "static const float PixelMargin = 0.05;\n" +
        "\n" +
        "float4 main(float2 uv : TEXCOORD0) : COLOR\n" +
        "{\n" +
        "    float row = floor(uv.y * dimensions.w);\n" +
        "    float height = dimensions.w;\n" +
        "    float up = upOffset(row);\n" +
        "    float down = downOffset(row, height);\n" +
        "\n" +
        "    float2 votes = tex2D(blockVotes, uv).rg;\n" +
        "    float best = min(votes.x, votes.y), worst = max(votes.x, votes.y);\n" +
        "    float blockDecided = max(step(worst, BlockFits),\n" +
        "                             step(best, ClearWinner * worst) * step(BlockMargin, worst - best));\n" +
        "\n" +
        "    // The block's choice, as long as this pixel does not comb clearly worse with it.\n" +
        "    float earlier = combing(earlierField, uv, up, down);\n" +
        "    float later = combing(laterField, uv, up, down);\n" +
        "    bool takeEarlier = votes.x <= votes.y;\n" +
        "    float3 match = takeEarlier ? at(earlierField, uv, 0) : at(laterField, uv, 0);\n" +
        "    float pixelAgrees = step(takeEarlier ? earlier : later, (takeEarlier ? later : earlier) + PixelMargin);\n" +
        "\n" +
        "    float3 interpolated = lerp(UNMATCHED, match, blockDecided * pixelAgrees);\n" +
        "    return float4(lerp(interpolated, tex2D(currentFrame, uv).rgb, retainedRow(row)), 1);\n" +
        "}";

    /// <summary>The vote pass: each candidate field's combing, set only at the missing rows.</summary>
    public const string VoteSource = Combing + "\n" +
        "float4 main(float2 uv : TEXCOORD0) : COLOR\n" +
        "{\n" +
        "    float row = floor(uv.y * dimensions.w);\n" +
        "    float up = upOffset(row);\n" +
        "    float down = downOffset(row, dimensions.w);\n" +
        "    float missing = 1 - retainedRow(row);\n" +
        "    return float4(combing(earlierField, uv, up, down) * missing,\n" +
        "                  combing(laterField, uv, up, down) * missing, 0, 1);\n" +
        "}";

    /// <summary>The block pass, drawn at one pixel a block: each pixel averages the vote pass over
    /// the frame pixels whose uv the matching pass maps onto it, so that each reads its own
    /// block's votes from s5. Those are the 16x16 blocks where the size divides by 16.</summary>
    public const string BlockSource =
        "sampler2D votes : register(s0);\n" +
        "float4 dimensions : register(c0); // the vote pass's inverse width/height, width/height\n" +
        "\n" +
        "static const float BlockSize = 16.0;\n" +
        "\n" +
        "float4 main(float2 uv : TEXCOORD0) : COLOR\n" +
        "{\n" +
        "    float2 blocks = ceil(dimensions.zw / BlockSize);\n" +
        "    float2 block = floor(uv * blocks);\n" +
        "    // The block starts at or just after this pixel and is at most 16 wide and high.\n" +
        "    float2 first = floor(block / blocks * dimensions.zw);\n" +
        "    float2 sum = 0;\n" +
        "    float count = 0;\n" +
        "    for (int y = 0; y <= BlockSize; y++)\n" +
        "        for (int x = 0; x <= BlockSize; x++)\n" +
        "        {\n" +
        "            float2 centre = (first + float2(x, y) + 0.5) * dimensions.xy;\n" +
        "            float inside = all(floor(centre * blocks) == block);\n" +
        "            sum += tex2D(votes, centre).rg * inside;\n" +
        "            count += inside;\n" +
        "        }\n" +
        "    return float4(sum / count, 0, 1);\n" +
        "}";

    /// <summary>The matching pass, falling back to bwdif where no field fits.</summary>
    public const string Source = Combing + "\n#define UNMATCHED bwdif(uv, row, height, up, down)" + Matching;
}
