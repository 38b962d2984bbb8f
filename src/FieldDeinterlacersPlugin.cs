namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>The class the player creates from this assembly, to find the deinterlacers it
/// offers and where it came from.</summary>
public sealed class FieldDeinterlacersPlugin : IPlugin
{
    public string Name => "Field deinterlacers";

    public string Url => PluginSource.Url;

    public IReadOnlyList<IDeinterlacer> Deinterlacers { get; } =
        [new YadifDeinterlacer(), new BwdifDeinterlacer(), new FilmDeinterlacer()];
}
