using SharpGLTF.Schema2;
using STLMaidThumbnailTool.Core.Geometry;
using Mesh = STLMaidThumbnailTool.Core.Geometry.Mesh;

namespace STLMaidThumbnailTool.Core.IO;

/// <summary>
/// glTF 2.0 reader for both <c>.gltf</c> (JSON, buffers embedded as data: URIs) and binary
/// <c>.glb</c>: the triangles of the default scene, placed by each node's world transform and
/// turned from glTF's Y-up to the Z-up of the printing formats.
/// </summary>
public static class GltfReader
{
    /// <param name="resourceDirectory">
    /// The folder that external buffer URIs are relative to; null when only the stream is at hand,
    /// in which case a file that needs an external buffer is rejected.
    /// </param>
    public static Mesh Load(Stream stream, string sourceName, DirectoryInfo? resourceDirectory)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var context = resourceDirectory is null
            ? ReadContext.Create(uri => throw new InvalidDataException($"glTF '{sourceName}' needs the external resource '{uri}'."))
            : ReadContext.CreateFromDirectory(resourceDirectory);
        var model = context.ReadSchema2(stream);
        var scene = model.DefaultScene ?? model.LogicalScenes.FirstOrDefault()
                    ?? throw new InvalidDataException($"glTF '{sourceName}' has no scene.");
        var mesh = new Mesh();
        foreach (var node in Node.Flatten(scene))
        {
            if (node.Mesh is null) continue;
            var world = node.WorldMatrix;
            foreach (var prim in node.Mesh.Primitives)
            {
                var positions = prim.GetVertexAccessor("POSITION")?.AsVector3Array();
                if (positions is null || prim.DrawPrimitiveType != PrimitiveType.TRIANGLES) continue;
                foreach (var (a, b, c) in prim.GetTriangleIndices())
                    mesh.Add(new Triangle(ToZUp(positions[a], world), ToZUp(positions[b], world), ToZUp(positions[c], world)));
            }
        }
        return mesh;
    }

    /// <summary>Y-up to Z-up: glTF's up (+Y) becomes +Z and its front (+Z) becomes -Y.</summary>
    private static Vec3 ToZUp(System.Numerics.Vector3 p, System.Numerics.Matrix4x4 world)
    {
        var w = System.Numerics.Vector3.Transform(p, world);
        return new Vec3(w.X, -w.Z, w.Y);
    }
}
