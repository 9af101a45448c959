// 替身：代替启动器（WinUI 页面在没有 WinUI 的机器上显示不了）。它承担宿主的那部分工作，
// 并用键入的命令调用页面按钮调用的同一批插件方法。
using System.Net;
using XO_Launcher.Plugin.ServerTunnel;
using XO_Launcher.PluginApi;

namespace XO_Launcher.StandInLauncher;

/// <summary>替身宿主：数据目录、游戏目录由参数给；下载全部从 stubs/mirror 里读。</summary>
public sealed class StandInHost(string dataDirectory, string gameDirectory) : IPluginHost
{
    /// <summary>仓库里的 stubs 目录，从程序所在目录往上找。</summary>
    public static string Stubs { get; } = FindStubs(AppContext.BaseDirectory);

    public string DataDirectory { get; } = Path.GetFullPath(dataDirectory);
    public string GameDirectory { get; } = Path.GetFullPath(gameDirectory);
    public HttpClient Http { get; } = new(new MirrorHandler());

    /// <summary>最后一次 CopyText / OpenFolder 打印的内容。</summary>
    public string? Last { get; private set; }

    private static string FindStubs(string dir)
        => Directory.Exists(Path.Combine(dir, "stubs", "mirror")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))!);

    public string? FindJava(int majorVersion)
        => Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home ? Path.Combine(home, "bin", "java") : "java";

    public void RunOnUiThread(Action action) => action();

    public void CopyText(string text) => Say("已复制：" + text);

    public void OpenFolder(string path) => Say("打开目录：" + path);

    private void Say(string text) => Console.WriteLine(Last = text);

    /// <summary>https://HOST/PATH 读 stubs/mirror/HOST/PATH（是目录就读其中的 index.json），没有就 404。</summary>
    private sealed class MirrorHandler : HttpMessageHandler
    {
        /// <summary>
        /// Unlike HttpClientHandler, which sends the request over the network, this answers every
        /// method from a file under stubs/mirror chosen by host and path. It ignores headers and
        /// the cancellation token, and it returns an empty 404 when no file exists, which
        /// GetByteArrayAsync turns into an exception.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string path = Path.Join(Stubs, "mirror", request.RequestUri!.Host, request.RequestUri.AbsolutePath);
            if (Directory.Exists(path))
            {
                path = Path.Combine(path, "index.json");
            }
            return Task.FromResult(File.Exists(path)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(path)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}

internal static class Program
{
    private static void Main(string[] args)
    {
        Console.WriteLine("替身启动器：在没有 WinUI 的机器上代替启动器加载插件，用命令代替页面上的按钮。");
        Console.WriteLine("命令：versions start stop send <命令> folder tunnel untunnel copy clear log status quit");
        StandInHost host = new(args.Length > 0 ? args[0] : Path.Combine(StandInHost.Stubs, "Launcher", "data"),
            args.Length > 1 ? args[1] : Path.Combine(StandInHost.Stubs, "game"));
        ServerTunnelPlugin plugin = new();
        plugin.Initialize(host);
        Console.WriteLine($"数据目录：{host.DataDirectory}\n游戏目录：{host.GameDirectory}");
        while (Console.ReadLine() is { } line)
        {
            string[] parts = line.Trim().Split(' ', 2);
            try
            {
                switch (parts[0])
                {
                    case "versions":
                        plugin.ScanVersionsSafe().ToList().ForEach(v => Console.WriteLine(v.Label));
                        break;
                    case "start":
                        plugin.StartServerAsync().Wait();
                        break;
                    case "stop":
                        plugin.StopServer();
                        break;
                    case "send":
                        plugin.SendCommand(parts.Length > 1 ? parts[1] : "");
                        break;
                    case "folder":
                        plugin.OpenServerFolder();
                        break;
                    case "tunnel":
                        plugin.StartTunnel();
                        break;
                    case "untunnel":
                        plugin.StopTunnel();
                        break;
                    case "copy":
                        plugin.CopyAddress();
                        break;
                    case "clear":
                        plugin.ClearLog();
                        break;
                    case "log":
                        Console.WriteLine(plugin.LogSnapshot());
                        break;
                    case "status":
                        ServerCore server = plugin.Server;
                        Console.WriteLine($"服务器：{(server.IsRunning ? (server.IsReady ? "运行中" : "启动中") : "未运行")} · {server.RunningVersionId} · 端口 {server.RunningPort}");
                        Console.WriteLine($"穿透：{(plugin.Tunnel.IsRunning ? "运行中" : "未启用")} · 地址 {plugin.Tunnel.Address}");
                        break;
                    case "quit":
                        plugin.Shutdown();
                        return;
                    case "":
                        break;
                    default:
                        Console.WriteLine("未知命令：" + parts[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                // 和页面的 MakeButton 一样，按钮抛的异常进日志
                plugin.ReportError(ex.Message);
            }
        }
        plugin.Shutdown();
    }
}
