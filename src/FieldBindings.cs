using System.Numerics;

namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>
/// The constants and samplers that the shaders' comments ask for, written once, since the bwdif
/// functions that Bwdif and Film share read all five samplers.
/// </summary>
internal static class FieldBindings
{
    /// <summary>c0 <c>dimensions</c>: the one-pixel step, then the size in pixels.</summary>
    public static Vector4 Dimensions(ITexture frame) =>
        new(1f / frame.Width, 1f / frame.Height, frame.Width, frame.Height);

    /// <summary>c0, and c1 <c>field</c>: the retained row parity, and 1 for the first field.</summary>
    public static Vector4[] Constants(Field field) =>
        [Dimensions(field.Current), new(field.Parity, field.First ? 1 : 0, 0, 0)];

    /// <summary>s0 to s2 the frames; s3 and s4 the missing rows half a frame earlier and later,
    /// the same choice that YadifShader makes with c1.y.</summary>
    public static ITexture[] Samplers(Field field) =>
    [
        field.Previous, field.Current, field.Next,
        field.First ? field.Previous : field.Current,
        field.First ? field.Current : field.Next,
    ];

    /// <summary>Draws a shader at the current frame's size, with the field's constants.</summary>
    public static ITexture Draw(IRenderer renderer, string shader, Field field, IReadOnlyList<ITexture> samplers) =>
        renderer.Draw(shader, field.Current.Width, field.Current.Height, samplers, Constants(field));
}
