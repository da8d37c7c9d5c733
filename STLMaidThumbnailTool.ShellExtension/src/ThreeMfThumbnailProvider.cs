/*
 * Acts as a COM thumbnail handler for mesh files. The shell first passes a stream, which is
 * buffered whole into memory, and then asks for a bitmap of a given size. Rendering runs only in
 * GetThumbnail from the bytes Initialize stored, so the calls must come in that order. Failures
 * are logged to a per-user file, and at the thumbnail stage they are answered with a placeholder
 * image.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using STLMaidThumbnailTool.MeshPreview;
using STLMaidThumbnailTool.ShellExtension.Interop;
using STLMaidThumbnailTool.ShellExtension.Thumbnail;

namespace STLMaidThumbnailTool.ShellExtension;

[ComVisible(true)]
[Guid(ClassId)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class ThreeMfThumbnailProvider : IInitializeWithStream, IThumbnailProvider
{
    public const string ClassId = "4B9B9E8D-84EF-4C52-9D3B-EF8B75D2A6E6";
    public const string ThumbnailProviderHandlerId = "{E357FCCD-A995-4576-B01F-234630154E96}";
    private const int MaxPayloadBytes = 230686720; // 220 MiB

    /// <summary>
    /// Holds the whole stream read by Initialize; it is set empty after a read failure, so
    /// GetThumbnail falls back to the placeholder.
    /// </summary>
    private byte[] _payload;

    public void Initialize(IStream stream, uint grfMode)
    {
        ArgumentNullException.ThrowIfNull(stream);
        try
        {
            // Rewinding first means a stream the caller has already advanced is still read from
            // its start.
            TryRewind(stream);
            _payload = ReadAllBytes(stream);
        }
        catch (Exception ex)
        {
            LogFailure("Initialize", ex);
            _payload = Array.Empty<byte>();
        }
    }

    public void GetThumbnail(uint cx, out nint hBitmap, out uint bitmapType)
    {
        // The requested edge is clamped to 16..1024 pixels, so a request of 2048 renders at 1024
        // and a request of 8 at 16.
        int size = (int)Math.Clamp(cx, 16u, 1024u);
        // Assigned before the try so the out parameter is set on both the render path and the
        // placeholder path.
        bitmapType = 2u;

        var settings = new RenderSettings
        {
            Size = size,
            Watermark = ReadWatermarkSetting(),
        };

        try
        {
            if (_payload is null || _payload.Length == 0)
            {
                throw new InvalidOperationException("The mesh stream is empty.");
            }

            if (_payload.Length > MaxPayloadBytes)
            {
                throw new InvalidOperationException($"Mesh payload exceeds {MaxPayloadBytes} bytes; skipping thumbnail.");
            }

            var rendered = ThumbnailProducer.Produce(_payload, null, settings);
            hBitmap = HBitmapFactory.Create(rendered.Bgra, rendered.Width, rendered.Height);
        }
        catch (Exception ex)
        {
            LogFailure("GetThumbnail", ex);
            var placeholder = SoftwareRenderer.RenderPlaceholder(settings);
            hBitmap = HBitmapFactory.Create(placeholder.Bgra, placeholder.Width, placeholder.Height);
        }
    }

    /// <summary>
    /// Non-seekable streams throw here; those errors are ignored and reading starts from the
    /// current position.
    /// </summary>
    private static void TryRewind(IStream stream)
    {
        try
        {
            stream.Seek(0, (int)SeekOrigin.Begin, IntPtr.Zero);
        }
        catch (COMException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    private static byte[] ReadAllBytes(IStream stream)
    {
        using var ms = new MemoryStream();
        // This unmanaged int receives the byte count of each Read call, because IStream.Read
        // reports it through a pointer.
        IntPtr read = Marshal.AllocCoTaskMem(sizeof(int));
        try
        {
            var buffer = new byte[81920];
            while (true)
            {
                stream.Read(buffer, buffer.Length, read);
                int chunk = Marshal.ReadInt32(read);
                // A zero count marks the end of the stream; a short but positive chunk keeps the
                // loop going.
                if (chunk <= 0) break;
                ms.Write(buffer, 0, chunk);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(read);
        }
        return ms.ToArray();
    }

    private static bool ReadWatermarkSetting()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\STLMaidThumbnailTool\Settings");
            // A missing key or value gives null, and null != 0 is true, so the watermark is on
            // unless the value is the integer 0.
            return (key?.GetValue("Watermark") as int?) != 0;
        }
        catch
        {
            return true;
        }
    }

    private static void LogFailure(string stage, Exception ex)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "STLMaidThumbnailTool");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "shell-extension.log");
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {stage}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}";
            File.AppendAllText(path, line);
        }
        catch
        {
        }
    }
}
