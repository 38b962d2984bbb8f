/*
 * Holds HLSL pixel shader source as C# string constants. Functions declares the five samplers, the
 * two constant registers and the shared bwdif helpers. Source adds an entry point that runs the
 * filter on every pixel and keeps the current frame's own rows of the retained parity. Functions
 * is also placed ahead of the film shaders' code, so its register layout and helper signatures are
 * shared with them.
 */
namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>The bwdif interpolation shader, and the functions it shares with the film
/// shaders.</summary>
internal static class BwdifShader
{
    /// <summary>
    /// Each missing pixel starts from d, the mean of the two fields, and diff limits how far it may
    /// move: the largest temporal change, widened by the spatial check only where row is at least 2
    /// and row + 3 is at most height. The full filter runs only where row is at least 4 and row + 5
    /// is at most height, so with height 480 rows 4 to 475 use it and row 3 gets (c + e) / 2. The
    /// moving coefficients replace the still ones where abs(c - e) exceeds abs(p2 - n2).
    /// retainedRow returns 1 when the row's parity equals field.x: with field.x 0, row 4 gives 1
    /// and row 5 gives 0.
    /// </summary>
    public const string Functions =
        "sampler2D previousFrame : register(s0);\n" +
        "sampler2D currentFrame : register(s1);\n" +
        "sampler2D nextFrame : register(s2);\n" +
        "sampler2D earlierField : register(s3); // prev2: the missing rows, half a frame earlier\n" +
        "sampler2D laterField : register(s4);   // next2: the missing rows, half a frame later\n" +
        "float4 dimensions : register(c0); // inverse width/height, width/height\n" +
        "float4 field : register(c1); // retained row parity\n" +
        "\n" +
        "// FFmpeg bwdif's filter coefficients, in its 13-bit fixed point (divide by 8192).\n" +
        "static const float Scale = 8192.0;\n" +
        "static const float LowFrequency0 = 4309.0, LowFrequency1 = 213.0;\n" +
        "static const float HighFrequency0 = 5570.0, HighFrequency1 = 3801.0, HighFrequency2 = 1016.0;\n" +
        "static const float Spatial0 = 5077.0, Spatial1 = 981.0;\n" +
        "// Rows needed on each side: the spatial check reaches two, the full filter four.\n" +
        "static const float SpatialReach = 2.0, FilterReach = 4.0;\n" +
        "\n" +
        "float3 at(sampler2D s, float2 uv, float y)\n" +
        "{\n" +
        "    return tex2D(s, uv + float2(0, y) * dimensions.xy).rgb;\n" +
        "}\n" +
        "\n" +
        "// The row below and above, reflected onto the retained field at the top and bottom.\n" +
        "float upOffset(float row) { return row < 1 ? 1 : -1; }\n" +
        "float downOffset(float row, float height) { return row + 1 < height ? 1 : -1; }\n" +
        "\n" +
        "// Bwdif with the moving-area interpolation optionally replaced by a better spatial\n" +
        "// prediction, where usePredicted is 1. Either way the result is held inside the range\n" +
        "// Yadif's motion test allows, so a still picture still weaves. NNEDI3 is the caller.\n" +
        "float3 bwdifPredicted(float2 uv, float row, float height, float up, float down,\n" +
        "    float3 predicted, float usePredicted)\n" +
        "{\n" +
        "    float3 c = at(currentFrame, uv, up);\n" +
        "    float3 e = at(currentFrame, uv, down);\n" +
        "    float3 p2 = at(earlierField, uv, 0);\n" +
        "    float3 n2 = at(laterField, uv, 0);\n" +
        "    float3 d = (p2 + n2) * 0.5;\n" +
        "\n" +
        "    float3 temporal0 = abs(p2 - n2);\n" +
        "    float3 temporal1 = (abs(at(previousFrame, uv, up) - c) + abs(at(previousFrame, uv, down) - e)) * 0.5;\n" +
        "    float3 temporal2 = (abs(at(nextFrame, uv, up) - c) + abs(at(nextFrame, uv, down) - e)) * 0.5;\n" +
        "    float3 diff = max(temporal0 * 0.5, max(temporal1, temporal2));\n" +
        "\n" +
        "    // Spatial check, skipped within two rows of the edge as FFmpeg does.\n" +
        "    float3 above2 = at(earlierField, uv, -SpatialReach) + at(laterField, uv, -SpatialReach);\n" +
        "    float3 below2 = at(earlierField, uv, SpatialReach) + at(laterField, uv, SpatialReach);\n" +
        "    float3 b = above2 * 0.5 - c;\n" +
        "    float3 f = below2 * 0.5 - e;\n" +
        "    float3 high = max(max(d - e, d - c), min(b, f));\n" +
        "    float3 low = min(min(d - e, d - c), max(b, f));\n" +
        "    float spatial = step(SpatialReach, row) * step(row + SpatialReach + 1, height);\n" +
        "    diff = lerp(diff, max(diff, max(low, -high)), spatial);\n" +
        "\n" +
        "    // Four rows either side are needed; nearer the edge it is a plain average.\n" +
        "    float3 outer = at(currentFrame, uv, -3) + at(currentFrame, uv, 3);\n" +
        "    float3 far = at(earlierField, uv, -FilterReach) + at(laterField, uv, -FilterReach)\n" +
        "               + at(earlierField, uv, FilterReach) + at(laterField, uv, FilterReach);\n" +
        "    float3 moving = ((HighFrequency0 * (p2 + n2) - HighFrequency1 * (above2 + below2) + HighFrequency2 * far) * 0.25\n" +
        "                    + LowFrequency0 * (c + e) - LowFrequency1 * outer) / Scale;\n" +
        "    float3 still = (Spatial0 * (c + e) - Spatial1 * outer) / Scale;\n" +
        "    float3 motion = 1.0 - step(abs(c - e), temporal0);\n" +
        "    float interior = step(FilterReach, row) * step(row + FilterReach + 1, height);\n" +
        "    float3 interpolated = lerp((c + e) * 0.5, lerp(still, moving, motion), interior);\n" +
        "    interpolated = lerp(interpolated, predicted, usePredicted);\n" +
        "\n" +
        "    return saturate(clamp(interpolated, d - diff, d + diff));\n" +
        "}\n" +
        "\n" +
        "float3 bwdif(float2 uv, float row, float height, float up, float down)\n" +
        "{\n" +
        "    return bwdifPredicted(uv, row, height, up, down, 0, 0);\n" +
        "}\n" +
        "\n" +
        "float retainedRow(float row) { return 1 - abs(fmod(row, 2) - field.x); }";

    /// <summary>
    /// The row comes from floor(uv.y × height), so with height 480 a pixel centre at uv.y 0.5 lands
    /// on row 240. retainedRow then blends the filter result with the current frame's own sample,
    /// so retained rows pass through unchanged and only the other parity is built. At row 0 and at
    /// the last row, the up and down offsets reflect onto the retained field.
    /// </summary>
    public const string Source = Functions + "\n" +
        "float4 main(float2 uv : TEXCOORD0) : COLOR\n" +
        "{\n" +
        "    float row = floor(uv.y * dimensions.w);\n" +
        "    float height = dimensions.w;\n" +
        "    float3 interpolated = bwdif(uv, row, height, upOffset(row), downOffset(row, height));\n" +
        "    return float4(lerp(interpolated, tex2D(currentFrame, uv).rgb, retainedRow(row)), 1);\n" +
        "}";
}
