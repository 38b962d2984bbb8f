// Stand-in for the ZalnoTia player's Direct3D renderer: it runs the plug-in's HLSL pixel shaders
// unchanged, compiled by Debian's glslang-tools and spirv-cross, on Mesa's OSMesa with no display.
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.OpenGL;
using ZalnoTia.Plugin;

namespace ZalnoTia;

/// <summary>
/// Draws pixel shaders on an OpenGL core context of OSMesa's llvmpipe, current on the thread that
/// created it. Every texture is RGBA32F with point sampling and clamp to edge, so that values
/// above 1 are kept and no sample is blended.
/// </summary>
public sealed unsafe class Renderer : IRenderer, IDisposable
{
    private const string OSMesa = "libOSMesa.so.8";

    /// <summary>A triangle over the whole frame whose uv runs 0..1 across it, so that each pixel
    /// gets the uv of its centre and row 0 the smallest uv.y.</summary>
    private const string VertexShader = """
        #version 330
        out vec2 uv;
        void main()
        {
            uv = vec2(gl_VertexID & 1, gl_VertexID >> 1) * 2.0;
            gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
        }
        """;

    private readonly nint context, buffer = Marshal.AllocHGlobal(4);
    private readonly GL gl;
    private readonly uint vertexShader;
    private readonly Dictionary<string, uint> programs = [];

    public Renderer()
    {
        context = OSMesaCreateContextAttribs([0x22, 0x1908, 0x33, 0x34, 0x36, 3, 0x37, 3, 0], 0);
        if (context == 0 || !OSMesaMakeCurrent(context, buffer, 0x1401, 1, 1))
            throw new InvalidOperationException("OSMesa gave no OpenGL core context.");
        gl = GL.GetApi(name => OSMesaGetProcAddress(name));
        // A core context draws only with a vertex array object bound.
        gl.BindVertexArray(gl.GenVertexArray());
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, gl.GenFramebuffer());
        vertexShader = Compile(ShaderType.VertexShader, VertexShader);
    }

    /// <summary>Makes a texture of a frame's RGBA pixels, row 0 first.</summary>
    public ITexture Upload(int width, int height, ReadOnlySpan<float> pixels)
    {
        uint handle = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, handle);
        fixed (float* data = pixels)
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba32f, (uint)width, (uint)height, 0,
                PixelFormat.Rgba, PixelType.Float, data);
        foreach (var name in new[] { TextureParameterName.TextureMinFilter, TextureParameterName.TextureMagFilter })
            gl.TexParameter(TextureTarget.Texture2D, name, (int)TextureMinFilter.Nearest);
        foreach (var name in new[] { TextureParameterName.TextureWrapS, TextureParameterName.TextureWrapT })
            gl.TexParameter(TextureTarget.Texture2D, name, (int)TextureWrapMode.ClampToEdge);
        return new Texture(handle, width, height);
    }

    /// <summary>Reads a texture's RGBA pixels back, row 0 first.</summary>
    public float[] Read(ITexture texture)
    {
        var pixels = new float[texture.Width * texture.Height * 4];
        gl.BindTexture(TextureTarget.Texture2D, ((Texture)texture).Handle);
        gl.GetTexImage(TextureTarget.Texture2D, 0, PixelFormat.Rgba, PixelType.Float, pixels.AsSpan());
        return pixels;
    }

    public ITexture Draw(string shader, int width, int height, IReadOnlyList<ITexture> samplers,
        IReadOnlyList<Vector4> constants)
    {
        var target = (Texture)Upload(width, height, default);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, target.Handle, 0);
        gl.Viewport(0, 0, (uint)width, (uint)height);
        uint program = Program(shader);
        gl.UseProgram(program);
        for (int i = 0; i < samplers.Count; i++)
        {
            gl.ActiveTexture(TextureUnit.Texture0 + i);
            gl.BindTexture(TextureTarget.Texture2D, ((Texture)samplers[i]).Handle);
        }
        // spirv-cross flattens the constant registers into one array, in the shader's order.
        var values = constants.SelectMany(c => new[] { c.X, c.Y, c.Z, c.W }).ToArray();
        gl.Uniform4(gl.GetUniformLocation(program, "_Global"), (uint)constants.Count, values);
        gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        return target;
    }

    public void Dispose()
    {
        OSMesaDestroyContext(context);
        Marshal.FreeHGlobal(buffer);
    }

    /// <summary>Each shader text is compiled once: HLSL to SPIR-V to GLSL, the samplers keeping
    /// their registers as bindings.</summary>
    private uint Program(string shader)
    {
        if (programs.TryGetValue(shader, out uint program))
            return program;
        string hlsl = Path.GetTempFileName(), spirv = hlsl + ".spv";
        try
        {
            File.WriteAllText(hlsl, shader);
            Run("glslangValidator", "-D", "--hlsl-dx9-compatible", "-e", "main", "-S", "frag", "-V",
                "--auto-map-locations", "-o", spirv, hlsl);
            uint pixelShader = Compile(ShaderType.FragmentShader,
                Run("spirv-cross", "--version", "330", "--no-es", "--flatten-ubo", spirv));
            program = gl.CreateProgram();
            gl.AttachShader(program, vertexShader);
            gl.AttachShader(program, pixelShader);
            gl.LinkProgram(program);
            gl.GetProgram(program, ProgramPropertyARB.LinkStatus, out int linked);
            if (linked == 0)
                throw new InvalidOperationException(gl.GetProgramInfoLog(program));
            return programs[shader] = program;
        }
        finally
        {
            File.Delete(hlsl);
            File.Delete(spirv);
        }
    }

    private uint Compile(ShaderType type, string source)
    {
        uint shader = gl.CreateShader(type);
        gl.ShaderSource(shader, source);
        gl.CompileShader(shader);
        gl.GetShader(shader, ShaderParameterName.CompileStatus, out int compiled);
        return compiled != 0 ? shader : throw new InvalidOperationException(gl.GetShaderInfoLog(shader));
    }

    private static string Run(string tool, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{tool}: {output}");
    }

    private sealed record Texture(uint Handle, int Width, int Height) : ITexture;

    [DllImport(OSMesa)]
    private static extern nint OSMesaCreateContextAttribs(int[] attributes, nint sharedContext);

    [DllImport(OSMesa)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool OSMesaMakeCurrent(nint context, nint buffer, uint type, int width, int height);

    [DllImport(OSMesa)]
    private static extern nint OSMesaGetProcAddress(string name);

    [DllImport(OSMesa)]
    private static extern void OSMesaDestroyContext(nint context);
}
