/*
 * Runs a bundled screen-mirroring receiver as a child process and turns its stdout lines into a
 * state that is published as JSON to the UI. Requests come in as JSON strings through Handle,
 * which starts, stops or restarts the child, changes privacy and layout, or asks for firewall
 * permission. Child output, errors and exit are marshalled to the owner form's thread through
 * Dispatch, so all fields are touched on that one thread. Arrange finds the child's window, then
 * centres it or makes it fill the monitor. UpdateSleep keeps the PC awake while streaming or
 * desktop playback is on.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class AirPlayReceiver : IDisposable {
    private const int ControlPort = 7101;
    private readonly Form owner;
    private readonly Action<string> publish;
    private readonly string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "receiver");
    private readonly string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirView", "Receiver");
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 5 };
    private Process process;
    /// <summary>
    /// Request to start again once the running child exits, set by a restart request. While a child
    /// is running, Stopped stays false.
    /// </summary>
    private Request restart;
    private bool disposed;
    private bool video;
    private bool audio;
    private bool preventSleep;
    private bool sleepInhibited;
    private bool denied;
    /// <summary>
    /// Each firewall check takes a new value of this counter. A result that comes back after the
    /// counter has moved on is dropped.
    /// </summary>
    private int firewallCheck;
    private int width;
    private int height;
    /// <summary>
    /// Each Arrange run and each leaving of the streaming states bumps this value, so an older
    /// Arrange loop still waiting sees the mismatch and gives up.
    /// </summary>
    private int layoutGeneration;
    private int windowStyle;
    private string state = "idle";
    private string name = "";
    private string message = "";
    private string address = "";
    private string pin = "";
    private string device = "";
    private string firewall = "unknown";
    private string firewallMessage = "";
    private string failure = "";
    private bool privacy;
    private bool autoFull;
    private bool maximizedMirror;
    private bool placed;
    private string display;
    /// <summary>
    /// Handle of the child's mirror window, cached between Arrange runs. It is checked against the
    /// child's process id before each use.
    /// </summary>
    private IntPtr mirror;
    /// <summary>
    /// Window rectangle saved just before the mirror window is stretched to the whole monitor. It
    /// is restored with windowStyle when fullscreen is left.
    /// </summary>
    private NativeRect beforeFull;
    private bool desktopPlaying;

    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")] private static extern uint SetThreadExecutionState(uint flags);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "IsIconic")] private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")] private static extern bool ShowWindowAsync(IntPtr hwnd, int command);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern int SetWindowLong(IntPtr hwnd, int index, int style);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, int flags);

    public AirPlayReceiver(Form owner, Action<string> publish) { this.owner = owner; this.publish = publish; }
    /// <summary>
    /// The UI counts a pending firewall check as starting, even when the receiver itself is already
    /// up.
    /// </summary>
    internal bool Starting { get { return state == "starting" || firewall == "checking"; } }
    internal bool Stopped { get { return process == null && restart == null; } }

    private static bool PrivateIPv4(IPAddress ip) {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }
    internal static string HomeAddress() {
        try {
            // Keeps up Ethernet or Wi‑Fi adapters that support multicast and have a private IPv4
            // gateway, then takes their private IPv4 addresses. Adapters whose description looks
            // virtual, VPN or tunnel sort last, then Wi‑Fi after Ethernet, then slower links after
            // faster ones. Returns an empty string when nothing qualifies.
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.SupportsMulticast && (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)).Select(nic => new { nic, config = nic.GetIPProperties() }).Where(a => a.config.GatewayAddresses.Any(g => PrivateIPv4(g.Address))).SelectMany(a => a.config.UnicastAddresses, (a, ip) => new { a, ip }).Where(a => PrivateIPv4(a.ip.Address)).OrderBy(a => Regex.IsMatch(a.a.nic.Description, "virtual|vpn|tunnel|tap-windows", RegexOptions.IgnoreCase)).ThenBy(a => a.a.nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet).ThenByDescending(a => a.a.nic.Speed).Select(a => a.ip.Address.ToString()).FirstOrDefault() ?? "";
        } catch (NetworkInformationException) { return ""; }
    }
    /// <summary>
    /// Entry point for messages from the UI. The plain string "sync" only republishes state.
    /// Anything else must be a small JSON Request, and bad or oversized JSON is silently ignored
    /// because of the serializer limits.
    /// </summary>
    public void Handle(string payload) {
        if (disposed) return;
        if (payload == "sync") { Publish(); return; }
        Request request;
        try { request = json.Deserialize<Request>(payload); } catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
        if (request == null) return;
        switch (request.action) {
            case "stop": Stop(null, ""); break;
            case "restart": Stop(request, ""); break;
            case "start": Start(request); break;
            case "show": privacy = false; Publish(); Arrange(true); break;
            // Privacy mode only applies while video is shown. Arrange then hides the mirror window
            // instead of placing it.
            case "hide": if (video) { privacy = true; Publish(); Arrange(false); } break;
            // Clearing placed makes the next Arrange centre the window again on the newly chosen
            // monitor.
            case "layout": display = request.display; autoFull = request.autoFull; placed = false; Arrange(false); break;
            case "firewall": if (address.Length > 0 && firewall != "checking") CheckFirewall(true); break;
        }
    }
    internal void DesktopPlaying(bool value) { desktopPlaying = value; UpdateSleep(); }
    private void UpdateSleep() {
        const uint Continuous = 0x80000000u;
        const uint SystemRequired = 0x00000001u;
        const uint DisplayRequired = 0x00000002u;
        // Sleep is held off for desktop playback, or while streaming if the start request asked
        // for it. The API is only called when the wanted value changes. Passing Continuous alone
        // releases the hold.
        bool value = desktopPlaying || (preventSleep && state == "streaming");
        if (value != sleepInhibited) {
            SetThreadExecutionState(value ? (Continuous | SystemRequired | DisplayRequired) : Continuous);
            sleepInhibited = value;
        }
    }
    /// <summary>
    /// Every publish also rechecks sleep, since streaming state and preventSleep change only around
    /// publishes.
    /// </summary>
    private void Publish() { if (disposed) return; UpdateSleep(); publish(json.Serialize(new { type = "airplay", value = new { state, name, message, address, pin, device, video, audio, firewall, firewallMessage, width, height, privacy } })); }
    private void SetState(string next, string text) {
        state = next; message = text; if (state != "connecting") pin = "";
        // Leaving both streaming and connecting clears all per-session data. It also cancels any
        // pending Arrange and forgets the mirror window, so the next session rediscovers it.
        if (state != "streaming" && state != "connecting") { device = ""; video = audio = false; layoutGeneration++; width = height = 0; privacy = placed = maximizedMirror = false; mirror = IntPtr.Zero; }
        Publish();
    }

    private string Identity() {
        string path = Path.Combine(profile, "device.id");
        string value = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        // A stored id is reused only if it is "02" plus five colon-separated uppercase hex pairs.
        // Otherwise five random GUID bytes make a new id, for example 02:A1:B2:C3:D4:E5, which is
        // written back so the identity stays stable across launches.
        if (!Regex.IsMatch(value, "^02(:[0-9A-F]{2}){5}$")) { value = "02:" + BitConverter.ToString(Guid.NewGuid().ToByteArray(), 0, 5).Replace('-', ':'); File.WriteAllText(path, value, Encoding.ASCII); }
        return value;
    }
    private ProcessStartInfo LaunchInfo(Request request) {
        // The "always" policy uses a different auth flag. Every other policy uses PIN pairing with
        // the registered clients file.
        string auth = request.policy == "always" ? "-pw" : "-pin -reg clients.txt";
        string arguments = auth + " -key identity.pem -m " + Identity() + " -p 7100 -s 1920x1080 -fps 60 -nofreeze -vs d3d11videosink -as wasapisink" + (request.software ? " -avdec" : "");
        var info = new ProcessStartInfo(Path.Combine(root, AirView.ReceiverFile), arguments) { WorkingDirectory = profile, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        StringDictionary env = info.EnvironmentVariables;
        env["AIRVIEW_IPV4"] = address; env["AIRVIEW_NAME"] = name; env["AIRVIEW_PAIRED_ONLY"] = request.policy == "paired" ? "1" : "0";
        // PATH is narrowed to the receiver folder plus system folders, so the child loads its
        // bundled DLLs first.
        env["PATH"] = root + ";" + Environment.SystemDirectory + ";" + Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        env["GST_PLUGIN_SYSTEM_PATH_1_0"] = Path.Combine(root, "plugins"); env["GST_PLUGIN_PATH_1_0"] = Path.Combine(root, "plugins"); env["GST_REGISTRY_1_0"] = Path.Combine(profile, "registry.bin"); env["GST_REGISTRY_FORK"] = "no";
        env["GST_PLUGIN_SCANNER_1_0"] = Path.Combine(root, "gst-plugin-scanner.exe");
        return info;
    }
    private async void Start(Request request) {
        if (process != null || disposed) return;
        // Bumping firewallCheck here makes any check from an earlier session drop its result.
        name = (request.name ?? "").Trim(); address = HomeAddress(); firewallCheck++; firewall = "unknown"; firewallMessage = ""; failure = ""; denied = false; preventSleep = request.preventSleep; display = request.display; autoFull = request.autoFull;
        if (address.Length == 0) { SetState("error", "未找到家庭网络，请检查网线或 Wi-Fi 后重试。"); return; }
        // The name must be letters, digits, space, underscore or hyphen and at most 50 UTF-8
        // bytes. A six-character CJK name is 18 bytes and passes.
        if (!Regex.IsMatch(name, @"^[\p{L}\p{N} _-]+$") || Encoding.UTF8.GetByteCount(name) > 50) { SetState("error", "请修改设备名称，建议使用简短的中文或英文名称。"); return; }
        try {
            Directory.CreateDirectory(profile);
            // Paired-only mode needs an identity key and at least one client line that starts with
            // 43 base64 characters, then "=,". Otherwise no phone could ever connect.
            if (request.policy == "paired") { string clients = Path.Combine(profile, "clients.txt"); if (!File.Exists(clients) || !File.ReadLines(clients).Any(line => Regex.IsMatch(line, "^[A-Za-z0-9+/]{43}=,")) || !File.Exists(Path.Combine(profile, "identity.pem"))) { SetState("error", "本机还没有已配对设备，请先在「设置 → 投屏与隐私」选择「首次连接时验证」。"); return; } }
            if (!File.Exists(Path.Combine(root, AirView.ReceiverFile))) { SetState("error", "缺少 AirPlay 组件，请完整解压应用后重试。"); return; }
            IPGlobalProperties network = IPGlobalProperties.GetIPGlobalProperties();
            // Fails early if the TCP control or stream port, or any UDP port from 7100 to 7102, is
            // already taken.
            if (network.GetActiveTcpListeners().Any(ep => ep.Port == ControlPort || ep.Port == 7100) || network.GetActiveUdpListeners().Any(ep => ep.Port >= 7100 && ep.Port <= 7102)) { SetState("error", "接收端口已被占用，请先关闭其他 AirView 窗口或占用 7100–7102 的程序。"); return; }
            var child = new Process { StartInfo = LaunchInfo(request), EnableRaisingEvents = true };
            // process is set before any handler can fire, because Dispatch drops callbacks whose
            // child is no longer the current process.
            process = child;
            SetState("starting", "正在启动音视频接收与局域网发现…");
            child.OutputDataReceived += (s, e) => { if (e.Data != null) Dispatch(child, () => Event(e.Data)); };
            // Stderr is only scanned for known failure phrases. The saved text is shown when the
            // child exits.
            child.ErrorDataReceived += (s, e) => { if (e.Data == null) return; if (e.Data.Contains("gst_parse_launch error") || e.Data.Contains("no element") || e.Data.Contains("plugin is missing")) Dispatch(child, () => failure = "音视频组件加载失败，请完整解压应用，确认没有遗漏 DLL 或插件。"); else if (e.Data.Contains("bind failed") || e.Data.Contains("could not bind")) Dispatch(child, () => failure = "接收端口忙，请关闭其他投屏软件后重试。"); };
            child.Exited += (s, e) => Dispatch(child, () => Exited(child));
            child.Start();
            child.BeginErrorReadLine();
            child.BeginOutputReadLine();
            CheckFirewall(false);
            // If no READY or later event arrives within 15 s, the child is stopped with a timeout
            // message.
            await Task.Delay(15000);
            if (process == child && state == "starting") Stop(null, "接收启动超时，请检查网络或重试。");
        } catch (Exception) { Release(); SetState("error", "接收程序未能启动，请检查安装目录及本机数据目录的访问权限。"); }
    }
    /// <summary>
    /// Moves a child callback onto the owner's UI thread. It runs only if the receiver is not
    /// disposed and the child is still current, so late events from an old process are ignored. If
    /// the form can no longer accept invokes, the callback is dropped.
    /// </summary>
    private void Dispatch(Process child, Action callback) { if (disposed) return; try { owner.BeginInvoke(new Action(() => { if (!disposed && process == child) callback(); })); } catch (InvalidOperationException) { } }
    private void Event(string line) {
        // Only lines shaped "AIRVIEW <KIND> <rest>" count, for example "AIRVIEW PIN 1234". They
        // are split into at most three parts so the rest may contain spaces. While stopping, all
        // events are ignored.
        if (state == "stopping" || !line.StartsWith("AIRVIEW ", StringComparison.Ordinal)) return;
        string[] parts = line.Split(new[] { ' ' }, 3);
        switch (parts[1]) {
            case "READY": SetState("ready", ""); break;
            case "PIN":
                // A valid four-digit PIN brings the owner window forward so the user can read it.
                if (parts.Length == 3 && Regex.IsMatch(parts[2], "^[0-9]{4}$")) { denied = false; pin = parts[2]; SetState("connecting", ""); if (owner.WindowState == FormWindowState.Minimized) owner.WindowState = FormWindowState.Normal; owner.Activate(); }
                break;
            case "CLIENT":
                // The device name arrives as base64 of at most 350 characters. Control characters
                // are removed after decoding, and a bad base64 string leaves the state unchanged.
                if (parts.Length == 3 && parts[2].Length <= 350) { try { device = Regex.Replace(Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])), @"\p{C}", ""); } catch (FormatException) { break; } if (state != "streaming") SetState("connecting", "正在协商音视频格式…"); }
                break;
            case "AUTH":
                pin = ""; denied = false; if (state != "streaming") SetState("connecting", "验证通过，正在等待媒体数据…");
                break;
            case "AUDIO": case "VIDEO": if (parts[1] == "VIDEO") video = true; else audio = true; SetState("streaming", video ? "在镜像窗口按 Alt + Enter 可切换全屏。" : ""); if (parts[1] == "VIDEO") Arrange(false); break;
            case "SIZE":
                if (parts.Length < 3) break;
                var fields = parts[2].Split(new[] { ' ' }); int newWidth, newHeight;
                // Expects "SIZE <w> <h>" with both values positive and at most 16384. Unchanged
                // sizes do nothing, and new sizes re-arrange only when video is active.
                if (fields.Length != 2 || !int.TryParse(fields[0], out newWidth) || !int.TryParse(fields[1], out newHeight) || newWidth < 1 || newHeight < 1 || newWidth > 16384 || newHeight > 16384) break;
                if (width == newWidth && height == newHeight) return;
                width = newWidth; height = newHeight; if (video) { Publish(); Arrange(false); }
                break;
            // DENIED returns to ready with an explanation. IDLE, as when the refused sender leaves,
            // keeps it: only a new PIN, AUTH or start clears the denied flag.
            case "DENIED": case "IDLE": if (parts[1] == "DENIED") denied = true; SetState("ready", denied ? "新设备未获允许。如需配对，请修改连接验证设置后重新开启。" : ""); break;
        }
    }
    private async void Arrange(bool activate) {
        Process arranged = process;
        if (arranged == null || !video) return;
        // Taking a new generation cancels any earlier Arrange still waiting in its retry loop.
        int generation = ++layoutGeneration;
        try {
            for (int attempt = 0; attempt < 24 && !disposed && arranged == process && video && generation == layoutGeneration; attempt++) {
                // If the cached handle is gone or belongs to another process, the child's main
                // window is fetched again and placement state is reset.
                if (mirror == IntPtr.Zero || GetWindowThreadProcessId(mirror, out int windowProcess) == 0 || windowProcess != arranged.Id) { arranged.Refresh(); mirror = arranged.MainWindowHandle; placed = maximizedMirror = false; }
                if (mirror != IntPtr.Zero && GetWindowThreadProcessId(mirror, out windowProcess) != 0 && windowProcess == arranged.Id && GetWindowRect(mirror, out NativeRect rect)) {
                    if (privacy) { ShowWindowAsync(mirror, 0); return; }
                    Screen screen = DesktopOptions.Monitor(owner, display);
                    Rectangle area = screen.WorkingArea;
                    // Centres the window in the monitor's working area, clamped between 240x200
                    // and the area size. With a 1920x1040 area and a 1000x600 window, it lands at
                    // left+460, top+220. A fullscreen window is first returned to its saved style
                    // and rectangle when auto-fullscreen is off or the picture is not landscape.
                    if (!placed || (maximizedMirror && (!autoFull || width <= height))) { if (maximizedMirror) { SetWindowLong(mirror, -16, windowStyle); rect = beforeFull; maximizedMirror = false; } int targetWidth = Math.Min(area.Width, Math.Max(240, rect.Right - rect.Left)), targetHeight = Math.Min(area.Height, Math.Max(200, rect.Bottom - rect.Top)); SetWindowPos(mirror, IntPtr.Zero, area.Left + (area.Width - targetWidth) / 2, area.Top + (area.Height - targetHeight) / 2, targetWidth, targetHeight, 0x0004 | 0x0010 | 0x0020); placed = true; }
                    // Landscape video with auto-fullscreen saves the window rectangle and style,
                    // clears some style bits and covers the full monitor bounds.
                    if (autoFull && width > height && !maximizedMirror && GetWindowRect(mirror, out beforeFull)) { windowStyle = GetWindowLong(mirror, -16); SetWindowLong(mirror, -16, windowStyle & ~0x00CF0000); Rectangle bounds = screen.Bounds; SetWindowPos(mirror, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0004 | 0x0010 | 0x0020); maximizedMirror = true; }
                    if (activate) { ShowWindowAsync(mirror, IsIconic(mirror) ? 9 : 5); SetForegroundWindow(mirror); }
                    return;
                }
                await Task.Delay(150);
            }
            // Gives up after 24 tries 150 ms apart (about 3.6 s) and reports that no mirror window
            // was found.
            if (!disposed && generation == layoutGeneration && process == arranged && video) { privacy = false; SetState("streaming", "已收到图像数据，尚未找到镜像窗口。请停止接收，关闭 GPU 硬件解码后再试。"); }
        } catch (InvalidOperationException) { }
    }

    private async void CheckFirewall(bool configure) {
        string lan = address; int check = ++firewallCheck; firewall = "checking"; firewallMessage = ""; Publish();
        // Without configure, the firewall is only inspected. With configure, the app itself is run
        // elevated with --allow-lan, and its exit code is the status. One native error code from
        // the elevation prompt maps to status 3; other failures map to 1.
        int status = await Task.Run(() => { try { if (!configure) return LanFirewall.Inspect(lan, "airplay"); var info = new ProcessStartInfo(Application.ExecutablePath, "--allow-lan " + lan) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden }; using (var child = Process.Start(info)) { child.WaitForExit(); return child.ExitCode; } } catch (System.ComponentModel.Win32Exception ex) { return ex.NativeErrorCode == 1223 ? 3 : 1; } catch (Exception) { return 1; } });
        // The result is dropped if a newer check started or the home address changed while
        // waiting.
        if (disposed || check != firewallCheck || address != lan) return;
        firewall = status == 0 ? "allowed" : "needed";
        switch (status) {
            case 0: firewallMessage = configure ? "已允许来自当前家庭网段的接收请求，请重新打开 iPhone 的屏幕镜像列表。" : ""; break;
            case 2: firewallMessage = "网络地址已变化，请重新开启接收。"; break;
            case 3: firewallMessage = "未获得管理员许可，网络权限未更改。"; break;
            case 4: firewallMessage = configure ? "存在其他阻止规则，请检查 Windows 防火墙中的「AirView 悦投」入站规则。" : "Windows 防火墙正在阻止手机连接。"; break;
            default: firewallMessage = configure ? "未能配置接收权限，请检查 Windows 防火墙或系统管理策略。" : "尚未确认接收权限。若手机找不到电脑，可仅为当前家庭网段放行投屏端口。"; break;
        }
        Publish();
    }
    private void Exited(Process child) {
        // Runs on the UI thread through Dispatch. An exit the user did not ask for without a known
        // stderr failure gets a message, with one specific exit code treated as missing runtime
        // libraries.
        Request next = restart; restart = null; bool requested = state == "stopping";
        if (!requested && failure == "") failure = child.ExitCode == -1073741515 ? "缺少必要的运行库。请将压缩包完整解压后再运行。" : "接收进程意外退出，请检查网络和音频输出后重试。";
        process = null; child.Dispose();
        // A pending restart starts a fresh child. Otherwise the final state is idle or error,
        // depending on failure.
        if (next != null) Start(next); else SetState(failure == "" ? "idle" : "error", failure);
    }
    /// <summary>
    /// Asks the child to quit by writing "quit" to its stdin. It does nothing if the pipe is
    /// already closed.
    /// </summary>
    private static void Quit(Process child) { try { var bytes = Encoding.ASCII.GetBytes("quit\n"); child.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); child.StandardInput.BaseStream.Flush(); } catch (IOException) { } catch (InvalidOperationException) { } }
    private async void Stop(Request next, string error) {
        restart = next; failure = error; Process child = process;
        // With no child running, a restart starts at once and a stop just goes idle.
        if (child == null) { restart = null; if (next != null) Start(next); else SetState("idle", ""); return; }
        if (state == "stopping") return;
        SetState("stopping", "");
        Quit(child);
        await Task.Delay(2500);
        // After 2.5 s of grace, a child that has not exited is killed. Its Exited handler then
        // finishes the stop.
        if (process == child && !child.HasExited) { try { child.Kill(); } catch (InvalidOperationException) { } }
    }
    /// <summary>
    /// Synchronous teardown used on start failure and dispose. The child gets 1.5 s to quit before
    /// it is killed.
    /// </summary>
    private void Release() { Process child = process; if (child == null) return; process = null; try { try { Quit(child); if (!child.WaitForExit(1500)) child.Kill(); } catch (InvalidOperationException) { } } finally { child.Dispose(); } }
    /// <summary>
    /// Releases any sleep hold directly, because Publish and UpdateSleep do nothing once disposed.
    /// </summary>
    public void Dispose() { disposed = true; if (sleepInhibited) SetThreadExecutionState(0x80000000u); Release(); }

    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Shape of the JSON requests from the UI. Property names must match the incoming keys exactly.
    /// </summary>
    private sealed class Request { public string action { get; set; } public string name { get; set; } public string policy { get; set; } public bool software { get; set; } public bool preventSleep { get; set; } public bool autoFull { get; set; } public string display { get; set; } }
}
