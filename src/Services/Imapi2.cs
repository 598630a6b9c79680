/*
 * Creates the IMAPI2 disc master, recorder and data-format COM objects by ProgID, each call
 * returning a new untyped instance for late-bound use.
 */
namespace RadBurn.Services;

internal static class Imapi2
{
    public static object CreateDiscMaster2() => Create("IMAPI2.MsftDiscMaster2");
    public static object CreateDiscRecorder2() => Create("IMAPI2.MsftDiscRecorder2");
    public static object CreateDiscFormat2Data() => Create("IMAPI2.MsftDiscFormat2Data");

    private static object Create(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId)!)!;
}
