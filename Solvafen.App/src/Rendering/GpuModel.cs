/*
 * Turns each given mesh into a GpuMesh drawn as triangles, all created eagerly by ToList; a single
 * mesh becomes a one-part model, and Dispose frees every part.
 */
using Silk.NET.OpenGL;
using Solvafen.Core.Geometry;

namespace Solvafen.App.Rendering;

/// <summary>Modello caricato su GPU: una GpuMesh per materiale.</summary>
internal sealed class GpuModel : IDisposable
{
    public IReadOnlyList<GpuMesh> Parts { get; }

    public GpuModel(GL gl, IEnumerable<Mesh> parts)
        => Parts = parts.Select(p => new GpuMesh(gl, p)).ToList();

    public GpuModel(GL gl, Mesh single) : this(gl, new[] { single }) { }

    public void Dispose()
    {
        foreach (var p in Parts)
            p.Dispose();
    }
}
