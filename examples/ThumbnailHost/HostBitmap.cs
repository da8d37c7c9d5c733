using System.Runtime.InteropServices;

namespace ThumbnailHost;

/// <summary>Reads an HBITMAP back through GDI, as a host does, and saves it as a BMP file.</summary>
public static class HostBitmap
{
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }

    [DllImport("gdi32.dll")]
    private static extern int GetObjectW(IntPtr h, int c, out BITMAP pv);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr ho);

    /// <summary>The pixels of a top-down 32-bit DIB section, B,G,R,A, top row first.</summary>
    public static (int Width, int Height, byte[] Bgra) Read(IntPtr hBitmap)
    {
        if (GetObjectW(hBitmap, Marshal.SizeOf<BITMAP>(), out var bm) == 0 || bm.bmBits == IntPtr.Zero || bm.bmBitsPixel != 32)
            throw new InvalidOperationException("Not a 32-bit DIB section.");
        var bgra = new byte[bm.bmWidthBytes * bm.bmHeight];
        Marshal.Copy(bm.bmBits, bgra, 0, bgra.Length);
        return (bm.bmWidth, bm.bmHeight, bgra);
    }

    /// <summary>A 32-bit BI_RGB BMP, stored top-down (negative height).</summary>
    public static void WriteBmp(string path, int width, int height, byte[] bgra)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write((ushort)0x4D42); w.Write(54 + bgra.Length); w.Write(0); w.Write(54);
        w.Write(40); w.Write(width); w.Write(-height); w.Write((ushort)1); w.Write((ushort)32);
        w.Write(0); w.Write(bgra.Length); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
        w.Write(bgra);
    }
}
