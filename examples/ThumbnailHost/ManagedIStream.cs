/*
 * Wraps a .NET stream as a COM IStream that a thumbnail provider can only read and seek. Read
 * fills the caller's buffer from the stream and reports the count, Seek moves the stream and
 * reports the new position, and Stat gives only the type and the length. Every write, size,
 * commit, lock and clone member throws NotSupportedException.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ThumbnailHost;

/// <summary>
/// A read-only IStream over a .NET stream, as Explorer hands a file to IInitializeWithStream.
/// Writing and locking are not offered.
/// </summary>
public sealed class ManagedIStream(Stream stream) : IStream
{
    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        // Stream.Read may return fewer bytes than asked, so this loops until cb bytes arrive or a
        // read returns zero; pcbRead is short only at end of stream, e.g. cb 100 with 40 bytes
        // left reports 40.
        int total = 0, n;
        while (total < cb && (n = stream.Read(pv, total, cb - total)) > 0) total += n;
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, total);
    }

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        // The cast works because the COM seek origins 0, 1 and 2 match SeekOrigin Begin, Current
        // and End.
        long position = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, position);
    }

    /// <summary>
    /// grfStatFlag is ignored; the result has no name, and type 2 is the COM stream type.
    /// </summary>
    public void Stat(out STATSTG pstatstg, int grfStatFlag) => pstatstg = new STATSTG { type = 2, cbSize = stream.Length };

    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();
    public void SetSize(long libNewSize) => throw new NotSupportedException();
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
    public void Commit(int grfCommitFlags) => throw new NotSupportedException();
    public void Revert() => throw new NotSupportedException();
    public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
    public void Clone(out IStream ppstm) => throw new NotSupportedException();
}
