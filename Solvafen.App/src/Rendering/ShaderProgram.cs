/*
 * Compiles a vertex and a fragment shader, links them into one program and sets uniforms by name.
 * A compile or link failure frees what was created so far and throws with the GL log. Uniform
 * locations are looked up once per name and cached. The Set overloads act on the program currently
 * in use, so Use must be called before them.
 */
using System.Numerics;
using Silk.NET.OpenGL;

namespace Solvafen.App.Rendering;

/// <summary>Programma di shader compilato e linkato: gestione uniform via cache delle location.</summary>
internal sealed class ShaderProgram : IDisposable
{
    private readonly GL _gl;
    public uint Handle { get; }
    private readonly Dictionary<string, int> _locations = new();

    public ShaderProgram(GL gl, string vs, string fs)
    {
        _gl = gl;
        uint vert = Compile(ShaderType.VertexShader, vs);
        uint frag;
        try { frag = Compile(ShaderType.FragmentShader, fs); }
        catch { gl.DeleteShader(vert); throw; }

        Handle = gl.CreateProgram();
        gl.AttachShader(Handle, vert);
        gl.AttachShader(Handle, frag);
        gl.LinkProgram(Handle);
        // The program keeps the compiled code; the attached shader objects are only marked for
        // deletion and go with the program, also when the link failed.
        gl.DeleteShader(vert);
        gl.DeleteShader(frag);

        gl.GetProgram(Handle, ProgramPropertyARB.LinkStatus, out int linked);
        if (linked == 0)
        {
            string log = gl.GetProgramInfoLog(Handle);
            gl.DeleteProgram(Handle);
            throw new InvalidOperationException("Link shader: " + log);
        }
    }

    private uint Compile(ShaderType type, string src)
    {
        uint s = _gl.CreateShader(type);
        _gl.ShaderSource(s, src);
        _gl.CompileShader(s);
        _gl.GetShader(s, ShaderParameterName.CompileStatus, out int ok);
        if (ok == 0)
        {
            string log = _gl.GetShaderInfoLog(s);
            _gl.DeleteShader(s);
            throw new InvalidOperationException($"{type}: " + log);
        }
        return s;
    }

    private int Loc(string name)
    {
        // A name that is absent from the program is cached too, as -1, which GL ignores in the
        // uniform calls.
        if (!_locations.TryGetValue(name, out int l))
            _locations[name] = l = _gl.GetUniformLocation(Handle, name);
        return l;
    }

    public void Use() => _gl.UseProgram(Handle);

    /// <summary>
    /// The 16 floats go in field order M11, M12 and so on, which GL reads column by column.
    /// </summary>
    public unsafe void Set(string n, Matrix4x4 m) => _gl.UniformMatrix4(Loc(n), 1, false, (float*)&m);
    public void Set(string n, Vector2 v) => _gl.Uniform2(Loc(n), v.X, v.Y);
    public void Set(string n, Vector3 v) => _gl.Uniform3(Loc(n), v.X, v.Y, v.Z);
    public void Set(string n, Vector4 v) => _gl.Uniform4(Loc(n), v.X, v.Y, v.Z, v.W);
    public void Set(string n, float f) => _gl.Uniform1(Loc(n), f);
    public void Set(string n, int i) => _gl.Uniform1(Loc(n), i);
    /// <summary>
    /// Length counts array elements, not floats: three Vector3 values send nine floats.
    /// </summary>
    public unsafe void Set(string n, ReadOnlySpan<Vector3> values)
    { fixed (Vector3* p = values) _gl.Uniform3(Loc(n), (uint)values.Length, (float*)p); }
    public unsafe void Set(string n, ReadOnlySpan<float> values)
    { fixed (float* p = values) _gl.Uniform1(Loc(n), (uint)values.Length, p); }
    public unsafe void Set(string n, ReadOnlySpan<Vector4> values)
    { fixed (Vector4* p = values) _gl.Uniform4(Loc(n), (uint)values.Length, (float*)p); }

    public void Dispose() => _gl.DeleteProgram(Handle);
}
