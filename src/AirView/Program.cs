/*
 * Hosts a web interface in a borderless WebView2 window and relays messages between that page and
 * the receiver, library, phone, DLNA, desktop and update components. Main either configures
 * firewall access and exits with a code, or runs the window, optionally as a hidden preview that
 * saves a PNG and closes. Components push JSON to the page through Publish, which moves the call
 * onto the UI thread. The page sends prefixed string commands, and HandleCommand routes them by
 * prefix. Window modes (normal, maximized, mini, fullscreen, pinned) live in fields, are applied
 * by SetMode and WndProc, and are reported to the page by SendState only when they change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class AirView : Form {
  internal const string ProductTitle = "AirView 悦投";
  internal const string ReceiverFile = "AirView 悦投.exe";
  const string Host = "airview.local";
  const int WM_NCCALCSIZE = 0x83, WM_NCHITTEST = 0x84, WM_GETMINMAXINFO = 0x24, WM_DPICHANGED = 0x02E0;
  const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
  const int WS_THICKFRAME = 0x40000, WS_SYSMENU = 0x80000, WS_MINIMIZEBOX = 0x20000, WS_MAXIMIZEBOX = 0x10000;
  const int WS_EX_NOACTIVATE = 0x08000000, DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
  readonly WebView2 view = new WebView2();
  readonly AirPlayReceiver receiver;
  readonly MediaLibrary library;
  readonly DesktopOptions desktop;
  readonly PhoneHub phone;
  readonly DlnaReceiver dlna;
  readonly UpdateClient updates;
  /// <summary>
  /// Name of an event from the update-ready environment variable; it is signalled once, on the
  /// first update command, and then set to null.
  /// </summary>
  string readyEvent;
  bool closing;
  /// <summary>
  /// True until the page's first "receiver:sync" command, which then asks the page to start
  /// receiving; the preview also waits on this flag.
  /// </summary>
  bool receiveOnLaunch;
  readonly string shot, route;
  /// <summary>
  /// Starts at the system DPI so Px works before a handle exists; OnHandleCreated and WM_DPICHANGED
  /// replace it with the window's own DPI.
  /// </summary>
  int dpi = GetDpiForSystem();
  /// <summary>
  /// changingMode silences SendState while SetMode passes through intermediate window states.
  /// </summary>
  bool mini, fullscreen, loaded, restoreMaximized, restorePinned, changingMode;
  double miniOpacity = 1.0;
  /// <summary>
  /// restoreBounds is the windowed rectangle to return to after mini or fullscreen; normalBounds is
  /// the rectangle saved just before a "maximize" command, so restoring returns to exactly that
  /// size.
  /// </summary>
  Rectangle restoreBounds, normalBounds;
  /// <summary>
  /// Last JSON state sent to the page, so that identical states are not posted again.
  /// </summary>
  string previousState;

  [DllImport("user32", CharSet = CharSet.Unicode)]
  static extern int GetDpiForWindow(IntPtr window);

  [DllImport("user32", CharSet = CharSet.Unicode)]
  static extern int GetDpiForSystem();

  [DllImport("user32")]
  static extern bool ReleaseCapture();

  [DllImport("user32")]
  static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

  [DllImport("dwmapi", EntryPoint = "DwmSetWindowAttribute", CharSet = CharSet.Unicode)]
  static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

  [STAThread]
  static int Main(string[] args) {
    // "--allow-lan <address> [name]" only configures the firewall, and only when the address
    // equals the receiver's home address; otherwise the exit code is 2.
    if (args.Length == 2 || args.Length == 3) {
      if (args[0] == "--allow-lan") {
        if (args[1] != AirPlayReceiver.HomeAddress()) {
          return 2;
        }
        return LanFirewall.Configure(args[1], args.Length == 3 ? args[2] : "airplay");
      }
    }
    // Preview mode needs an absolute output path, and it takes a third argument as the route only
    // when it starts with "#".
    bool previewMode = args.Length >= 2 && args[0] == "--screenshot";
    if (previewMode && !Path.IsPathRooted(args[1])) {
      return 2;
    }
    Application.EnableVisualStyles();
    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new AirView(previewMode ? args[1] : null,
      previewMode && args.Length > 2 && args[2].StartsWith("#") ? args[2] : "",
      Array.IndexOf(args, "--receive") >= 0));
    // The exit code set by Fail (1) survives Application.Run, so a caller can see that the run
    // failed.
    return Environment.ExitCode;
  }

  AirView(string screenshot, string hash, bool receive) {
    shot = screenshot;
    route = hash;
    receiveOnLaunch = receive;
    receiver = new AirPlayReceiver(this, Publish);
    Text = ProductTitle;
    FormBorderStyle = FormBorderStyle.None;
    AutoScaleMode = AutoScaleMode.None;
    StartPosition = FormStartPosition.Manual;
    BackColor = Color.FromArgb(17, 18, 21);
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    // In preview mode the window is invisible and stays off the taskbar, yet it is still rendered
    // so that it can be captured.
    if (shot != null) {
      Opacity = 0;
      ShowInTaskbar = false;
    }

    // Centres a 1380×888 DPI-scaled window on the primary work area and shrinks it if the area is
    // smaller.
    Rectangle area = Screen.PrimaryScreen.WorkingArea;
    int width = Math.Min(Px(1380), area.Width);
    int height = Math.Min(Px(888), area.Height);
    Bounds = new Rectangle(area.Left + (area.Width - width) / 2,
      area.Top + (area.Height - height) / 2, width, height);
    view.Dock = DockStyle.Fill;
    view.DefaultBackgroundColor = BackColor;
    view.AllowExternalDrop = false;
    Controls.Add(view);

    // Preview runs use their own data folder, so normal library data stays separate from preview
    // data.
    string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "AirView", shot == null ? "Library" : "PreviewLibrary");
    desktop = new DesktopOptions(this, Publish, dataFolder, shot != null);
    library = new MediaLibrary(this, Publish, dataFolder);
    phone = new PhoneHub(this, Publish);
    dlna = new DlnaReceiver(this, Publish);
    // The variable is cleared after it is read, so processes started later do not inherit it.
    readyEvent = Environment.GetEnvironmentVariable("AIRVIEW_UPDATE_READY");
    Environment.SetEnvironmentVariable("AIRVIEW_UPDATE_READY", null);
    // The update cache sits next to the data folder, under the same parent folder.
    string cacheFolder = Path.Combine(Path.GetDirectoryName(dataFolder), "Updates");
    updates = new UpdateClient(cacheFolder, shot != null, Publish,
      () => !receiver.Stopped, desktop.ExitForUpdate);
    // The bounds handed to desktop.Closing are the windowed rectangle: the saved one in mini or
    // fullscreen, the current one when normal, otherwise the pre-maximize or system restore
    // bounds.
    FormClosing += (s, e) => {
      Rectangle restore = mini || fullscreen ? restoreBounds : WindowState == FormWindowState.Normal ? Bounds :
        !normalBounds.IsEmpty ? normalBounds : RestoreBounds;
      // When desktop.Closing returns false the handler stops here, so nothing is disposed and
      // closing stays false.
      if (!desktop.Closing(e, restore)) {
        return;
      }
      // Set before disposal so that Publish and HandleCommand drop any messages that arrive during
      // teardown.
      closing = true;
      updates.Dispose();
      receiver.Dispose(); phone.Dispose(); dlna.Dispose(); library.Dispose(); desktop.Dispose();
    };
  }

  /// <summary>
  /// Components may call this from any thread; messages are dropped once closing starts and before
  /// WebView2 is ready.
  /// </summary>
  void Publish(string message) {
    if (closing || IsDisposed || !IsHandleCreated) {
      return;
    }
    if (InvokeRequired) {
      // The handle can be destroyed between the check above and BeginInvoke, so the resulting
      // InvalidOperationException is ignored.
      try { BeginInvoke(new Action<string>(Publish), message); } catch (InvalidOperationException) { }
      return;
    }
    if (view.CoreWebView2 != null) {
      view.CoreWebView2.PostWebMessageAsJson(message);
    }
  }

  /// <summary>
  /// Scales 96-DPI pixels to the current DPI, rounding to nearest; at 144 DPI, Px(5) = (720 + 48) /
  /// 96 = 8.
  /// </summary>
  int Px(int value) { return (value * dpi + 48) / 96; }

  protected override bool ShowWithoutActivation { get { return shot != null; } }

  /// <summary>
  /// Adds frame, system-menu and min/max styles to the borderless form so that resizing and
  /// minimize/maximize still work; preview windows also never take activation.
  /// </summary>
  protected override CreateParams CreateParams {
    get {
      CreateParams p = base.CreateParams;
      p.Style |= WS_THICKFRAME | WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX;
      if (shot != null) {
        p.ExStyle |= WS_EX_NOACTIVATE;
      }
      return p;
    }
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    // Switches to the window's own DPI, then asks DWM for a dark frame.
    dpi = GetDpiForWindow(Handle);
    int dark = 1;
    DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
    UpdateBorder();
  }

  /// <summary>
  /// The padding leaves a strip of the form uncovered by the web view in the normal windowed state;
  /// WndProc reports that strip as the resize edges.
  /// </summary>
  void UpdateBorder() {
    Padding = new Padding(!fullscreen && WindowState == FormWindowState.Normal ? Px(5) : 0);
  }

  /// <summary>
  /// An async void method, so any failure has to go through Fail; IsDisposed is checked after each
  /// await because the form may have closed meanwhile.
  /// </summary>
  protected override async void OnShown(EventArgs e) {
    base.OnShown(e);
    string root = AppDomain.CurrentDomain.BaseDirectory;
    try {
      if (!File.Exists(Path.Combine(root, "index.html"))) {
        throw new FileNotFoundException("找不到 index.html，请完整解压应用文件夹。");
      }
      // Preview runs use a separate WebView2 profile folder.
      string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AirView", shot == null ? "WebView2" : "Preview");
      CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
        "--autoplay-policy=no-user-gesture-required");
      CoreWebView2Environment environment =
        await CoreWebView2Environment.CreateAsync(null, user, options);
      if (IsDisposed) { return; }
      await view.EnsureCoreWebView2Async(environment);
      if (IsDisposed) { return; }

      CoreWebView2 core = view.CoreWebView2;
      CoreWebView2Settings settings = core.Settings;
      settings.AreBrowserAcceleratorKeysEnabled = false;
      settings.AreDefaultContextMenusEnabled = false;
      settings.AreDevToolsEnabled = false;
      settings.AreHostObjectsAllowed = false;
      settings.IsStatusBarEnabled = false;
      settings.IsZoomControlEnabled = false;
      settings.IsPinchZoomEnabled = false;
      settings.IsSwipeNavigationEnabled = false;
      // Serves the application folder under a fixed HTTPS host name; the Deny access kind stops
      // other origins from loading these files.
      core.SetVirtualHostNameToFolderMapping(Host, root, CoreWebView2HostResourceAccessKind.Deny);
      library.Attach(core);
      dlna.Attach(core);
      // Popups, downloads and any navigation outside the app page are refused, so the view only
      // ever shows index.html.
      core.NewWindowRequested += (s, request) => { request.Handled = true; };
      core.NavigationStarting += (s, request) => { request.Cancel = !IsApp(request.Uri); };
      core.FrameNavigationStarting += (s, request) => { request.Cancel = !IsApp(request.Uri); };
      core.DownloadStarting += (s, request) => { request.Cancel = true; };
      // Only string messages from the app page are accepted; the leading quote check ensures
      // TryGetWebMessageAsString does not throw. BeginInvoke runs the command after this event
      // handler returns.
      core.WebMessageReceived += (s, message) => {
        if (!closing && IsApp(message.Source) && message.WebMessageAsJson.StartsWith("\"")) {
          BeginInvoke(new Action<string>(HandleCommand), message.TryGetWebMessageAsString());
        }
      };
      core.NavigationCompleted += PageReady;
      core.Navigate("https://" + Host + "/index.html" + route);
    } catch (Exception error) {
      Fail(error);
    }
  }

  /// <summary>
  /// Requires https, the default port, the mapped host and the path /index.html; a query or
  /// "#route" is allowed, but port 8443 or /other.html fails.
  /// </summary>
  static bool IsApp(string text) {
    Uri value;
    return Uri.TryCreate(text, UriKind.Absolute, out value)
      && value.Scheme == Uri.UriSchemeHttps && value.IsDefaultPort
      && value.Host == Host && value.AbsolutePath == "/index.html";
  }

  /// <summary>
  /// Only the first successful navigation counts, and a failed first navigation ends the run
  /// through Fail.
  /// </summary>
  async void PageReady(object sender, CoreWebView2NavigationCompletedEventArgs e) {
    if (loaded || IsDisposed) {
      return;
    }
    if (!e.IsSuccess) {
      Fail(new Exception(e.WebErrorStatus.ToString()));
      return;
    }
    loaded = true;
    SendState();
    if (shot == null) {
      return;
    }
    try {
      // Preview timing: 1.1 s of settling, then up to 160 × 100 ms = 16 s while a requested
      // receive or a receiver start is still pending, then 200 ms more before the capture.
      await Task.Delay(1100);
      for (int i = 0; i < 160 && !IsDisposed && (receiveOnLaunch || receiver.Starting); i += 1) {
        await Task.Delay(100);
      }
      await Task.Delay(200);
      if (IsDisposed) { return; }
      Directory.CreateDirectory(Path.GetDirectoryName(shot));
      using (FileStream stream = File.Create(shot)) {
        await view.CoreWebView2.CapturePreviewAsync(
          CoreWebView2CapturePreviewImageFormat.Png, stream);
      }
      Close();
    } catch (Exception error) {
      Fail(error);
    }
  }

  /// <summary>
  /// Interactive runs show a dialog, while preview and update-ready runs write the error to stderr;
  /// either way the exit code becomes 1 and the window closes.
  /// </summary>
  void Fail(Exception error) {
    if (IsDisposed) {
      return;
    }
    Environment.ExitCode = 1;
    if (shot == null && string.IsNullOrEmpty(readyEvent)) {
      MessageBox.Show(this, "无法打开悦投，请检查 Microsoft Edge WebView2 运行时和应用文件。\n\n" +
        error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    } else {
      Console.Error.WriteLine(error);
    }
    Close();
  }

  static string Json(bool value) { return value ? "true" : "false"; }

  /// <summary>
  /// Component commands are routed by prefix with the prefix removed, for example "library:x"
  /// becomes library.Handle("x"); window commands fall through to the switch below.
  /// </summary>
  void HandleCommand(string command) {
    if (closing) {
      return;
    }
    if (command.StartsWith("update:", StringComparison.Ordinal)) {
      updates.Handle(command.Substring(7));
      // The event is opened only when its name has the expected Local\ prefix, and it is signalled
      // at most once.
      if (!string.IsNullOrEmpty(readyEvent) && readyEvent.StartsWith(
        @"Local\AirViewReady_", StringComparison.Ordinal)) {
        EventWaitHandle ready;
        if (EventWaitHandle.TryOpenExisting(readyEvent, out ready)) {
          using (ready) {
            ready.Set();
          }
        }
        readyEvent = null;
      }
      return;
    }
    if (command.StartsWith("paired:", StringComparison.Ordinal)) {
      if (shot == null) {
        PairedDevices.Handle(command.Substring(7), receiver.Stopped, Publish);
      } else {
        // Preview runs get a fixed empty, running device list.
        Publish("{\"type\":\"paired\",\"value\":{\"stopped\":false,\"devices\":[]}}");
      }
      return;
    }
    if (command.StartsWith("library:", StringComparison.Ordinal)) {
      library.Handle(command.Substring(8));
      return;
    }
    if (command.StartsWith("phone:", StringComparison.Ordinal)) {
      phone.Handle(command.Substring(6));
      return;
    }
    if (command.StartsWith("dlna:", StringComparison.Ordinal)) {
      dlna.Handle(command.Substring(5));
      return;
    }
    if (command.StartsWith("system:", StringComparison.Ordinal)) {
      desktop.Handle(command.Substring(7));
      return;
    }
    if (command.StartsWith("lan:", StringComparison.Ordinal)) {
      desktop.Allow(command.Substring(4));
      return;
    }
    if (command == "playing" || command == "resting") {
      receiver.DesktopPlaying(command == "playing");
      return;
    }
    if (command.StartsWith("receiver:", StringComparison.Ordinal)) {
      receiver.Handle(command.Substring(9));
      // Answers the page's first sync by starting a receive when one was requested on the command
      // line.
      if (command == "receiver:sync" && receiveOnLaunch) {
        receiveOnLaunch = false;
        view.CoreWebView2.PostWebMessageAsJson("{\"type\":\"receive\"}");
      }
      return;
    }

    switch (command) {
      // close is deferred through BeginInvoke; close, minimize and drag return early because they
      // send no state change.
      case "close": BeginInvoke(new Action(Close)); return;
      case "minimize": WindowState = FormWindowState.Minimized; return;
      // When in mini or fullscreen, this returns to the windowed mode; otherwise it toggles
      // maximize and keeps the exact pre-maximize bounds.
      case "maximize":
        if (fullscreen || mini) { SetMode(false, false); }
        else if (WindowState == FormWindowState.Maximized) {
          WindowState = FormWindowState.Normal;
          if (!normalBounds.IsEmpty) { Bounds = normalBounds; }
          normalBounds = Rectangle.Empty;
        } else {
          normalBounds = Bounds;
          WindowState = FormWindowState.Maximized;
        }
        break;
      case "pin": TopMost = !TopMost; break;
      case "fullscreen": SetMode(false, !fullscreen); break;
      case "mini": SetMode(!mini, false); break;
      // Starts a native caption drag from the cursor; the screen point is packed as X in the low
      // word and Y in the high word, so (300, 200) gives 0x00C8012C.
      case "drag":
        if (!fullscreen) {
          ReleaseCapture();
          Point cursor = Cursor.Position;
          PostMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION,
            (IntPtr)((cursor.X & 0xffff) | (cursor.Y << 16)));
        }
        return;
    }
    SendState();
  }

  /// <summary>
  /// Clamps to 30–100 percent, so 10 gives 0.3 and 150 gives 1.0; it is applied at once only while
  /// in mini mode.
  /// </summary>
  internal void SetMiniOpacity(int percent) {
    miniOpacity = Math.Max(30, Math.Min(100, percent)) / 100.0;
    if (mini && shot == null) { Opacity = miniOpacity; }
  }

  /// <summary>
  /// Callers send the new state afterwards, because changingMode suppresses SendState while
  /// OnResize fires during these steps.
  /// </summary>
  void SetMode(bool nextMini, bool nextFull) {
    changingMode = true;
    Screen display = Screen.FromHandle(Handle);
    // The restore geometry is captured only when leaving the plain windowed or maximized state, so
    // switching between mini and fullscreen keeps the first one.
    if (!mini && !fullscreen) {
      restoreMaximized = WindowState == FormWindowState.Maximized;
      restoreBounds = restoreMaximized ? RestoreBounds : Bounds;
      if (restoreMaximized && !normalBounds.IsEmpty) { restoreBounds = normalBounds; }
    }
    // Mini mode forces the window on top and remembers the earlier pin state, which is restored
    // when mini mode ends.
    if (nextMini) {
      restorePinned = TopMost;
      TopMost = true;
    } else if (mini) {
      TopMost = restorePinned;
    }
    mini = nextMini;
    if (shot == null) { Opacity = mini ? miniOpacity : 1; }
    fullscreen = nextFull;
    // The window must be Normal before Bounds is set, or the new rectangle would not apply as the
    // visible size.
    WindowState = FormWindowState.Normal;
    UpdateBorder();
    if (mini) {
      Rectangle work = display.WorkingArea;
      // At 96 DPI the mini window is 480×300 and sits 24 px in from the right and bottom of the
      // work area.
      Bounds = new Rectangle(work.Right - Px(504), work.Bottom - Px(324),
        Px(480), Px(300));
    } else if (fullscreen) {
      Bounds = display.Bounds;
    } else {
      Bounds = restoreBounds;
      if (restoreMaximized) { WindowState = FormWindowState.Maximized; }
    }
    changingMode = false;
  }

  /// <summary>
  /// Skipped while the window is minimized, so the page keeps its last state.
  /// </summary>
  void SendState() {
    if (!loaded || changingMode || IsDisposed || Disposing || WindowState == FormWindowState.Minimized) {
      return;
    }
    string state = "{\"maximized\":" + Json(WindowState == FormWindowState.Maximized) +
      ",\"pinned\":" + Json(TopMost) + ",\"fullscreen\":" + Json(fullscreen) +
      ",\"mini\":" + Json(mini) + "}";
    if (previousState == state) {
      return;
    }
    previousState = state;
    view.CoreWebView2.PostWebMessageAsJson(state);
  }

  protected override void OnResize(EventArgs e) {
    base.OnResize(e);
    UpdateBorder();
    SendState();
  }

  /// <summary>
  /// Removing the non-client area makes the whole window client area; a resize strip is then
  /// simulated on the padded border.
  /// </summary>
  protected override void WndProc(ref Message m) {
    const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13;
    const int HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    if (m.Msg == WM_NCCALCSIZE) {
      m.Result = IntPtr.Zero;
      return;
    }
    if (m.Msg == WM_NCHITTEST && !fullscreen && WindowState == FormWindowState.Normal) {
      // LParam holds screen coordinates with X in the low word and Y in the high word.
      Point point = PointToClient(new Point((int)m.LParam.ToInt64()));
      int border = Px(5), resize = Px(14);
      bool left = point.X < resize, right = point.X >= ClientSize.Width - resize;
      bool top = point.Y < resize, bottom = point.Y >= ClientSize.Height - resize;
      // Only the thin border strip is a hit; the wider corner zones choose the direction. With a
      // 1000-wide client at 96 DPI, (3, 8) gives top-left, (500, 2) gives top, and (996, 500)
      // gives right.
      if (point.X < border || point.X >= ClientSize.Width - border ||
        point.Y < border || point.Y >= ClientSize.Height - border) {
        m.Result = (IntPtr)(top ? (left ? HTTOPLEFT : right ? HTTOPRIGHT : HTTOP) :
          bottom ? (left ? HTBOTTOMLEFT : right ? HTBOTTOMRIGHT : HTBOTTOM) :
          left ? HTLEFT : HTRIGHT);
        return;
      }
    }
    // Maximizing fills the work area, or the whole monitor in fullscreen; the minimum track size
    // is 940×645, or 320×200 in mini mode, scaled and capped by the area.
    if (m.Msg == WM_GETMINMAXINFO) {
      base.WndProc(ref m);
      MinMaxInfo info = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));
      Screen display = Screen.FromHandle(m.HWnd);
      Rectangle work = fullscreen ? display.Bounds : display.WorkingArea;
      // MaxPosition is relative to the monitor's origin, not to the virtual screen.
      info.MaxPosition = new Point(work.Left - display.Bounds.Left, work.Top - display.Bounds.Top);
      info.MaxSize = new Point(work.Width, work.Height);
      info.MinTrack = new Point(Math.Min(work.Width, Px(mini ? 320 : 940)),
        Math.Min(work.Height, Px(mini ? 200 : 645)));
      Marshal.StructureToPtr(info, m.LParam, false);
      return;
    }
    if (m.Msg == WM_DPICHANGED) {
      // The low word of WParam is the new DPI, and LParam points to the rectangle suggested for
      // that DPI.
      dpi = m.WParam.ToInt32() & 0xffff;
      NativeRect suggested = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
      Bounds = Rectangle.FromLTRB(suggested.Left, suggested.Top, suggested.Right, suggested.Bottom);
      UpdateBorder();
      return;
    }
    base.WndProc(ref m);
  }

  /// <summary>
  /// Same layout as the Win32 RECT, used for the WM_DPICHANGED suggestion.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct NativeRect {
    public int Left, Top, Right, Bottom;
  }

  /// <summary>
  /// Five consecutive int pairs, matching the Win32 MINMAXINFO that is read and written in place.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct MinMaxInfo {
    public Point Reserved, MaxSize, MaxPosition, MinTrack, MaxTrack;
  }
}
