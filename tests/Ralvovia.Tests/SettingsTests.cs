using System.Runtime.Loader;
using System.Text.Json;
using Ralvovia.Launcher;

namespace Ralvovia.Tests;

public class SettingsTests
{
    static readonly string File = Path.Combine(Sandbox.Data, "settings.json");

    static JsonElement Saved() => JsonDocument.Parse(System.IO.File.ReadAllText(File)).RootElement;

    /// Settings reads settings.json once, when it loads: a fresh copy of the library reads it
    /// as the hub's next start would.
    static object? AfterRestart(string property)
    {
        var context = new AssemblyLoadContext("restart", isCollectible: true);
        try
        {
            var launcher = context.LoadFromAssemblyPath(typeof(Settings).Assembly.Location);
            return launcher.GetType(typeof(Settings).FullName!)!.GetProperty(property)!.GetValue(null);
        }
        finally { context.Unload(); }
    }

    [Fact]
    public void Chosen_folder_is_saved_and_read_back_and_the_default_is_not_written()
    {
        var chosen = Path.Combine(Sandbox.Root, "apps");
        try
        {
            Settings.AppInstallPath = chosen;
            Settings.Save();
            Assert.Equal(chosen, AfterRestart(nameof(Settings.AppInstallPath)));

            Settings.AppInstallPath = Settings.DefaultAppPath + Path.DirectorySeparatorChar;
            Settings.Save();
            Assert.False(Saved().TryGetProperty("appInstallPath", out _));
            Assert.Equal(Settings.DefaultAppPath, Settings.AppInstallPath);
        }
        finally { Settings.AppInstallPath = null; }
    }

    [Fact]
    public void Link_is_offered_once_and_only_the_last_20_are_kept()
    {
        var first = "ralvovia://project/FirstLink0";
        Assert.True(Settings.MarkOffered(first));
        Assert.False(Settings.MarkOffered(first));

        for (var i = 0; i < 20; i++) Settings.MarkOffered($"ralvovia://project/Link{i:D6}");

        Assert.Equal(20, Saved().GetProperty("offeredLinks").GetArrayLength());
        Assert.True(Settings.MarkOffered(first));
    }
}
