using System;
using StbImageSharp;

namespace STLMaidThumbnailTool.Core.IO
{
    /// <summary>
    /// Decodes a PNG image into a BGRA buffer of width*height*4 bytes (straight alpha, top row
    /// first); any failure returns false with zero size and an empty buffer, as QoiDecoder does.
    /// </summary>
    public static class PngDecoder
    {
        public static bool TryDecode(byte[] data, out int width, out int height, out byte[] bgra)
        {
            width = height = 0;
            bgra = Array.Empty<byte>();
            try
            {
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                var pixels = image.Data;
                // stb hands back R,G,B,A; swapping R and B in place gives B,G,R,A.
                for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                width = image.Width;
                height = image.Height;
                bgra = pixels;
                return true;
            }
            catch { return false; }
        }
    }
}
