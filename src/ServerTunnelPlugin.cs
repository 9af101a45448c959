/*
 * This is the launcher's entry point. It loads settings, owns one ServerCore and one TunnelCore,
 * feeds their output into a capped, locked log, and turns their state changes into PageShown.
 * Starting the server runs the checks, version lookup, PrepareAsync, FindJava and Start in that
 * order, and logs every failure. Starting the tunnel picks a preset, writes frpc.toml for frp,
 * fills the argument placeholders and hands TunnelCore a fallback address.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using XO_Launcher.PluginApi;

namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>
/// 插件入口：开专用服务器 + 内网穿透，页面上的按钮都调到这里。
/// </summary>
public sealed class ServerTunnelPlugin : IPlugin
{
    private const int MaxLogLines = 1000;
    private readonly List<string> _log = [];
    private IPluginHost _host = null!;

    internal PluginSettings Settings { get; private set; } = new();
    internal ServerCore Server { get; } = new();
    internal TunnelCore Tunnel { get; } = new();

    public string DataDirectory => _host.DataDirectory;

    /// <summary>页面显示时，以及日志、服务器或穿透状态变化时触发，页面据此刷新。</summary>
    public event Action? PageShown;

    public void Initialize(IPluginHost host)
    {
        _host = host;
        Settings = PluginSettings.Load(host.DataDirectory);
        // Server lines are logged as they are and tunnel lines get a prefix; both events can fire
        // on process reader threads, which is why the log is locked.
        Server.Output += AppendLog;
        Tunnel.Output += line => AppendLog("[穿透] " + line);
        Server.StateChanged += OnPageShown;
        Tunnel.StateChanged += OnPageShown;
    }

    public object CreatePage() => new ServerTunnelPage(this).Build();

    public void OnPageShown() => PageShown?.Invoke();

    public void InvokeOnUiThread(Action action) => _host.RunOnUiThread(action);

    // ---------------- 日志 ----------------

    private void AppendLog(string line)
    {
        lock (_log)
        {
            _log.Add(line);
            if (_log.Count > MaxLogLines)
            {
                _log.RemoveRange(0, _log.Count - MaxLogLines);
            }
        }
        OnPageShown();
    }

    public string LogSnapshot()
    {
        lock (_log)
        {
            return string.Join("\n", _log);
        }
    }

    public void ClearLog()
    {
        lock (_log)
        {
            _log.Clear();
        }
        OnPageShown();
    }

    public void ReportError(string message) => AppendLog("[错误] " + message);

    /// <summary>把配置校验的每条问题都报出来，全部通过返回 true。</summary>
    private bool ReportInvalid()
    {
        List<string> errors = Settings.Validate().ToList();
        errors.ForEach(ReportError);
        return errors.Count == 0;
    }

    // ---------------- 版本 ----------------

    /// <summary>启动器装好的游戏版本，按 Id 排序；读不了的版本跳过，永不抛异常。</summary>
    internal IReadOnlyList<ServerVersionInfo> ScanVersionsSafe()
    {
        List<ServerVersionInfo> versions = [];
        try
        {
            foreach (string dir in Directory.GetDirectories(Path.Combine(_host.GameDirectory, "versions")))
            {
                try
                {
                    // A missing or unreadable file gives null here, and indexing into null throws,
                    // so that version is skipped by the catch below.
                    JsonNode json = ReadVersionJson(Path.GetFileName(dir))!;
                    string id = (string)json["id"]!;
                    string? parent = (string?)json["inheritsFrom"];
                    // The Java major version comes from the version itself, else from the parent
                    // it inherits from, else 8; for example, fabric-1.21.1 without javaVersion,
                    // inheriting from 1.21.1 with 21, gets 21.
                    int java = (int?)json["javaVersion"]?["majorVersion"]
                        ?? (parent is null ? null : (int?)ReadVersionJson(parent)?["javaVersion"]?["majorVersion"])
                        ?? 8;
                    // The third value is the parent id for an inheriting profile (fabric-1.21.1
                    // gives 1.21.1), otherwise the id itself.
                    versions.Add(new ServerVersionInfo(id, id, parent ?? id, java));
                }
                catch (Exception)
                {
                    // 这个版本的 JSON 坏了，跳过
                }
            }
        }
        catch (Exception)
        {
            // 没有 versions 目录
        }
        // Ordinal order puts 1.12 before 1.21.1, and ids starting with letters come after ids
        // starting with digits.
        versions.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        return versions;
    }

    private JsonNode? ReadVersionJson(string id)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(_host.GameDirectory, "versions", id, id + ".json")));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------- 服务器 ----------------

    private string ServerFolder => Path.Combine(DataDirectory, "servers", Settings.VersionId);

    /// <summary>自己报错：页面把返回的任务丢掉了。</summary>
    public async Task StartServerAsync()
    {
        try
        {
            // All checks run before PrepareAsync, so a refused start never creates the server
            // folder or downloads anything.
            if (Server.IsRunning)
            {
                throw new InvalidOperationException("服务器已经在运行了。");
            }
            if (!Settings.EulaAccepted)
            {
                throw new InvalidOperationException("请先阅读 Minecraft EULA，并在页面上打开“我已阅读并同意 Minecraft EULA”。");
            }
            if (!ReportInvalid())
            {
                // The validation messages are already in the log, so nothing more is reported.
                return;
            }
            // Case is ignored, and the version must be among the scanned installed ones, not just
            // named in the settings.
            ServerVersionInfo version = ScanVersionsSafe().FirstOrDefault(v => string.Equals(v.Id, Settings.VersionId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("请先选择一个已安装的游戏版本。");
            string dir = ServerFolder;
            string jar = await Server.PrepareAsync(_host.Http, Settings, version, _host.GameDirectory, dir);
            string java = _host.FindJava(version.JavaMajor)
                ?? throw new InvalidOperationException($"找不到 Java {version.JavaMajor}，请先安装。");
            Server.Start(java, dir, jar, Settings.MemoryMB, version.Id, Settings.Port);
        }
        catch (Exception ex)
        {
            ReportError(ex.Message);
        }
    }

    /// <summary>
    /// The server gets 30 seconds after stop before it is killed; the task is discarded, so this
    /// returns at once.
    /// </summary>
    public void StopServer() => _ = Server.Stop(30_000);

    public void SendCommand(string text) => Server.Send(text);

    public void OpenServerFolder()
    {
        if (string.IsNullOrWhiteSpace(Settings.VersionId))
        {
            throw new InvalidOperationException("请先选择一个游戏版本。");
        }
        _host.OpenFolder(Directory.CreateDirectory(ServerFolder).FullName);
    }

    // ---------------- 穿透 ----------------

    public void StartTunnel()
    {
        PluginSettings s = Settings;
        // Find falls back to the none preset for an unknown key, so such a key also throws here;
        // every key other than frp counts as a generic program.
        bool frp = TunnelPreset.Find(s.TunnelPreset).Key switch
        {
            "none" => throw new InvalidOperationException("当前是直连模式，没有要启动的穿透程序。"),
            var key => key == "frp",
        };
        if (Tunnel.IsRunning)
        {
            throw new InvalidOperationException("穿透已经在运行了。");
        }
        if (!ReportInvalid())
        {
            return;
        }
        if (frp)
        {
            Directory.CreateDirectory(DataDirectory);
            // The file goes in the data directory, which the frp preset's argument template points
            // at through {dataDir}.
            File.WriteAllText(Path.Combine(DataDirectory, "frpc.toml"), $"""
                serverAddr = {Toml(s.FrpsAddress)}
                serverPort = {s.FrpsPort}
                auth.token = {Toml(s.FrpsToken)}

                [[proxies]]
                name = "minecraft"
                type = "tcp"
                localIP = "127.0.0.1"
                localPort = {s.Port}
                remotePort = {s.RemotePort}

                """);
        }
        // The placeholders are filled by plain text replacement, for example {port} becomes 25565,
        // and the token is inserted without quotes.
        string args = s.TunnelArgs
            .Replace("{dataDir}", DataDirectory)
            .Replace("{pluginDir}", Path.GetDirectoryName(typeof(ServerTunnelPlugin).Assembly.Location))
            .Replace("{port}", s.Port.ToString())
            .Replace("{remotePort}", s.RemotePort.ToString())
            .Replace("{token}", s.FrpsToken);
        // With frp and a public host, the address is host:remotePort, for example
        // mc.example.com:30001; otherwise a non-empty manual address is used, else none, so only a
        // captured address can appear.
        string? fallback = frp && s.PublicHost.Length > 0 ? $"{s.PublicHost}:{s.RemotePort}"
            : s.ManualAddress.Length > 0 ? s.ManualAddress : null;
        Tunnel.Start(s.TunnelExe, args, s.TunnelRegex, fallback);
    }

    /// <summary>TOML 基本字符串的转义和 JSON 字符串兼容。</summary>
    private static string Toml(string value) => JsonSerializer.Serialize(value);

    public void StopTunnel() => Tunnel.Stop();

    public void CopyAddress()
        => _host.CopyText(Tunnel.Address is { Length: > 0 } address ? address : throw new InvalidOperationException("还没有公网地址。"));

    /// <summary>启动器要关了：停穿透，停服务器（等几秒再强制结束）。</summary>
    public void Shutdown()
    {
        if (Tunnel.IsRunning)
        {
            Tunnel.Stop();
        }
        if (Server.IsRunning)
        {
            // Blocks until the server exits on its own or is killed after 5 seconds.
            Server.Stop(5_000).Wait();
        }
    }
}
