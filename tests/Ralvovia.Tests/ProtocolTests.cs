using Ralvovia.Launcher;

namespace Ralvovia.Tests;

public class ProtocolTests
{
    static readonly string OpenFile = Path.Combine(Sandbox.Data, "hub-open.txt");

    [Fact]
    public void Forwarded_link_is_taken_once()
    {
        Protocol.Forward("https://ralvovia.com/project/AbCdE12345");
        Protocol.Forward("ralvovia://project/ZZZZZZZZZZ");
        Protocol.Forward("испорчено");

        // The newest good line wins over the broken one after it.
        Assert.Equal("ralvovia://project/ZZZZZZZZZZ", Protocol.TakeForwarded());
        Assert.Null(Protocol.TakeForwarded());
    }

    [Fact]
    public void Stale_link_is_dropped()
    {
        Protocol.Forward("ralvovia://project/AbCdE12345");
        File.SetLastWriteTimeUtc(OpenFile, DateTime.UtcNow.AddMinutes(-2));

        Assert.Null(Protocol.TakeForwarded());
        Assert.False(File.Exists(OpenFile));
    }

    [Fact]
    public void Register_and_unregister_do_nothing_off_windows()
    {
        Protocol.Register();
        Protocol.Unregister();

        var log = Path.Combine(Sandbox.Data, "launcher.log");
        Assert.DoesNotContain("протокол", File.Exists(log) ? File.ReadAllText(log) : "");
    }
}
