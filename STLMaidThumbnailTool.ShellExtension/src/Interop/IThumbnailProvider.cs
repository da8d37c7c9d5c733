/*
 * COM interface the shell calls to get a thumbnail bitmap handle for a requested edge size.
 */
using System;
using System.Runtime.InteropServices;

namespace STLMaidThumbnailTool.ShellExtension.Interop;

[ComImport]
[Guid("e357fccd-a995-4576-b01f-234630154e96")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IThumbnailProvider
{
    void GetThumbnail(uint cx, out IntPtr hBitmap, out uint bitmapType);
}
