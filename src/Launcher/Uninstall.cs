/*
 * Removes the Hub's data and, on request, its settings, along with the Ralvovia versions
 * downloaded into the install folders. Interactive asks every question through Win32 message
 * boxes, then Start relaunches Update.exe with "uninstall" and passes the settings choice in an
 * environment variable. Run does the deletion in that second process. Run loads the project paths
 * into _projects first, because Delete refuses any path that contains a project. Failures are
 * gathered into a list and logged at the end instead of being thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ralvovia.Launcher;

/// <summary>Полное удаление Ralvovia Hub: запускается вторым процессом через Update.exe uninstall.</summary>
public static class Uninstall
{
    /// <summary>
    /// Items are deleted from here one by one; the folder itself goes only if nothing is left in it
    /// afterwards.
    /// </summary>
    static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvovia");
    // AppData/LocalLow — он живёт вне LocalAppData, поэтому собирается из домашней папки.
    static readonly string UnityData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "Ralvovia", "Ralvovia");

    // Переменная окружения: удалить вместе с настройками.
    public const string AllVar = "RALVOVIA_UNINSTALL_ALL";

    /// <summary>Удаляется всегда.</summary>
    static readonly string[] Always = ["session.dat", "launcher.log", "launcher.log.old", "hub-open.txt", "telemetry", "telemetry-dev", "previews"];

    /// <summary>Удаляется, только если выбрано удаление настроек.</summary>
    static readonly string[] WithSettings = ["settings.json", "launcher.json", "program.json", "history"];

    // Пути проектов: папки, в которых они лежат, не удаляются.
    static string[] _projects = [];

    /// <summary>Папки с версиями Ralvovia: выбранная и папка по умолчанию.</summary>
    static string[] Roots =>
        new[] { Settings.AppInstallPath, Settings.DefaultAppPath }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// True when AppStore reports a running app in any of the roots.
    /// </summary>
    public static bool AppRunning => Roots.Any(AppStore.AppRunning);

    /// <summary>
    /// Counts only what AppStore.Owned lists, so the figure matches what Run deletes from the
    /// roots.
    /// </summary>
    static long VersionsSize => Size(Roots.SelectMany(AppStore.Owned));

    static long SettingsSize => Size(WithSettings.Select(n => Path.Combine(Data, n)).Append(UnityData));

    public static string WhatGoes
    {
        get
        {
            long size = VersionsSize;
            // With a size of 0 the prompt does not mention versions and shows no size.
            return (size > 0 ? $"Удалятся Hub и скачанные версии Ralvovia ({Shares.FormatSize(size)})" : "Удалится Hub") +
                ", вход в аккаунт и журналы. Проекты останутся на диске.";
        }
    }

    public static string WhatElse
    {
        get
        {
            long size = SettingsSize;
            return "Также удалить настройки, список проектов, избранное и историю версий проектов" +
                (size > 0 ? $" ({Shares.FormatSize(size)})" : "");
        }
    }

    /// <summary>Update.exe рядом с папкой приложения, если Hub установлен.</summary>
    public static string? UpdateExe
    {
        get
        {
            // Update.exe is looked for in the parent of the app folder. A null result is what
            // Interactive treats as "not installed".
            string p = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Update.exe"));
            return File.Exists(p) ? p : null;
        }
    }

    public static void Start(bool all)
    {
        // UseShellExecute must be false for ArgumentList and Environment to be applied. The
        // Process handle is disposed at once, so this process does not wait for the uninstall.
        var psi = new ProcessStartInfo(UpdateExe ?? throw new FileNotFoundException("Нет Update.exe")) { UseShellExecute = false };
        psi.ArgumentList.Add("uninstall");
        // Settings removal is requested only by setting this variable to "1".
        if (all) psi.Environment[AllVar] = "1";
        Process.Start(psi)?.Dispose();
    }

    /// <summary>Все вопросы задаются здесь, до запуска удаления.</summary>
    public static void Interactive()
    {
        if (UpdateExe is null)
        {
            Box("Ralvovia Hub не установлен — удалять нечего.", MbIconInfo);
            return;
        }
        // Any answer but Yes, including closing the box, stops here.
        if (Box("Удалить Ralvovia Hub?\n\n" + WhatGoes, MbYesNo | MbIconQuestion) != IdYes) return;

        // Three-way answer: Yes also removes settings, No keeps them, and Cancel stops.
        int settings = Box(WhatElse + "?\n\n«Нет» — они останутся на случай, если Hub поставят снова.",
            MbYesNoCancel | MbIconQuestion);
        if (settings == IdCancel) return;

        // Repeats until the app is closed or the user picks anything but Retry.
        while (AppRunning)
            if (Box("Ralvovia сейчас открыт. Закройте его и нажмите «Повторить».",
                    MbRetryCancel | MbIconWarning) != IdRetry) return;

        // Launch errors, such as a missing Update.exe, are shown to the user instead of thrown.
        try { Start(all: settings == IdYes); }
        catch (Exception e) { Box("Не удалось запустить удаление: " + e.Message, MbIconWarning); }
    }

    /// <summary>
    /// Удаляет данные Hub и скачанные версии Ralvovia. Открытый Ralvovia не закрывается,
    /// папки, в которых лежат проекты, не удаляются.
    /// </summary>
    public static void Run(bool all)
    {
        var roots = Roots;
        // Must run before any Delete, since Delete checks every path against this list. The
        // projects folder from settings is protected too.
        _projects = ProjectStore.Load().Select(p => p.Path).Append(Settings.ProjectsPath).ToArray();

        Protocol.Unregister();
        Telemetry.Uninstall();

        var left = new List<string>();

        IEnumerable<string> own = all ? Always.Concat(WithSettings) : Always;
        foreach (string n in own) Delete(Path.Combine(Data, n), left);
        Delete(Path.Combine(Path.GetTempPath(), "ralvovia-hub-statistics.jsonl"), left);

        if (all)
        {
            Delete(UnityData, left);
            // Removes the parent LocalLow folder only if it is now empty.
            DeleteIfEmpty(Path.GetDirectoryName(UnityData)!);
        }

        try
        {
            // Waits while the app runs and the user picks Retry. On Cancel the open roots are
            // skipped below.
            while (roots.Any(AppStore.AppRunning) && AskCloseApp() == IdRetry) { }
        }
        catch (Exception e) { left.Add("проверка, открыт ли Ralvovia (" + e.Message + ")"); }

        foreach (string root in roots)
        {
            try
            {
                // A root whose app is still open is left untouched and recorded.
                if (AppStore.AppRunning(root))
                {
                    left.Add(root + " (Ralvovia открыт)");
                    continue;
                }

                foreach (var v in AppStore.Owned(root)) Delete(v, left);
                // The packages folder and the home root are removed only when empty. Other roots
                // are never removed themselves.
                DeleteIfEmpty(Path.Combine(root, "packages"));
                if (AppStore.IsHome(root)) DeleteIfEmpty(root);
            }
            catch (Exception e) { left.Add(root + " (" + e.Message + ")"); }
        }

        // Stays when settings were kept or anything failed to delete.
        DeleteIfEmpty(Data);

        if (left.Count > 0) Log.Write("удаление Hub: осталось на диске\n  " + string.Join("\n  ", left));
    }

    static void Delete(string path, List<string> left)
    {
        // A path is skipped and recorded when Project.Inside matches it for any project path, so a
        // folder holding a project survives whole.
        string? nested = _projects.FirstOrDefault(p => Project.Inside(p, path));
        if (nested is not null) { left.Add(path + " (внутри проекты: " + nested + ")"); return; }

        try
        {
            // Directories are removed recursively; a path that does not exist is ignored.
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception e) { left.Add(path + " (" + e.Message + ")"); }
    }

    static void DeleteIfEmpty(string dir)
    {
        // A non-recursive delete throws on a non-empty folder, and that error is swallowed, so
        // only empty folders go.
        try { Directory.Delete(dir); } catch { }
    }

    /// <summary>
    /// IgnoreInaccessible skips unreadable folders, so the size comes out partial instead of
    /// failing.
    /// </summary>
    static readonly EnumerationOptions Recurse = new() { RecurseSubdirectories = true, IgnoreInaccessible = true };

    static long Size(IEnumerable<string> paths)
    {
        try
        {
            // Any exception makes the whole sum 0, which the prompts show as no size.
            return paths.Sum(p => Directory.Exists(p)
                ? new DirectoryInfo(p).EnumerateFiles("*", Recurse).Sum(f => f.Length)
                : File.Exists(p) ? new FileInfo(p).Length : 0L);
        }
        catch { return 0; }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    const uint MbYesNoCancel = 3, MbYesNo = 4, MbRetryCancel = 5;
    const uint MbIconQuestion = 0x20, MbIconWarning = 0x30, MbIconInfo = 0x40;
    const int IdCancel = 2, IdRetry = 4, IdYes = 6;

    /// <summary>
    /// Returns the Win32 button ID. The extra flags keep the box in front, because the process may
    /// have no window of its own.
    /// </summary>
    static int Box(string text, uint type) =>
        MessageBoxW(0, text, "Удаление Ralvovia Hub", type | 0x10000 /*SETFOREGROUND*/ | 0x40000 /*TOPMOST*/);

    /// <summary>Просит закрыть Ralvovia; «Повторить» — проверить снова.</summary>
    static int AskCloseApp()
    {
        return Box("Ralvovia сейчас открыт. Закройте его и нажмите «Повторить» — тогда удалятся и его версии." +
                   "\n\n«Отмена» — удалить Hub, а версии Ralvovia оставить на диске.",
            MbRetryCancel | MbIconWarning);
    }
}
