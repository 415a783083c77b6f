/*
 * Writes a list of meshes with their world transforms into one self-contained glTF JSON file. For
 * each non-empty mesh it appends positions, normals, UVs and indices to a single in-memory binary
 * buffer, each in its own 4-byte-aligned buffer view with a matching accessor. Materials are
 * deduplicated through a dictionary. Each kept node gets its own glTF mesh and a node carrying its
 * matrix. The buffer is finally embedded as a base64 data URI beside the JSON structure.
 */
using System.Numerics;
using System.Text.Json;

namespace Solvafen.Core.Geometry;

/// <summary>
/// Scrive una scena glTF 2.0 (Y in alto, metri) in un solo file .gltf, col buffer dei vertici
/// incluso in base64: un nodo per ogni mesh, con la sua trasformazione e il suo materiale PBR.
/// </summary>
public static class GltfExporter
{
    /// <summary>Un nodo della scena: nome, mesh e trasformazione nel mondo.</summary>
    public sealed record Node(string Name, Mesh Mesh, Matrix4x4 Transform);

    public static void Export(string path, IEnumerable<Node> nodes, string generator)
    {
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        var views = new List<object>();
        var accessors = new List<object>();
        var meshes = new List<object>();
        var materials = new List<object>();
        var gltfNodes = new List<object>();
        // Materials that are equal as dictionary keys share a single glTF material index.
        var materialIndex = new Dictionary<Material, int>();

        // Una vista sul buffer, allineata a 4 byte come vuole il formato.
        int View(Action write, int target)
        {
            while (bin.Length % 4 != 0) w.Write((byte)0);
            // The offset is taken after the padding, so every byteOffset is a multiple of 4.
            long start = bin.Length;
            write();
            // The target is the standard glTF code: 34962 for vertex attributes and 34963 for
            // indices.
            views.Add(new { buffer = 0, byteOffset = start, byteLength = bin.Length - start, target });
            return views.Count - 1;
        }

        int Accessor(int view, int componentType, int count, string type, float[]? min = null, float[]? max = null)
        {
            // Only positions get min and max, which glTF requires on the POSITION accessor.
            accessors.Add(min is null
                ? new { bufferView = view, componentType, count, type }
                : (object)new { bufferView = view, componentType, count, type, min, max });
            return accessors.Count - 1;
        }

        foreach (var node in nodes)
        {
            var m = node.Mesh;
            // A mesh with no positions or no indices produces no mesh, view or node at all, so its
            // name does not appear in the file.
            if (m.Positions.Count == 0 || m.Indices.Count == 0) continue;
            var (lo, hi) = m.Bounds();
            // Three floats per vertex: 100 positions take 1200 bytes. The component type 5126 is
            // glTF's 32-bit float.
            int pos = Accessor(View(() => { foreach (var p in m.Positions) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); } }, 34962),
                5126, m.Positions.Count, "VEC3", [lo.X, lo.Y, lo.Z], [hi.X, hi.Y, hi.Z]);
            int nor = Accessor(View(() => { foreach (var n in m.Normals) { w.Write(n.X); w.Write(n.Y); w.Write(n.Z); } }, 34962),
                5126, m.Normals.Count, "VEC3");
            int uv = Accessor(View(() => { foreach (var t in m.UVs) { w.Write(t.X); w.Write(t.Y); } }, 34962),
                5126, m.UVs.Count, "VEC2");
            int idx = Accessor(View(() => { foreach (var i in m.Indices) w.Write(i); }, 34963),
                5125, m.Indices.Count, "SCALAR");

            if (!materialIndex.TryGetValue(m.Material, out int mat))
            {
                var c = m.Material.BaseColor;
                materials.Add(new
                {
                    name = m.Material.Name,
                    pbrMetallicRoughness = new
                    {
                        baseColorFactor = new[] { c.X, c.Y, c.Z, c.W },
                        metallicFactor = m.Material.Metallic,
                        roughnessFactor = m.Material.Roughness
                    }
                });
                // The new index is both cached and used for this mesh.
                mat = materialIndex[m.Material] = materials.Count - 1;
            }

            meshes.Add(new
            {
                name = m.Name,
                primitives = new[] { new { attributes = new { POSITION = pos, NORMAL = nor, TEXCOORD_0 = uv }, indices = idx, material = mat } }
            });
            var t = node.Transform;
            // glTF vuole la matrice per colonne; Matrix4x4 è per righe con la traslazione in M41..M43.
            gltfNodes.Add(new
            {
                name = node.Name,
                mesh = meshes.Count - 1,
                matrix = new[] { t.M11, t.M12, t.M13, t.M14, t.M21, t.M22, t.M23, t.M24,
                                 t.M31, t.M32, t.M33, t.M34, t.M41, t.M42, t.M43, t.M44 }
            });
        }

        // The flush ensures that bin.Length and bin.ToArray see every byte written.
        w.Flush();
        var doc = new Dictionary<string, object>
        {
            ["asset"] = new { version = "2.0", generator },
            ["scene"] = 0,
            ["scenes"] = new[] { new { nodes = Enumerable.Range(0, gltfNodes.Count).ToArray() } },
            ["nodes"] = gltfNodes,
        };
        // With no meshes, the buffer and the arrays that point into it are left out, leaving an
        // empty scene.
        if (meshes.Count > 0)
        {
            doc["meshes"] = meshes;
            doc["materials"] = materials;
            doc["accessors"] = accessors;
            doc["bufferViews"] = views;
            doc["buffers"] = new[] { new { byteLength = bin.Length,
                uri = "data:application/octet-stream;base64," + Convert.ToBase64String(bin.ToArray()) } };
        }
        File.WriteAllText(path, JsonSerializer.Serialize(doc));
    }
}
