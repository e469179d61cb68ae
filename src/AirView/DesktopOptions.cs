/*
 * Keeps the desktop options in options.json of the data folder: close to tray, the mini window's
 * opacity and the windowed rectangle. The constructor applies them to the owner. Closing saves the
 * rectangle and, with close to tray on, hides a user-closed window to a tray icon instead. Handle
 * publishes the options with the list of displays and applies changes from the page; Allow asks
 * for LAN firewall access for the phone or DLNA service by running this exe elevated.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class DesktopOptions : IDisposable {
    /// <summary>
    /// Shape of options.json. An empty rectangle (width 0) means none was saved yet.
    /// </summary>
    private sealed class Options { public bool closeToTray { get; set; } public int miniOpacity { get; set; } = 100; public int x { get; set; } public int y { get; set; } public int width { get; set; } public int height { get; set; } }
    private sealed class Request { public string action { get; set; } public bool closeToTray { get; set; } public int miniOpacity { get; set; } }
    private readonly AirView owner;
    private readonly Action<string> publish;
    private readonly string file;
    private readonly bool preview;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 5 };
    private Options options = new Options();
    private NotifyIcon tray;
    /// <summary>
    /// Set by ExitForUpdate and the tray's 退出, so that the next close really closes the window.
    /// </summary>
    private bool exiting;

    internal DesktopOptions(AirView owner, Action<string> publish, string dataFolder, bool preview) {
        this.owner = owner; this.publish = publish; this.preview = preview;
        file = Path.Combine(dataFolder, "options.json");
        // A missing, unreadable or malformed file leaves the defaults.
        try { if (File.Exists(file)) options = json.Deserialize<Options>(File.ReadAllText(file)) ?? new Options(); } catch (Exception) { options = new Options(); }
        owner.SetMiniOpacity(options.miniOpacity);
        // The saved rectangle is used only when it still lies on one of the current screens.
        Rectangle saved = new Rectangle(options.x, options.y, options.width, options.height);
        if (!preview && saved.Width > 0 && saved.Height > 0 && Screen.AllScreens.Any(screen => screen.Bounds.IntersectsWith(saved))) owner.Bounds = saved;
    }

    private void Save() {
        try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, json.Serialize(options)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void Publish() {
        Screen[] screens = Screen.AllScreens;
        publish(json.Serialize(new { type = "system", value = new { options.closeToTray, options.miniOpacity,
            displays = screens.Select((screen, i) => new { id = screen.DeviceName, name = "显示器 " + (i + 1) + "（" + screen.Bounds.Width + "×" + screen.Bounds.Height + "）", primary = screen.Primary }).ToArray() } }));
    }

    /// <summary>
    /// Returns false when the close was turned into hiding to the tray; the caller then keeps
    /// everything running.
    /// </summary>
    internal bool Closing(FormClosingEventArgs e, Rectangle restore) {
        if (!preview) { options.x = restore.X; options.y = restore.Y; options.width = restore.Width; options.height = restore.Height; Save(); }
        if (!options.closeToTray || exiting || e.CloseReason != CloseReason.UserClosing) return true;
        e.Cancel = true;
        if (tray == null) {
            tray = new NotifyIcon { Icon = owner.Icon, Text = AirView.ProductTitle, ContextMenuStrip = new ContextMenuStrip() };
            tray.ContextMenuStrip.Items.Add("打开", null, (s, a) => Restore());
            tray.ContextMenuStrip.Items.Add("退出", null, (s, a) => ExitForUpdate());
            tray.MouseClick += (s, a) => { if (a.Button == MouseButtons.Left) Restore(); };
        }
        tray.Visible = true;
        owner.Hide();
        return false;
    }

    private void Restore() {
        tray.Visible = false;
        owner.Show();
        if (owner.WindowState == FormWindowState.Minimized) owner.WindowState = FormWindowState.Normal;
        owner.Activate();
    }

    /// <summary>
    /// Closes the window for good, past close to tray.
    /// </summary>
    internal void ExitForUpdate() { exiting = true; owner.Close(); }

    internal void Handle(string command) {
        if (command == "sync") { Publish(); return; }
        Request request;
        try { request = json.Deserialize<Request>(command); } catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
        if (request == null || request.action != "options") return;
        options.closeToTray = request.closeToTray;
        options.miniOpacity = Math.Max(30, Math.Min(100, request.miniOpacity));
        owner.SetMiniOpacity(options.miniOpacity);
        Save();
        Publish();
    }

    /// <summary>
    /// Like AirPlayReceiver.CheckFirewall(true): the elevated run's exit code is the status, a
    /// refused elevation prompt is 3 and any other failure 1.
    /// </summary>
    internal async void Allow(string service) {
        if (service != "phone" && service != "dlna") return;
        string address = AirPlayReceiver.HomeAddress();
        int status = address.Length == 0 ? -1 : await Task.Run(() => { try { var info = new ProcessStartInfo(Application.ExecutablePath, "--allow-lan " + address + " " + service) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden }; using (var child = Process.Start(info)) { child.WaitForExit(); return child.ExitCode; } } catch (Win32Exception ex) { return ex.NativeErrorCode == 1223 ? 3 : 1; } catch (Exception) { return 1; } });
        string message;
        switch (status) {
            case -1: message = "未找到家庭网络，请检查网线或 Wi-Fi 后重试。"; break;
            case 0: message = "已允许来自当前家庭网段的连接。"; break;
            case 2: message = "网络地址已变化，请重试。"; break;
            case 3: message = "未获得管理员许可，网络权限未更改。"; break;
            case 4: message = "存在其他阻止规则，请检查 Windows 防火墙中的「AirView 悦投」入站规则。"; break;
            default: message = "未能配置网络权限，请检查 Windows 防火墙或系统管理策略。"; break;
        }
        publish(json.Serialize(new { type = "lan", value = new { service, allowed = status == 0, message } }));
    }

    /// <summary>
    /// The screen whose DeviceName is display, else the owner's screen.
    /// </summary>
    internal static Screen Monitor(Form owner, string display) {
        return Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName == display) ?? Screen.FromControl(owner);
    }

    public void Dispose() { if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; } }
}
