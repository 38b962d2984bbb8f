/*
 * Deinterlaces a field with one shader draw, leaving binding and rendering to FieldBindings.
 */
namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>Rebuilds the missing rows with BwdifShader.</summary>
internal sealed class BwdifDeinterlacer : IDeinterlacer
{
    public string Name => "Bwdif";

    /// <summary>
    /// The samplers are built from the same field that is drawn, so the shader inputs match it.
    /// </summary>
    public ITexture Deinterlace(IRenderer renderer, Field field) =>
        FieldBindings.Draw(renderer, BwdifShader.Source, field, FieldBindings.Samplers(field));
}
