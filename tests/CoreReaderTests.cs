/*
 * Unit tests for the core readers, each feeding bytes built in memory to one reader and checking
 * the parsed result. The inputs are binary and ASCII STL, plain and zipped AMF, G-code with
 * embedded thumbnails or moves, a .bgcode file and a QOI image. The BinaryStl, Zip and Bgcode
 * builders are internal because the other test classes also use them to make input files.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using STLMaidThumbnailTool.Core.Geometry;
using STLMaidThumbnailTool.Core.IO;
using Xunit;

namespace STLMaidThumbnailTool.Tests;

public class CoreReaderTests
{
    /// <summary>
    /// Each group of three vertices becomes one 50-byte record: the normal (0,0,1), three vertices
    /// and a zero attribute word. An 80-byte zero header and the triangle count come first, so six
    /// vertices give a count of 2 and 84 + 100 = 184 bytes.
    /// </summary>
    internal static byte[] BinaryStl(params (float X, float Y, float Z)[] vertices)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(new byte[80]);
        w.Write((uint)(vertices.Length / 3));
        for (int i = 0; i < vertices.Length; i += 3)
        {
            w.Write(0f); w.Write(0f); w.Write(1f);
            for (int k = 0; k < 3; k++) { w.Write(vertices[i + k].X); w.Write(vertices[i + k].Y); w.Write(vertices[i + k].Z); }
            w.Write((ushort)0);
        }
        // Flush makes sure every byte written is in ms before ToArray copies it.
        w.Flush();
        return ms.ToArray();
    }

    internal static byte[] Zip(string entryName, string content)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. The inner writer closes first
        // and commits the entry, then the archive writes its directory, and only then is the array
        // taken.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(zip.CreateEntry(entryName).Open()))
            w.Write(content);
        return ms.ToArray();
    }

    [Fact]
    public void StlReader_ReadsBinaryAndAscii()
    {
        // The first triangle's third vertex is (0,2,3), so C.Z is 3.
        var binary = StlReader.Load(new MemoryStream(BinaryStl((0, 0, 0), (1, 0, 0), (0, 2, 3), (0, 0, 0), (1, 1, 0), (1, 0, 0))));
        Assert.Equal(2, binary.Triangles.Count);
        Assert.Equal(3, binary.Triangles[0].C.Z);

        const string ascii = "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1.5 0\nendloop\nendfacet\nendsolid t\n";
        var mesh = StlReader.Load(new MemoryStream(Encoding.ASCII.GetBytes(ascii)));
        Assert.Single(mesh.Triangles);
        Assert.Equal(1.5, mesh.Triangles[0].C.Y);
    }

    [Fact]
    public void AmfReader_ReadsPlainAndZippedWithUnitAndColour()
    {
        // With unit inch, x = 2 must come out as 50.8 (2 × 25.4 mm). The green channel 0.5 is
        // expected to pack to 128.
        const string amf = """
            <?xml version="1.0"?>
            <amf unit="inch"><object id="0"><mesh>
              <vertices>
                <vertex><coordinates><x>0</x><y>0</y><z>0</z></coordinates></vertex>
                <vertex><coordinates><x>2</x><y>0</y><z>0</z></coordinates></vertex>
                <vertex><coordinates><x>0</x><y>1</y><z>0</z></coordinates></vertex>
              </vertices>
              <volume><color><r>1</r><g>0.5</g><b>0</b></color>
                <triangle><v1>0</v1><v2>1</v2><v3>2</v3></triangle></volume>
            </mesh></object></amf>
            """;
        // The same document is loaded raw and zipped, so the reader has to handle both forms.
        foreach (var bytes in new[] { Encoding.UTF8.GetBytes(amf), Zip("model.amf", amf) })
        {
            var mesh = AmfReader.Load(new MemoryStream(bytes));
            Assert.Single(mesh.Triangles);
            Assert.Equal(50.8, mesh.Triangles[0].B.X, 6);
            Assert.Equal(TriColor.Pack(255, 128, 0), mesh.TriangleColors![0].A);
        }
    }

    [Fact]
    public void GcodeReader_PicksLargestThumbnail()
    {
        // The larger 300x300 block must win even though it comes after the 16x16 one. The byte
        // contents do not matter.
        byte[] small = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4], large = [0x89, 0x50, 0x4E, 0x47, 9, 9, 9, 9, 9];
        string gcode = $"; thumbnail begin 16x16 {small.Length}\n; {Convert.ToBase64String(small)}\n; thumbnail end\n"
                     + $"; thumbnail begin 300x300 {large.Length}\n; {Convert.ToBase64String(large)}\n; thumbnail end\nG28\n";
        Assert.Equal(large, GcodeReader.TryExtractThumbnail(Encoding.ASCII.GetBytes(gcode)));
    }

    [Fact]
    public void GcodeReader_ToolpathFollowsModesAndSkipsRetractions()
    {
        // Traced: X10 E1 extrudes from 0 to 10, but E0.5 is lower than E1, so X20 is a retraction
        // and is skipped. G92 resets E, so X30 E1 extrudes from 20 to 30. After G91/M83, X5 E0.5
        // extrudes from 30 to 35 at Z0.2, the negative E is skipped, and the move without E is
        // travel. That gives three segments.
        const string gcode = "G90\nM82\nG1 X0 Y0 Z0.2\nG1 X10 E1\nG1 X20 E0.5 ; retraction\nG92 E0\nG1 X30 E1\n"
                           + "G91\nM83\nG1 X5 E0.5\nG1 Y5 E-1\nG1 Y5\n";
        var segments = GcodeReader.ParseToolpath(Encoding.ASCII.GetBytes(gcode)).Segments;
        Assert.Equal(3, segments.Count);
        Assert.Equal((20.0, 30.0), (segments[1].A.X, segments[1].B.X));
        Assert.Equal((30.0, 35.0, 0.2), (segments[2].A.X, segments[2].B.X, segments[2].B.Z));
    }

    /// <summary>A .bgcode file with CRC32 checksums: a metadata block, then one thumbnail block.</summary>
    internal static byte[] Bgcode(BgcodeReader.ThumbnailFormat format, byte[] image, bool deflate)
    {
        // The ZLibStream must be disposed before payload.ToArray, or its compressed output is
        // incomplete. leaveOpen keeps payload readable afterwards.
        var payload = new MemoryStream();
        if (deflate) using (var z = new ZLibStream(payload, CompressionLevel.Optimal, leaveOpen: true)) z.Write(image);
        else payload.Write(image);
        var file = new List<byte>();
        file.AddRange("GCDE"u8.ToArray());
        file.AddRange(Le32(1)); file.AddRange(Le16(1));                   // version, CRC32 checksums
        file.AddRange(Le16(0)); file.AddRange(Le16(0)); file.AddRange(Le32(3)); // file metadata block, uncompressed
        // Metadata parameters, then the three-byte payload "a=b", then a four-byte field written
        // as zero.
        file.AddRange(Le16(0)); file.AddRange("a=b"u8.ToArray()); file.AddRange(Le32(0));
        // A second block header: type, compression 1 when deflated, then the uncompressed size.
        file.AddRange(Le16(5)); file.AddRange(Le16(deflate ? (ushort)1 : (ushort)0)); file.AddRange(Le32((uint)image.Length));
        // Only a compressed block carries its compressed size.
        if (deflate) file.AddRange(Le32((uint)payload.Length));
        // Image format, then width and height of 16 each.
        file.AddRange(Le16((ushort)format)); file.AddRange(Le16(16)); file.AddRange(Le16(16));
        file.AddRange(payload.ToArray()); file.AddRange(Le32(0));
        return file.ToArray();
    }

    [Fact]
    public void BgcodeReader_FindsDeflatedThumbnailBlock()
    {
        // The deflated path must return exactly the uncompressed bytes and report the stored
        // format.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 5, 6, 7];
        var found = BgcodeReader.TryExtractThumbnail(Bgcode(BgcodeReader.ThumbnailFormat.Png, png, deflate: true));
        Assert.NotNull(found);
        Assert.Equal(png, found.Value.Bytes);
        Assert.Equal(BgcodeReader.ThumbnailFormat.Png, found.Value.Format);
    }

    [Fact]
    public void QoiDecoder_DecodesToBgra()
    {
        // The decoder must give a 2x1 image with the bytes reordered into B,G,R,A.
        byte[] qoi = [.. "qoif"u8, 0, 0, 0, 2, 0, 0, 0, 1, 4, 0, 0xFF, 10, 20, 30, 128, 0xFE, 200, 100, 50, 0, 0, 0, 0, 0, 0, 0, 1];
        Assert.True(QoiDecoder.TryDecode(qoi, out int w, out int h, out var bgra));
        Assert.Equal((2, 1), (w, h));
        Assert.Equal(new byte[] { 30, 20, 10, 128, 50, 100, 200, 128 }, bgra);
        // A bare header, and the same image cut to 19 bytes, both fail and give an empty array,
        // not null.
        Assert.False(QoiDecoder.TryDecode("qoif"u8.ToArray(), out _, out _, out var empty));
        Assert.Empty(empty);
        Assert.False(QoiDecoder.TryDecode(qoi[..19], out _, out _, out var truncated));
        Assert.Empty(truncated);
    }

    /// <summary>
    /// Little-endian writers for the 16- and 32-bit fields of the bgcode format.
    /// </summary>
    static byte[] Le16(ushort v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); return b; }
    static byte[] Le32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
}
