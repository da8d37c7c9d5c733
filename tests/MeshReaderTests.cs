/*
 * Tests for the 3MF, PLY, OBJ and glTF/GLB mesh readers, the PNG decoder, rejection of bad input,
 * and colour bookkeeping in Mesh. Small fixtures give numbers that are easy to check. A
 * four-triangle 3MF object is placed twice, one glTF triangle is packed three ways, a PLY quad and
 * an OBJ quad are fanned into two triangles, and a PNG is written with StbImageWriteSharp. The Png
 * builder is also used by the thumbnail producer tests.
 */
using System.Text;
using STLMaidThumbnailTool.Core.Geometry;
using STLMaidThumbnailTool.Core.IO;
using StbImageWriteSharp;
using Xunit;

namespace STLMaidThumbnailTool.Tests;

public class MeshReaderTests
{
    /// <summary>
    /// Object 1 is a tetrahedron whose first two triangles take colours from group 2. Object 3
    /// reuses it shifted 5 in z, and the second build item moves that copy 30 in x. That gives 8
    /// triangles, x from 0 to 40 and z up to 15.
    /// </summary>
    internal const string Model3Mf = """
        <?xml version="1.0" encoding="UTF-8"?>
        <model unit="millimeter" xmlns="http://schemas.microsoft.com/3dmanufacturing/core/2015/02"
               xmlns:m="http://schemas.microsoft.com/3dmanufacturing/material/2015/02">
          <resources>
            <m:colorgroup id="2"><m:color color="#FF0000"/><m:color color="#0000FFFF"/></m:colorgroup>
            <object id="1" type="model"><mesh>
              <vertices><vertex x="0" y="0" z="0"/><vertex x="10" y="0" z="0"/><vertex x="0" y="10" z="0"/><vertex x="0" y="0" z="10"/></vertices>
              <triangles>
                <triangle v1="0" v2="2" v3="1" pid="2" p1="0"/><triangle v1="0" v2="1" v3="3" pid="2" p1="1"/>
                <triangle v1="1" v2="2" v3="3"/><triangle v1="0" v2="3" v3="2"/>
              </triangles>
            </mesh></object>
            <object id="3" type="model"><components><component objectid="1" transform="1 0 0 0 1 0 0 0 1 0 0 5"/></components></object>
          </resources>
          <build><item objectid="1"/><item objectid="3" transform="1 0 0 0 1 0 0 0 1 30 0 0"/></build>
        </model>
        """;

    /// <summary>
    /// URI is a placeholder: Glb removes it, so the buffer comes from the BIN chunk, and the tests
    /// replace it with a data URI or an external file name. The 36-byte buffer holds 3 vertices × 3
    /// floats × 4 bytes, and the node shifts the mesh by 10 in x.
    /// </summary>
    internal const string TriangleGltf = """
        {"asset":{"version":"2.0"},"scene":0,"scenes":[{"nodes":[0]}],"nodes":[{"mesh":0,"translation":[10,0,0]}],
         "meshes":[{"primitives":[{"attributes":{"POSITION":0}}]}],"buffers":[{"byteLength":36URI}],
         "bufferViews":[{"buffer":0,"byteLength":36}],
         "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3","min":[0,0,0],"max":[1,1,0]}]}
        """;

    /// <summary>
    /// Nine floats in the machine's byte order, which BitConverter uses.
    /// </summary>
    internal static readonly byte[] TriangleBuffer = [.. new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }.SelectMany(BitConverter.GetBytes)];

    internal static byte[] Glb()
    {
        var json = Encoding.UTF8.GetBytes(TriangleGltf.Replace("URI", ""));
        // Pads the JSON with spaces to a multiple of four. A length of 301 gets (4 − 1) % 4 = 3
        // spaces, and 300 gets none.
        json = [.. json, .. Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)];
        // A chunk is its body length, a four-character type, then the body. The 36-byte BIN body
        // is already aligned.
        byte[] Chunk(byte[] body, string type) => [.. BitConverter.GetBytes(body.Length), .. Encoding.ASCII.GetBytes(type), .. body];
        byte[] chunks = [.. Chunk(json, "JSON"), .. Chunk(TriangleBuffer, "BIN\0")];
        // The 12-byte header holds the magic, version 2 and a total length that counts the header
        // itself.
        return [.. "glTF"u8, .. BitConverter.GetBytes(2), .. BitConverter.GetBytes(12 + chunks.Length), .. chunks];
    }

    /// <summary>
    /// The caller passes RGBA pixels, four bytes each.
    /// </summary>
    internal static byte[] Png(int width, int height, byte[] rgba)
    {
        var ms = new MemoryStream();
        new ImageWriter().WritePng(rgba, width, height, ColorComponents.RedGreenBlueAlpha, ms);
        return ms.ToArray();
    }

    [Fact]
    public void Load3Mf_PlacesBuildItemsAndColoursTriangles()
    {
        var mesh = MeshIo.Load3Mf(new MemoryStream(CoreReaderTests.Zip("3D/3dmodel.model", Model3Mf)), "t");
        Assert.Equal(8, mesh.Triangles.Count);
        var (min, max) = mesh.GetBounds();
        Assert.Equal((0.0, 40.0, 15.0), (min.X, max.X, max.Z));
        // Red #FF0000 is expected as 0xFFFF0000 (alpha, red, green, blue). Triangle 5 is the
        // second triangle of the placed copy, whose p1 is 1, and #0000FFFF gives 0xFF0000FF.
        Assert.Equal(0xFFFF0000u, mesh.TriangleColors![0].A);
        Assert.Equal(0xFF0000FFu, mesh.TriangleColors[5].C);
        Assert.False(mesh.TriangleColors[2].HasColor);
    }

    [Fact]
    public void PlyReader_ReadsBinaryWithVertexColours()
    {
        // z is a double while x and y are floats, each vertex carries red, green and blue bytes,
        // and the single face is a quad.
        var header = "ply\nformat binary_little_endian 1.0\ncomment t\nelement vertex 4\nproperty float x\nproperty float y\nproperty double z\n"
                   + "property uchar red\nproperty uchar green\nproperty uchar blue\nelement face 1\nproperty list uchar int vertex_indices\nend_header\n";
        var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes(header));
        var w = new BinaryWriter(ms);
        foreach (var (x, y) in new[] { (0f, 0f), (4f, 0f), (4f, 4f), (0f, 4f) }) { w.Write(x); w.Write(y); w.Write(2.0); w.Write(new byte[] { 255, 0, 0 }); }
        // The face list is a one-byte count (4) followed by four int indices.
        w.Write((byte)4); foreach (int i in new[] { 0, 1, 2, 3 }) w.Write(i);
        // Rewinds past the written data so the reader starts at the header.
        ms.Position = 0;

        // The quad fans into (0,1,2) and (0,2,3), so triangle 1's B is vertex 2 at (4,4,2).
        var mesh = PlyReader.Load(ms, "t");
        Assert.Equal(2, mesh.Triangles.Count);
        Assert.Equal((4.0, 2.0), (mesh.Triangles[1].B.Y, mesh.Triangles[1].B.Z));
        Assert.Equal(TriColor.Pack(255, 0, 0), mesh.TriangleColors![1].C);
    }

    [Fact]
    public void ObjReader_FansQuadWithNegativeIndices()
    {
        // Negative indices count back from the last vertex, so -4 is the first. The texture index
        // after the slash does not change the geometry. The second fan triangle ends at vertex
        // (0,1,0).
        const string obj = "# quad\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nf -4/1 -3/1 -2/1 -1/1\n";
        var mesh = ObjReader.Load(new MemoryStream(Encoding.ASCII.GetBytes(obj)), "t");
        Assert.Equal(2, mesh.Triangles.Count);
        Assert.Equal((0.0, 1.0), (mesh.Triangles[1].C.X, mesh.Triangles[1].C.Y));
    }

    [Fact]
    public void GltfReader_ReadsGlbAndEmbeddedGltfPlacedAndTurnedZUp()
    {
        // Embeds the same buffer as a base64 data URI, so no outside file is needed.
        var gltf = TriangleGltf.Replace("URI", ",\"uri\":\"data:application/octet-stream;base64," + Convert.ToBase64String(TriangleBuffer) + "\"");
        foreach (var bytes in new[] { Glb(), Encoding.UTF8.GetBytes(gltf) })
        {
            var mesh = GltfReader.Load(new MemoryStream(bytes), "t", null);
            Assert.Single(mesh.Triangles);
            // Vertex (1,0,0) plus the node's translation gives X 11. Vertex (0,1,0) becomes
            // (10,0,1), so the glTF Y value ends up as Z.
            Assert.Equal((11.0, 0.0), (mesh.Triangles[0].B.X, mesh.Triangles[0].B.Z));
            Assert.Equal((10.0, 0.0, 1.0), (mesh.Triangles[0].C.X, mesh.Triangles[0].C.Y, mesh.Triangles[0].C.Z));
        }
    }

    [Fact]
    public void PngDecoder_DecodesToBgra()
    {
        // RGBA input must come back as BGRA, with red and blue swapped and alpha kept.
        Assert.True(PngDecoder.TryDecode(Png(2, 1, [10, 20, 30, 255, 1, 2, 3, 128]), out int w, out int h, out var bgra));
        Assert.Equal((2, 1), (w, h));
        Assert.Equal(new byte[] { 30, 20, 10, 255, 3, 2, 1, 128 }, bgra);
        // A truncated signature fails and leaves an empty array.
        Assert.False(PngDecoder.TryDecode([0x89, 0x50, 0x4E, 0x47, 1], out _, out _, out var empty));
        Assert.Empty(empty);
    }

    [Fact]
    public void Readers_RejectBadInput()
    {
        static MemoryStream Text(string s) => new(Encoding.ASCII.GetBytes(s));
        // The face refers to vertices 2 and 3, which do not exist.
        Assert.Throws<InvalidDataException>(() => ObjReader.Load(Text("v 0 0 0\nf 1 2 3\n"), "t"));
        // The single vertex has only an x property, and the face points at vertices 1 and 2, which
        // do not exist.
        Assert.Throws<InvalidDataException>(() => PlyReader.Load(Text("ply\nformat ascii 1.0\nelement vertex 1\nproperty float x\nelement face 1\nproperty list uchar int vertex_indices\nend_header\n0\n3 0 1 2\n"), "t"));
        Assert.Throws<InvalidDataException>(() => PlyReader.Load(Text("ply\nformat binary_middle_endian 1.0\nend_header\n"), "t"));
        // The second build item now points at object 9, which is never defined.
        Assert.Throws<InvalidDataException>(() => MeshIo.Load3Mf(new MemoryStream(CoreReaderTests.Zip("3D/3dmodel.model", Model3Mf.Replace("objectid=\"3\"", "objectid=\"9\""))), "t"));
        var external = Encoding.UTF8.GetBytes(TriangleGltf.Replace("URI", ",\"uri\":\"triangle.bin\""));
        // An external buffer cannot be read from the stream alone. Any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => GltfReader.Load(new MemoryStream(external), "t", null));
    }

    [Fact]
    public void Mesh_KeepsColoursAlignedWhenPlainAndColouredTrianglesMix()
    {
        // Plain triangles added before and after a coloured one must each still get an entry, so
        // colour i stays with triangle i.
        var mesh = new Mesh();
        var tri = new Triangle(new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0));
        mesh.Add(tri);
        mesh.AddColored(tri, TriColor.Flat(1, 2, 3));
        mesh.Add(tri);
        Assert.Equal(3, mesh.TriangleColors!.Count);
        Assert.Equal(new[] { false, true, false }, mesh.TriangleColors.Select(c => c.HasColor));
    }
}
