using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using STLMaidThumbnailTool.Core.Geometry;

namespace STLMaidThumbnailTool.Core.IO;

/// <summary>
/// Minimal Prusa <c>.bgcode</c> (binary G-code) handling: header check and thumbnail-block extraction.
/// Block layout per the libbgcode spec (https://github.com/prusa3d/libbgcode): a 10-byte file header
/// ("GCDE", u32 version, u16 checksum type); then blocks, each = 8-byte block header
/// (u16 type | u16 compression | u32 uncompressed size) [+ u32 compressed size when compression ≠ None]
/// + parameters (thumbnails: u16 format | u16 width | u16 height; other blocks: 2 bytes) + payload
/// [+ 4-byte CRC when the checksum type is CRC32]. Block type 5 = Thumbnail; compression 0 None, 1 Deflate
/// (other compressions are skipped).
/// </summary>
public static class BgcodeReader
{
    public enum ThumbnailFormat { Png = 0, Jpg = 1, Qoi = 2 }

    /// <summary>True if `data` begins with the 4-byte bgcode magic "GCDE".</summary>
    public static bool LooksLikeBgcode(byte[] data) =>
        data.Length >= 4 && data[0] == (byte)'G' && data[1] == (byte)'C' && data[2] == (byte)'D' && data[3] == (byte)'E';

    /// <summary>
    /// Returns the largest PNG or QOI thumbnail (raw bytes; width*height ranked) found in the file body, or null.
    /// </summary>
    public static (byte[] Bytes, ThumbnailFormat Format)? TryExtractThumbnail(byte[] data)
    {
        try
        {
            if (!LooksLikeBgcode(data)) return null;
            int o = 4;                                // magic
            o += 4;                                   // version
            // If the array is shorter than 10 bytes this throws, and the catch below turns that
            // into null.
            ushort checksumType = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o)); o += 2;
            // Only checksum type 1 adds a 4-byte trailer after each payload, and this has to be
            // skipped to reach the next block.
            bool hasCrc = checksumType == 1;           // EBlockChecksumType::CRC32
            byte[]? best = null; ThumbnailFormat bestFmt = ThumbnailFormat.Png; int bestArea = -1;

            // The loop stops at the first truncated block and keeps whatever best result has
            // already been found.
            while (o + 8 <= data.Length)
            {
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o)); o += 2;
                ushort comp = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o)); o += 2;
                uint uncompressedSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o)); o += 4;
                uint compressedSize = 0;
                if (comp != 0)                // None = 0 (no compressed_size), else compressed_size present
                {
                    if (o + 4 > data.Length) break;
                    compressedSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o)); o += 4;
                }
                // The parameter size must be right for every block type, not only thumbnails, or
                // the offset goes out of step for all blocks that follow.
                int paramBytes = type == 5 ? 6 : 2;       // Thumbnail = 6, others 2
                if (o + paramBytes > data.Length) break;
                ThumbnailFormat fmt = ThumbnailFormat.Png; int area = 0;
                if (type == 5)                              // Thumbnail params: format, width (u16), height (u16)
                {
                    ushort f = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o));
                    ushort w = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o + 2));
                    ushort h = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o + 4));
                    fmt = (ThumbnailFormat)f;
                    // Width and height are u16, so the int product is at most 65535² ≈ 4.29e9.
                    // That overflows int and can come out negative, in which case such a thumbnail
                    // never beats bestArea.
                    area = w * h;
                }
                o += paramBytes;
                // A size of 2^31 or more wraps to a negative int when cast, and the check below
                // then stops the scan.
                int payloadLen = (int)(comp == 0 ? uncompressedSize : compressedSize);
                if (payloadLen < 0 || o + payloadLen > data.Length) break;
                // Only PNG and QOI are collected. JPG thumbnails are skipped but still stepped
                // over.
                if (type == 5 && (fmt == ThumbnailFormat.Png || fmt == ThumbnailFormat.Qoi))
                {
                    // Equal areas keep the earlier block. A thumbnail that fails to decompress
                    // leaves the previous best in place.
                    if (area > bestArea)
                    {
                        var payload = data.AsSpan(o, payloadLen).ToArray();
                        // Compression types other than None and Deflate give null, so the block is
                        // skipped.
                        byte[]? img = comp switch { 1 => Inflate(payload), 0 => payload, _ => null };
                        if (img is not null) { best = img; bestFmt = fmt; bestArea = area; }
                    }
                }
                o += payloadLen + (hasCrc ? 4 : 0);
            }
            return best is null ? null : (best, bestFmt);
        }
        catch { return null; }
    }

    /// <summary>Inflates a zlib-wrapped deflate payload (2-byte zlib header + raw deflate + 4-byte adler32).</summary>
    private static byte[]? Inflate(byte[] deflate)
    {
        try
        {
            using var src = new MemoryStream(deflate);
            using var z = new ZLibStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            z.CopyTo(dst);
            return dst.ToArray();
        }
        catch { return null; }
    }
}
