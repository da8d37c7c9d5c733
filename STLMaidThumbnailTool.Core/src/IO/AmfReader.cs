/*
 * Reads an AMF model, given as a path or a stream, into one Mesh whose coordinates are converted
 * to millimetres. The input is buffered if it cannot seek, checked for a zip signature, and parsed
 * as XML, either directly or from an archive entry. The root must be named amf. Material colours
 * are collected first so that volumes can refer to them by materialid. The reader then walks
 * object, mesh, volume and triangle elements, matching on local names only, so XML namespaces are
 * ignored.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using STLMaidThumbnailTool.Core.Geometry;

namespace STLMaidThumbnailTool.Core.IO;

/// <summary>
/// Minimal ASTM/ISO AMF (Additive Manufacturing File) reader: vertices, triangles, units, and
/// (optionally) per-volume colour. AMF ships either as plain XML (<c>.amf</c>) or as a zip package (<c>.amf.zip</c>).
/// </summary>
public static class AmfReader
{
    /// <summary>Reads an AMF file into a <see cref="Mesh"/> (<b>triangles only</b>).</summary>
    public static Mesh Load(string path)
    {
        // The file stream is disposed only after the stream overload has built the whole mesh,
        // which it does eagerly.
        using var fs = File.OpenRead(path);
        return Load(fs, path);
    }

    /// <summary>Reads AMF from a stream; accepts raw <c>.amf</c> XML or a zipped package containing one.</summary>
    public static Mesh Load(Stream stream, string sourceName = "stream")
    {
        ArgumentNullException.ThrowIfNull(stream);
        Stream s = stream; MemoryStream? owned = null;
        // A non-seekable stream is copied into memory because LooksLikeZip rewinds and ZipArchive
        // needs random access. A seekable stream is rewound so that parsing starts at byte 0,
        // whatever position the caller left it at.
        if (!stream.CanSeek) { owned = new MemoryStream(); stream.CopyTo(owned); owned.Position = 0; s = owned; }
        else s.Position = 0;
        // Disposing a null owned is a no-op, so only the in-memory copy is ever disposed here,
        // never the caller's stream.
        using (owned)
        {
            var doc = LooksLikeZip(s) ? LoadFromZip(s, sourceName) : XDocument.Load(s);
            var amf = doc.Root ?? throw new InvalidDataException($"AMF '{sourceName}' has no root element.");
            if (!amf.Name.LocalName.Equals("amf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"'{sourceName}' is not an AMF document.");

            double scale = ParseUnitScale(amf.Attribute("unit")?.Value);
            var matColors = ParseMaterials(amf);
            var mesh = new Mesh();
            foreach (var obj in amf.Elements().Where(e => e.Name.LocalName == "object"))
                foreach (var meshNode in obj.Elements().Where(e => e.Name.LocalName == "mesh"))
                {
                    var verts = ParseVertices(meshNode, scale);
                    // A mesh without vertices is skipped together with all of its volumes.
                    if (verts.Count == 0) continue;
                    foreach (var vol in meshNode.Elements().Where(e => e.Name.LocalName == "volume"))
                    {
                        var volColor = ResolveVolumeColor(vol, matColors);
                        foreach (var tri in vol.Elements().Where(e => e.Name.LocalName == "triangle"))
                        {
                            int a = ReadIndex(tri, "v1"), b = ReadIndex(tri, "v2"), c = ReadIndex(tri, "v3");
                            // The uint cast folds the negative check into the range check: a
                            // missing index of -1 becomes 4294967295, which is never below Count,
                            // so the triangle is dropped.
                            if ((uint)a >= (uint)verts.Count || (uint)b >= (uint)verts.Count || (uint)c >= (uint)verts.Count) continue;
                            var t = new Triangle(verts[a], verts[b], verts[c], 0);
                            // The volume's colour, if any, is applied to every triangle in that
                            // volume.
                            if (volColor is { } col) mesh.AddColored(t, col); else mesh.Add(t);
                        }
                    }
                }
            return mesh;
        }
    }

    // ---- helpers ----

    private static bool LooksLikeZip(Stream s)
    {
        long p = s.Position;
        // ReadByte returns -1 at the end of the stream, so input shorter than two bytes is never
        // taken for a zip.
        int b0 = s.ReadByte(), b1 = s.ReadByte();
        // The position is restored so that the following XML or zip parse sees the same first
        // bytes.
        s.Position = p;
        return b0 == 0x50 && b1 == 0x4B; // 'PK'
    }

    private static XDocument LoadFromZip(Stream s, string sourceName)
    {
        using var zip = new ZipArchive(s, ZipArchiveMode.Read, leaveOpen: true);
        // The first entry ending in .amf is preferred; otherwise the first entry of any name is
        // used. An archive with no entries throws.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".amf", StringComparison.OrdinalIgnoreCase))
                    ?? zip.Entries.FirstOrDefault()
                    ?? throw new InvalidDataException($"Compressed AMF '{sourceName}' is empty.");
        using var es = entry.Open();
        return XDocument.Load(es);
    }

    private static List<Vec3> ParseVertices(XElement meshNode, double scale)
    {
        var list = new List<Vec3>();
        var verticesEl = meshNode.Elements().FirstOrDefault(e => e.Name.LocalName == "vertices");
        if (verticesEl is null) return list;
        foreach (var v in verticesEl.Elements().Where(e => e.Name.LocalName == "vertex"))
        {
            var coords = v.Elements().FirstOrDefault(e => e.Name.LocalName == "coordinates");
            if (coords is null) continue;
            // A missing or unparsable coordinate reads as 0 instead of failing.
            double x = ReadDouble(coords, "x"), y = ReadDouble(coords, "y"), z = ReadDouble(coords, "z");
            list.Add(new Vec3(x * scale, y * scale, z * scale));
        }
        return list;
    }

    private static Dictionary<string, TriColor> ParseMaterials(XElement amf)
    {
        var dict = new Dictionary<string, TriColor>();
        foreach (var m in amf.Elements().Where(e => e.Name.LocalName == "material"))
        {
            string? id = m.Attribute("id")?.Value;
            if (string.IsNullOrEmpty(id)) continue;
            var c = m.Elements().FirstOrDefault(e => e.Name.LocalName == "color");
            if (c is null) continue;
            // If a material id appears more than once, the later material overwrites the earlier
            // one.
            if (TryParseColor(c, out var tc)) dict[id!] = tc;
        }
        return dict;
    }

    private static TriColor? ResolveVolumeColor(XElement vol, Dictionary<string, TriColor> materials)
    {
        var col = vol.Elements().FirstOrDefault(e => e.Name.LocalName == "color");
        // An inline color element takes priority over the materialid lookup.
        if (col is not null && TryParseColor(col, out var c)) return c;
        string? matId = vol.Attribute("materialid")?.Value;
        if (!string.IsNullOrEmpty(matId) && materials.TryGetValue(matId!, out var mc)) return mc;
        return null;
    }

    private static bool TryParseColor(XElement color, out TriColor result)
    {
        double r = ReadDouble(color, "r"), g = ReadDouble(color, "g"), b = ReadDouble(color, "b");
        result = TriColor.Flat(ToByte(r), ToByte(g), ToByte(b));
        // Returns true when at least one r, g or b child exists; missing channels count as 0, so
        // only <r>1</r> yields (255, 0, 0).
        return color.Elements().Any(e => e.Name.LocalName is "r" or "g" or "b");
    }

    /// <summary>Reads a triangle vertex index; -1 if missing/invalid (the caller skips the triangle).</summary>
    private static int ReadIndex(XElement tri, string name)
    {
        var el = tri.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        return el is not null && int.TryParse(el.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1;
    }

    private static double ReadDouble(XElement parent, string name)
    {
        var el = parent.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        return el is not null && double.TryParse(el.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    /// <summary>
    /// Channels are scaled from 0..1 and clamped: 0.5 gives 127.5, which Math.Round rounds to even,
    /// giving 128, and 1.2 gives 306, which clamps to 255.
    /// </summary>
    private static byte ToByte(double v01) => (byte)Math.Clamp((int)Math.Round(v01 * 255.0), 0, 255);

    /// <summary>Maps an AMF <c>unit</c> attribute to a multiplier that converts to millimetres.</summary>
    private static double ParseUnitScale(string? unit) => unit?.Trim().ToLowerInvariant() switch
    {
        "meter" => 1000.0,
        "micron" => 0.001,
        "inch" => 25.4,
        "feet" => 304.8,
        "millimeter" or "" or null => 1.0,
        _ => 1.0,
    };
}
