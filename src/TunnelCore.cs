/*
 * Runs a tunnel program from its own folder and watches its output for a public address. Each line
 * whose regex match has a successful addr group replaces the captured address and raises
 * StateChanged. Address prefers that capture over the fallback given at Start, and it reads null
 * once the process has stopped.
 */
using System.Text.RegularExpressions;

namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>
/// 内网穿透程序：启动、停止，按正则从输出里抓公网地址。
/// </summary>
internal sealed class TunnelCore : ProcessCore
{
    private Regex? _regex;
    private string? _captured;
    private string? _fallback;

    /// <summary>抓到的地址优先，其次是算出来/手填的地址；没在运行就没有地址。</summary>
    public string? Address => IsRunning ? _captured ?? _fallback : null;

    public void Start(string exe, string args, string regex, string? fallback)
    {
        // A blank pattern turns capture off; a pattern with no addr group never yields a capture.
        _regex = string.IsNullOrWhiteSpace(regex) ? null : new Regex(regex);
        _captured = null;
        _fallback = fallback;
        Run(exe, args, Path.GetDirectoryName(exe) ?? "");
    }

    protected override void OnLine(string line)
    {
        base.OnLine(line);
        if (_regex?.Match(line).Groups["addr"] is { Success: true } addr)
        {
            _captured = addr.Value;
            Changed();
        }
    }

    /// <summary>结束穿透程序的整个进程树。</summary>
    public void Stop() => Running("穿透没有在运行。").Kill(true);
}
