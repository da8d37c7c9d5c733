/*
 * Turns a premultiplied BGRA byte buffer into a top-down 32-bit GDI DIB section and returns its
 * handle, which the caller owns since nothing here frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace STLMaidThumbnailTool.ShellExtension.Thumbnail;

/// <summary>
/// Creates a Win32 HBITMAP from premultiplied BGRA pixels,
/// as required by the IThumbnailProvider contract.
/// </summary>
internal static class HBitmapFactory
{
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);

    private const uint DibRgbColors = 0;
    private const uint BiRgb = 0;

    public static IntPtr Create(byte[] premultipliedBgra, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(premultipliedBgra);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Bitmap dimensions must be positive.");
        }

        // Rows are tightly packed at four bytes per pixel: a 256x256 image has stride 1024 and
        // needs 262144 bytes, and any extra buffer bytes are ignored.
        int stride = width * 4;
        if (premultipliedBgra.Length < stride * height)
        {
            throw new ArgumentException("Pixel buffer is smaller than width*height*4.", nameof(premultipliedBgra));
        }

        var info = new BITMAPINFO
        {
            bmiHeader = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height, // negative => top-down row order
                biPlanes = 1,
                biBitCount = 32,
                biCompression = BiRgb,
                biSizeImage = (uint)(stride * height),
            },
        };

        // A null device context with DIB_RGB_COLORS is enough for a 32-bit BI_RGB bitmap, which
        // uses no palette; the system allocates the pixel memory and returns it through bits.
        IntPtr hBitmap = CreateDIBSection(IntPtr.Zero, ref info, DibRgbColors, out IntPtr bits, IntPtr.Zero, 0);
        if (hBitmap == IntPtr.Zero || bits == IntPtr.Zero)
        {
            throw new InvalidOperationException("CreateDIBSection failed.");
        }

        // Copying into bits fills the bitmap directly, because the section memory backs the
        // returned handle.
        Marshal.Copy(premultipliedBgra, 0, bits, stride * height);
        return hBitmap;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        /// <summary>
        /// Occupies the one-entry color table so the struct has the native BITMAPINFO size; it
        /// stays zero.
        /// </summary>
        public uint bmiColors;
    }
}
