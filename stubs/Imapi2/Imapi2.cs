// Stand-in for Windows' IMAPI2 and IMAPI2FS COM activation, for the tests on machines without
// them: same namespace, names and methods as src/Services/Imapi2.cs and Imapi2Fs.cs, which the
// test project leaves out, creating the stand-in objects of RadBurn.Stubs instead.
using RadBurn.Stubs;

namespace RadBurn.Services;

internal static class Imapi2
{
    public static object CreateDiscMaster2() => new DiscMaster2();
    public static object CreateDiscRecorder2() => new DiscRecorder2();
    public static object CreateDiscFormat2Data() => new DiscFormat2Data();
}

internal static class Imapi2Fs
{
    public static object CreateFileSystemImage() => new FileSystemImage();
}
