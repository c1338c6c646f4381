using Microsoft.Win32;

namespace Ralvovia.Launcher;

/// <summary>
/// Схема адресов ralvovia://. Хаб регистрирует её на себя в ветке текущего пользователя,
/// если запущен под своим именем файла.
/// </summary>
public static class Protocol
{
    private const string Key = @"Software\Classes\ralvovia";
    private static string? Exe()
    {
        // A null result makes Register and Unregister return without touching the registry.
        if (!OperatingSystem.IsWindows()) return null;
        var exe = Environment.ProcessPath;
        // The file name without extension must match the assembly name, ignoring case, so a
        // renamed copy gets null.
        return exe != null && Path.GetFileNameWithoutExtension(exe)
            .Equals(typeof(Protocol).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase) ? exe : null;
    }

    public static void Register()
    {
        if (Exe() is not { } exe) return;
        // The shell replaces %1 with the opened link, and the quotes keep paths with spaces whole.
        var command = $"\"{exe}\" \"%1\"";
        // The ",0" suffix selects the first icon resource inside the executable.
        var icon = $"\"{exe}\",0";
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key)!;
            using var cmd = key.CreateSubKey(@"shell\open\command")!;
            using var ico = key.CreateSubKey("DefaultIcon")!;
            // Если ветка уже указывает на этот файл, она не переписывается при каждом запуске.
            if (key.GetValue("") as string == "URL:Ralvovia"
                && key.GetValue("URL Protocol") is string
                && cmd.GetValue("") as string == command
                && ico.GetValue("") as string == icon) return;
            key.SetValue("", "URL:Ralvovia");
            // An empty "URL Protocol" value is what marks the key as a URL scheme for the shell.
            key.SetValue("URL Protocol", "");
            ico.SetValue("", icon);
            cmd.SetValue("", command);
            Log.Write($"протокол ralvovia:// → {exe}");
        }
        catch (Exception ex) { Log.Error("протокол ralvovia://: регистрация", ex); }
    }

    /// <summary>Удаляет ветку только если она указывает на этот файл.</summary>
    public static void Unregister()
    {
        if (Exe() is not { } exe) return;
        try
        {
            if (Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command") is not { } cmd) return;
            var ours = cmd.GetValue("") as string;
            cmd.Close();
            // A substring match is used, so any command containing this executable path counts as
            // ours.
            if (ours == null || !ours.Contains(exe, StringComparison.OrdinalIgnoreCase)) return;
            // Passing false means no exception if the branch was already removed.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            Log.Write("протокол ralvovia:// удалён");
        }
        catch (Exception ex) { Log.Error("протокол ralvovia://: удаление", ex); }
    }

    /// <summary>
    /// Файл, через который ссылка передаётся первому экземпляру. Занятый другим процессом файл
    /// пробуется ещё раз после короткой паузы.
    /// </summary>
    private static readonly string OpenFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvovia", "hub-open.txt");
    /// <summary>
    /// TakeForwarded drops a file whose last write is older than this.
    /// </summary>
    private static readonly TimeSpan ForwardTtl = TimeSpan.FromMinutes(1);

    public static void Forward(string link)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OpenFile)!);
            // Each IOException on attempts 0 to 19 waits 25 ms and retries; a failure on the 21st
            // attempt reaches the outer catch and is logged.
            for (var attempt = 0; ; attempt++)
                try { File.AppendAllText(OpenFile, link + "\n"); break; }
                catch (IOException) when (attempt < 20) { Thread.Sleep(25); }
        }
        catch (Exception ex) { Log.Error("передача ссылки первому экземпляру", ex); }
    }

    /// <summary>Забирает лишь свежую ссылку; файл удаляется после чтения.</summary>
    public static string? TakeForwarded()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The exclusive share makes a concurrent Forward fail and retry, and DeleteOnClose
                // removes the file even when it turns out stale.
                using var file = new FileStream(OpenFile, FileMode.Open, FileAccess.Read, FileShare.None,
                    4096, FileOptions.DeleteOnClose);
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file.SafeFileHandle) > ForwardTtl) return null;
                using var reader = new StreamReader(file);
                return LastLink(reader.ReadToEnd());
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (IOException) when (attempt < 20) { Thread.Sleep(25); }
            catch (Exception ex) { Log.Error("ссылка от второго экземпляра", ex); return null; }
        }
    }

    /// <summary>Из файла берётся последняя годная ссылка.</summary>
    public static string? LastLink(string text)
    {
        // A trailing "\n" leaves an empty last element, which Normalize rejects, so the scan moves
        // to the line before it.
        var lines = text.Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
            if (ShareLink.Normalize(lines[i]) is { } link) return link;
        return null;
    }
}
