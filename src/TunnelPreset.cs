/*
 * Holds a fixed list of tunnel presets whose templates fill the program path, the arguments and
 * the address regex. Find looks a preset up by key ignoring case, so FRP finds frp, and falls back
 * to none for unknown keys.
 */
namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>
/// 穿透预设：切换时用它的模板填穿透程序路径、启动参数和地址正则。
/// </summary>
internal sealed record TunnelPreset(string Key, string Name, string ExeHint, string ArgsTemplate, string RegexTemplate, string Hint)
{
    public static readonly TunnelPreset[] All =
    [
        new("none", "不穿透（局域网 / 直连）", "", "", "", "不启动穿透程序：同一局域网或能直连本机的朋友直接连服务器端口。"),
        new("frp", "自建 frp", @"C:\frp\frpc.exe", "-c \"{dataDir}/frpc.toml\"", "", "连你自己的 frps：插件在数据目录写好 frpc.toml，填了对外域名/IP 就能直接算出公网地址。"),
        new("custom", "其他穿透程序", "", "", @"(?<addr>[\w.-]+:[0-9]{2,5})", "启动任意穿透程序，按地址正则从它的输出里抓公网地址，抓不到就手填。"),
    ];

    /// <summary>按键找预设（不分大小写），找不到用第一个。</summary>
    public static TunnelPreset Find(string key)
        => Array.Find(All, p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
