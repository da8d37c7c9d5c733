// STAND-IN for Windows Explorer: does Explorer's part for the thumbnail provider and no more.
// It opens the file, hands it to the provider as an IStream, asks for the thumbnail, reads the
// HBITMAP back through GDI (on Linux, the stand-in in stubs/gdi32) and writes it as a 32-bit BMP.
using STLMaidThumbnailTool.ShellExtension;
using ThumbnailHost;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: ThumbnailHost <model file> <out.bmp> [size]");
    return 2;
}
uint size = args.Length > 2 ? uint.Parse(args[2]) : 256;

using (var file = File.OpenRead(args[0]))
{
    var provider = new ThreeMfThumbnailProvider();
    provider.Initialize(new ManagedIStream(file), 0);
    provider.GetThumbnail(size, out nint hBitmap, out _);
    try
    {
        var (width, height, bgra) = HostBitmap.Read(hBitmap);
        HostBitmap.WriteBmp(args[1], width, height, bgra);
        Console.WriteLine($"{args[1]}: {width}x{height}");
    }
    finally
    {
        HostBitmap.DeleteObject(hBitmap);
    }
}
return 0;
