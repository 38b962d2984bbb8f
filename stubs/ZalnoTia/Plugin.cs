// Stand-in for the ZalnoTia player: the plug-in interfaces it hands to and takes from a plug-in,
// with only the members that the field deinterlacers use.
using System.Numerics;

namespace ZalnoTia.Plugin;

/// <summary>The class the player creates from a plug-in's assembly.</summary>
public interface IPlugin
{
    string Name { get; }

    /// <summary>Where the player looks for the plug-in.</summary>
    string Url { get; }

    IReadOnlyList<IDeinterlacer> Deinterlacers { get; }
}

/// <summary>Turns one field of an interlaced frame into a whole frame.</summary>
public interface IDeinterlacer
{
    string Name { get; }

    /// <summary>The frame with the missing rows of <paramref name="field"/> rebuilt.</summary>
    ITexture Deinterlace(IRenderer renderer, Field field);
}

/// <summary>One field to deinterlace: Parity is that of the rows kept from Current (0: rows 0,
/// 2, 4...), and First is true for the field that comes first in time in Current.</summary>
public record Field(ITexture Previous, ITexture Current, ITexture Next, int Parity, bool First);

/// <summary>The player's renderer, which runs pixel shaders.</summary>
public interface IRenderer
{
    /// <summary>Draws an HLSL pixel shader over a new width x height frame, with samplers[i] in
    /// register sI and constants[i] in register cI.</summary>
    ITexture Draw(string shader, int width, int height, IReadOnlyList<ITexture> samplers,
        IReadOnlyList<Vector4> constants);
}

/// <summary>A frame the renderer holds.</summary>
public interface ITexture
{
    int Width { get; }
    int Height { get; }
}
