// Stand-in for the ZalnoTia player: how it finds a plug-in's classes and reads and writes the
// PPM frames of its command line.
using System.Reflection;
using System.Text;
using ZalnoTia.Plugin;

namespace ZalnoTia;

/// <summary>Loads plug-ins as the player does, and converts 8-bit PPM frames to and from the
/// renderer's RGBA floats.</summary>
public static class Player
{
    /// <summary>Creates each public IPlugin class of the assembly at that path.</summary>
    public static List<IPlugin> Load(string path) =>
        Assembly.LoadFrom(path).GetExportedTypes()
            .Where(type => !type.IsAbstract && typeof(IPlugin).IsAssignableFrom(type))
            .Select(type => (IPlugin)Activator.CreateInstance(type)!)
            .ToList();

    /// <summary>Reads a binary PPM (P6, maxval 255) into a texture.</summary>
    public static ITexture ReadPpm(Renderer renderer, string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        int at = 0;
        string Token()
        {
            while (at < bytes.Length && (char.IsWhiteSpace((char)bytes[at]) || bytes[at] == '#'))
                if (bytes[at++] == '#')
                    while (at < bytes.Length && bytes[at] != '\n')
                        at++;
            int start = at;
            while (at < bytes.Length && !char.IsWhiteSpace((char)bytes[at]))
                at++;
            return Encoding.ASCII.GetString(bytes, start, at - start);
        }
        // One white-space byte ends the header.
        if (Token() != "P6" || !int.TryParse(Token(), out int width) || !int.TryParse(Token(), out int height)
            || Token() != "255" || width <= 0 || height <= 0 || bytes.Length - at - 1 < width * height * 3)
            throw new InvalidDataException($"{path} is not a binary PPM with maxval 255.");
        var pixels = new float[width * height * 4];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = i % 4 == 3 ? 1 : bytes[at + 1 + i / 4 * 3 + i % 4] / 255f;
        return renderer.Upload(width, height, pixels);
    }

    /// <summary>Writes a texture as a binary PPM, its values rounded to 8 bits.</summary>
    public static void WritePpm(Renderer renderer, ITexture texture, string path)
    {
        float[] pixels = renderer.Read(texture);
        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes($"P6\n{texture.Width} {texture.Height}\n255\n"));
        for (int i = 0; i < pixels.Length; i++)
            if (i % 4 != 3)
                file.WriteByte((byte)Math.Round(Math.Clamp(pixels[i], 0, 1) * 255));
    }
}
