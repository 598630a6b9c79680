/*
 * Fetches a study as a zip into a uniquely named temp file, then unpacks it into a new temp
 * directory, raising status text and percent events along the way. DownloadAsync returns the zip
 * path that ExtractAsync takes, and extraction deletes that zip afterwards. The two calls are made
 * in that order, and the caller owns the extracted directory.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace RadBurn.Services;
public sealed class StudyDownloader
{
    public event Action<double>? ProgressChanged;
    public event Action<string>? StatusChanged;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Downloads the zip to a temp file with per-chunk progress.</summary>
    public async Task<string> DownloadAsync(string url, CancellationToken ct)
    {
        StatusChanged?.Invoke("Connecting to server...");
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed in
        // chunks rather than buffered whole in memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                                        .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length the total is -1, so no per-chunk percentage is raised and only
        // the final 100 is sent.
        var total = response.Content.Headers.ContentLength ?? -1L;
        var tempPath = Path.Combine(Path.GetTempPath(), $"radburn_{Guid.NewGuid():N}.zip");
        StatusChanged?.Invoke("Downloading study...");

        await using var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = File.OpenWrite(tempPath);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            if (total > 0) ProgressChanged?.Invoke((double)read / total * 100.0);
        }
        ProgressChanged?.Invoke(100);
        return tempPath;
    }

    /// <summary>Extracts the zip to a temp directory. Returns the extraction directory.</summary>
    public async Task<string> ExtractAsync(string zipPath, CancellationToken ct)
    {
        StatusChanged?.Invoke("Extracting files...");
        var dir = Path.Combine(Path.GetTempPath(), $"radburn_{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, dir), ct).ConfigureAwait(false);
        File.Delete(zipPath);
        return dir;
    }
}
