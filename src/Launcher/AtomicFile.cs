namespace Ralvovia.Launcher;

/// <summary>Запись файла целиком или никак: сбой не оставляет половины файла.</summary>
public static class AtomicFile
{
    /// <summary>
    /// Writes a temporary file beside path, flushes it to disk and moves it over path. The
    /// temporary name ends in .tmp, never .png or .tile, so ProjectPreview.Tidy keeps it for an
    /// hour as an unfinished write. A failed write removes it and throws to the caller.
    /// </summary>
    public static void Write(string path, byte[] data, bool overwrite)
    {
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite);
        }
        catch
        {
            try { File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
