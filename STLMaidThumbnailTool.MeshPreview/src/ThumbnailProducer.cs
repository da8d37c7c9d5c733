/*
 * Turns a file's raw bytes into a thumbnail image. It first sniffs the format, then takes one of
 * three paths. Binary G-code uses its embedded thumbnail, text G-code uses its embedded thumbnail
 * or else draws its toolpath, and everything else is loaded as a mesh and rendered. G-code is
 * recognised by the extension hint or by content, while mesh formats are told apart only by
 * content signatures, tried in a fixed order. Any exception along the way yields a placeholder
 * image instead of propagating.
 */
using STLMaidThumbnailTool.Core.Geometry;
using STLMaidThumbnailTool.Core.IO;

namespace STLMaidThumbnailTool.MeshPreview;

public static class ThumbnailProducer
{
    /// <summary>
    /// Matched exactly against the whole lowercased hint, so a hint such as ".gcode.gz" is only
    /// recognised when passed in full.
    /// </summary>
    private static readonly string[] GcodeExtensions = [".gcode", ".gco", ".g", ".gcode.gz"];

    public static RenderedImage Produce(byte[] data, string extHint, RenderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            // A null hint becomes empty, leaving detection to the content checks alone.
            var ext = (extHint ?? "").ToLowerInvariant();
            // The binary check runs before the text G-code check. If no embedded thumbnail
            // decodes, the placeholder is returned without trying any other format.
            if (ext == ".bgcode" || BgcodeReader.LooksLikeBgcode(data))
            {
                var bg = TryBgcodeThumbnail(data, settings);
                return bg ?? SoftwareRenderer.RenderPlaceholder(settings);
            }
            if (GcodeExtensions.Contains(ext) || LooksLikeGcode(data))
            {
                // Embedded thumbnail in the header if present, else the toolpath.
                var thumb = GcodeReader.TryExtractThumbnail(data);
                if (thumb is not null && TryDecodeImage(thumb, out int w, out int h, out var bgra))
                    return SoftwareRenderer.RenderImageFit(w, h, bgra, settings);
                var lines = GcodeReader.ParseToolpath(data);
                return lines.Segments.Count > 0
                    ? SoftwareRenderer.RenderLines(lines, settings)
                    : SoftwareRenderer.RenderPlaceholder(settings);
            }
            var mesh = LoadMesh(data);
            return SoftwareRenderer.Render(mesh, settings);
        }
        catch
        {
            // Reached on any failure in a reader, decoder or renderer, including malformed input,
            // so callers get an image rather than an exception.
            return SoftwareRenderer.RenderPlaceholder(settings);
        }
    }

    private static RenderedImage? TryBgcodeThumbnail(byte[] data, RenderSettings settings)
    {
        var found = BgcodeReader.TryExtractThumbnail(data);
        if (found is null) return null;
        // Null here means the thumbnail has neither a PNG nor a QOI header, or its decoder
        // rejected it; Produce turns that into a placeholder.
        if (!TryDecodeImage(found.Value.Bytes, out int w, out int h, out var bgra)) return null;
        return SoftwareRenderer.RenderImageFit(w, h, bgra, settings);
    }

    private static bool TryDecodeImage(byte[] bytes, out int w, out int h, out byte[] bgra)
    {
        // The decoder is chosen by the first four bytes. Any other header leaves the outputs
        // zeroed and empty and returns false.
        if (bytes.Length >= 4
            && bytes[0] == 0x89 && bytes[1] == (byte)'P'
            && bytes[2] == (byte)'N' && bytes[3] == (byte)'G')
            return PngDecoder.TryDecode(bytes, out w, out h, out bgra);
        if (bytes.Length >= 4
            && bytes[0] == (byte)'q' && bytes[1] == (byte)'o'
            && bytes[2] == (byte)'i' && bytes[3] == (byte)'f')
            return QoiDecoder.TryDecode(bytes, out w, out h, out bgra);
        w = h = 0; bgra = [];
        return false;
    }

    private static bool LooksLikeGcode(byte[] data)
    {
        // Only the first 8192 bytes are inspected. A leading ';' after whitespace, a G0/G1 move at
        // the start of a line, or "G28" anywhere in that window counts as G-code.
        int n = Math.Min(data.Length, 8192);
        string head = System.Text.Encoding.ASCII.GetString(data, 0, n);
        if (head.TrimStart().StartsWith(';')) return true;
        return head.Contains("\nG1 ", StringComparison.Ordinal)
            || head.Contains("\nG0 ", StringComparison.Ordinal)
            || head.StartsWith("G1 ", StringComparison.Ordinal)
            || head.StartsWith("G0 ", StringComparison.Ordinal)
            || head.Contains("G28", StringComparison.Ordinal);
    }

    private static Mesh LoadMesh(byte[] payload)
    {
        using var ms = new MemoryStream(payload, writable: false);
        // Binary signatures are tested before the text-based ones. STL is taken when nothing else
        // matches, so unrecognised input ends up in the STL reader.
        if (LooksLikeGlb(payload))
            return GltfReader.Load(ms, "thumbnail", null);
        // A ZIP is read as AMF only when it holds an .amf entry and no .model entry; every other
        // ZIP goes to the 3MF loader.
        if (LooksLikeZip(payload))
            return ZipContainsExtension(payload, ".amf") && !ZipContainsExtension(payload, ".model")
                ? AmfReader.Load(ms, "thumbnail")
                : MeshIo.Load3Mf(ms, "thumbnail");
        if (LooksLikePly(payload))
            return PlyReader.Load(ms, "thumbnail");
        if (LooksLikeGltfJson(payload))
            return GltfReader.Load(ms, "thumbnail", null);
        if (LooksLikeAmfXml(payload))
            return AmfReader.Load(ms, "thumbnail");
        if (LooksLikeObj(payload))
            return ObjReader.Load(ms, "thumbnail");
        return StlReader.Load(ms, "thumbnail");
    }

    private static bool LooksLikeGlb(byte[] p)
        => p.Length >= 12 && p[0] == (byte)'g' && p[1] == (byte)'l' && p[2] == (byte)'T' && p[3] == (byte)'F';

    /// <summary>
    /// The third and fourth bytes are checked independently, so pairs such as 3 then 8 also pass.
    /// </summary>
    private static bool LooksLikeZip(byte[] p)
        => p.Length >= 4 && p[0] == (byte)'P' && p[1] == (byte)'K'
           && (p[2] == 3 || p[2] == 5 || p[2] == 7)
           && (p[3] == 4 || p[3] == 6 || p[3] == 8);

    /// <summary>
    /// "ply" must be followed directly by a line break.
    /// </summary>
    private static bool LooksLikePly(byte[] p)
        => p.Length >= 4 && p[0] == (byte)'p' && p[1] == (byte)'l' && p[2] == (byte)'y' && (p[3] == '\r' || p[3] == '\n');

    private static bool LooksLikeGltfJson(byte[] p)
    {
        int i = 0;
        // A UTF-8 byte order mark and leading whitespace are skipped. The first real character
        // must be '{', and "asset" must appear within the next 4096 bytes.
        if (p.Length >= 3 && p[0] == 0xEF && p[1] == 0xBB && p[2] == 0xBF) i = 3;
        while (i < p.Length && (p[i] == ' ' || p[i] == '\t' || p[i] == '\n' || p[i] == '\r')) i++;
        if (i >= p.Length || p[i] != '{') return false;
        int end = Math.Min(p.Length, i + 4096);
        return System.Text.Encoding.UTF8.GetString(p, i, end - i)
            .Contains("\"asset\"", StringComparison.Ordinal);
    }

    private static bool LooksLikeAmfXml(byte[] p)
    {
        int end = Math.Min(p.Length, 4096);
        var head = System.Text.Encoding.UTF8.GetString(p, 0, end);
        // Case-insensitive, so "<AMF" also matches within the first 4096 bytes.
        return head.IndexOf('<') >= 0 && head.Contains("<amf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeObj(byte[] p)
    {
        using var ms = new MemoryStream(p, writable: false);
        using var sr = new StreamReader(ms, null, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        // At most 40 lines are read, and blank and '#' lines count toward that limit. The first
        // line starting with a vertex, face, object or group keyword decides true.
        for (int i = 0; i < 40; i++)
        {
            var line = sr.ReadLine();
            if (line is null) return false;
            line = line.TrimStart();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line.StartsWith("v ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("f ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("o ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("g ", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static bool ZipContainsExtension(byte[] payload, string extension)
    {
        try
        {
            using var ms = new MemoryStream(payload, writable: false);
            using var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read);
            foreach (var e in zip.Entries)
                if (e.FullName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        // An archive that cannot be opened counts as lacking the extension, which routes it to the
        // 3MF loader.
        return false;
    }
}

public enum ThumbnailTheme
{
    Dark,
    Light
}
