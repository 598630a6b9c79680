// Stand-in for IMAPI2's MsftDiscMaster2, MsftDiscRecorder2 and MsftDiscFormat2Data, for the tests:
// only the members that DiscBurner calls, working on StandInDrive's drives and their folders.
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RadBurn.Stubs;

public sealed class DiscMaster2
{
    public int Count => StandInDrive.All.Count;
    public string this[int index] => StandInDrive.All[index].UniqueId;
}

public sealed class DiscRecorder2
{
    internal StandInDrive Drive { get; private set; } = null!;

    public void InitializeDiscRecorder(string uniqueId) => Drive = StandInDrive.Find(uniqueId);

    public string   VendorId        => Drive.VendorId;
    public string   ProductId       => Drive.ProductId;
    public object[] VolumePathNames => [Drive.VolumePath];

    public void EjectMedia() => Drive.Eject();
}

public sealed class DiscFormat2Data
{
    internal const int SectorSize = 2048;

    private const int MediaNoMedia      = unchecked((int)0xC0AA0202); // E_IMAPI_RECORDER_MEDIA_NO_MEDIA
    private const int MediaIncompatible = unchecked((int)0xC0AA0203); // E_IMAPI_RECORDER_MEDIA_INCOMPATIBLE
    private const int RequestCancelled  = unchecked((int)0xC0AA0002); // E_IMAPI_REQUEST_CANCELLED

    /// <summary>CD-ROM, DVD-ROM, HD DVD-ROM and BD-ROM: pressed media that no drive writes.</summary>
    private static readonly int[] ReadOnlyTypes = [1, 4, 14, 17];

    private volatile bool _cancelRequested;

    public DiscRecorder2? Recorder   { get; set; }
    public string         ClientName { get; set; } = "";

    private StandInDrive Loaded
    {
        get
        {
            var drive = Recorder?.Drive ?? throw new COMException("No recorder", unchecked((int)0xC0AA0003));
            return drive.MediaType is null ? throw new COMException("No media in the drive", MediaNoMedia) : drive;
        }
    }

    public int CurrentPhysicalMediaType => Loaded.MediaType!.Value;
    public int TotalSectorsOnMedia      => (int)Loaded.TotalSectors;
    public int FreeSectorsOnMedia       => (int)Loaded.FreeSectors;

    /// <summary>IMAPI_FORMAT2_DATA_MEDIA_STATE: FINALIZED, BLANK or APPENDABLE.</summary>
    public int CurrentMediaStatus =>
        Loaded.Closed ? 0x4000 : Loaded.FreeSectors == Loaded.TotalSectors ? 0x2 : 0x4;

    public bool IsCurrentMediaSupported(DiscRecorder2 recorder) =>
        recorder.Drive.MediaType is { } type && type != 0 && !ReadOnlyTypes.Contains(type);

    public void CancelWrite() => _cancelRequested = true;

    /// <summary>
    /// Reads the whole image through data, then puts its files on the disc under its volume name
    /// and uses up the sectors that it takes.
    /// </summary>
    public void Write(IStream data)
    {
        var drive = Loaded;
        if (drive.Closed || !IsCurrentMediaSupported(Recorder!))
            throw new COMException("The media in the drive cannot be written", MediaIncompatible);

        _cancelRequested = false;
        var image = new MemoryStream();
        Copy(data, image, () =>
        {
            if (_cancelRequested) throw new COMException("The write was cancelled", RequestCancelled);
        });

        image.Position = 0;
        using var zip  = new ZipArchive(image);
        zip.ExtractToDirectory(drive.VolumePath, overwriteFiles: true);
        drive.VolumeName   = zip.Comment;
        drive.FreeSectors -= (image.Length + SectorSize - 1) / SectorSize;
    }

    /// <summary>Copies a COM stream to its end, calling beforeChunk before each read.</summary>
    internal static void Copy(IStream source, Stream target, Action? beforeChunk = null)
    {
        var buffer = new byte[64 * 1024];
        var read   = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            while (true)
            {
                beforeChunk?.Invoke();
                source.Read(buffer, buffer.Length, read);
                var n = Marshal.ReadInt32(read);
                if (n == 0) return;
                target.Write(buffer, 0, n);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(read);
        }
    }
}
