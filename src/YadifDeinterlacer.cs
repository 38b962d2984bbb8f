namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>Rebuilds the missing rows with YadifShader, which picks the earlier and later field
/// out of the three frames itself.</summary>
internal sealed class YadifDeinterlacer : IDeinterlacer
{
    public string Name => "Yadif";

    public ITexture Deinterlace(IRenderer renderer, Field field) =>
        FieldBindings.Draw(renderer, YadifShader.Source, field, [field.Previous, field.Current, field.Next]);
}
