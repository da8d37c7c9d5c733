using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using STLMaidThumbnailTool.Core.Geometry;

namespace STLMaidThumbnailTool.Core.IO;

/// <summary>
/// 3MF package reader: every build item's object (meshes and components, also those in other
/// model parts of the package) placed by its transforms, with basematerials and colorgroup colours.
/// </summary>
public static class MeshIo
{
    private const string DefaultModelPath = "/3D/3dmodel.model";

    public static Mesh Load3Mf(Stream stream, string sourceName = "stream")
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var package = new Package(zip, sourceName);
        string rootPath = package.RootModelPath();
        var build = package.Model(rootPath).Root!.Elements().FirstOrDefault(e => e.Name.LocalName == "build")
                    ?? throw new InvalidDataException($"3MF '{sourceName}' has no build.");
        var mesh = new Mesh();
        foreach (var item in build.Elements().Where(e => e.Name.LocalName == "item"))
            package.AddObject(mesh, Attr(item, "path") ?? rootPath, Attr(item, "objectid") ?? "", ParseTransform(Attr(item, "transform")), 0);
        return mesh;
    }

    private sealed class Package(ZipArchive zip, string sourceName)
    {
        private readonly Dictionary<string, XDocument> _models = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The part that the package relationships name as the 3D model, else the usual one.</summary>
        public string RootModelPath()
        {
            var rels = zip.GetEntry("_rels/.rels");
            if (rels is null) return DefaultModelPath;
            using var s = rels.Open();
            var rel = XDocument.Load(s).Root?.Elements()
                .FirstOrDefault(e => (Attr(e, "Type") ?? "").EndsWith("/3dmodel", StringComparison.OrdinalIgnoreCase));
            return Attr(rel, "Target") ?? DefaultModelPath;
        }

        public XDocument Model(string path)
        {
            if (_models.TryGetValue(path, out var doc)) return doc;
            var entry = zip.GetEntry(path.TrimStart('/'))
                        ?? throw new InvalidDataException($"3MF '{sourceName}' has no part '{path}'.");
            using var s = entry.Open();
            return _models[path] = XDocument.Load(s);
        }

        public void AddObject(Mesh mesh, string path, string objectId, double[] transform, int depth)
        {
            if (depth > 32) throw new InvalidDataException($"3MF '{sourceName}' nests components too deeply.");
            var resources = Model(path).Root!.Elements().FirstOrDefault(e => e.Name.LocalName == "resources");
            var obj = resources?.Elements().FirstOrDefault(e => e.Name.LocalName == "object" && Attr(e, "id") == objectId)
                      ?? throw new InvalidDataException($"3MF '{sourceName}' has no object {objectId} in '{path}'.");
            foreach (var part in obj.Elements())
            {
                if (part.Name.LocalName == "mesh") AddMesh(mesh, resources!, obj, part, transform);
                else if (part.Name.LocalName == "components")
                    foreach (var c in part.Elements().Where(e => e.Name.LocalName == "component"))
                        AddObject(mesh, Attr(c, "path") ?? path, Attr(c, "objectid") ?? "", Then(ParseTransform(Attr(c, "transform")), transform), depth + 1);
            }
        }

        private static void AddMesh(Mesh mesh, XElement resources, XElement obj, XElement meshNode, double[] transform)
        {
            var verts = new List<Vec3>();
            foreach (var v in Child(meshNode, "vertices")?.Elements() ?? [])
                verts.Add(Apply(transform, new Vec3(Number(v, "x"), Number(v, "y"), Number(v, "z"))));
            string? objPid = Attr(obj, "pid"), objIndex = Attr(obj, "pindex");
            foreach (var t in Child(meshNode, "triangles")?.Elements() ?? [])
            {
                int a = Index(t, "v1"), b = Index(t, "v2"), c = Index(t, "v3");
                if ((uint)a >= (uint)verts.Count || (uint)b >= (uint)verts.Count || (uint)c >= (uint)verts.Count)
                    throw new InvalidDataException("3MF triangle refers to a missing vertex.");
                var tri = new Triangle(verts[a], verts[b], verts[c]);
                // The triangle's own pid/p1 win over the object's pid/pindex; p2 and p3 default to p1.
                string? pid = Attr(t, "pid") ?? objPid;
                string? p1 = Attr(t, "p1") ?? objIndex;
                var colors = pid is null || p1 is null ? null : PropertyColors(resources, pid);
                if (colors is null || p1 is null) { mesh.Add(tri); continue; }
                uint c1 = ColorAt(colors, p1), c2 = ColorAt(colors, Attr(t, "p2") ?? p1), c3 = ColorAt(colors, Attr(t, "p3") ?? p1);
                mesh.AddColored(tri, new TriColor(c1, c2, c3));
            }
        }

        /// <summary>The colours of the basematerials or colorgroup with this id, or null for any other property group.</summary>
        private static List<uint>? PropertyColors(XElement resources, string pid)
        {
            var group = resources.Elements().FirstOrDefault(e => Attr(e, "id") == pid && e.Name.LocalName is "basematerials" or "colorgroup");
            return group?.Elements().Select(e => ParseColor(Attr(e, "displaycolor") ?? Attr(e, "color"))).ToList();
        }

        private static uint ColorAt(List<uint> colors, string index) =>
            int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && (uint)i < (uint)colors.Count ? colors[i] : 0;
    }

    /// <summary>"#RRGGBB" or "#RRGGBBAA" to packed ARGB; anything else is no colour (0).</summary>
    private static uint ParseColor(string? s)
    {
        if (s is null || s.Length is not (7 or 9) || s[0] != '#'
            || !uint.TryParse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return 0;
        return s.Length == 7 ? 0xFF000000 | v : (v >> 8) | (v << 24);
    }

    /// <summary>
    /// A 3MF transform "m00 m01 m02 m10 m11 m12 m20 m21 m22 m30 m31 m32" (row vectors, the last
    /// row the translation); a missing one is the identity.
    /// </summary>
    private static double[] ParseTransform(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0];
        var m = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        return m.Length == 12 ? m : throw new InvalidDataException($"Bad 3MF transform '{s}'.");
    }

    private static Vec3 Apply(double[] m, in Vec3 p) => new(
        p.X * m[0] + p.Y * m[3] + p.Z * m[6] + m[9],
        p.X * m[1] + p.Y * m[4] + p.Z * m[7] + m[10],
        p.X * m[2] + p.Y * m[5] + p.Z * m[8] + m[11]);

    /// <summary>The transform that applies <paramref name="first"/>, then <paramref name="second"/>.</summary>
    private static double[] Then(double[] first, double[] second)
    {
        var r = new double[12];
        for (int row = 0; row < 4; row++)
            for (int k = 0; k < 3; k++)
                r[row * 3 + k] = first[row * 3] * second[k] + first[row * 3 + 1] * second[3 + k] + first[row * 3 + 2] * second[6 + k]
                                 + (row == 3 ? second[9 + k] : 0);
        return r;
    }

    private static XElement? Child(XElement parent, string name) => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>An attribute by local name, so the production extension's p:path is found as "path".</summary>
    private static string? Attr(XElement? e, string name) => e?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

    private static double Number(XElement e, string name) =>
        double.Parse(Attr(e, name) ?? throw new InvalidDataException($"3MF vertex lacks '{name}'."), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static int Index(XElement e, string name) =>
        int.TryParse(Attr(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1;
}
