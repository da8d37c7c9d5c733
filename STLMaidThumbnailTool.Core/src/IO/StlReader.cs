/*
 * Loads an STL mesh from a file path or a stream, choosing between the binary and ASCII formats.
 * The stream overload makes sure it can seek, because detection and loading each rewind to
 * position 0. LooksLikeBinaryStl decides the format, and then LoadBinary or LoadAscii appends one
 * Triangle per facet to a new Mesh.
 */
using STLMaidThumbnailTool.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace STLMaidThumbnailTool.Core.IO
{
    public static class StlReader
    {
        /// <summary>
        /// The file stays open only while Load reads it.
        /// </summary>
        public static Mesh Load(string path)
        {
            using var fs = File.OpenRead(path);
            return Load(fs, path);
        }

        /// <summary>
        /// Reads STL from an arbitrary seekable (or non-seekable) stream.
        /// Auto-detects binary vs ASCII.
        /// </summary>
        public static Mesh Load(Stream stream, string sourceName = "stream")
        {
            ArgumentNullException.ThrowIfNull(stream);
            Stream working;
            bool owned = false;
            // A non-seekable stream is copied into memory, because detection reads from offset 80
            // and then needs to rewind. Only that copy is disposed here; the caller's stream stays
            // open.
            if (stream.CanSeek) working = stream;
            else { var ms = new MemoryStream(); stream.CopyTo(ms); ms.Position = 0; working = ms; owned = true; }

            try
            {
                working.Position = 0;
                if (LooksLikeBinaryStl(working))
                {
                    working.Position = 0;
                    return LoadBinary(working);
                }
                working.Position = 0;
                return LoadAscii(working);
            }
            finally { if (owned) working.Dispose(); }
        }

        /// <summary>
        /// Returns true when the count at offset 80 exactly predicts the length. Otherwise it
        /// returns true when the first five bytes are not "solid". Anything shorter than 84 bytes
        /// is treated as ASCII.
        /// </summary>
        private static bool LooksLikeBinaryStl(Stream stream)
        {
            if (stream.Length < 84) return false;

            stream.Position = 80;
            Span<byte> tb = stackalloc byte[4];
            if (ReadExact(stream, tb) != 4) return false;
            uint expected = BitConverter.ToUInt32(tb);
            // Each record is 50 bytes, so 2 triangles give 84 + 100 = 184. The ulong arithmetic
            // keeps a huge count from overflowing.
            ulong expectedSize = 84UL + expected * 50UL;
            if ((long)expectedSize == stream.Length) return true;

            stream.Position = 0;
            Span<byte> head = stackalloc byte[5];
            ReadExact(stream, head);
            return Encoding.ASCII.GetString(head) != "solid";
        }

        /// <summary>
        /// Loops because a single Read may return fewer bytes than asked for. The result is below
        /// the buffer length only if the stream ends first.
        /// </summary>
        private static int ReadExact(Stream stream, Span<byte> buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int n = stream.Read(buffer.Slice(total));
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        private static Mesh LoadBinary(Stream stream)
        {
            var mesh = new Mesh();
            using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
            br.ReadBytes(80);
            uint triCount = br.ReadUInt32();
            for (uint i = 0; i < triCount; i++)
            {
                // The facet normal is read and discarded, so only the vertices define the
                // triangle.
                ReadVec3F(br);
                var v0 = ReadVec3F(br);
                var v1 = ReadVec3F(br);
                var v2 = ReadVec3F(br);
                ushort attr = br.ReadUInt16();
                // Only attribute values 1 and 2 are kept as the triangle colour. Every other value
                // becomes 0.
                int color = (attr == 1 || attr == 2) ? attr : 0;
                mesh.Triangles.Add(new Triangle(ToVec3(v0), ToVec3(v1), ToVec3(v2), color));
            }
            return mesh;
        }

        private static Mesh LoadAscii(Stream stream)
        {
            var mesh = new Mesh();
            // leaveOpen lets the caller, or the finally block in Load, own disposal of the stream.
            using var sr = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            string? line;
            var pts = new List<Vec3>(3);
            while ((line = sr.ReadLine()) != null)
            {
                line = line.Trim();
                // Only vertex lines are used. Facet and loop keywords are skipped, so the normals
                // are discarded here too.
                if (!line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) continue;
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4) continue;
                // InvariantCulture makes the decimal separator a dot whatever the system locale. A
                // token that cannot be parsed throws.
                double x = double.Parse(parts[1], CultureInfo.InvariantCulture);
                double y = double.Parse(parts[2], CultureInfo.InvariantCulture);
                double z = double.Parse(parts[3], CultureInfo.InvariantCulture);
                pts.Add(new Vec3(x, y, z));
                // Every three consecutive vertices form a triangle with colour 0. Any one or two
                // left over at the end are dropped.
                if (pts.Count == 3) { mesh.Triangles.Add(new Triangle(pts[0], pts[1], pts[2], 0)); pts.Clear(); }
            }
            return mesh;
        }

        /// <summary>
        /// Reads three floats in x, y, z order, then ToVec3 widens them into a Vec3.
        /// </summary>
        private static (float, float, float) ReadVec3F(BinaryReader br) => (br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        private static Vec3 ToVec3((float x, float y, float z) v) => new(v.x, v.y, v.z);
    }
}
