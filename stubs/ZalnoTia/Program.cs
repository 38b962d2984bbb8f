// Stand-in for the ZalnoTia player: its command line, which loads a plug-in, lists it, and
// deinterlaces PPM frames with one of its deinterlacers.
using ZalnoTia;
using ZalnoTia.Plugin;

if (args.Length is 0 or > 1 and < 5)
{
    Console.Error.WriteLine("usage: ZalnoTia PLUGIN.dll [NAME tff|bff OUTDIR FRAME.ppm...]");
    return 2;
}
var plugins = Player.Load(args[0]);
if (args.Length == 1)
{
    foreach (var plugin in plugins)
        Console.WriteLine($"{plugin.Name} ({plugin.Url}): {string.Join(", ", plugin.Deinterlacers.Select(d => d.Name))}");
    return 0;
}

var deinterlacer = plugins.SelectMany(plugin => plugin.Deinterlacers).FirstOrDefault(d => d.Name == args[1]);
if (deinterlacer is null)
{
    Console.Error.WriteLine($"No deinterlacer is named {args[1]}.");
    return 1;
}
try
{
    using var renderer = new Renderer();
    var frames = args[4..].Select(path => Player.ReadPpm(renderer, path)).ToList();
    // The first field in time keeps the even rows for top field first.
    int firstParity = args[2] == "tff" ? 0 : 1;
    Directory.CreateDirectory(args[3]);
    int written = 0;
    for (int k = 0; k < frames.Count; k++)
        foreach (bool first in new[] { true, false })
        {
            var field = new Field(frames[Math.Max(k - 1, 0)], frames[k], frames[Math.Min(k + 1, frames.Count - 1)],
                first ? firstParity : 1 - firstParity, first);
            Player.WritePpm(renderer, deinterlacer.Deinterlace(renderer, field),
                Path.Combine(args[3], $"{written++:D4}.ppm"));
        }
    return 0;
}
catch (Exception e) when (e is IOException or InvalidDataException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
