/*
 * Runs TrayApp objects in this process against the ServiceCenterServer.exe found in the test
 * folder, checking their effects through HTTP, data/runtime.json, data/tray.log, the Run registry
 * key and a browser log. Each test object takes a free loopback port when it is built and deletes
 * runtime.json, so a token or port read afterwards comes only from a server started during that
 * test. Trays are made through NewTray, which records them so Dispose can kill every server
 * process still running and dispose each tray icon. Private fields are read by reflection and menu
 * commands are found by their visible text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The trays share data/ in the test folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class TrayAppTests : IDisposable {
  /// <summary>
  /// Covers both instance and static members, so the same flags reach TrayApp fields and the static
  /// Program.ResolvePort.
  /// </summary>
  private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
  private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
  private static readonly string Stubs = FindStubs();
  private static readonly string RuntimeJson = Path.Combine(Dir, "data", "runtime.json");
  /// <summary>
  /// The browser found under XDG_DATA_HOME writes each URL it opens, with status and page title, to
  /// this file.
  /// </summary>
  private static readonly string OpenedLog = Path.Combine(Stubs, "Yandex", "YandexBrowser", "Application", "opened.log");
  private readonly List<TrayApp> _trays = new List<TrayApp>();
  private readonly List<Process> _ownServers = new List<Process>();
  /// <summary>
  /// Not readonly: the digit-suffix test replaces it with a port chosen under its own conditions.
  /// </summary>
  private int _port = FreePort();

  static TrayAppTests() {
    // stubs/ stands in for Windows' netstat on PATH and, as LocalApplicationData, for the browser.
    Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    // Set in the static constructor so both variables are in place before the first tray looks for
    // netstat or the browser.
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Stubs);
  }

  public TrayAppTests() {
    // Start() follows the port in runtime.json, so the one that an earlier test's server wrote goes.
    File.Delete(RuntimeJson);
  }

  [Fact]
  public void StartRunsTheBundledServerAndLogsItsOutput() {
    var tray = NewTray();
    tray.Start();
    Assert.Contains("\"ok\"", Health());
    // The server writes runtime.json on start, so this shows the tray passed its port through
    // PORT.
    Assert.Contains("\"port\": " + _port, File.ReadAllText(RuntimeJson));
    Assert.NotEmpty(Token());
    // The log is filled from the server's stdout, which may arrive after Start returns, hence the
    // polling.
    Assert.True(WaitFor(() => File.ReadAllText(Path.Combine(Dir, "data", "tray.log")).Contains("listening on " + Url)));
    Assert.Equal("Учёт Онлайн :" + _port, ((NotifyIcon)Field(tray, "_icon")).Text);
  }

  [Fact]
  public void StartAdoptsAHealthyServerAlreadyOnThePort() {
    // Started by the test rather than the tray, so the tray's _server stays null if it adopts the
    // existing process.
    var psi = new ProcessStartInfo(Path.Combine(Dir, "ServiceCenterServer.exe")) { UseShellExecute = false, WorkingDirectory = Dir };
    psi.EnvironmentVariables["PORT"] = _port.ToString();
    var own = Process.Start(psi);
    _ownServers.Add(own);
    Assert.True(WaitFor(() => Health() != null));
    string token = Token();
    var tray = NewTray();
    tray.Start();
    Assert.Null(Field(tray, "_server"));
    // The token is unchanged only if no second server rewrote runtime.json.
    Assert.Equal(token, Token());
    Assert.False(own.HasExited);
  }

  [Fact]
  public void RestartStartsANewServer() {
    var tray = NewTray();
    tray.Start();
    // A second object for the same process: the tray disposes its own when it stops the server.
    var first = Process.GetProcessById(((Process)Field(tray, "_server")).Id);
    int firstId = first.Id;
    string token = Token();
    Click(tray, "Перезапустить сервер");
    // Checked on the test's own Process object, since the tray's may already be disposed.
    Assert.True(first.HasExited);
    Assert.NotEqual(firstId, ((Process)Field(tray, "_server")).Id);
    Assert.Contains("\"ok\"", Health());
    // A new server draws a new random token, so a changed token shows a fresh process wrote
    // runtime.json.
    Assert.NotEqual(token, Token());
  }

  [Fact]
  public void StopServerAndExitLeavesNothingOnThePort() {
    var tray = NewTray();
    tray.Start();
    bool exited = false;
    tray.ThreadExit += delegate { exited = true; };
    Click(tray, "Остановить сервер и выйти");
    // Null means no HTTP answer at all, so nothing is listening on the port any more.
    Assert.Null(Health());
    Assert.True(exited);
  }

  [Fact]
  public void ExitLeavesTheServerRunning() {
    var tray = NewTray();
    tray.Start();
    bool exited = false;
    tray.ThreadExit += delegate { exited = true; };
    Click(tray, "Выход (сервер оставить)");
    Assert.True(exited);
    Assert.Contains("\"ok\"", Health());
  }

  [Fact]
  public void OpenInAppStartsTheBrowserOnTheSite() {
    File.Delete(OpenedLog);
    try {
      var tray = NewTray();
      tray.Start();
      Click(tray, "Открыть в приложении");
      // Waits for the log line because the browser runs as a separate process.
      Assert.True(WaitFor(() => File.Exists(OpenedLog) && File.ReadAllText(OpenedLog).Contains(Url + " 200 Учёт Онлайн")));
    } finally { File.Delete(OpenedLog); }
  }

  [Fact]
  public void AutostartWritesAndRemovesTheRunValue() {
    const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    object before;
    using (var run = Registry.CurrentUser.CreateSubKey(runKey)) {
      // Any existing value is saved and cleared so the item starts unchecked, then restored in
      // finally.
      before = run.GetValue("UchetOnline");
      run.DeleteValue("UchetOnline", false);
    }
    try {
      var item = (ToolStripMenuItem)Item(NewTray(), "Запускать при входе в Windows");
      Assert.False(item.Checked);
      item.PerformClick();
      using (var run = Registry.CurrentUser.OpenSubKey(runKey))
        Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", run.GetValue("UchetOnline"));
      Assert.True(item.Checked);
      item.PerformClick();
      using (var run = Registry.CurrentUser.OpenSubKey(runKey))
        Assert.Null(run.GetValue("UchetOnline"));
      Assert.False(item.Checked);
    } finally {
      using (var run = Registry.CurrentUser.CreateSubKey(runKey))
        if (before != null) run.SetValue("UchetOnline", before); else run.DeleteValue("UchetOnline", false);
    }
  }

  [Fact]
  public void StartWithoutAServerBesideTheTrayStartsNothing() {
    var tray = NewTray();
    // Points the tray at a path that does not exist, so Start finds no server beside it.
    typeof(TrayApp).GetField("_bundledServerExe", Private).SetValue(tray, Path.Combine(Dir, "missing", "ServiceCenterServer.exe"));
    tray.Start();
    Assert.Null(Field(tray, "_server"));
    Assert.Null(Health());
  }

  [Fact]
  public void StartOnAPortHeldByAnotherProgramStartsNothing() {
    var other = new TcpListener(IPAddress.Loopback, _port);
    other.Start();
    try {
      var tray = NewTray();
      tray.Start();
      Assert.Null(Field(tray, "_server"));
      // The connect succeeds only because the test's own listener still holds the port.
      using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, _port);
    } finally { other.Stop(); }
  }

  [Fact]
  public void ListenerOnTheSamePortWithAnotherDigitIsNotTheTraysOwn() {
    // A port p in 2000..6499 keeps p*10+3 at or below 64993; for p = 2000 the other listener sits
    // on 20003, whose text begins with 2000, yet the tray must still start its own server.
    _port = Enumerable.Range(2000, 4500).First(p => IsFree(p) && IsFree(p * 10 + 3));
    var other = new TcpListener(IPAddress.Loopback, _port * 10 + 3);
    other.Start();
    try {
      var tray = NewTray();
      tray.Start();
      Assert.NotNull(Field(tray, "_server"));
      Assert.Contains("\"ok\"", Health());
    } finally { other.Stop(); }
  }

  [Fact]
  public void ResolvePortTakesTheLastArgumentThenUchetPortElse4173() {
    string saved = Environment.GetEnvironmentVariable("UCHET_PORT");
    Func<string[], int> resolve = args => (int)typeof(Program).GetMethod("ResolvePort", Private).Invoke(null, new object[] { args });
    try {
      Environment.SetEnvironmentVariable("UCHET_PORT", "5001");
      Assert.Equal(5001, resolve(new[] { "--tray" }));
      Assert.Equal(6001, resolve(new[] { "--PORT=6001" }));
      // The last port given wins, whichever of the three forms it uses.
      Assert.Equal(6003, resolve(new[] { "--port=6001", "--port", "6002", "-p", "6003" }));
      // 1023 is rejected, and the result is 4173 rather than the UCHET_PORT value 5001.
      Assert.Equal(4173, resolve(new[] { "-p", "1023" }));
      Assert.Equal(4173, resolve(new[] { "--port", "abc" }));
      Environment.SetEnvironmentVariable("UCHET_PORT", null);
      Assert.Equal(4173, resolve(new string[0]));
    } finally { Environment.SetEnvironmentVariable("UCHET_PORT", saved); }
  }

  /// <summary>
  /// Servers are collected from every tray, not just the ones a test stopped, because trays that
  /// exit leave their server running.
  /// </summary>
  public void Dispose() {
    foreach (var tray in _trays) {
      var server = (Process)Field(tray, "_server");
      if (server != null) _ownServers.Add(server);
      ((NotifyIcon)Field(tray, "_icon")).Dispose();
    }
    foreach (var server in _ownServers) {
      // InvalidOperationException is ignored because the process may already have ended or left no
      // handle.
      try { if (!server.HasExited) { server.Kill(); server.WaitForExit(4000); } } catch (InvalidOperationException) { }
    }
  }

  private string Url { get { return "http://127.0.0.1:" + _port + "/"; } }

  private TrayApp NewTray() {
    var tray = new TrayApp(null, _port);
    _trays.Add(tray);
    return tray;
  }

  private string Health() {
    // Any WebException, whether a refused connection or an error status, counts as no healthy
    // server.
    try { using (var client = new WebClient()) return client.DownloadString(Url + "healthz"); }
    catch (WebException) { return null; }
  }

  private static string Token() {
    // Returns an empty string when the token pattern is not found, which Assert.NotEmpty would
    // catch.
    return Regex.Match(File.ReadAllText(RuntimeJson), "\"token\": \"([^\"]*)\"").Groups[1].Value;
  }

  private static object Field(TrayApp tray, string name) {
    return typeof(TrayApp).GetField(name, Private).GetValue(tray);
  }

  private static ToolStripItem Item(TrayApp tray, string text) {
    return ((NotifyIcon)Field(tray, "_icon")).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
  }

  private static void Click(TrayApp tray, string text) {
    Item(tray, text).PerformClick();
  }

  private static bool WaitFor(Func<bool> condition) {
    // Polls up to 50 times, 200 ms apart, so a condition has about ten seconds to become true.
    for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(200);
    return condition();
  }

  private static int FreePort() {
    // Port 0 lets the system choose a free port, which is released at once for the tray to take.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
  }

  private static bool IsFree(int port) {
    try { var listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); listener.Stop(); return true; }
    catch (SocketException) { return false; }
  }

  private static string FindStubs() {
    var dir = new DirectoryInfo(Dir);
    while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
    return Path.Combine(dir.FullName, "stubs");
  }
}
