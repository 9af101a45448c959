/*
 * Immutable server version record; Label shows Id "1.21-paper" with MinecraftVersion "1.21" as
 * "1.21-paper（Minecraft 1.21）", otherwise just Id.
 */
namespace XO_Launcher.Plugin.ServerTunnel;

internal sealed record ServerVersionInfo(string Id, string DisplayName, string MinecraftVersion, int JavaMajor)
{
    /// <summary>显示用文本：MinecraftVersion 与 Id 不同时在括号里注明 Minecraft 版本。</summary>
    public string Label
        => !string.IsNullOrWhiteSpace(MinecraftVersion) && MinecraftVersion != Id
            ? $"{Id}（Minecraft {MinecraftVersion}）"
            : Id;
}
