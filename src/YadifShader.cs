/*
 * Holds an HLSL pixel shader, stored as a string constant, that rebuilds the missing rows of an
 * interlaced frame from three consecutive frames bound to samplers s0–s2. Rows whose parity
 * matches field.x copy the current frame. Every other row gets a spatial prediction from its
 * neighbouring rows, which is then clamped around a temporal average of earlier and later samples.
 * Before drawing, callers must set c0 to (1/width, 1/height, width, height) and c1 to (retained
 * parity, first-field flag).
 */
namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>
/// The class is static and holds no state, so the one source string can be shared by any caller.
/// </summary>
internal static class YadifShader
{
    /// <summary>
    /// The diagonal search tries column offsets ±1 per channel, and tries ±2 only where ±1 beat the
    /// running score. Each score sums three absolute differences, and the vertical baseline is
    /// lowered by 1/255, so a diagonal must win by that margin. The search stays off within 3
    /// columns of either edge, and the far-row bound applies only from row 2 to height−3. With
    /// field.y = 1, earlier and later mean previous and current; with 0, they mean current and
    /// next. Example: with field.x = 1, row 5 gives retained = 1 − |1 − 1| = 1, so the pixel is
    /// copied, while row 4 gives 0.
    /// </summary>
    public const string Source = """
sampler2D previousFrame : register(s0);
sampler2D currentFrame : register(s1);
sampler2D nextFrame : register(s2);
float4 dimensions : register(c0); // inverse width/height, width/height
float4 field : register(c1); // retained row parity, first field (1/0)

float3 currentAt(float2 uv, float x, float y)
{
    return tex2D(currentFrame, uv + float2(x, y) * dimensions.xy).rgb;
}

float3 earlierAt(float2 uv, float y)
{
    float2 p = uv + float2(0, y) * dimensions.xy;
    return lerp(tex2D(currentFrame, p).rgb, tex2D(previousFrame, p).rgb, field.y);
}

float3 laterAt(float2 uv, float y)
{
    float2 p = uv + float2(0, y) * dimensions.xy;
    return lerp(tex2D(nextFrame, p).rgb, tex2D(currentFrame, p).rgb, field.y);
}

float3 direction(float2 uv, float upper, float lower, float offset,
                 float3 allowed, inout float3 score, inout float3 prediction)
{
    float3 a = currentAt(uv, offset, upper);
    float3 b = currentAt(uv, -offset, lower);

    float3 trial =
        abs(currentAt(uv, offset - 1, upper) - currentAt(uv, -offset - 1, lower)) +
        abs(a - b) +
        abs(currentAt(uv, offset + 1, upper) - currentAt(uv, -offset + 1, lower));

    float3 better = (1.0 - step(score, trial)) * allowed;
    score = lerp(score, trial, better);
    prediction = lerp(prediction, (a + b) * 0.5, better);
    return better;
}

float4 main(float2 uv : TEXCOORD0) : COLOR
{
    float row = floor(uv.y * dimensions.w);
    float column = floor(uv.x * dimensions.z);
    // At top/bottom, reflect onto the nearest row of the retained field.
    float upper = row < 1 ? 1 : -1;
    float lower = row >= dimensions.w - 1 ? -1 : 1;

    float3 above = currentAt(uv, 0, upper);
    float3 below = currentAt(uv, 0, lower);
    float3 center = (earlierAt(uv, 0) + laterAt(uv, 0)) * 0.5;

    float3 difference = abs(earlierAt(uv, 0) - laterAt(uv, 0)) * 0.5;
    difference = max(difference,
        (abs(tex2D(previousFrame, uv + float2(0,upper)*dimensions.xy).rgb - above) +
         abs(tex2D(previousFrame, uv + float2(0,lower)*dimensions.xy).rgb - below)) * 0.5);
    difference = max(difference,
        (abs(tex2D(nextFrame, uv + float2(0,upper)*dimensions.xy).rgb - above) +
         abs(tex2D(nextFrame, uv + float2(0,lower)*dimensions.xy).rgb - below)) * 0.5);

    float3 prediction = (above + below) * 0.5;
    float3 score =
        abs(currentAt(uv, -1, upper) - currentAt(uv, -1, lower)) +
        abs(above - below) +
        abs(currentAt(uv, 1, upper) - currentAt(uv, 1, lower)) - 1.0/255.0;
    float safeEdge = step(3, column) * (1 - step(dimensions.z - 3, column));
    float3 allowed = float3(safeEdge, safeEdge, safeEdge);

    float3 improved = direction(uv, upper, lower, -1, allowed, score, prediction);
    direction(uv, upper, lower, -2, improved, score, prediction);
    improved = direction(uv, upper, lower, 1, allowed, score, prediction);
    direction(uv, upper, lower, 2, improved, score, prediction);

    float3 farAbove = (earlierAt(uv, upper * 2) + laterAt(uv, upper * 2)) * 0.5;
    float3 farBelow = (earlierAt(uv, lower * 2) + laterAt(uv, lower * 2)) * 0.5;
    float3 high = max(max(center - below, center - above), min(farAbove - above, farBelow - below));
    float3 low = min(min(center - below, center - above), max(farAbove - above, farBelow - below));
    float useFar = step(2, row) * (1 - step(dimensions.w - 2, row));
    difference = lerp(difference, max(difference, max(low, -high)), useFar);
    prediction = clamp(prediction, center - difference, center + difference);
    float retained = 1 - abs(fmod(row, 2) - field.x);
    return float4(lerp(prediction, tex2D(currentFrame, uv).rgb, retained), 1);
}
""";
}
