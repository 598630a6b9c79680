using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using RadBurn.Models;
using RadBurn.Services;
using RadBurn.Stubs;

namespace RadBurn.Tests;

/// <summary>
/// Jobs 2 to 4 as MainWindow joins them: StudyDownloader and DiscBurner, on the IMAPI2 stand-in
/// of stubs/Imapi2 and a study zip served on 127.0.0.1.
/// </summary>
public class BurnJobTests
{
    private const int DvdPlusR = 6, CdR = 2, DvdRom = 4;
    private const long DvdSectors = 2_295_104;

    /// <summary>
    /// xUnit makes a new instance for each test, so handlers added to ProgressChanged don't carry
    /// over between tests.
    /// </summary>
    private readonly DiscBurner _burner = new();

    // ── Job 3: burn ───────────────────────────────────────────────────────────

    [Fact]
    public async Task StudyIsDownloadedExtractedBurnedVerifiedAndEjected()
    {
        // 3000 + 5000 bytes, which GetDirectorySize must report as 8000 after extraction.
        using var server = new StudyServer(StudyZip(("a.dcm", 3000), ("series/b.dcm", 5000)));
        var p = BurnParameters.TryParse(new Uri(
            $"fenvazoburn://burn?url={Uri.EscapeDataString(server.Url)}&patient=Smith%5EJohn&accession=12345&modality=CT"))!;
        var drive = StandInDrive.Add();
        // Free equal to total makes the disc blank.
        drive.InsertDisc(DvdPlusR, DvdSectors, DvdSectors);

        var downloader = new StudyDownloader();
        var downloaded = new List<double>();
        downloader.ProgressChanged += downloaded.Add;
        var zipPath = await downloader.DownloadAsync(p.DownloadUrl, CancellationToken.None);
        Assert.Equal(100, downloaded[^1]);

        var dir = await downloader.ExtractAsync(zipPath, CancellationToken.None);
        Assert.False(File.Exists(zipPath));
        Assert.Equal(8000, DiscBurner.GetDirectorySize(dir));

        var burned = new List<double>();
        _burner.ProgressChanged += burned.Add;
        // The burner returns the number of files burned, here the two study files.
        Assert.Equal(2, await _burner.BurnAsync(drive.UniqueId, dir, p.DiscLabel, CancellationToken.None));
        Assert.NotEmpty(burned);
        // Progress must never go down: sorting the reports must leave them unchanged.
        Assert.Equal(burned.Order(), burned);
        Assert.InRange(burned[^1], 50, 100);
        Assert.Equal("CT_SMITH_12345", drive.VolumeName);
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "series", "b.dcm")),
                     File.ReadAllBytes(Path.Combine(drive.VolumePath, "series", "b.dcm")));
        // Write subtracted the image's sectors, so free space is now below the blank disc's.
        Assert.True(_burner.GetMediaInfo(drive.UniqueId)!.FreeBytes < DvdSectors * 2048);

        Assert.Equal((true, 2), await _burner.VerifyAsync(drive.UniqueId, p.DiscLabel, 2, CancellationToken.None));

        _burner.Eject(drive.UniqueId);
        // An ejected drive has no media type, and GetMediaInfo gives null for an empty drive, as
        // it does at the start of DrivesAreListedAndTheirDiscsRead.
        Assert.Null(_burner.GetMediaInfo(drive.UniqueId));
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task DownloadAnswered404Throws()
    {
        using var server = new StudyServer(StudyZip(("a.dcm", 10)));
        // The server answers 404 to any path but /study.zip.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new StudyDownloader().DownloadAsync(server.Url + "-missing", CancellationToken.None));
    }

    [Fact]
    public async Task VerifyOfDiscMissingABurnedFileFails()
    {
        var drive = StandInDrive.Add();
        drive.InsertDisc(DvdPlusR, DvdSectors, DvdSectors);
        var dir = StudyDir(("a.dcm", 100), ("series/b.dcm", 100), ("series/c.dcm", 100));

        var burnedCount = await _burner.BurnAsync(drive.UniqueId, dir, "LABEL", CancellationToken.None);
        // Removing one of three files from the disc's folder means verify finds 2 and reports
        // failure.
        File.Delete(Path.Combine(drive.VolumePath, "series", "c.dcm"));

        Assert.Equal((false, 2), await _burner.VerifyAsync(drive.UniqueId, "LABEL", burnedCount, CancellationToken.None));
        Directory.Delete(dir, recursive: true);
    }

    // ── Job 4: cancel ─────────────────────────────────────────────────────────

    [Fact]
    public async Task BurnCancelledWhileWritingStopsAndLeavesTheDiscBlank()
    {
        var drive = StandInDrive.Add();
        drive.InsertDisc(DvdPlusR, DvdSectors, DvdSectors);
        var dir = StudyDir(("big.dcm", 1 << 20));
        using var cts = new CancellationTokenSource();
        // Cancels on the first progress report, so cancelling happens during the burn rather than
        // before it.
        _burner.ProgressChanged += _ => cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _burner.BurnAsync(drive.UniqueId, dir, "LABEL", cts.Token));

        var media = _burner.GetMediaInfo(drive.UniqueId)!;
        Assert.Equal(media.TotalBytes, media.FreeBytes);
        Assert.Empty(Directory.GetFiles(drive.VolumePath, "*", SearchOption.AllDirectories));
        Directory.Delete(dir, recursive: true);
    }

    // ── Job 2: drives and media ───────────────────────────────────────────────

    [Fact]
    public void DrivesAreListedAndTheirDiscsRead()
    {
        // The trailing spaces are expected to be trimmed in the display name.
        var empty  = StandInDrive.Add("VENDOR  ", "WRITER ");
        var blank  = StandInDrive.Add();
        var closed = StandInDrive.Add();
        var rom    = StandInDrive.Add();
        blank.InsertDisc(DvdPlusR, DvdSectors, DvdSectors);
        // A closed CD-R with no free sectors: listed, but not writable.
        closed.InsertDisc(CdR, 359_847, 0, closed: true);
        rom.InsertDisc(DvdRom, DvdSectors, 0);

        var listed = _burner.EnumerateDrives().Single(d => d.UniqueId == empty.UniqueId);
        Assert.Equal($"{empty.VolumePath} (VENDOR WRITER)", listed.DisplayName);
        Assert.Contains(_burner.EnumerateDrives(), d => d.UniqueId == closed.UniqueId);

        Assert.Null(_burner.GetMediaInfo(empty.UniqueId));
        // The fields in order are type name, total bytes, free bytes and whether the disc is
        // writable.
        Assert.Equal(new MediaInfo("DVD+R", DvdSectors * 2048, DvdSectors * 2048, true), _burner.GetMediaInfo(blank.UniqueId));
        Assert.Equal(new MediaInfo("CD-R", 359_847L * 2048, 0, false), _burner.GetMediaInfo(closed.UniqueId));
        Assert.False(_burner.GetMediaInfo(rom.UniqueId)!.IsWritable);

        // Makes the decimal separator '.'; the expected values use 1024-byte units, as in 1536
        // giving 1.5 KB.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("0 B", DiscBurner.FormatBytes(0));
        Assert.Equal("1.5 KB", DiscBurner.FormatBytes(1536));
        Assert.Equal("4.38 GB", DiscBurner.FormatBytes(DvdSectors * 2048));
    }

    // ── Study data and server ─────────────────────────────────────────────────

    /// <summary>A folder holding files of the given relative paths and sizes.</summary>
    private static string StudyDir(params (string Path, int Size)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("radburn-test-").FullName;
        foreach (var (path, size) in files)
        {
            var full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Contents depend on each byte's index and the path's length, so files of equal size
            // still differ; the byte cast wraps modulo 256.
            File.WriteAllBytes(full, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + path.Length)).ToArray());
        }
        return dir;
    }

    private static byte[] StudyZip(params (string Path, int Size)[] files)
    {
        var dir = StudyDir(files);
        using var zip = new MemoryStream();
        // Entries take paths relative to dir, so the zip holds "series/b.dcm" as given.
        ZipFile.CreateFromDirectory(dir, zip);
        Directory.Delete(dir, recursive: true);
        return zip.ToArray();
    }

    /// <summary>Serves the zip at Url on 127.0.0.1, with its length; any other path gets 404.</summary>
    private sealed class StudyServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public StudyServer(byte[] zip)
        {
            // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/study.zip";
            // HttpListener prefixes must end in '/'.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Serves requests in the background until Dispose closes the listener, which makes the
            // pending GetContextAsync fail and ends the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await _listener.GetContextAsync();
                    if (ctx.Request.Url!.AbsolutePath == "/study.zip")
                    {
                        // Set before any body is written, because the headers go out with the
                        // first write.
                        ctx.Response.ContentLength64 = zip.Length;
                        await ctx.Response.OutputStream.WriteAsync(zip);
                    }
                    else
                        ctx.Response.StatusCode = 404;
                    // Sends the response, so a 404 goes out with an empty body.
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
