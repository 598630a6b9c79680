// Stand-in for an optical drive and the disc in it, for the tests: each drive is backed by its own
// folder, which holds the disc's content and is its volume path. A test's own call adds a drive and
// puts a disc in it; the stand-in IMAPI2 objects read and write it.
using System.IO;

namespace RadBurn.Stubs;

public sealed class StandInDrive
{
    private static readonly List<StandInDrive> Drives = [];

    public string UniqueId   { get; } = $"stand-in-drive-{Guid.NewGuid():N}";
    public string VendorId   { get; }
    public string ProductId  { get; }
    public string VolumePath { get; }

    // ── The disc ──────────────────────────────────────────────────────────────

    /// <summary>IMAPI_MEDIA_PHYSICAL_TYPE of the disc, or null when the drive is empty.</summary>
    public int?   MediaType    { get; private set; }
    public long   TotalSectors { get; private set; }
    public long   FreeSectors  { get; internal set; }
    public bool   Closed       { get; private set; }
    public string VolumeName   { get; internal set; } = "";

    private StandInDrive(string vendorId, string productId)
    {
        VendorId   = vendorId;
        ProductId  = productId;
        VolumePath = Path.Combine(Path.GetTempPath(), UniqueId) + Path.DirectorySeparatorChar;
    }

    /// <summary>Adds an empty drive that the disc master lists from now on.</summary>
    public static StandInDrive Add(string vendorId = "STANDIN ", string productId = "DVDRW ")
    {
        var drive = new StandInDrive(vendorId, productId);
        lock (Drives) Drives.Add(drive);
        return drive;
    }

    internal static List<StandInDrive> All
    {
        get { lock (Drives) return [.. Drives]; }
    }

    internal static StandInDrive Find(string uniqueId) =>
        All.FirstOrDefault(d => d.UniqueId == uniqueId)
        ?? throw new System.Runtime.InteropServices.COMException($"No recorder {uniqueId}", unchecked((int)0x80070057));

    /// <summary>Puts a disc in the drive: blank when freeSectors is totalSectors, else part used.</summary>
    public void InsertDisc(int mediaType, long totalSectors, long freeSectors, bool closed = false)
    {
        Eject();
        MediaType    = mediaType;
        TotalSectors = totalSectors;
        FreeSectors  = freeSectors;
        Closed       = closed;
        Directory.CreateDirectory(VolumePath);
    }

    public void Eject()
    {
        MediaType  = null;
        VolumeName = "";
        if (Directory.Exists(VolumePath))
            Directory.Delete(VolumePath, recursive: true);
    }
}
