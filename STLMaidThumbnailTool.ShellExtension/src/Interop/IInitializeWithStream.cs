/*
 * COM interface through which the shell hands a handler the file's stream before asking it for any
 * output.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace STLMaidThumbnailTool.ShellExtension.Interop;

[ComImport]
[Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInitializeWithStream
{
    void Initialize(IStream stream, uint grfMode);
}
