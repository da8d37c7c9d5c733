namespace STLMaidThumbnailTool.MeshPreview;

/// <summary>How a thumbnail is drawn: a Size x Size square on the Theme's background.</summary>
public sealed class RenderSettings
{
    public int Size { get; set; } = 256;
    /// <summary>A small mark in the bottom-right corner when true.</summary>
    public bool Watermark { get; set; }
    public ThumbnailTheme Theme { get; set; } = ThumbnailTheme.Dark;
}
