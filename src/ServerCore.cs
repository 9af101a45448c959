/*
 * Prepares and runs a Minecraft dedicated server. PrepareAsync fills the server folder with a jar
 * (its URL chosen per kind by JarUrlAsync), eula.txt and server.properties, and returns the jar
 * path for Start to launch with java. OnLine turns IsReady on at the first Done line. Send writes
 * console commands, and Stop sends stop before killing the process tree.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>服务端核心。</summary>
internal enum ServerKind
{
    Vanilla,
    Paper,
    Fabric,
}

/// <summary>
/// 专用服务器：准备 jar / eula.txt / server.properties，启动 java 进程，发命令，停止。
/// </summary>
internal sealed partial class ServerCore : ProcessCore
{
    private bool _ready;

    /// <summary>出现 Done 行后就绪；没在运行就不算。</summary>
    public bool IsReady => IsRunning && _ready;
    public string RunningVersionId { get; private set; } = "";
    public int RunningPort { get; private set; }

    // 如 Done (3.2s)! For help, type "help"
    [GeneratedRegex(@"Done \([^)]*\)! For help")]
    private static partial Regex DoneLine();

    /// <summary>
    /// 在服务器目录里备好 jar（缺了才下载）、eula.txt 和 server.properties，返回 jar 的路径。
    /// </summary>
    public async Task<string> PrepareAsync(HttpClient http, PluginSettings settings, ServerVersionInfo version, string gameDir, string dir)
    {
        Directory.CreateDirectory(dir);
        // The file name follows the kind, for example Paper gives paper.jar, so a jar already in
        // the folder is reused and switching kind fetches a separate file.
        string jar = Path.Combine(dir, settings.KindEnum.ToString().ToLowerInvariant() + ".jar");
        if (!File.Exists(jar))
        {
            Emit($"正在下载 {settings.KindEnum} {version.MinecraftVersion} 服务端…");
            try
            {
                byte[] bytes = await http.GetByteArrayAsync(await JarUrlAsync(http, settings.KindEnum, version.MinecraftVersion, gameDir));
                await File.WriteAllBytesAsync(jar, bytes);
            }
            catch (Exception ex)
            {
                // A failed or partial download must not leave a file, or the next start would find
                // it and skip the download; errors thrown by JarUrlAsync also land here and get
                // the same message prefix.
                File.Delete(jar);
                throw new InvalidOperationException("下载服务端失败：" + ex.Message, ex);
            }
        }

        File.WriteAllText(Path.Combine(dir, "eula.txt"), "eula=true\n");
        string props = Path.Combine(dir, "server.properties");
        // Every other line of an existing file is kept, and the two keys written below replace any
        // earlier ones rather than being duplicated; for example, port 25570 with online mode off
        // appends server-port=25570 and online-mode=false.
        List<string> lines = File.Exists(props)
            ? File.ReadAllLines(props).Where(l => !l.StartsWith("server-port=") && !l.StartsWith("online-mode=")).ToList()
            : [];
        lines.Add($"server-port={settings.Port}");
        lines.Add($"online-mode={settings.OnlineMode.ToString().ToLowerInvariant()}");
        File.WriteAllLines(props, lines);
        return jar;
    }

    private static async Task<string> JarUrlAsync(HttpClient http, ServerKind kind, string mc, string gameDir)
    {
        async Task<JsonNode> Get(string url) => JsonNode.Parse(await http.GetStringAsync(url))!;
        switch (kind)
        {
            case ServerKind.Paper:
                return (string)(await Get($"https://fill.papermc.io/v3/projects/paper/versions/{mc}/builds/latest"))["downloads"]!["server:default"]!["url"]!;
            case ServerKind.Fabric:
                // The first loader entry for this Minecraft version and the first installer entry
                // are combined into the server jar URL.
                string loader = (string)(await Get($"https://meta.fabricmc.net/v2/versions/loader/{mc}"))[0]!["loader"]!["version"]!;
                string installer = (string)(await Get("https://meta.fabricmc.net/v2/versions/installer"))[0]!["version"]!;
                return $"https://meta.fabricmc.net/v2/versions/loader/{mc}/{loader}/{installer}/server/jar";
            default:
                // Vanilla makes no network lookup: the URL comes from the version JSON the
                // launcher installed, and a missing entry throws.
                JsonNode? json = JsonNode.Parse(File.ReadAllText(Path.Combine(gameDir, "versions", mc, mc + ".json")));
                return (string?)json?["downloads"]?["server"]?["url"] ?? throw new InvalidOperationException($"{mc} 的版本文件里没有服务端下载地址。");
        }
    }

    public void Start(string java, string dir, string jar, int memoryMB, string versionId, int port)
    {
        _ready = false;
        RunningVersionId = versionId;
        RunningPort = port;
        // For example, 2048 MB gives -Xmx2048M with the quoted jar path; the server folder is the
        // working directory, where eula.txt and server.properties were written.
        Run(java, $"-Xmx{memoryMB}M -jar \"{jar}\" nogui", dir);
    }

    protected override void OnLine(string line)
    {
        // The line is logged before the ready state changes, so listeners see the Done line first;
        // only the first match after Start counts.
        base.OnLine(line);
        if (!_ready && DoneLine().IsMatch(line))
        {
            _ready = true;
            Changed();
        }
    }

    /// <summary>把一行命令写进服务端控制台。</summary>
    public void Send(string command)
    {
        Running("服务器没有在运行。").StandardInput.WriteLine(command);
        Emit("> " + command);
    }

    /// <summary>发 stop；graceMs 后还活着就结束整个进程树。返回的任务不必等。</summary>
    public Task Stop(int graceMs)
    {
        var process = Running("服务器没有在运行。");
        Send("stop");
        return Task.Run(() =>
        {
            if (!process.WaitForExit(graceMs))
            {
                process.Kill(true);
            }
        });
    }
}
