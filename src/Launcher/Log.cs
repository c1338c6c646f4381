using System.Globalization;

namespace Ralvovia.Launcher;

/// <summary>Журнал хаба: launcher.log в папке данных; прежний журнал — launcher.log.old.</summary>
public static class Log
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvovia");

    private static readonly string File = Path.Combine(Dir, "launcher.log");

    /// <summary>Past this size the log is moved to launcher.log.old before the next line.</summary>
    private const long MaxBytes = 1 << 20;

    private static readonly object Gate = new();

    /// <summary>Дописывает строку со временем. Журнал никогда не бросает исключений.</summary>
    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                if (new FileInfo(File) is { Exists: true, Length: > MaxBytes })
                    System.IO.File.Move(File, File + ".old", true);
                var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                System.IO.File.AppendAllText(File, $"{time} {message}\n");
            }
        }
        catch { } // журнал не должен ронять то, о чём пишет
    }

    /// <summary>Что не удалось, с типом и текстом исключения.</summary>
    public static void Error(string what, Exception ex) => Write($"{what}: {ex.GetType().Name}: {ex.Message}");
}
