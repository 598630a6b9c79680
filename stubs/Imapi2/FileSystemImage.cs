// Stand-in for IMAPI2FS's MsftFileSystemImage, for the tests: only the members that DiscBurner
// calls. Its image is a zip (stored, not compressed) of the files added, with the volume name as
// the zip's comment; DiscFormat2Data.Write reads it back onto the stand-in disc.
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using RadBurn.Services;

namespace RadBurn.Stubs;

public sealed class FileSystemImage
{
    private const int ImageSizeLimit = unchecked((int)0xC0AAB120); // IMAPI_E_IMAGE_SIZE_LIMIT

    public string           VolumeName      { get; set; } = "";
    public long             FreeMediaBlocks { get; set; }
    public FsiDirectoryItem Root            { get; } = new();

    /// <summary>Limits the image to the free sectors of the disc in the recorder.</summary>
    public void ChooseImageDefaults(DiscRecorder2 recorder) =>
        FreeMediaBlocks = new DiscFormat2Data { Recorder = recorder }.FreeSectorsOnMedia;

    public FileSystemImageResult CreateResultImage()
    {
        var path = Path.GetTempFileName();
        long blocks;
        using (var file = File.Create(path))
        {
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: true) { Comment = VolumeName })
            {
                foreach (var dir in Root.Directories)
                    zip.CreateEntry(dir + "/");
                foreach (var (name, data) in Root.Files)
                {
                    using var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                    DiscFormat2Data.Copy(data, entry);
                }
            }
            blocks = (file.Length + DiscFormat2Data.SectorSize - 1) / DiscFormat2Data.SectorSize;
        }

        if (blocks > FreeMediaBlocks)
        {
            File.Delete(path);
            throw new COMException($"The image needs {blocks} blocks; the media has {FreeMediaBlocks}", ImageSizeLimit);
        }

        // The open stream keeps the image's data after its name is removed.
        var stream = new FsiFileStream(path);
        File.Delete(path);
        return new FileSystemImageResult(stream, (int)blocks);
    }
}

public sealed class FsiDirectoryItem
{
    private const int DirNotFound = unchecked((int)0xC0AAB11A); // IMAPI_E_DIR_NOT_FOUND

    internal List<string> Directories { get; } = [];
    internal List<(string Name, IStream Data)> Files { get; } = [];

    public void AddDirectory(string path) => Directories.Add(InExistingDirectory(path));

    public void AddFile(string path, IStream fileData) => Files.Add((InExistingDirectory(path), fileData));

    /// <summary>The path with '/' separators; its parent must already be in the image.</summary>
    private string InExistingDirectory(string path)
    {
        var name  = path.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0 && !Directories.Contains(name[..slash]))
            throw new COMException($"The directory '{name[..slash]}' is not in the image", DirNotFound);
        return name;
    }
}

public sealed class FileSystemImageResult(IStream imageStream, int totalBlocks)
{
    public IStream ImageStream => imageStream;
    public int     TotalBlocks => totalBlocks;
    public int     BlockSize   => DiscFormat2Data.SectorSize;
}
