// 替身：启动器插件 API 的最小替身（真正的接口由启动器在运行时提供），只含本插件调用到的成员。
namespace XO_Launcher.PluginApi;

/// <summary>插件入口：启动器创建它、调用 Initialize，再按需要创建页面。</summary>
public interface IPlugin
{
    void Initialize(IPluginHost host);
    object CreatePage();
    void OnPageShown();
    void Shutdown();
}

/// <summary>启动器交给插件的能力。</summary>
public interface IPluginHost
{
    /// <summary>插件自己的数据目录（放 config.json）。</summary>
    string DataDirectory { get; }

    /// <summary>启动器的游戏目录（含 versions/）。</summary>
    string GameDirectory { get; }

    /// <summary>启动器共用的 HttpClient，所有下载都走它。</summary>
    HttpClient Http { get; }

    /// <summary>找指定大版本的 java 可执行文件，找不到返回 null。</summary>
    string? FindJava(int majorVersion);

    void RunOnUiThread(Action action);
    void CopyText(string text);
    void OpenFolder(string path);
}
