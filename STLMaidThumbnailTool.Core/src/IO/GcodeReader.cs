using System.Globalization;
using System.Text;
using STLMaidThumbnailTool.Core.Geometry;

namespace STLMaidThumbnailTool.Core.IO;

/// <summary>
/// <para>
/// Plain-text G-code handling.
/// </para>
/// <para>
/// Two responsibilities:
/// </para>
/// <list type="number">
///   <item>
///     <b>Embedded thumbnail extraction</b> — many slicers emit a
///     <c>; thumbnail begin WxH LEN / ; LINE / ; thumbnail end</c> comment block in the
///     gcode. The blob is raw PNG-base64 (one base64 line per body fragment, no data: URI
///     prefix). Picks the largest <c>WxH</c> when multiple thumbnails are present.
///   </item>
///   <item>
///     <b>Toolpath parser</b> — a preview when no embedded thumbnail is present:
///     synthesises a wire-frame from extruding G0/G1 moves (G2/G3 arcs as chords). Handles G90/G91 absolute vs. relative,
///     M82/M83 absolute vs. relative E axis and G92 (set position without movement).
///     Travel moves and retractions are skipped. Thins out segments beyond 400k so a
///     pathological file can't blow the render.
///   </item>
/// </list>
/// </summary>
public static class GcodeReader
{
    private const int MaxSegments = 400_000; // preview cap

    /// <summary>
    /// Returns the largest embedded PNG-base64 thumbnail found in the first 4 MiB of the gcode
    /// (the <c>; thumbnail begin WxH LEN</c> ... <c>; thumbnail end</c> block), or null.
    /// </summary>
    public static byte[]? TryExtractThumbnail(byte[] data)
    {
        // Only the first 4 MiB is scanned, because thumbnail blocks sit near the top. A block cut
        // off at this limit has no end marker, and it ends the search.
        const int headBytes = 4 * 1024 * 1024;
        int n = Math.Min(data.Length, headBytes);
        // ASCII decoding turns non-ASCII bytes into '?', which is enough because the markers and
        // base64 text are pure ASCII.
        string head = Encoding.ASCII.GetString(data, 0, n);
        byte[]? best = null;
        int bestPixels = -1;

        int search = 0;
        while (true)
        {
            int beginIdx = head.IndexOf("thumbnail begin", search, StringComparison.OrdinalIgnoreCase);
            if (beginIdx < 0) break;
            int eol = head.IndexOf('\n', beginIdx);
            if (eol < 0) break;
            string header = head.Substring(beginIdx, eol - beginIdx);
            int pixels = ParseDimensionPixels(header);

            // Body runs to the matching "thumbnail end" tag.
            int endIdx = head.IndexOf("thumbnail end", eol, StringComparison.OrdinalIgnoreCase);
            // A begin without a matching end stops all further searching.
            if (endIdx < 0) break;
            string body = head.Substring(eol + 1, endIdx - (eol + 1));
            byte[]? candidateBytes = TryDecodeBase64Body(body);

            // Continue searching for the next "thumbnail begin" past this end-marker.
            search = endIdx + 12;

            if (candidateBytes is null || candidateBytes.Length < 8) continue;
            // These four bytes are the PNG signature, and any other payload is ignored.
            if (candidateBytes[0] != 0x89 || candidateBytes[1] != 0x50 || candidateBytes[2] != 0x4E || candidateBytes[3] != 0x47)
                continue; // not PNG

            // When there is no WxH tag, the byte length is used for ranking. That puts it on a
            // different scale from pixel counts.
            if (pixels <= 0) pixels = candidateBytes.Length; // PNG size as proxy when no WxH tag
            // Equal sizes keep the first thumbnail found.
            if (pixels > bestPixels) { bestPixels = pixels; best = candidateBytes; }
        }
        return best;
    }

    /// <summary>
    /// Parses a <c>WxH</c> token from a PrusaSlicer-style thumbnail-begin header line. Returns
    /// the integer product (= pixel count) for ranking, or 0 on a non-W×H format
    /// (the caller falls back to the PNG length as proxy).
    /// </summary>
    private static int ParseDimensionPixels(string header)
    {
        foreach (var tok in header.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // xi <= 0 rejects tokens that have no 'x' or begin with one. For example, "300x300"
            // gives 90000, and "1x" fails to parse its height.
            int xi = tok.IndexOf('x');
            if (xi <= 0) continue;
            if (int.TryParse(tok.AsSpan(0, xi), out int w) && int.TryParse(tok.AsSpan(xi + 1), out int h))
                return w * h;
        }
        return 0;
    }

    /// <summary>
    /// Joins the body fragment lines, strips the leading <c>;</c> on each fragment, and tries to
    /// base64-decode the result. Returns null on any decode failure.
    /// </summary>
    private static byte[]? TryDecodeBase64Body(string body)
    {
        var sb = new StringBuilder(body.Length);
        foreach (var line in body.Split('\n'))
        {
            string t = line.Trim();
            if (t.StartsWith(';')) t = t.Substring(1).Trim();
            if (t.Length == 0) continue;
            // Lines inside the block that start with "thumbnail" are skipped so they don't spoil
            // the base64.
            if (t.StartsWith("thumbnail", StringComparison.OrdinalIgnoreCase)) continue; // defensive: skip embedded re-header
            sb.Append(t);
        }
        try { return Convert.FromBase64String(sb.ToString()); }
        catch { return null; }
    }

    /// <summary>
    /// Parses a G-code toolpath into a wire-frame: extruding G0/G1 moves and G2/G3 chords → segments. Handles
    /// G90/G91 absolute-vs-relative XYZ plus M82/M83 absolute-vs-relative E axis and
    /// G92 position reset; F tokens are ignored. Skips travel moves and retractions.
    /// Once <see cref="MaxSegments"/> is reached, drops every other segment.
    /// </summary>
    public static LineSet ParseToolpath(byte[] data)
    {
        var lines = new LineSet();

        double x = 0, y = 0, z = 0;
        bool absXYZ = true, absE = true;
        double eLast = 0;
        int dropEvery = 1;
        long emitted = 0;

        using var ms = new MemoryStream(data, writable: false);
        using var sr = new StreamReader(ms, Encoding.ASCII);
        string? line;
        while ((line = sr.ReadLine()) is not null)
        {
            int semi = line.IndexOf(';');
            // Everything after ';' is a comment. Lines that become shorter than 2 characters after
            // trimming cannot hold a command.
            if (semi >= 0) line = line.Substring(0, semi);
            line = line.Trim();
            if (line.Length < 2) continue;

            char c0 = line[0];
            if (c0 != 'G' && c0 != 'g' && c0 != 'M' && c0 != 'm') continue;

            var toks = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = toks[0].ToUpperInvariant();

            switch (cmd)
            {
                // G90 and G91 also switch the E axis, so a later M82 or M83 can override E on its
                // own.
                case "G90": absXYZ = true; absE = true; continue;
                case "G91": absXYZ = false; absE = false; continue;
                case "M82": absE = true; continue;
                case "M83": absE = false; continue;
                case "G92":
                    for (int i = 1; i < toks.Length; i++)
                    {
                        var t = toks[i];
                        if (t.Length < 2) continue;
                        if (!TryParse(t.AsSpan(1), out double v)) continue;
                        switch (char.ToUpperInvariant(t[0]))
                        {
                            case 'X': x = v; break;
                            case 'Y': y = v; break;
                            case 'Z': z = v; break;
                            // G92 E moves the extrusion baseline, so the next absolute E value is
                            // measured from here. For example, after G92 E0, E1.5 means +1.5.
                            case 'E': eLast = v; break;
                        }
                    }
                    continue;
                case "G0":
                case "G1":
                // An arc move is followed to its end point and drawn as the chord to it.
                case "G2":
                case "G3":
                    break;
                default:
                    continue;
            }

            // Axes missing from a move keep their current values.
            double x2 = x, y2 = y, z2 = z, dEaccum = 0;
            for (int i = 1; i < toks.Length; i++)
            {
                var t = toks[i];
                if (t.Length < 2) continue;
                if (!TryParse(t.AsSpan(1), out double v)) continue;
                switch (char.ToUpperInvariant(t[0]))
                {
                    case 'X': x2 = absXYZ ? v : x + v; break;
                    case 'Y': y2 = absXYZ ? v : y + v; break;
                    case 'Z': z2 = absXYZ ? v : z + v; break;
                    case 'F': break;
                    case 'E':
                        // If a line has more than one E word, the last one sets dEaccum, while
                        // eLast is updated by every one of them.
                        if (absE) { dEaccum = v - eLast; eLast = v; }
                        else { dEaccum = v; eLast += v; }
                        break;
                }
            }

            // Retractions, where dE <= 0, and travel moves without E are not drawn, but they still
            // update the position.
            bool extrudes = dEaccum > 1e-6;
            bool moved = x2 != x || y2 != y || z2 != z;
            if (extrudes && moved)
            {
                // emitted counts every extruding move, including dropped ones. At dropEvery = 2^k
                // only every 2^k-th move is kept, which matches the spacing that Subsample leaves.
                if (emitted % dropEvery == 0)
                    lines.Add(new Vec3(x, y, z), new Vec3(x2, y2, z2));
                emitted++;
                // Each time the cap is hit the density halves. After six halvings dropEvery
                // reaches 64 and stays there, so the list can then grow past MaxSegments.
                if (lines.Segments.Count >= MaxSegments && dropEvery < 64)
                {
                    dropEvery *= 2;
                    Subsample(lines);
                }
            }

            x = x2; y = y2; z = z2;
        }
        return lines;
    }

    private static void Subsample(LineSet lines)
    {
        var s = lines.Segments;
        int keep = 0;
        // Segments at even indices are kept in place. For example, 400000 segments become 200000.
        for (int i = 0; i < s.Count; i += 2) s[keep++] = s[i];
        s.RemoveRange(keep, s.Count - keep);
    }

    private static bool TryParse(ReadOnlySpan<char> s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
