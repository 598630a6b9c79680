/*
 * Sits between a COM consumer and an inner IStream, counting bytes as they are read and reporting
 * the running total as a percentage of a size given at construction. Seek and Stat go straight to
 * the inner stream. Writes throw, and commit, revert and locking do nothing.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RadBurn.Services;

/// <summary>
/// Read-only COM stream wrapper that reports how far IMAPI has pulled through a source
/// stream, as a percentage capped below 100.
/// </summary>
[ComVisible(true)]
internal sealed class ProgressStream : IStream
{
    private readonly IStream _inner;
    private readonly long _totalBytes;
    private long _bytesRead;
    private readonly Action<double> _report;

    public ProgressStream(IStream inner, long totalBytes, Action<double> report)
    {
        _inner = inner;
        _totalBytes = totalBytes;
        _report = report;
    }

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        _inner.Read(pv, cb, pcbRead);
        // The byte count comes from what the inner stream wrote to pcbRead; when no pointer is
        // given, the requested cb is counted instead.
        var n = pcbRead != IntPtr.Zero ? Marshal.ReadInt32(pcbRead) : cb;
        _bytesRead += n;
        // A zero or negative total skips reporting and so avoids dividing by zero, while the cap
        // keeps the figure under 100: for example, 500 of 500 bytes reports 99.9.
        if (_totalBytes > 0)
            _report(Math.Min(_bytesRead * 100.0 / _totalBytes, 99.9));
    }

    // ---- pure passthrough ----
    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) => _inner.Seek(dlibMove, dwOrigin, plibNewPosition);
    public void Stat(out STATSTG pstatstg, int grfStatFlag) => _inner.Stat(out pstatstg, grfStatFlag);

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
