namespace DorvoLor.Services;

public static class Log
{
    private static readonly object Gate = new();

    /// <summary>
    /// Appends one timestamped line with the message and the exception to log.txt beside
    /// settings.json. Never throws: a log that can't be written is skipped.
    /// </summary>
    public static void Error(string message, Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorvoLor");
            Directory.CreateDirectory(dir);
            var line = $"{DateTimeOffset.Now:O} ERROR {message}: {ex.ToString().ReplaceLineEndings(" | ")}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(Path.Combine(dir, "log.txt"), line);
        }
        catch { }
    }
}
