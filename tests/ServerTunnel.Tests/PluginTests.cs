/*
 * Shared base for the plugin tests. Each test gets a fresh temporary data directory, loads the
 * plugin through StandInHost, and edits its settings in memory the way the page would. Tests then
 * poll with WaitFor, and Dispose shuts everything down. SettingsTests covers loading,
 * case-insensitive keys and validation; VersionAndFolderTests covers scanning a hand-built
 * versions folder and the server folder.
 */
using System.Net;
using System.Net.Sockets;
using XO_Launcher.StandInLauncher;
using Xunit;

namespace XO_Launcher.Plugin.ServerTunnel.Tests;

/// <summary>插件经替身启动器的宿主加载，设置像页面那样改；每个测试一个临时数据目录。</summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty directory.
    /// </summary>
    protected readonly string Data = Directory.CreateTempSubdirectory().FullName;
    protected StandInHost Host = null!;
    internal ServerTunnelPlugin Plugin = null!;

    internal void Load(Action<PluginSettings> edit, string? gameDir = null)
    {
        Host = new StandInHost(Data, gameDir ?? Path.Combine(StandInHost.Stubs, "game"));
        Plugin = new ServerTunnelPlugin();
        Plugin.Initialize(Host);
        // The settings are changed after Initialize on the same object the plugin reads, without
        // saving, so they take effect on the next plugin call.
        edit(Plugin.Settings);
    }

    protected static void WaitFor(Func<bool> condition)
    {
        // Process output and state changes arrive on other threads, so tests poll, and the wait
        // fails the test after 30 seconds.
        DateTime until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "超时");
            Thread.Sleep(50);
        }
    }

    protected static int FreePort()
    {
        // Port 0 makes the system choose an unused port, which is read back and released for the
        // server to bind.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Plugin is still null in tests that never call Load; Shutdown runs first so no child
        // process keeps using files in the directory being deleted.
        Plugin?.Shutdown();
        Directory.Delete(Data, true);
    }
}

public class SettingsTests : PluginTest
{
    [Theory]
    [InlineData(null)]
    [InlineData("{ broken")]
    [InlineData("null")]
    public void UnusableConfigLoadsDefaults(string? json)
    {
        if (json != null)
        {
            File.WriteAllText(Path.Combine(Data, "config.json"), json);
        }
        PluginSettings s = PluginSettings.Load(Data);
        Assert.Equal(("vanilla", "none", 2048, 25565, false), (s.Kind, s.TunnelPreset, s.MemoryMB, s.Port, s.EulaAccepted));
    }

    [Fact]
    public void KeysInAnyCaseBindAndSaveRoundTrips()
    {
        File.WriteAllText(Path.Combine(Data, "config.json"), """{ "versionid": "1.21.1", "PORT": 30000 }""");
        PluginSettings s = PluginSettings.Load(Data);
        Assert.Equal(("1.21.1", 30000), (s.VersionId, s.Port));
        s.Kind = "paper";
        s.Save(Data);
        PluginSettings loaded = PluginSettings.Load(Data);
        Assert.Equal(("1.21.1", "paper"), (loaded.VersionId, loaded.Kind));
    }

    [Fact]
    public void ValidateReportsEachRule()
    {
        Assert.Empty(new PluginSettings().Validate());
        PluginSettings s = new() { Port = 80, MemoryMB = 512, TunnelPreset = "frp" };
        // Port 80, 512 MB and frp without its settings add up to four problems; the next case
        // checks the exact messages and their order.
        Assert.Equal(4, s.Validate().Count());
        s = new() { Port = 65536, TunnelPreset = "custom" };
        Assert.Equal(["服务器端口要在 1024~65535 之间。", "启用了内网穿透，但没有填穿透程序路径。"], s.Validate());
    }
}

public class VersionAndFolderTests : PluginTest
{
    [Fact]
    public void ScanReadsInheritedVersionsAndSkipsBrokenOnes()
    {
        string game = Path.Combine(Data, "game");
        void Version(string id, string json)
        {
            Directory.CreateDirectory(Path.Combine(game, "versions", id));
            File.WriteAllText(Path.Combine(game, "versions", id, id + ".json"), json);
        }
        Version("1.21.1", """{ "id": "1.21.1", "javaVersion": { "majorVersion": 21 } }""");
        Version("fabric-1.21.1", """{ "id": "fabric-1.21.1", "inheritsFrom": "1.21.1" }""");
        Version("1.12", """{ "id": "1.12" }""");
        Version("broken", "{ nope");
        Load(_ => { }, game);

        IReadOnlyList<ServerVersionInfo> versions = Plugin.ScanVersionsSafe();
        // The broken version is skipped and the rest come back in ordinal order; the Fabric
        // profile takes Java 21 from its parent, and 1.12, with no javaVersion anywhere, falls
        // back to 8.
        Assert.Equal(["1.12", "1.21.1", "fabric-1.21.1"], versions.Select(v => v.Id));
        Assert.Equal(new ServerVersionInfo("fabric-1.21.1", "fabric-1.21.1", "1.21.1", 21), versions[2]);
        Assert.Equal("fabric-1.21.1（Minecraft 1.21.1）", versions[2].Label);
        Assert.Equal(8, versions[0].JavaMajor);
    }

    [Fact]
    public void ScanWithoutVersionsFolderIsEmpty()
    {
        Load(_ => { }, Path.Combine(Data, "nothing"));
        Assert.Empty(Plugin.ScanVersionsSafe());
    }

    [Fact]
    public void OpenServerFolderCreatesItAndCopyNeedsAnAddress()
    {
        Load(s => s.VersionId = "1.21.1");
        Plugin.OpenServerFolder();
        string dir = Path.Combine(Data, "servers", "1.21.1");
        Assert.True(Directory.Exists(dir));
        Assert.Equal("打开目录：" + dir, Host.Last);
        Assert.Equal("还没有公网地址。", Assert.Throws<InvalidOperationException>(Plugin.CopyAddress).Message);
    }
}
