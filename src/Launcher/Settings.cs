using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvovia.Launcher;

/// <summary>Настройки хаба, хранящиеся в settings.json.</summary>
public static class Settings
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvovia");

    private static readonly string File = Path.Combine(Dir, "settings.json");

    private static string? _appPath, _projectsPath;

    /// <summary>Папка редактора по умолчанию: рядом с данными хаба, вне «Документов».</summary>
    public static string DefaultAppPath => Path.Combine(Dir, "app");
    /// <summary>
    /// Projects default to the user's Documents, unlike the editor which stays beside the hub's
    /// data.
    /// </summary>
    private static string DefaultProjectsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ralvovia");

    /// <summary>Где хаб ставит редактор; пусто — в папку по умолчанию.</summary>
    public static string? AppInstallPath { get => _appPath ?? DefaultAppPath; set => _appPath = Chosen(value, DefaultAppPath); }
    /// <summary>Где хаб держит свои проекты; пусто — в «Документы/Ralvovia».</summary>
    public static string? ProjectsPath { get => _projectsPath ?? DefaultProjectsPath; set => _projectsPath = Chosen(value, DefaultProjectsPath); }

    /// <summary>Путь по умолчанию не записывается в конфиг: хранится только выбранная вручную папка.</summary>
    private static string? Chosen(string? path, string byDefault) => !string.IsNullOrWhiteSpace(path) &&
        !string.Equals(Path.TrimEndingDirectorySeparator(path), byDefault, StringComparison.OrdinalIgnoreCase)
        ? path : null;

    static Settings()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return;
            var d = JsonSerializer.Deserialize<Data>(System.IO.File.ReadAllText(File));
            _appPath = Chosen(d?.appInstallPath, DefaultAppPath);
            _projectsPath = Chosen(d?.projectsPath, DefaultProjectsPath);
            if (d?.offeredLinks is { } offered)
                _offered = [.. offered.Where(l => ShareLink.Normalize(l) == l).TakeLast(OfferedMax)];
        }
        catch { } // нет или битый файл — берём умолчания
    }

    public static void Save()
    {
        Directory.CreateDirectory(Dir);
        var json = JsonSerializer.SerializeToUtf8Bytes(
            new Data(_appPath, _projectsPath, _offered),
            new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        // Written through AtomicFile so a crash mid-save does not leave a half-written
        // settings.json for the static constructor to discard.
        AtomicFile.Write(File, json, true);
    }

    private const int OfferedMax = 20;
    private static List<string> _offered = [];

    /// <summary>
    /// Помечает ссылку как уже предложенную; true — раньше её не предлагали. Список пишется на диск,
    /// чтобы после перезапуска хаба та же ссылка не предлагалась снова.
    /// </summary>
    public static bool MarkOffered(string link)
    {
        // Removing then re-adding moves a repeated link to the end, so the 20-entry trim always
        // drops the least recently offered ones.
        var fresh = !_offered.Remove(link);
        _offered.Add(link);
        if (_offered.Count > OfferedMax) _offered.RemoveRange(0, _offered.Count - OfferedMax);
        // A failed save is only logged; the link still counts as offered for this run.
        try { Save(); } catch (Exception ex) { Log.Error("настройки: не записаны", ex); }
        return fresh;
    }

    private record Data(string? appInstallPath, string? projectsPath, List<string>? offeredLinks = null);
}
