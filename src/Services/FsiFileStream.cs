/*
 * Presents a disk file, opened read-only, through the COM IStream interface so a file system image
 * can pull its contents. Reads, seeks and size queries go to the file. Writes, resizing, copying
 * and cloning throw, and commit, revert and locking do nothing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RadBurn.Services;

/// <summary>
/// Exposes a file on disk as the IStream that MsftFileSystemImage's AddFile needs.
/// </summary>
[ComVisible(true)]
internal sealed class FsiFileStream : IStream, IDisposable
{
    private readonly FileStream _fs;

    /// <summary>
    /// The file handle stays open until Dispose, so dispose only after the consumer has finished
    /// reading.
    /// </summary>
    public FsiFileStream(string path) => _fs = File.OpenRead(path);
    public void Dispose() => _fs.Dispose();

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        var n = _fs.Read(pv, 0, cb);
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
    }

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        // IStream origins 0, 1 and 2 (set, current, end) match SeekOrigin Begin, Current and End,
        // so a plain cast suffices.
        var p = _fs.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, p);
    }

    public void Stat(out STATSTG pstatstg, int grfStatFlag) =>
        pstatstg = new STATSTG { cbSize = _fs.Length, type = 2 /* STGTY_STREAM */ };

    // ---- read-only source; everything else unsupported ----
    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();
    public void SetSize(long libNewSize) => throw new NotSupportedException();
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
    public void Clone(out IStream ppstm) => throw new NotSupportedException();
    public void Commit(int grfCommitFlags) { }
    public void Revert() { }
    public void LockRegion(long libOffset, long cb, int dwLockType) { }
    public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
}
