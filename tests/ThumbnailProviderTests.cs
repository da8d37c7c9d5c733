using STLMaidThumbnailTool.MeshPreview;
using STLMaidThumbnailTool.ShellExtension;
using ThumbnailHost;
using Xunit;

namespace STLMaidThumbnailTool.Tests;

public class ThumbnailProviderTests
{
    /// <summary>Explorer's part: Initialize with the file's stream, GetThumbnail, read the HBITMAP back.</summary>
    private static (int Width, int Height, byte[] Bgra) Thumbnail(byte[] file, uint size)
    {
        var provider = new ThreeMfThumbnailProvider();
        provider.Initialize(new ManagedIStream(new MemoryStream(file)), 0);
        provider.GetThumbnail(size, out nint hBitmap, out uint type);
        Assert.Equal(2u, type);
        try { return HostBitmap.Read(hBitmap); }
        finally { HostBitmap.DeleteObject(hBitmap); }
    }

    // No watermark setting can be stored here, so the provider keeps the watermark on.
    private static RenderSettings Settings(int size) => new() { Size = size, Watermark = true };

    [Fact]
    public void Stl_GivesTheProducersImageAsBitmap()
    {
        var (width, height, bgra) = Thumbnail(ThumbnailProducerTests.Tetrahedron, 96);
        Assert.Equal((96, 96), (width, height));
        Assert.Equal(ThumbnailProducer.Produce(ThumbnailProducerTests.Tetrahedron, null!, Settings(96)).Bgra, bgra);
    }

    [Fact]
    public void EmptyStream_GivesPlaceholder()
    {
        Assert.Equal(SoftwareRenderer.RenderPlaceholder(Settings(16)).Bgra, Thumbnail([], 8).Bgra);
    }
}
