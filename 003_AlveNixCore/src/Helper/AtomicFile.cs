namespace AlveNix.Core.Helper;

/// <summary>
/// Writes a file through a temporary file beside it that is then moved into place, so a crash
/// mid-write leaves the previous file whole. The folder is made when missing.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string text)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}
