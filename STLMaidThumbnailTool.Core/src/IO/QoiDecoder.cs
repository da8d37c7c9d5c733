/*
 * Decodes a QOI image held in a byte array into a top-to-bottom, 4-bytes-per-pixel BGRA buffer.
 * TryDecode checks the header, then walks the chunk stream while tracking the previous pixel and a
 * 64-entry table of recently seen colours, and passes each decoded pixel to WritePixel.
 */
using System;
using System.Buffers.Binary;

namespace STLMaidThumbnailTool.Core.IO
{
    public static class QoiDecoder
    {
        /// <summary>
        /// Returns false instead of throwing. When it fails, width and height are 0 and bgra is
        /// empty.
        /// </summary>
        public static bool TryDecode(byte[] data, out int width, out int height, out byte[] bgra)
        {
            width = height = 0;
            bgra = Array.Empty<byte>();
            try
            {
                // The header is 14 bytes: the magic, a big-endian width and height, and two more
                // bytes that are skipped by starting at offset 14.
                if (data.Length < 14) return false;
                if (data[0] != 'q' || data[1] != 'o' || data[2] != 'i' || data[3] != 'f') return false;
                int w = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4));
                int h = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(8));
                // Capping the image at 64,000,000 pixels keeps w * h * 4 at or below 256,000,000,
                // which fits in an int.
                if (w <= 0 || h <= 0 || (long)w * h > 64000000L) return false;

                var outb = new byte[w * h * 4];
                // Slots start as all zeros, so an early index chunk yields transparent black.
                var seen = new (byte r, byte g, byte b, byte a)[64];
                byte r = 0, g = 0, b = 0, a = 255;
                int pos = 14, px = 0, total = w * h;

                while (px < total && pos < data.Length)
                {
                    byte b1 = data[pos++];
                    if (b1 == 0xFE) { r = data[pos++]; g = data[pos++]; b = data[pos++]; }
                    else if (b1 == 0xFF) { r = data[pos++]; g = data[pos++]; b = data[pos++]; a = data[pos++]; }
                    else
                    {
                        // Op 0 copies from the table. Op 1 adds a -2..1 delta to each channel. Op
                        // 2 adds a -32..31 green delta and offsets red and blue from it by -8..7.
                        // Op 3 repeats the current pixel 1..64 times.
                        int op = b1 >> 6;
                        if (op == 0) { ( r, g, b, a) = seen[b1 & 0x3F]; }
                        else if (op == 1) { r = (byte)((r + ((b1 >> 4) & 3) - 2) & 0xFF); g = (byte)((g + ((b1 >> 2) & 3) - 2) & 0xFF); b = (byte)((b + (b1 & 3) - 2) & 0xFF); }
                        else if (op == 2) { byte b2 = data[pos++]; int vg = (b1 & 0x3F) - 32; r = (byte)((r + vg + ((b2 >> 4) & 15) - 8) & 0xFF); g = (byte)((g + vg) & 0xFF); b = (byte)((b + vg + (b2 & 15) - 8) & 0xFF); }
                        else { int run = (b1 & 0x3F) + 1; for (int i = 0; i < run && px < total; i++) WritePixel(outb, px++, r, g, b, a); continue; }
                    }
                    // For example, (255,0,0,255) gives 765 + 2805 = 3570, and 3570 % 64 = 50.
                    seen[(r * 3 + g * 5 + b * 7 + a * 11) % 64] = (r, g, b, a);
                    WritePixel(outb, px++, r, g, b, a);
                }
                // Data that ends before every pixel is written is a truncated stream.
                if (px < total) return false;

                width = w;
                height = h;
                bgra = outb;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes pixel index px at byte offset px * 4, in blue, green, red, alpha order.
        /// </summary>
        static void WritePixel(byte[] bgra, int px, byte r, byte g, byte b, byte a)
        {
            int i = px * 4;
            bgra[i] = b; bgra[i + 1] = g; bgra[i + 2] = r; bgra[i + 3] = a;
        }
    }
}
