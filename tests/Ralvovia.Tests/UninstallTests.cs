/*
 * Tests for the uninstaller, each run against a fresh sandbox data folder that the constructor
 * wipes and recreates. Helpers create zero-filled files and check paths relative to that folder.
 * The tests call Uninstall.Run and then check which files are gone, which remain, what the
 * telemetry endpoint received and what was logged.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ralvovia.Launcher;

namespace Ralvovia.Tests;

public class UninstallTests
{
    static readonly string App = Path.Combine(Sandbox.Data, "app");

    public UninstallTests()
    {
        if (Directory.Exists(Sandbox.Data)) Directory.Delete(Sandbox.Data, true);
        Directory.CreateDirectory(Sandbox.Data);
    }

    /// <summary>
    /// Creates any missing parent folders, writes size zero bytes and returns the full path.
    /// </summary>
    static string Put(string path, int size = 1)
    {
        var full = Path.Combine(Sandbox.Data, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, new byte[size]);
        return full;
    }

    static bool There(string path) => Path.Exists(Path.Combine(Sandbox.Data, path));

    [Fact]
    public async Task Run_removes_the_hubs_data_keeps_settings_unless_asked_and_reports_it()
    {
        foreach (var f in new[] { "session.dat", "launcher.log", "previews/a.png", "settings.json" }) Put(f);
        // Binding to port 0 lets the system pick a free port; it is freed again so the
        // HttpListener can take it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var http = new HttpListener();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        http.Prefixes.Add($"http://127.0.0.1:{port}/hub/");
        http.Start();
        // Serves a single request, answers 204 and returns the body for the assertion below.
        var received = Task.Run(async () =>
        {
            var call = await http.GetContextAsync();
            using var body = new StreamReader(call.Request.InputStream);
            var text = await body.ReadToEndAsync();
            call.Response.StatusCode = 204;
            call.Response.Close();
            return text;
        });
        Environment.SetEnvironmentVariable("RALVOVIA_TELEMETRY", $"http://127.0.0.1:{port}/hub/events");
        try
        {
            Uninstall.Run(false);
            Assert.Equal("""{"event":"uninstall"}""", await received.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Points the variable away from the listener that is about to close, so later Run
            // calls in this process do not target it.
            Environment.SetEnvironmentVariable("RALVOVIA_TELEMETRY", "http://127.0.0.1:9/hub/events");
            http.Close();
        }

        // Without the flag, settings.json is expected to survive, while the data files and the
        // previews folder go.
        Assert.Equal([false, false, false, true], new[] { "session.dat", "launcher.log", "previews", "settings.json" }.Select(There));
        Uninstall.Run(true);
        Assert.False(There("settings.json"));
    }

    [Fact]
    public void Downloaded_versions_go_and_the_users_files_stay()
    {
        Put("app/1.4.2/Ralvovia.exe", 3000);
        Put("app/packages/1.4.2.nupkg", 2000);
        Put("app/notes.txt");

        // Expects the total size: 3000 + 2000 + 1 = 5001 bytes, about 4.9 KB, written with a
        // comma.
        Assert.Contains("(4,9 КБ)", Uninstall.WhatGoes);
        Uninstall.Run(false);

        Assert.Equal([false, false, true], new[] { "app/1.4.2", "app/packages", "app/notes.txt" }.Select(There));
    }

    [Fact]
    public void Path_that_holds_a_project_is_kept_whole()
    {
        var trip = Path.GetDirectoryName(Put("history/trip/project.json"))!;
        Put("history/old.json");
        // Registers the trip folder as a project path in launcher.json.
        File.WriteAllText(Path.Combine(Sandbox.Data, "launcher.json"), $$"""{"projects":[{"path":"{{trip}}"}]}""");

        Uninstall.Run(true);

        Assert.True(There("history/old.json"));
        Assert.False(There("launcher.json"));
    }

    [Fact]
    public void Versions_of_a_running_app_stay()
    {
        var exe = Put("app/2.0.0/sleep");
        // Copies a real executable into a version folder so that a process runs from inside it;
        // this depends on a Unix system.
        File.Copy("/bin/sleep", exe, true);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var app = Process.Start(exe, "30");
        try
        {
            Assert.True(Uninstall.AppRunning);
            Uninstall.Run(false);
        }
        finally { app.Kill(); }

        Assert.True(There("app/2.0.0/sleep"));
        Assert.Contains("(Ralvovia открыт)", File.ReadAllText(Path.Combine(Sandbox.Data, "launcher.log")));
    }
}
