/*
 * Recursively deletes the helper's data directory, but only when the given path resolves to the
 * expected directory and nothing inside it is a link. The one-argument overload uses
 * HelperPaths.DataDirectory as the expected path.
 */
namespace IxnoLia.PrintService;

public static class HelperDataCleanup
{
    public static void RemoveOwnedData(string dataDirectory) => RemoveOwnedData(
        dataDirectory,
        HelperPaths.DataDirectory);

    public static void RemoveOwnedData(
        string dataDirectory,
        string expectedDataDirectory)
    {
        // Both paths are made absolute before comparing, so a relative or dot-segment path passes
        // only if it resolves to the expected location; case is ignored.
        var expected = Path.GetFullPath(expectedDataDirectory);
        var actual = Path.GetFullPath(dataDirectory);
        if (
            !string.Equals(
                expected,
                actual,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Data cleanup is limited to the current user's IxnoLia LiveV2 directory.");
        if (!Directory.Exists(actual)) return;
        // The whole tree is scanned before Directory.Delete runs, so a link anywhere aborts the
        // cleanup with nothing removed.
        RejectReparsePoints(actual);
        Directory.Delete(actual, recursive: true);
    }

    private static void RejectReparsePoints(string directory)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint)
            != 0) throw new InvalidDataException(
            "Data cleanup refused a linked directory.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException(
                    "Data cleanup refused a linked entry.");
            if ((attributes & FileAttributes.Directory) != 0)
                RejectReparsePoints(entry);
        }
    }
}
