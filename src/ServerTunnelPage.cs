/*
 * Builds a control page for running a dedicated game server and an external tunnel program, and
 * for reading the server console. Build assembles three cards. Each input is bound to the shared
 * PluginSettings object through getter and setter lambdas, and every user edit writes the whole
 * settings object to the plugin's data directory. A _suppress flag guards every change handler so
 * that setup code cannot write settings back. While the page is loaded, it listens to the plugin's
 * PageShown event and redraws the status texts and the log copy through the plugin's UI-thread
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using XO_Launcher.PluginApi;

namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>
/// Holds no state of its own beyond UI references. Server and tunnel status are read from the
/// plugin on each refresh, so a rebuilt page shows the same state.
/// </summary>
internal sealed class ServerTunnelPage
{
    /// <summary>
    /// Taken from the plugin in the constructor. Every handler mutates this same instance and then
    /// saves it.
    /// </summary>
    private readonly PluginSettings _settings;
    private readonly ServerTunnelPlugin _plugin;
    /// <summary>
    /// Index-aligned with the items of _versionBox, so a selected index maps straight to a version
    /// id.
    /// </summary>
    private IReadOnlyList<ServerVersionInfo> _versions = new List<ServerVersionInfo>();

    /// <summary>
    /// Assigned only while Build runs. Calling Refresh or RebuildTunnelFields before Build would
    /// dereference null.
    /// </summary>
    private TextBlock _serverState = null!;
    private TextBlock _tunnelState = null!;
    private TextBlock _addressText = null!;
    private TextBlock _hintText = null!;
    private TextBox _logBox = null!;
    private ComboBox _versionBox = null!;
    private ComboBox _kindBox = null!;
    private ComboBox _presetBox = null!;
    private StackPanel _frpPanel = null!;
    private StackPanel _tunnelFields = null!;
    /// <summary>
    /// Set to true around code that fills controls programmatically, so the change handlers return
    /// without saving.
    /// </summary>
    private bool _suppress;

    public ServerTunnelPage(ServerTunnelPlugin plugin)
    {
        _plugin = plugin;
        _settings = plugin.Settings;
    }

    /// <summary>
    /// The cards must be built before Refresh, because Refresh writes to _serverState, _tunnelState
    /// and _addressText, which the card builders create.
    /// </summary>
    public FrameworkElement Build()
    {
        StackPanel root = new() { Spacing = 12 };
        root.Children.Add(BuildServerCard());
        root.Children.Add(BuildTunnelCard());
        root.Children.Add(BuildConsoleCard());

        ScrollViewer scroller = new()
        {
            Content = root,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 0, 24)
        };

        _suppress = true;
        Refresh();
        _suppress = false;
        _logBox.Text = _plugin.LogSnapshot();

        // Removing before adding keeps exactly one subscription when the page is loaded again
        // without being unloaded in between.
        scroller.Loaded += (_, _) =>
        {
            _plugin.PageShown -= RefreshAll;
            _plugin.PageShown += RefreshAll;
        };
        // Detaching on unload stops PageShown from updating controls of a page that is no longer
        // shown.
        scroller.Unloaded += (_, _) => _plugin.PageShown -= RefreshAll;

        return scroller;
    }

    /// <summary>
    /// Runs inside InvokeOnUiThread because it touches controls. After replacing the log text, it
    /// puts the caret after the last character.
    /// </summary>
    private void RefreshAll()
    {
        _plugin.InvokeOnUiThread(() =>
        {
            Refresh();
            _logBox.Text = _plugin.LogSnapshot();
            _logBox.SelectionStart = _logBox.Text.Length;
        });
    }

    /// <summary>
    /// Wraps content under a styled title. Styles are looked up by key through Res.
    /// </summary>
    private Border Card(string title, UIElement content)
    {
        StackPanel inner = new() { Spacing = 8 };
        TextBlock header = new() { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold };
        Res.Apply(header, "CardTitleStyle");
        Res.PaintText(header);
        inner.Children.Add(header);
        inner.Children.Add(content);

        Border border = new() { Padding = new Thickness(16), Child = inner };
        Res.Apply(border, "PageCardStyle");
        return border;
    }

    // ---------- 服务器卡片 ----------

    private Border BuildServerCard()
    {
        StackPanel panel = new() { Spacing = 8 };

        _serverState = new TextBlock { FontSize = 13, Opacity = 0.75 };
        Res.PaintText(_serverState);
        panel.Children.Add(_serverState);

        // Scanned once per Build. Versions added later only appear after the page is rebuilt.
        _versions = _plugin.ScanVersionsSafe();
        _versionBox = new ComboBox { Header = "游戏版本", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (ServerVersionInfo version in _versions)
        {
            _versionBox.Items.Add(version.Label);
        }
        // Matches the saved id case-insensitively. For example, a saved "1.20.1" matches a scanned
        // id "1.20.1" regardless of letter case.
        int selected = -1;
        for (int i = 0; i < _versions.Count; i++)
        {
            if (string.Equals(_versions[i].Id, _settings.VersionId, StringComparison.OrdinalIgnoreCase))
            {
                selected = i;
                break;
            }
        }
        // When the saved id matches no scanned version, the first entry is shown, or none when the
        // list is empty. That fallback is not written to settings until the user picks a version,
        // because the handler is attached after this line.
        _versionBox.SelectedIndex = selected >= 0 || _versions.Count == 0 ? selected : 0;
        // The bounds check skips the deselected state (index -1), so clearing the selection never
        // overwrites the saved version.
        _versionBox.SelectionChanged += (_, _) =>
        {
            if (_suppress)
            {
                return;
            }
            if (_versionBox.SelectedIndex >= 0 && _versionBox.SelectedIndex < _versions.Count)
            {
                _settings.VersionId = _versions[_versionBox.SelectedIndex].Id;
                Save();
            }
        };
        Res.PaintText(_versionBox);
        panel.Children.Add(_versionBox);

        _kindBox = new ComboBox { Header = "服务端类型" };
        _kindBox.Items.Add("官方 server.jar");
        _kindBox.Items.Add("Paper（推荐：性能更好，兼容 Bukkit/Spigot 插件）");
        _kindBox.Items.Add("Fabric（装模组）");
        // Any saved kind other than "paper" or "fabric", including an empty string, shows the
        // first entry. That value is not saved until the user changes the selection.
        _kindBox.SelectedIndex = _settings.Kind switch
        {
            "paper" => 1,
            "fabric" => 2,
            _ => 0
        };
        _kindBox.SelectionChanged += (_, _) =>
        {
            if (_suppress)
            {
                return;
            }
            // The inverse of the mapping above. Index -1 falls to "vanilla".
            _settings.Kind = _kindBox.SelectedIndex switch
            {
                1 => "paper",
                2 => "fabric",
                _ => "vanilla"
            };
            Save();
        };
        Res.PaintText(_kindBox);
        panel.Children.Add(_kindBox);

        StackPanel memoryRow = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Both values are committed when the field loses focus, and only if they parse as
        // integers. No range is enforced here.
        memoryRow.Children.Add(Number("内存 (MB)", () => _settings.MemoryMB, v => _settings.MemoryMB = v));
        memoryRow.Children.Add(Number("端口", () => _settings.Port, v => _settings.Port = v));
        panel.Children.Add(memoryRow);

        panel.Children.Add(Toggle("验证玩家账号（online-mode=true）", () => _settings.OnlineMode, v => _settings.OnlineMode = v));
        panel.Children.Add(Toggle("我已阅读并同意 Minecraft EULA", () => _settings.EulaAccepted, v => _settings.EulaAccepted = v));

        // The returned task is discarded. Only exceptions thrown before the method's first await
        // reach MakeButton's catch.
        panel.Children.Add(Row(
            MakeButton("启动服务器", "PrimaryActionButtonStyle", () => { _ = _plugin.StartServerAsync(); }),
            MakeButton("停止服务器", "NeutralActionButtonStyle", () => _plugin.StopServer()),
            MakeButton("打开服务器目录", "NeutralActionButtonStyle", () => _plugin.OpenServerFolder())));
        return Card("专用服务器", panel);
    }

    // ---------- 穿透卡片 ----------

    private Border BuildTunnelCard()
    {
        StackPanel panel = new() { Spacing = 8 };

        _tunnelState = new TextBlock { FontSize = 13, Opacity = 0.75 };
        Res.PaintText(_tunnelState);
        _addressText = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        Res.PaintText(_addressText);
        panel.Children.Add(_tunnelState);
        panel.Children.Add(_addressText);

        TunnelPreset[] presets = TunnelPreset.All;
        _presetBox = new ComboBox { Header = "穿透方式" };
        foreach (TunnelPreset preset in presets)
        {
            _presetBox.Items.Add(preset.Name);
        }
        // FindIndex returns -1 for an unknown key, and Math.Max turns that into the first preset.
        _presetBox.SelectedIndex = Math.Max(0, Array.FindIndex(presets, p => string.Equals(p.Key, _settings.TunnelPreset, StringComparison.OrdinalIgnoreCase)));
        _presetBox.SelectionChanged += (_, _) =>
        {
            if (_suppress)
            {
                return;
            }
            // Choosing a preset overwrites the program path, arguments and regex with that
            // preset's templates, replacing any values typed earlier. The settings are assigned
            // before RebuildTunnelFields, because the recreated boxes read their text from
            // settings when they are constructed.
            TunnelPreset chosen = presets[Math.Max(0, _presetBox.SelectedIndex)];
            _settings.TunnelPreset = chosen.Key;
            _settings.TunnelExe = chosen.ExeHint;
            _settings.TunnelArgs = chosen.ArgsTemplate;
            _settings.TunnelRegex = chosen.RegexTemplate;
            RebuildTunnelFields();
            Save();
        };
        Res.PaintText(_presetBox);
        panel.Children.Add(_presetBox);

        _frpPanel = new StackPanel { Spacing = 8 };
        panel.Children.Add(_frpPanel);

        _tunnelFields = new StackPanel { Spacing = 8 };
        panel.Children.Add(_tunnelFields);

        _hintText = new TextBlock { FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
        Res.Apply(_hintText, "MetaTextStyle");
        Res.PaintText(_hintText);
        panel.Children.Add(_hintText);

        panel.Children.Add(Row(
            MakeButton("启动穿透", "PrimaryActionButtonStyle", () => _plugin.StartTunnel()),
            MakeButton("停止穿透", "NeutralActionButtonStyle", () => _plugin.StopTunnel()),
            MakeButton("复制公网地址", "NeutralActionButtonStyle", () => _plugin.CopyAddress())));

        // Runs only after _hintText, _frpPanel and _tunnelFields exist, since the rebuild writes
        // to all three.
        RebuildTunnelFields();
        return Card("内网穿透", panel);
    }

    /// <summary>
    /// Rebuilding creates fresh text boxes, which read their text from settings at construction.
    /// The boxes therefore always start from the stored values, not from stale control state.
    /// </summary>
    private void RebuildTunnelFields()
    {
        TunnelPreset preset = TunnelPreset.Find(_settings.TunnelPreset);
        _hintText.Text = preset.Hint;

        _frpPanel.Children.Clear();
        // The extra frps fields are shown only for the preset whose key is "frp", compared
        // case-insensitively. For every other preset the panel is emptied and collapsed.
        bool isFrp = string.Equals(preset.Key, "frp", StringComparison.OrdinalIgnoreCase);
        _frpPanel.Visibility = isFrp ? Visibility.Visible : Visibility.Collapsed;
        if (isFrp)
        {
            _frpPanel.Children.Add(Text("frps 地址", () => _settings.FrpsAddress, v => _settings.FrpsAddress = v, "如 frp.example.com"));
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(Number("frps 端口", () => _settings.FrpsPort, v => _settings.FrpsPort = v));
            row.Children.Add(Number("对外端口", () => _settings.RemotePort, v => _settings.RemotePort = v));
            _frpPanel.Children.Add(row);
            _frpPanel.Children.Add(Text("frps 令牌", () => _settings.FrpsToken, v => _settings.FrpsToken = v, "对应 frps.toml 的 auth.token"));
            _frpPanel.Children.Add(Text("对外域名/IP", () => _settings.PublicHost, v => _settings.PublicHost = v, "填了就能直接算出公网地址"));
        }

        if (_tunnelFields != null)
        {
            _tunnelFields.Children.Clear();
            _tunnelFields.Children.Add(Text("穿透程序路径", () => _settings.TunnelExe, v => _settings.TunnelExe = v, "如 C:\\frp\\frpc.exe"));
            _tunnelFields.Children.Add(Text("启动参数", () => _settings.TunnelArgs, v => _settings.TunnelArgs = v, "可用 {dataDir} {pluginDir} {port} {remotePort} {token}"));
            _tunnelFields.Children.Add(Text("地址正则（命名组 addr）", () => _settings.TunnelRegex, v => _settings.TunnelRegex = v, "如 (?<addr>[\\w.-]+:[0-9]{2,5})，留空表示不抓地址"));
            _tunnelFields.Children.Add(Text("公网地址（抓不到就手填）", () => _settings.ManualAddress, v => _settings.ManualAddress = v, "如 mc.example.com:25565"));
        }
    }

    // ---------- 控制台卡片 ----------

    private Border BuildConsoleCard()
    {
        StackPanel panel = new() { Spacing = 8 };

        // Read-only and without wrapping, so long console lines keep their layout. Its text is
        // replaced wholesale from LogSnapshot on each refresh.
        _logBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 240,
            FontFamily = new FontFamily("Consolas, Cascadia Mono")
        };
        Res.PaintText(_logBox);
        panel.Children.Add(_logBox);

        TextBox command = new()
        {
            PlaceholderText = "向服务端控制台发命令：list / whitelist add 名字 / say 公告",
            Width = 420
        };
        Res.PaintInput(command);
        panel.Children.Add(Row(
            MakeButton("发送命令", "NeutralActionButtonStyle", () =>
            {
                // Whitespace-only input is ignored. The box is cleared before sending, so the text
                // is gone even if SendCommand throws.
                string text = command.Text.Trim();
                if (text.Length == 0)
                {
                    return;
                }
                command.Text = "";
                _plugin.SendCommand(text);
            }),
            MakeButton("清空日志", "NeutralActionButtonStyle", () =>
            {
                // The plugin's log is cleared first. The box is then emptied directly, without
                // waiting for the next refresh.
                _plugin.ClearLog();
                _logBox.Text = "";
            })));

        return Card("控制台", panel);
    }

    // ---------- 控件工厂 ----------

    private static StackPanel Row(params UIElement[] children)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// Commits on LostFocus, storing the trimmed text. An empty box stores an empty string, and no
    /// other validation happens here.
    /// </summary>
    private FrameworkElement Text(string label, Func<string> get, Action<string> set, string placeholder)
    {
        TextBox box = new() { Header = label, Text = get(), HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = placeholder };
        Res.PaintInput(box);
        box.LostFocus += (_, _) =>
        {
            if (_suppress)
            {
                return;
            }
            set(box.Text.Trim());
            Save();
        };
        return box;
    }

    /// <summary>
    /// On lost focus, " 2048 " trims to 2048 and is saved. Text like "2k" fails to parse and the
    /// box is reset to the currently stored value, so settings never hold unparsed text.
    /// </summary>
    private FrameworkElement Number(string label, Func<int> get, Action<int> set)
    {
        TextBox box = new() { Header = label, Width = 150, Text = get().ToString(CultureInfo.InvariantCulture) };
        Res.PaintInput(box);
        box.LostFocus += (_, _) =>
        {
            if (_suppress)
            {
                return;
            }
            if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                set(value);
                Save();
            }
            else
            {
                box.Text = get().ToString(CultureInfo.InvariantCulture);
            }
        };
        return box;
    }

    /// <summary>
    /// Unlike the text fields, it saves immediately on each toggle rather than on lost focus.
    /// </summary>
    private FrameworkElement Toggle(string label, Func<bool> get, Action<bool> set)
    {
        ToggleSwitch toggle = new() { Header = label, IsOn = get() };
        Res.PaintText(toggle);
        toggle.Toggled += (_, _) =>
        {
            if (_suppress)
            {
                return;
            }
            set(toggle.IsOn);
            Save();
        };
        return toggle;
    }

    /// <summary>
    /// Every button action runs inside a try block. A synchronous exception is reported through the
    /// plugin with its message instead of escaping the click handler.
    /// </summary>
    private Button MakeButton(string text, string styleKey, Action onClick)
    {
        Button button = new() { Content = text };
        Res.Apply(button, styleKey);
        button.Click += (_, _) =>
        {
            try
            {
                onClick();
            }
            catch (Exception ex)
            {
                _plugin.ReportError(ex.Message);
            }
        };
        return button;
    }

    /// <summary>
    /// Writes the whole settings object each time, so one edit also persists any other in-memory
    /// changes.
    /// </summary>
    private void Save()
    {
        _settings.Save(_plugin.DataDirectory);
    }

    /// <summary>
    /// The status lines are derived only from the plugin's cores. Not running wins over ready, and
    /// a known tunnel address wins over the waiting message.
    /// </summary>
    private void Refresh()
    {
        ServerCore server = _plugin.Server;
        TunnelCore tunnel = _plugin.Tunnel;

        _serverState.Text = server.IsRunning
            ? (server.IsReady ? $"运行中 · {server.RunningVersionId} · 端口 {server.RunningPort}" : "启动中，正在加载世界…")
            : "未运行";

        // With a null Address, Address?.Length > 0 is false, so null and empty both count as
        // having no address yet.
        _tunnelState.Text = tunnel.IsRunning
            ? (tunnel.Address?.Length > 0 ? $"已连通 · 本地 {server.RunningPort} → 公网 {tunnel.Address}" : "已启动，等待输出里的地址…")
            : "未启用";

        _addressText.Text = tunnel.Address?.Length > 0
            ? "发给朋友的地址：" + tunnel.Address
            : (server.IsRunning ? $"仅本机可连：127.0.0.1:{server.RunningPort}（要外部访问请启动穿透）" : "服务器没跑起来时，穿透也没有意义。");
    }
}
