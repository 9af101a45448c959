/*
 * Runs tunnel programs through the plugin: a shell command whose output is captured with the
 * custom preset's regex, the program at stubs/frpc with a written frpc.toml and a computed
 * address, a manual address when nothing is captured, and the none preset, which must refuse to
 * start.
 */
using XO_Launcher.StandInLauncher;
using Xunit;

namespace XO_Launcher.Plugin.ServerTunnel.Tests;

public class TunnelTests : PluginTest
{
    [Fact]
    public void CustomProgramAddressIsCapturedUntilStopped()
    {
        // {remotePort} becomes 30123 before the shell runs, so the echoed line yields
        // play.example.net:30123, which wins over the manual address.
        Load(s => (s.TunnelPreset, s.TunnelExe, s.TunnelArgs, s.TunnelRegex, s.RemotePort, s.ManualAddress) =
            ("custom", "/bin/sh", "-c \"echo tunnel at play.example.net:{remotePort}; sleep 30\"", TunnelPreset.Find("custom").RegexTemplate, 30123, "manual.example:1"));
        Plugin.StartTunnel();
        WaitFor(() => Plugin.Tunnel.Address == "play.example.net:30123");
        Plugin.StopTunnel();
        WaitFor(() => !Plugin.Tunnel.IsRunning);
        Assert.Null(Plugin.Tunnel.Address);
    }

    [Fact]
    public void FrpWritesConfigAndComputesAddress()
    {
        TunnelPreset frp = TunnelPreset.Find("FRP");
        Load(s => (s.TunnelPreset, s.TunnelExe, s.TunnelArgs, s.FrpsAddress, s.FrpsToken, s.PublicHost, s.Port, s.RemotePort) =
            (frp.Key, Path.Combine(StandInHost.Stubs, "frpc"), frp.ArgsTemplate, "frp.example.com", "secret", "mc.example.com", 25570, 30001));
        Plugin.StartTunnel();
        // No wait is needed: the frp address is built from PublicHost and RemotePort at Start, not
        // read from output.
        Assert.Equal("mc.example.com:30001", Plugin.Tunnel.Address);
        WaitFor(() => Plugin.LogSnapshot().Contains("[穿透] [I] [control.go] [minecraft] start proxy success"));
        Assert.Contains("try to connect to server frp.example.com:7000", Plugin.LogSnapshot());
        string toml = File.ReadAllText(Path.Combine(Data, "frpc.toml"));
        Assert.Contains("auth.token = \"secret\"", toml);
        Assert.Contains("localPort = 25570\nremotePort = 30001", toml.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void ManualAddressWhenNothingIsCaptured()
    {
        Load(s => (s.TunnelPreset, s.TunnelExe, s.TunnelArgs, s.ManualAddress) = ("custom", "/bin/sh", "-c \"sleep 30\"", "manual.example:25565"));
        Plugin.StartTunnel();
        // sleep 30 prints nothing, so the manual address is the fallback right away.
        Assert.Equal("manual.example:25565", Plugin.Tunnel.Address);
    }

    [Fact]
    public void PresetNoneStartsNothing()
    {
        Load(_ => { });
        Assert.Throws<InvalidOperationException>(Plugin.StartTunnel);
        Assert.False(Plugin.Tunnel.IsRunning);
    }
}
