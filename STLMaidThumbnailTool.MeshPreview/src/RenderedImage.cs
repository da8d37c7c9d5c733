namespace STLMaidThumbnailTool.MeshPreview;

/// <summary>B,G,R,A bytes with premultiplied alpha, top row first, Width*Height*4 long.</summary>
public sealed record RenderedImage(int Width, int Height, byte[] Bgra);
