using System.Globalization;
using System.Text;
using STLMaidThumbnailTool.Core.Geometry;

namespace STLMaidThumbnailTool.Core.IO;

/// <summary>
/// Stanford PLY reader (ascii, binary_little_endian, binary_big_endian): vertex x, y, z of any
/// scalar type with optional red/green/blue vertex colours, and the face element's vertex index
/// list as a fan of triangles. Every other element and property is read by its declared type and
/// dropped.
/// </summary>
public static class PlyReader
{
    private sealed record Property(string Name, string Type, string? CountType);
    private sealed record Element(string Name, int Count, List<Property> Properties);

    public static Mesh Load(Stream stream, string sourceName = "stream")
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (ReadHeaderLine(stream) != "ply") throw new InvalidDataException($"'{sourceName}' is not a PLY file.");
        string format = "";
        var elements = new List<Element>();
        string line;
        while ((line = ReadHeaderLine(stream)) != "end_header")
        {
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            if (p[0] == "format" && p.Length > 1) format = p[1];
            else if (p[0] == "element" && p.Length > 2) elements.Add(new Element(p[1], int.Parse(p[2], CultureInfo.InvariantCulture), new List<Property>()));
            else if (p[0] == "property" && elements.Count > 0)
                elements[^1].Properties.Add(p[1] == "list" && p.Length > 4 ? new Property(p[4], p[3], p[2]) : new Property(p[^1], p[1], null));
        }
        if (format is not ("ascii" or "binary_little_endian" or "binary_big_endian"))
            throw new InvalidDataException($"PLY '{sourceName}' has an unknown format '{format}'.");

        var values = new ValueReader(stream, format);
        var verts = new List<Vec3>();
        var colors = new List<uint>();
        var faces = new List<int[]>();
        bool hasColors = false;
        foreach (var el in elements)
        {
            for (int n = 0; n < el.Count; n++)
            {
                double x = 0, y = 0, z = 0, r = 0, g = 0, b = 0;
                foreach (var prop in el.Properties)
                {
                    if (prop.CountType is not null)
                    {
                        var list = new int[(int)values.Next(prop.CountType)];
                        for (int i = 0; i < list.Length; i++) list[i] = (int)values.Next(prop.Type);
                        if (el.Name == "face" && prop.Name is "vertex_indices" or "vertex_index") faces.Add(list);
                        continue;
                    }
                    double v = values.Next(prop.Type);
                    if (el.Name != "vertex") continue;
                    switch (prop.Name)
                    {
                        case "x": x = v; break;
                        case "y": y = v; break;
                        case "z": z = v; break;
                        case "red": r = v; hasColors = true; break;
                        case "green": g = v; break;
                        case "blue": b = v; break;
                    }
                }
                if (el.Name != "vertex") continue;
                verts.Add(new Vec3(x, y, z));
                colors.Add(TriColor.Pack((byte)r, (byte)g, (byte)b));
            }
        }

        var mesh = new Mesh();
        foreach (var f in faces)
        {
            foreach (int i in f)
                if ((uint)i >= (uint)verts.Count) throw new InvalidDataException($"PLY '{sourceName}' face refers to missing vertex {i}.");
            for (int i = 1; i + 1 < f.Length; i++)
            {
                var tri = new Triangle(verts[f[0]], verts[f[i]], verts[f[i + 1]]);
                if (hasColors) mesh.AddColored(tri, new TriColor(colors[f[0]], colors[f[i]], colors[f[i + 1]]));
                else mesh.Add(tri);
            }
        }
        return mesh;
    }

    /// <summary>Reads one header line byte by byte, so the body starts right after it.</summary>
    private static string ReadHeaderLine(Stream s)
    {
        var sb = new StringBuilder();
        int c;
        while ((c = s.ReadByte()) != '\n')
        {
            if (c < 0) throw new InvalidDataException("PLY header ends before end_header.");
            sb.Append((char)c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>Reads the body's values one at a time, as text tokens or as binary scalars.</summary>
    private sealed class ValueReader(Stream stream, string format)
    {
        private readonly IEnumerator<string>? _tokens = format == "ascii" ? Tokens(stream) : null;
        private readonly bool _bigEndian = format == "binary_big_endian";

        public double Next(string type)
        {
            if (_tokens is not null)
                return _tokens.MoveNext() ? double.Parse(_tokens.Current, NumberStyles.Float, CultureInfo.InvariantCulture) : throw new EndOfStreamException();
            int size = type switch
            {
                "char" or "uchar" or "int8" or "uint8" => 1,
                "short" or "ushort" or "int16" or "uint16" => 2,
                "int" or "uint" or "int32" or "uint32" or "float" or "float32" => 4,
                "double" or "float64" => 8,
                _ => throw new InvalidDataException($"Unknown PLY type '{type}'."),
            };
            var b = new byte[size];
            stream.ReadExactly(b);
            if (_bigEndian == BitConverter.IsLittleEndian) Array.Reverse(b);
            return type switch
            {
                "char" or "int8" => (sbyte)b[0],
                "uchar" or "uint8" => b[0],
                "short" or "int16" => BitConverter.ToInt16(b),
                "ushort" or "uint16" => BitConverter.ToUInt16(b),
                "int" or "int32" => BitConverter.ToInt32(b),
                "uint" or "uint32" => BitConverter.ToUInt32(b),
                "float" or "float32" => BitConverter.ToSingle(b),
                _ => BitConverter.ToDouble(b),
            };
        }

        private static IEnumerator<string> Tokens(Stream s)
        {
            using var sr = new StreamReader(s, Encoding.ASCII, false, -1, leaveOpen: true);
            string? line;
            while ((line = sr.ReadLine()) is not null)
                foreach (var t in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) yield return t;
        }
    }
}
