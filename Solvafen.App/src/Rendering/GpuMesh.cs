/*
 * Packs a mesh's positions, normals and UVs into one interleaved GPU vertex buffer plus an index
 * buffer, both recorded in a vertex array object. The constructor creates the three GL objects and
 * calls Upload, which can be called again later to replace the data. Draw then binds the vertex
 * array and issues one indexed draw of IndexCount elements.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Solvafen.Core.Geometry;

namespace Solvafen.App.Rendering;

/// <summary>Buffer GPU di una mesh (VAO + VBO interleaved pos/normale/UV + EBO).</summary>
internal sealed class GpuMesh : IDisposable
{
    private readonly GL _gl;
    private readonly uint _vao, _vbo, _ebo;
    public int IndexCount { get; private set; }
    /// <summary>Materiale della mesh.</summary>
    public Material Material { get; }
    public PrimitiveType Primitive { get; }
    /// <summary>
    /// Lowest vertex Y, taken once at construction; an empty mesh gives 0.
    /// </summary>
    public float MinY { get; }

    public GpuMesh(GL gl, Mesh mesh, PrimitiveType primitive = PrimitiveType.Triangles)
    {
        _gl = gl;
        Material = mesh.Material;
        MinY = mesh.Positions.Count > 0 ? mesh.Positions.Min(p => p.Y) : 0f;
        Primitive = primitive;
        _vao = gl.GenVertexArray();
        _vbo = gl.GenBuffer();
        _ebo = gl.GenBuffer();
        Upload(mesh);
    }

    public unsafe void Upload(Mesh mesh)
    {
        // Eight floats per vertex. Normals and UVs are read at every position index, so both need
        // at least as many entries as Positions.
        var verts = new float[mesh.Positions.Count * 8];
        for (int i = 0; i < mesh.Positions.Count; i++)
        {
            Vector3 p = mesh.Positions[i], n = mesh.Normals[i];
            Vector2 uv = mesh.UVs[i];
            int o = i * 8;
            verts[o + 0] = p.X; verts[o + 1] = p.Y; verts[o + 2] = p.Z;
            verts[o + 3] = n.X; verts[o + 4] = n.Y; verts[o + 5] = n.Z;
            verts[o + 6] = uv.X; verts[o + 7] = uv.Y;
        }

        var indices = mesh.Indices.ToArray();
        // Kept for Draw, which draws exactly this many 32-bit indices.
        IndexCount = indices.Length;

        _gl.BindVertexArray(_vao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        _gl.BufferData<float>(BufferTargetARB.ArrayBuffer, verts, BufferUsageARB.DynamicDraw);
        _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, _ebo);
        _gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, indices, BufferUsageARB.DynamicDraw);

        // Each vertex is 32 bytes: the position at byte 0, the normal at byte 12 and the UV at
        // byte 24, so vertex 3 starts at byte 96. Attribute locations 0, 1 and 2 are what the
        // shader receives.
        const uint stride = 8 * sizeof(float);
        _gl.EnableVertexAttribArray(0);
        _gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, (void*)0);
        _gl.EnableVertexAttribArray(1);
        _gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, (void*)(3 * sizeof(float)));
        _gl.EnableVertexAttribArray(2);
        _gl.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, stride, (void*)(6 * sizeof(float)));

        // Unbinding stops later buffer binds elsewhere from changing this vertex array, which also
        // holds the index buffer binding that Draw relies on.
        _gl.BindVertexArray(0);
    }

    public unsafe void Draw()
    {
        _gl.BindVertexArray(_vao);
        _gl.DrawElements(Primitive, (uint)IndexCount, DrawElementsType.UnsignedInt, (void*)0);
    }

    public void Dispose()
    {
        _gl.DeleteBuffer(_vbo);
        _gl.DeleteBuffer(_ebo);
        _gl.DeleteVertexArray(_vao);
    }
}
