using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

internal sealed class TrayApp : ApplicationContext {
  internal const int DefaultPort = 4173;
  private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string RunValueName = "UchetOnline";
  /// <summary>
  /// _port and _url always change together, here and in RefreshPort, so every request goes to the
  /// port last confirmed from runtime.json.
  /// </summary>
  private int _port;
  private string _url;
  private readonly string _dir;
  private readonly string _node;
  private readonly string _serverJs;
  private readonly string _bundledServerExe;
  private readonly string _log;
  private NotifyIcon _icon;
  /// <summary>
  /// Set only when this tray launched the server itself; stays null when a server was already
  /// answering, so stop logic must also look the process up by port.
  /// </summary>
  private Process _server;
  private readonly object _logLock = new object();
  private Mutex _mutex;
  private System.Windows.Forms.Timer _balloon;

  public TrayApp(Mutex mutex, int port) {
    _mutex = mutex;
    _port = port;
    _url = "http://127.0.0.1:" + port + "/";
    // BaseDirectory ends with a backslash; trimming it keeps later Path.Combine results free of a
    // doubled separator.
    _dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    _node = ResolveNodeExe();
    _serverJs = Path.Combine(_dir, "server.js");
    _bundledServerExe = Path.Combine(_dir, "ServiceCenterServer.exe");
    _log = Path.Combine(_dir, "data", "tray.log");
    BuildTray();
    // A one-shot timer: Start shows the launch balloon, then 1200 ms later the tick stops the
    // timer and replaces that balloon with the usage hint.
    _balloon = new System.Windows.Forms.Timer();
    _balloon.Interval = 1200;
    _balloon.Tick += delegate {
      _balloon.Stop();
      ShowBalloon("Сервер работает в трее. Двойной клик по иконке — открыть сайт.", ToolTipIcon.Info);
    };
  }

  /// <summary>
  /// Fixed install folders are checked first, then each PATH entry in order. Entries that make
  /// Path.Combine throw are skipped. If nothing exists, the first candidate is returned anyway, so
  /// StartServer's File.Exists check is what reports the failure.
  /// </summary>
  private static string ResolveNodeExe() {
    var candidates = new[] {
      @"C:\Program Files\nodejs\node.exe",
      @"C:\Program Files (x86)\nodejs\node.exe"
    };
    foreach (var c in candidates) {
      if (File.Exists(c)) return c;
    }
    var path = Environment.GetEnvironmentVariable("PATH") ?? "";
    foreach (var part in path.Split(';')) {
      if (string.IsNullOrWhiteSpace(part)) continue;
      try {
        var p = Path.Combine(part.Trim(), "node.exe");
        if (File.Exists(p)) return p;
      } catch { }
    }
    return candidates[0];
  }

  private void BuildTray() {
    var menu = new ContextMenuStrip();
    var open = new ToolStripMenuItem("Открыть сайт");
    open.Font = new Font(open.Font, FontStyle.Bold);
    open.Click += delegate { OpenSite(); };
    menu.Items.Add(open);
    var desktop = new ToolStripMenuItem("Открыть в приложении");
    desktop.Click += delegate { OpenDesktopApp(); };
    menu.Items.Add(desktop);
    menu.Items.Add(new ToolStripSeparator());
    var restart = new ToolStripMenuItem("Перезапустить сервер");
    restart.Click += delegate { RestartServer(); };
    menu.Items.Add(restart);
    var stop = new ToolStripMenuItem("Остановить сервер и выйти");
    stop.Click += delegate { StopServerAndExit(); };
    menu.Items.Add(stop);
    var exit = new ToolStripMenuItem("Выход (сервер оставить)");
    exit.Click += delegate { ExitTray(false); };
    menu.Items.Add(exit);
    var autostart = new ToolStripMenuItem("Запускать при входе в Windows");
    autostart.Checked = IsAutostartEnabled();
    // The check mark is re-read from the registry after the toggle, so it shows the real state
    // even when SetAutostart failed.
    autostart.Click += delegate {
      SetAutostart(!autostart.Checked);
      autostart.Checked = IsAutostartEnabled();
    };
    menu.Items.Add(autostart);

    Icon icon;
    // Fallback chain: app.ico beside the exe, then the exe's own icon, then the generic system
    // icon.
    try { icon = new Icon(Path.Combine(_dir, "app.ico")); }
    catch {
      try { icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
      catch { icon = SystemIcons.Application; }
    }
    _icon = new NotifyIcon();
    _icon.Icon = icon;
    _icon.Text = _port == DefaultPort ? "Учёт Онлайн" : ("Учёт Онлайн :" + _port);
    _icon.ContextMenuStrip = menu;
    _icon.Visible = true;
    _icon.DoubleClick += delegate { OpenSite(); };
  }

  /// <summary>
  /// Called once from Main before Application.Run, so a slow start blocks here on the UI thread for
  /// up to about 24 s before the tray menu responds.
  /// </summary>
  public void Start() {
    if (EnsureServer()) {
      OpenSite();
      try { _balloon.Start(); } catch { }
      ShowBalloon("Сервер запущен. Сайт открыт в браузере.", ToolTipIcon.Info);
    } else {
      ShowBalloon("Не удалось запустить сервер. Проверьте data\\tray.log.", ToolTipIcon.Error);
    }
  }

  private void ShowBalloon(string text, ToolTipIcon icon) {
    try { _icon.ShowBalloonTip(3500, "Учёт Онлайн", text, icon); }
    catch { }
  }

  /// <summary>
  /// A plain text scan instead of a JSON parser. It finds the first case-insensitive "name", skips
  /// spaces and tabs after the colon, then takes either the text up to the next quote or a run of
  /// digits and minus signs. Example: {"port": 4180, "token":"abc"} gives "4180" for port and "abc"
  /// for token. A missing file, a missing key or any exception gives "".
  /// </summary>
  private string ReadRuntimeValue(string name) {
    try {
      var p = Path.Combine(_dir, "data", "runtime.json");
      if (!File.Exists(p)) return "";
      var json = File.ReadAllText(p);
      var key = "\"" + name + "\"";
      int keyIdx = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
      if (keyIdx < 0) return "";
      int colon = json.IndexOf(':', keyIdx);
      if (colon < 0) return "";
      int start = colon + 1;
      while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
      if (start >= json.Length) return "";
      if (json[start] == '"') {
        int q2 = json.IndexOf('"', start + 1);
        if (q2 < 0) return "";
        return json.Substring(start + 1, q2 - start - 1);
      } else {
        int end = start;
        while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
        return json.Substring(start, end - start);
      }
    } catch {
      return "";
    }
  }

  /// <summary>
  /// Adopts the port the server wrote to runtime.json when it parses to 1..65535. Unreadable or
  /// out-of-range values leave the current port and URL untouched.
  /// </summary>
  private void RefreshPort() {
    string portText = ReadRuntimeValue("port");
    int p;
    if (!int.TryParse(portText, out p) || p <= 0 || p > 65535) return;
    if (p == _port) return;
    _port = p;
    _url = "http://127.0.0.1:" + p + "/";
  }

  /// <summary>
  /// Asks the server to shut itself down with a POST that carries the token from runtime.json. The
  /// result is false without a token, on a non-200 reply, on a timeout after 3 s, or on any error.
  /// StopServer then falls back to killing the process.
  /// </summary>
  private bool RequestLocalStop() {
    RefreshPort();
    var token = ReadRuntimeValue("token");
    if (string.IsNullOrEmpty(token)) return false;
    try {
      var req = (HttpWebRequest)WebRequest.Create(_url + "api/local/stop");
      req.Method = "POST";
      req.Headers.Add("X-Local-Token", token);
      req.ContentLength = 0;
      req.Timeout = 3000;
      req.ReadWriteTimeout = 3000;
      using (var resp = (HttpWebResponse)req.GetResponse()) {
        return resp.StatusCode == HttpStatusCode.OK;
      }
    } catch { return false; }
  }

  private bool IsAutostartEnabled() {
    try {
      // OpenSubKey opens read-only and returns null when the Run key does not exist. Only a
      // non-empty string value counts as enabled.
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath)) {
        if (key == null) return false;
        object v = key.GetValue(RunValueName);
        return v is string && !string.IsNullOrEmpty((string)v);
      }
    } catch { return false; }
  }

  private void SetAutostart(bool on) {
    try {
      // CreateSubKey opens the key writable, creating it if absent. DeleteValue with false does
      // not throw when the value is already gone.
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) {
        if (key == null) return;
        // The exe path is quoted so that spaces survive. ResolvePort ignores the extra --tray
        // argument.
        if (on) key.SetValue(RunValueName, "\"" + Application.ExecutablePath + "\" --tray");
        else key.DeleteValue(RunValueName, false);
      }
      ShowBalloon(on
        ? "Автозапуск включён: программа стартует при входе в Windows."
        : "Автозапуск выключен.", ToolTipIcon.Info);
    } catch (Exception ex) {
      ShowBalloon("Не удалось изменить автозапуск: " + ex.Message, ToolTipIcon.Error);
    }
  }

  private void OpenSite() {
    try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); }
    catch (Exception ex) {
      ShowBalloon("Не удалось открыть сайт: " + ex.Message, ToolTipIcon.Error);
    }
  }

  // Открыть в режиме отдельного окна приложения (Edge/Chrome --app).
  // Никакой своей GUI — используем штатный браузер.
  private void OpenDesktopApp() {
    // Browsers are tried in list order and the first installed one is started directly with --app.
    // If none is found, or any step throws, the page opens in the default browser instead.
    try {
      string[] candidates = new[] {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Yandex", "YandexBrowser", "Application", "browser.exe")
      };
      foreach (var exe in candidates) {
        if (File.Exists(exe)) {
          Process.Start(new ProcessStartInfo(exe, "--app=" + _url) { UseShellExecute = false });
          return;
        }
      }
      OpenSite();
    } catch { OpenSite(); }
  }

  /// <summary>
  /// Returns true at once if the health check passes. If some other process listens on the port
  /// without passing it, this returns false without starting anything. Only a free port leads to
  /// StartServer.
  /// </summary>
  private bool EnsureServer() {
    RefreshPort();
    if (LooksLikeServiceCenter()) return true;
    int pid = FindServerPid();
    if (pid > 0) return false; // занят чужим процессом
    return StartServer();
  }

  private bool StartServer() {
    try {
      // The bundled server is preferred; the node route needs both node.exe and server.js to
      // exist.
      bool useBundled = File.Exists(_bundledServerExe);
      if (!useBundled && (!File.Exists(_node) || !File.Exists(_serverJs))) return false;
      Directory.CreateDirectory(Path.GetDirectoryName(_log));
      var psi = new ProcessStartInfo();
      psi.FileName = useBundled ? _bundledServerExe : _node;
      psi.Arguments = useBundled ? "" : "\"" + _serverJs + "\"";
      psi.WorkingDirectory = _dir;
      psi.UseShellExecute = false;
      psi.CreateNoWindow = true;
      psi.RedirectStandardOutput = true;
      psi.RedirectStandardError = true;
      // The child gets the tray's port and is told not to open a browser itself, since the tray
      // does that after startup.
      psi.EnvironmentVariables["NO_OPEN"] = "1";
      psi.EnvironmentVariables["PORT"] = _port.ToString();
      _server = Process.Start(psi);
      if (_server != null) {
        // Redirected output must be drained: asynchronous reading into the log keeps the child
        // from blocking once a pipe buffer fills.
        _server.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { AppendLog(e.Data); };
        _server.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { AppendLog(e.Data); };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
      }
      // Wait up to 25 s for the server to come up
      for (int i = 0; i < 60; i++) {
        Thread.Sleep(400);
        // On success the port is re-read, since the server may have recorded a different one in
        // runtime.json.
        if (LooksLikeServiceCenter()) { RefreshPort(); return true; }
        // Stops waiting early once the launched process has exited, instead of polling all 60
        // rounds.
        if (_server != null && _server.HasExited) return false; // crashed
      }
      return false;
    } catch (Exception ex) {
      AppendLog("start error: " + ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Stops, then calls StartServer directly, skipping EnsureServer's check for a foreign process on
  /// the port. Everything runs on the UI thread.
  /// </summary>
  private void RestartServer() {
    StopServer(true);
    if (StartServer()) {
      OpenSite();
      ShowBalloon("Сервер перезапущен.", ToolTipIcon.Info);
    } else {
      ShowBalloon("Не удалось перезапустить сервер. Смотрите data\\tray.log.", ToolTipIcon.Error);
    }
  }

  /// <summary>
  /// Escalates in three stages: a graceful HTTP stop with a short wait, then killing the child this
  /// tray launched, then killing whatever still listens on the port, but only if its process name
  /// is node or ServiceCenterServer.
  /// </summary>
  private void StopServer(bool keepTray) {
    if (RequestLocalStop()) {
      // Ждём до ~6 секунд, пока сервер завершится сам.
      for (int i = 0; i < 40; i++) {
        Thread.Sleep(150);
        if (_server != null && _server.HasExited) { break; }
        if (FindServerPid() <= 0) { break; }
      }
    }
    try { if (_server != null && !_server.HasExited) { _server.Kill(); _server.WaitForExit(4000); } } catch { }
    if (_server != null) _server.Dispose();
    _server = null;
    // This stage covers a server started outside this tray instance, for which _server was null.
    int pid = FindServerPid();
    if (pid > 0) {
      try {
        using (var p = Process.GetProcessById(pid)) {
          string pn = p.ProcessName.ToLowerInvariant();
          if (pn == "node" || pn == "servicecenterserver") { p.Kill(); p.WaitForExit(4000); }
        }
      } catch { }
    }
  }

  /// <summary>
  /// Passes false to ExitTray because the server has already been stopped here.
  /// </summary>
  private void StopServerAndExit() {
    StopServer(true);
    ExitTray(false);
  }

  /// <summary>
  /// Each step has its own try, so a failure in one never blocks the rest. ExitThread ends
  /// Application.Run in Main. The mutex is released from that same thread, which owns it.
  /// </summary>
  private void ExitTray(bool stopServer) {
    try { if (stopServer) StopServer(true); } catch { }
    try { _icon.Visible = false; _icon.Dispose(); } catch { }
    try { if (_mutex != null) _mutex.ReleaseMutex(); } catch { }
    ExitThread();
  }

  /// <summary>
  /// Identifies the server by a 200 reply whose body contains "ok" in quotes, in any case, such as
  /// {"status":"ok"}. A 900 ms timeout keeps each probe short; any error means no.
  /// </summary>
  private bool LooksLikeServiceCenter() {
    try {
      var req = (HttpWebRequest)WebRequest.Create(_url + "healthz");
      req.Timeout = 900; req.ReadWriteTimeout = 900;
      using (var resp = (HttpWebResponse)req.GetResponse()) {
        using (var sr = new StreamReader(resp.GetResponseStream())) {
          var body = sr.ReadToEnd();
          return resp.StatusCode == HttpStatusCode.OK && body.IndexOf("\"ok\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }
      }
    } catch { return false; }
  }

  private int FindServerPid() {
    // Альтернатива Get-NetTCPConnection через netstat
    try {
      var psi = new ProcessStartInfo("netstat", "-ano -p tcp");
      psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
      using (var p = Process.Start(psi)) {
        var txt = p.StandardOutput.ReadToEnd();
        // The output is read to the end before waiting, so netstat never stalls on a full pipe.
        // Returns 0 when no listener is found or anything fails.
        p.WaitForExit(3000);
        foreach (var line in txt.Split('\n')) {
          var ln = line.Trim();
          var parts = ln.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
          // The local address (second column) must end in ":" plus the port exactly, so 41730 is
          // not taken for 4173; the first LISTENING line wins and its last column is the PID.
          if (parts.Length < 5 || !parts[1].EndsWith(":" + _port, StringComparison.Ordinal)) continue;
          if (ln.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) continue;
          int pid;
          if (int.TryParse(parts[parts.Length - 1], out pid)) return pid;
        }
      }
    } catch { }
    return 0;
  }

  private void AppendLog(string text) {
    // A null line marks the end of a redirected stream and is not written.
    if (text == null) return;
    try {
      var d = Path.GetDirectoryName(_log);
      if (!Directory.Exists(d)) Directory.CreateDirectory(d);
      // Output and error lines arrive on two pool threads; one writer at a time keeps both.
      lock (_logLock) File.AppendAllText(_log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine, System.Text.Encoding.UTF8);
    } catch { }
  }
}

internal static class Program {
  /// <summary>
  /// Accepts --port=N, --port N or -p N, and the last one given wins. Without any, UCHET_PORT is
  /// used. Unparsable values or values outside 1024..65535 give the default, so --port=80 yields
  /// 4173.
  /// </summary>
  private static int ResolvePort(string[] args) {
    string portText = "";
    for (int i = 0; i < args.Length; i++) {
      if (args[i].StartsWith("--port=", StringComparison.OrdinalIgnoreCase)) {
        portText = args[i].Substring("--port=".Length);
      } else if ((args[i] == "--port" || args[i] == "-p") && i + 1 < args.Length) {
        portText = args[++i];
      }
    }
    if (string.IsNullOrWhiteSpace(portText)) portText = Environment.GetEnvironmentVariable("UCHET_PORT") ?? "";
    int p;
    if (!int.TryParse(portText, out p) || p < 1024 || p > 65535) return TrayApp.DefaultPort;
    return p;
  }
  [STAThread]
  static int Main(string[] args) {
    int port = ResolvePort(args);
    bool createdNew;
    // The name includes the port, so trays for different ports can run side by side within the
    // session. The mutex is owned from creation.
    Mutex mutex = new Mutex(true, "Local\\ServiceCenterSiteTray-" + port, out createdNew);
    if (!createdNew) {
      // Another tray already serves this port, so this launch only opens the site and exits.
      try { Process.Start(new ProcessStartInfo("http://127.0.0.1:" + port + "/") { UseShellExecute = true }); }
      catch { }
      return 0;
    }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    var ctx = new TrayApp(mutex, port);
    ctx.Start();
    Application.Run(ctx);
    // Keeps the mutex reachable until the loop ends, so it is not collected and its handle closed
    // while the tray runs.
    GC.KeepAlive(mutex);
    return 0;
  }
}
