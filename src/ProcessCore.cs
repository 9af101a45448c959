/*
 * Runs one child process at a time with all three standard streams redirected as UTF-8 without a
 * byte-order mark. Every stdout and stderr line becomes an Output event. StateChanged fires when
 * the process starts, when it exits, and whenever a subclass calls Changed. Subclasses override
 * OnLine to react to lines, and they use Running to reach the live process for input or killing.
 */
using System.Diagnostics;
using System.Text;

namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>
/// 重定向了输入输出、不开窗口的子进程：每行输出发 Output，启动和退出发 StateChanged。
/// ServerCore 和 TunnelCore 共用。
/// </summary>
internal abstract class ProcessCore
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private Process? _process;

    public bool IsRunning { get; private set; }

    public event Action<string>? Output;
    public event Action? StateChanged;

    protected void Run(string exe, string args, string workingDir)
    {
        ProcessStartInfo info = new(exe, args)
        {
            WorkingDirectory = workingDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };
        Process p = new() { StartInfo = info, EnableRaisingEvents = true };
        // The reader callbacks run on thread-pool threads, and a null Data marks the end of a
        // stream, so it is dropped rather than emitted; stdout and stderr lines are merged, with
        // no ordering between the two streams.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) OnLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) OnLine(e.Data); };
        p.Exited += (_, _) =>
        {
            // 等异步读完剩下的输出，退出码那行排在最后
            p.WaitForExit();
            IsRunning = false;
            Emit($"进程已退出，退出码 {p.ExitCode}。");
            Changed();
        };
        // 先置位再启动：进程秒退时 Exited 也不会被这里覆盖
        IsRunning = true;
        try
        {
            p.Start();
        }
        catch (Exception)
        {
            // Start failed, for example because the exe was not found, so the flag set above is
            // undone before the exception goes back to the caller.
            IsRunning = false;
            throw;
        }
        _process = p;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        Changed();
    }

    protected virtual void OnLine(string line) => Emit(line);

    protected void Emit(string line) => Output?.Invoke(line);

    protected void Changed() => StateChanged?.Invoke();

    /// <summary>正在运行的进程；没在运行时报错。</summary>
    protected Process Running(string notRunning)
        => IsRunning && _process is { } p ? p : throw new InvalidOperationException(notRunning);
}
