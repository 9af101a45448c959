/*
 * Holds the plugin's saved settings, read from and written to config.json in a caller-supplied
 * data directory as indented JSON. Load falls back to a fresh default instance when the file is
 * missing, unreadable or deserializes to null, and Save swallows any write failure, so neither
 * call throws. Validate lazily yields readable messages for a bad port, low memory and missing
 * tunnel fields; an empty sequence means no problem was found. KindEnum maps the free-form Kind
 * string onto ServerKind.
 */
using System.Text.Json;

namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>
/// 插件自己的配置（存在插件数据目录下的 config.json）。
/// </summary>
internal sealed class PluginSettings
{
    /// <summary>
    /// Shared by Load and Save so both sides agree; case-insensitive matching still binds
    /// hand-edited keys such as "port" or "memorymb".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>已接受 EULA。</summary>
    public bool EulaAccepted { get; set; }

    /// <summary>选中的游戏版本号，空=还没选。</summary>
    public string VersionId { get; set; } = "";

    /// <summary>服务端核心（vanilla / paper / fabric）。</summary>
    public string Kind { get; set; } = "vanilla";

    /// <summary>内网穿透方式（none=不穿透直连；frp=自建 frp；其他为穿透预设）。</summary>
    public string TunnelPreset { get; set; } = "none";

    /// <summary>穿透程序的完整路径。</summary>
    public string TunnelExe { get; set; } = "";

    /// <summary>额外的启动参数（如 -token XXX）。</summary>
    public string TunnelArgs { get; set; } = "";

    /// <summary>从穿透程序的输出里抓公网地址的正则，留空用默认的。</summary>
    public string TunnelRegex { get; set; } = "";

    /// <summary>拿不到公网地址时的手动兜底地址，如 tunnel.example:50930。</summary>
    public string ManualAddress { get; set; } = "";

    // ---------------- 自建 frp 参数 ----------------
    public string FrpsAddress { get; set; } = "";
    public int FrpsPort { get; set; } = 7000;
    public string FrpsToken { get; set; } = "";
    public int RemotePort { get; set; } = 25565;
    public string PublicHost { get; set; } = "";

    public int MemoryMB { get; set; } = 2048;
    public int Port { get; set; } = 25565;
    public bool OnlineMode { get; set; } = true;

    /// <summary>解析成枚举，认不出的值一律当 Vanilla。</summary>
    public ServerKind KindEnum
        => Kind.ToLowerInvariant() switch
        {
            "paper" => ServerKind.Paper,
            "fabric" => ServerKind.Fabric,
            _ => ServerKind.Vanilla,
        };

    public static PluginSettings Load(string dataDir)
    {
        try
        {
            var file = Path.Combine(dataDir, "config.json");
            // A missing file is not an error; control drops to the default instance at the end.
            if (File.Exists(file))
            {
                var json = File.ReadAllText(file);
                // A file holding the JSON literal null deserializes to null, so the ?? keeps the
                // result non-null.
                return JsonSerializer.Deserialize<PluginSettings>(json, JsonOptions) ?? new PluginSettings();
            }
        }
        catch (Exception)
        {
            // 配置文件损坏 / 内容不是合法 JSON，一律回落到默认值，不让它拦住启动流程
        }
        return new PluginSettings();
    }

    public void Save(string dataDir)
    {
        try
        {
            // Creates the folder if absent, so the first Save succeeds before the directory
            // exists.
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "config.json"), JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception)
        {
            // 保存失败（盘满 / 只读）就算了，不该再抛一个异常出去搅局
        }
    }

    /// <summary>
    /// An iterator, so nothing is checked until the result is enumerated; the checks are
    /// independent and several messages can come back together.
    /// </summary>
    public IEnumerable<string> Validate()
    {
        // For example, 80 fails because it is below 1024, while the default 25565 passes.
        if (Port is < 1024 or > 65535)
        {
            yield return "服务器端口要在 1024~65535 之间。";
        }
        if (MemoryMB < 1024)
        {
            yield return "内存建议至少 1024 MB。";
        }
        // Any preset other than exactly "none" counts as tunneling, and the match is
        // case-sensitive, so "frp" with an empty exe and an empty frps address yields both of the
        // last two messages.
        if (TunnelPreset is not "none" && string.IsNullOrWhiteSpace(TunnelExe))
        {
            yield return "启用了内网穿透，但没有填穿透程序路径。";
        }
        if (TunnelPreset == "frp" && string.IsNullOrWhiteSpace(FrpsAddress))
        {
            yield return "自建 frp 需要填 frps 地址。";
        }
    }
}
