using System.ComponentModel;
using System.Diagnostics;

namespace Ralvovia.Launcher;

/// <summary>Версии Ralvovia, которые хаб скачивает в папку приложения.</summary>
public static class AppStore
{
    /// <summary>Запущен ли Ralvovia из этой папки: файл процесса лежит внутри root.</summary>
    public static bool AppRunning(string root)
    {
        var processes = Process.GetProcesses();
        try
        {
            return processes.Any(p => Executable(p) is { } exe && Project.Inside(exe, root));
        }
        finally
        {
            foreach (var p in processes) p.Dispose();
        }
    }

    /// <summary>A process whose executable can't be read is skipped.</summary>
    private static string? Executable(Process p)
    {
        try { return p.MainModule?.FileName; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Что хаб положил в root сам: подпапки с номером версии («1.4.2») и загрузки в packages.
    /// Nothing else: a folder the user chose may hold their own files.
    /// </summary>
    public static IEnumerable<string> Owned(string root)
    {
        if (!Directory.Exists(root)) return [];
        var versions = Directory.EnumerateDirectories(root).Where(d => IsVersion(Path.GetFileName(d)));
        var packages = Path.Combine(root, "packages");
        var downloads = Directory.Exists(packages) ? Directory.EnumerateFiles(packages) : [];
        return versions.Concat(downloads).ToList();
    }

    private static bool IsVersion(string name) =>
        name.All(c => char.IsAsciiDigit(c) || c == '.') && Version.TryParse(name, out _);

    /// <summary>Папка по умолчанию — единственная, которую удаление может убрать целиком.</summary>
    public static bool IsHome(string root) =>
        Project.Inside(root, Settings.DefaultAppPath) && Project.Inside(Settings.DefaultAppPath, root);
}
