/*
 * Starts real server processes through the plugin. Vanilla is started, sent a command and stopped;
 * Paper and Fabric must download their jars. Refused starts (no EULA, an uninstalled version, no
 * download URL) must leave nothing running and report to the log. Each test uses a free port with
 * online mode off.
 */
using Xunit;

namespace XO_Launcher.Plugin.ServerTunnel.Tests;

public class ServerTests : PluginTest
{
    private string ServerDir => Path.Combine(Data, "servers", "1.21.1");

    private void LoadServer(string kind = "vanilla", string version = "1.21.1", bool eula = true, string? gameDir = null)
    {
        int port = FreePort();
        Load(s => (s.EulaAccepted, s.VersionId, s.Kind, s.Port, s.OnlineMode) = (eula, version, kind, port, false), gameDir);
    }

    [Fact]
    public async Task VanillaStartsAnswersAndStops()
    {
        LoadServer();
        await Plugin.StartServerAsync();
        WaitFor(() => Plugin.Server.IsReady);
        Assert.Equal(("1.21.1", Plugin.Settings.Port), (Plugin.Server.RunningVersionId, Plugin.Server.RunningPort));
        Plugin.SendCommand("list");
        WaitFor(() => Plugin.LogSnapshot().Contains("players online"));
        Plugin.StopServer();
        WaitFor(() => !Plugin.Server.IsRunning);
        Assert.False(Plugin.Server.IsReady);
        // Exit code 0 shows the server ended from the stop command.
        Assert.Contains("退出码 0", Plugin.LogSnapshot());
        Assert.Equal("eula=true\n", File.ReadAllText(Path.Combine(ServerDir, "eula.txt")));
        // The folder starts empty, so server.properties holds only the two lines PrepareAsync
        // appends.
        Assert.Equal([$"server-port={Plugin.Settings.Port}", "online-mode=false"], File.ReadAllLines(Path.Combine(ServerDir, "server.properties")));
        Assert.Throws<InvalidOperationException>(() => Plugin.SendCommand("list"));
    }

    [Theory]
    [InlineData("paper")]
    [InlineData("fabric")]
    public async Task PaperAndFabricDownloadTheirJar(string kind)
    {
        LoadServer(kind);
        await Plugin.StartServerAsync();
        WaitFor(() => Plugin.Server.IsReady);
        Assert.True(File.Exists(Path.Combine(ServerDir, kind + ".jar")));
    }

    [Fact]
    public async Task EulaNotAcceptedStartsNothing()
    {
        LoadServer(eula: false);
        await Plugin.StartServerAsync();
        Assert.False(Plugin.Server.IsRunning);
        Assert.Contains("EULA", Plugin.LogSnapshot());
        // The EULA check comes before PrepareAsync, so not even the server folder is created.
        Assert.False(Directory.Exists(ServerDir));
    }

    [Fact]
    public async Task VersionNotInstalledStartsNothing()
    {
        LoadServer(version: "1.8.9");
        await Plugin.StartServerAsync();
        Assert.False(Plugin.Server.IsRunning);
        Assert.Contains("请先选择一个已安装的游戏版本", Plugin.LogSnapshot());
    }

    [Fact]
    public async Task FailedDownloadLeavesNoJar()
    {
        string game = Path.Combine(Data, "game");
        Directory.CreateDirectory(Path.Combine(game, "versions", "1.21.1"));
        // A version JSON with no downloads entry makes the vanilla URL lookup throw inside
        // PrepareAsync; this test checks that the error gets PrepareAsync's message prefix and
        // that no jar is left behind.
        File.WriteAllText(Path.Combine(game, "versions", "1.21.1", "1.21.1.json"), """{ "id": "1.21.1" }""");
        LoadServer(gameDir: game);
        await Plugin.StartServerAsync();
        Assert.False(Plugin.Server.IsRunning);
        Assert.Contains("下载服务端失败：1.21.1 的版本文件里没有服务端下载地址。", Plugin.LogSnapshot());
        Assert.False(File.Exists(Path.Combine(ServerDir, "vanilla.jar")));
    }
}
