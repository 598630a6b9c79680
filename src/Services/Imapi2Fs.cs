/*
 * Creates a new untyped IMAPI2FS file system image COM object by ProgID.
 */
namespace RadBurn.Services;

internal static class Imapi2Fs
{
    public static object CreateFileSystemImage() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("IMAPI2FS.MsftFileSystemImage")!)!;
}
