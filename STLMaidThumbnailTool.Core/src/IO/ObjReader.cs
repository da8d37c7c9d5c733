using System.Globalization;
using STLMaidThumbnailTool.Core.Geometry;

namespace STLMaidThumbnailTool.Core.IO;

/// <summary>
/// Wavefront OBJ reader: <c>v</c> and <c>f</c> lines only; polygons become a fan of triangles.
/// </summary>
public static class ObjReader
{
    public static Mesh Load(Stream stream, string sourceName = "stream")
    {
        ArgumentNullException.ThrowIfNull(stream);
        var verts = new List<Vec3>();
        var mesh = new Mesh();
        using var sr = new StreamReader(stream, leaveOpen: true);
        string? line;
        while ((line = sr.ReadLine()) is not null)
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "v" && parts.Length >= 4)
                verts.Add(new Vec3(ParseDouble(parts[1]), ParseDouble(parts[2]), ParseDouble(parts[3])));
            else if (parts[0] == "f" && parts.Length >= 4)
            {
                // "v", "v/vt", "v//vn" and "v/vt/vn" all start with the 1-based vertex index;
                // a negative index counts back from the last vertex read so far.
                var idx = new int[parts.Length - 1];
                for (int i = 0; i < idx.Length; i++)
                {
                    var tok = parts[i + 1];
                    int slash = tok.IndexOf('/');
                    int v = int.Parse(slash < 0 ? tok : tok[..slash], NumberStyles.Integer, CultureInfo.InvariantCulture);
                    idx[i] = v < 0 ? verts.Count + v : v - 1;
                    if ((uint)idx[i] >= (uint)verts.Count)
                        throw new InvalidDataException($"OBJ '{sourceName}' face refers to missing vertex {v}.");
                }
                for (int i = 1; i + 1 < idx.Length; i++)
                    mesh.Add(new Triangle(verts[idx[0]], verts[idx[i]], verts[idx[i + 1]]));
            }
        }
        return mesh;
    }

    private static double ParseDouble(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
