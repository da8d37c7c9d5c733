/*
 * End-to-end tests of ThumbnailProducer.Produce at 64 pixels, from raw file bytes to a BGRA image.
 * Each test checks chosen pixels or compares the whole result with the placeholder render at the
 * same size. These cover mesh rendering, AMF volume colour, thumbnails embedded in G-code and
 * .bgcode, toolpath drawing, the fallback for unusable input and the watermark area. Input files
 * come from the builders in the other test classes.
 */
using System.Text;
using STLMaidThumbnailTool.Core.IO;
using STLMaidThumbnailTool.MeshPreview;
using Xunit;

namespace STLMaidThumbnailTool.Tests;

public class ThumbnailProducerTests
{
    private const int Size = 64;

    internal static readonly byte[] Tetrahedron = CoreReaderTests.BinaryStl(
        (0, 0, 0), (10, 0, 0), (0, 10, 0), (0, 0, 0), (10, 0, 0), (0, 0, 10),
        (0, 0, 0), (0, 10, 0), (0, 0, 10), (10, 0, 0), (0, 10, 0), (0, 0, 10));

    private static RenderedImage Produce(byte[] data, bool watermark = false) =>
        ThumbnailProducer.Produce(data, null!, new RenderSettings { Size = Size, Watermark = watermark });

    /// <summary>
    /// The placeholder rendered at the same size. Equal bytes mean the producer fell back to it.
    /// </summary>
    private static byte[] Placeholder => SoftwareRenderer.RenderPlaceholder(new RenderSettings { Size = Size }).Bgra;

    private static (byte B, byte G, byte R) Pixel(RenderedImage image, int x, int y)
    {
        // Row-major with four bytes per pixel, so (3,2) at width 64 is (2×64 + 3) × 4 = 524.
        int i = (y * image.Width + x) * 4;
        return (image.Bgra[i], image.Bgra[i + 1], image.Bgra[i + 2]);
    }

    private static IEnumerable<(byte B, byte G, byte R)> Pixels(RenderedImage image) =>
        Enumerable.Range(0, image.Width * image.Height).Select(i => Pixel(image, i % image.Width, i / image.Width));

    [Fact]
    public void Stl_RendersModelOverBackground()
    {
        var image = Produce(Tetrahedron);
        Assert.Equal((Size, Size, Size * Size * 4), (image.Width, image.Height, image.Bgra.Length));
        Assert.NotEqual(Placeholder, image.Bgra);
        // More than a tenth of the pixels (409 of 4096) must differ from the top-left pixel, which
        // is taken as the background.
        Assert.True(Pixels(image).Count(p => p != Pixel(image, 0, 0)) > Size * Size / 10);
    }

    [Fact]
    public void Amf_ShowsVolumeColour()
    {
        const string amf = """
            <amf><object id="0"><mesh><vertices>
              <vertex><coordinates><x>0</x><y>0</y><z>0</z></coordinates></vertex>
              <vertex><coordinates><x>10</x><y>0</y><z>0</z></coordinates></vertex>
              <vertex><coordinates><x>0</x><y>0</y><z>10</z></coordinates></vertex></vertices>
              <volume><color><r>1</r><g>0</g><b>0</b></color><triangle><v1>0</v1><v2>1</v2><v3>2</v3></triangle></volume>
            </mesh></object></amf>
            """;
        // The red volume colour must show up as shaded pixels with green and blue at zero.
        Assert.Contains(Pixels(Produce(Encoding.UTF8.GetBytes(amf))), p => p.R > 60 && p.G == 0 && p.B == 0);
    }

    [Fact]
    public void Gcode_WithPng_FitsThatImage()
    {
        var png = MeshReaderTests.Png(2, 1, [255, 0, 0, 255, 0, 0, 255, 255]);
        var gcode = $"; thumbnail begin 2x1 {png.Length}\n; {Convert.ToBase64String(png)}\n; thumbnail end\nG1 X1 E1\n";
        var image = Produce(Encoding.ASCII.GetBytes(gcode));
        // The pixel tuples are B,G,R, so the left quarter must be red and the right quarter blue.
        Assert.Equal((0, 0, 255), Pixel(image, Size / 4, Size / 2));
        Assert.Equal((255, 0, 0), Pixel(image, 3 * Size / 4, Size / 2));
        // Row 8 must not be red, so the wide image may not fill the full height.
        Assert.NotEqual((0, 0, 255), Pixel(image, Size / 4, Size / 8));
    }

    [Fact]
    public void Gcode_WithoutThumbnail_DrawsToolpath()
    {
        // With no embedded image the moves are drawn, and the check looks for reddish pixels.
        var image = Produce(Encoding.ASCII.GetBytes("G28\nG1 X0 Y0 Z0.2\nG1 X20 Y0 E1\nG1 X20 Y20 E2\n"));
        Assert.NotEqual(Placeholder, image.Bgra);
        Assert.Contains(Pixels(image), p => p.R > 150 && p.B < 100);
    }

    [Fact]
    public void Bgcode_WithQoi_GivesThatImage()
    {
        byte[] qoi = [.. "qoif"u8, 0, 0, 0, 1, 0, 0, 0, 1, 4, 0, 0xFE, 0, 200, 0, 0, 0, 0, 0, 0, 0, 0, 1];
        var image = Produce(CoreReaderTests.Bgcode(BgcodeReader.ThumbnailFormat.Qoi, qoi, deflate: false));
        // Every pixel must be the same green, so the single-pixel image fills the whole thumbnail.
        Assert.All(Pixels(image), p => Assert.Equal((0, 200, 0), p));
    }

    [Fact]
    public void EmptyOrGarbage_GivesPlaceholder()
    {
        // Empty input, 300 bytes of (i × 7 + 1) mod 256, and a .bgcode magic followed by junk must
        // each give the placeholder without throwing.
        Assert.Equal(Placeholder, Produce([]).Bgra);
        Assert.Equal(Placeholder, Produce(Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 1)).ToArray()).Bgra);
        Assert.Equal(Placeholder, Produce(Encoding.ASCII.GetBytes("GCDE garbage")).Bgra);
    }

    [Fact]
    public void Watermark_ChangesOnlyTheCorner()
    {
        var plain = Produce(Tetrahedron);
        var marked = Produce(Tetrahedron, watermark: true);
        Assert.NotEqual(plain.Bgra, marked.Bgra);
        // Pixels outside the corner where both x and y are at least 48 must be identical with and
        // without the watermark.
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                if (x < Size * 3 / 4 || y < Size * 3 / 4) Assert.Equal(Pixel(plain, x, y), Pixel(marked, x, y));
    }
}
