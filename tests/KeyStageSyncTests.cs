/*
 * Each test runs the program as its own mono process with a temporary home folder and calls its
 * local HTTP server the way its page would. App builds that home with a fake browser, a linked
 * sound-manager stub and a PATH that puts the stubs first, then reads the server port from the
 * program's output. Api posts {cmd, args} as JSON to /api and parses the body of the reply into a
 * dictionary. Line polls the captured output, so tests can wait for side effects the program
 * reports there. Dispose kills the process if it is still running and deletes the home folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Arranca KeyStageSync.exe con mono y un HOME propio, y le habla por HTTP como su página.
class App : IDisposable {
  /// <summary>
  /// The Guid makes the home folder unique, so tests do not share files.
  /// </summary>
  public readonly string Home = Path.Combine(Path.GetTempPath(), "ksk-" + Guid.NewGuid().ToString("N"));
  public readonly Process P; public readonly int Port;
  readonly List<string> output = new List<string>();
  public App() {
    // Climbs parent folders from the test binary's folder until one holds a "stubs" folder.
    string stubs = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory); while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
    stubs = Path.Combine(stubs, "stubs");
    string lad = Path.Combine(Home, ".local", "share"), edge = Path.Combine(lad, "Microsoft", "Edge", "Application");
    Directory.CreateDirectory(edge); Directory.CreateDirectory(Path.Combine(Home, "Desktop")); Directory.CreateDirectory(Path.Combine(lad, "Nord Sound Manager"));
    // Edge de prueba: solo dice la URL; el programa lo busca con barras invertidas y lo arranca con barras normales
    foreach (string f in new[] { Path.Combine(edge, "msedge.exe"), Path.Combine(lad, "Microsoft\\Edge\\Application\\msedge.exe") }) File.WriteAllText(f, "#!/bin/sh\necho \"$@\"\n");
    // The second path is one file whose name contains literal backslashes, so it has to be made
    // executable separately.
    Run("chmod", "+x \"" + edge + "/msedge.exe\" \"" + lad + "/Microsoft\\Edge\\Application\\msedge.exe\"");
    Run("ln", "-s \"" + stubs + "/nord-sound-manager\" \"" + lad + "/Nord Sound Manager/Nord Sound Manager.exe\"");
    // Output is redirected so Line can read what the program and the programs it starts print.
    var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyStageSync.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
    psi.EnvironmentVariables["HOME"] = Home; psi.EnvironmentVariables["LANG"] = "en_US.UTF-8"; psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
    // Putting stubs first makes their commands shadow any real ones with the same name.
    psi.EnvironmentVariables["PATH"] = stubs + ":" + psi.EnvironmentVariables["PATH"];
    // OutputDataReceived is raised on another thread, so the list is locked both here and in Line.
    P = Process.Start(psi); P.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); }; P.BeginOutputReadLine();
    Port = int.Parse(Regex.Match(Line(l => l.Contains("--app=")), @"127\.0\.0\.1:(\d+)/").Groups[1].Value);
  }
  static void Run(string cmd, string args) { Process.Start(new ProcessStartInfo(cmd, args) { UseShellExecute = false }).WaitForExit(); }
  public string Line(Func<string, bool> match) {
    // Checks up to 200 times, 50 ms apart, which is about ten seconds. Each check returns the
    // earliest captured line that matches.
    for (int i = 0; i < 200; i++) { lock (output) { string l = output.FirstOrDefault(match); if (l != null) return l; } Thread.Sleep(50); }
    throw new TimeoutException("output: " + string.Join("\n", output));
  }
  public string At(string rel) { return Path.Combine(Home, rel); }
  public string Http(string method, string path, string body = "", string host = null, string origin = null) {
    using (var c = new TcpClient("127.0.0.1", Port)) using (var s = c.GetStream()) {
      byte[] b = Encoding.UTF8.GetBytes(body);
      byte[] head = Encoding.UTF8.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + Port) + "\r\n" + (origin == null ? "" : "Origin: " + origin + "\r\n") + "Content-Length: " + b.Length + "\r\n\r\n");
      s.Write(head, 0, head.Length); s.Write(b, 0, b.Length);
      // ReadToEnd returns the raw status line, headers and body once the server closes the
      // connection.
      using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
    }
  }
  public Dictionary<string, object> Api(string cmd, object args = null) {
    var json = new JavaScriptSerializer();
    // Commands with no arguments still send an empty args object.
    string res = Http("POST", "/api", json.Serialize(new { cmd, args = args ?? new { } }));
    // The body starts after the first blank line. JavaScriptSerializer turns small JSON integers
    // into int, which lets tests compare counts with int literals.
    return json.Deserialize<Dictionary<string, object>>(res.Substring(res.IndexOf("\r\n\r\n") + 4));
  }
  public void Dispose() { if (!P.HasExited) P.Kill(); P.WaitForExit(); try { Directory.Delete(Home, true); } catch { } }
}

public class KeyStageSyncTests {
  /// <summary>
  /// Sets the file's modified time hoursAgo hours before now. The default one-byte text "x" means
  /// three files add up to size 3.
  /// </summary>
  static string Write(string path, double hoursAgo = 0, string text = "x") {
    Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursAgo)); return path;
  }
  /// <summary>
  /// Gives milliseconds since the Unix epoch in UTC, the form scan's since takes. For example,
  /// 1970-01-01 00:00:01 UTC gives 1000.
  /// </summary>
  static double Ms(DateTime t) { return (t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
  static Dictionary<string, object> Sub(Dictionary<string, object> d, string k) { return (Dictionary<string, object>)d[k]; }

  [Fact] public void ServesPageAndIconOnlyToItsOwnHostAndQuits() {
    using (var app = new App()) {
      string page = app.Http("GET", "/");
      Assert.StartsWith("HTTP/1.1 200", page); Assert.Contains("text/html", page); Assert.Contains("StageKey Sync", page); Assert.Contains("\"/api\"", page);
      string icon = app.Http("GET", "/icon.png"); Assert.StartsWith("HTTP/1.1 200", icon); Assert.Contains("image/png", icon); Assert.Contains("PNG", icon);
      Assert.StartsWith("HTTP/1.1 403", app.Http("GET", "/", host: "localhost:" + app.Port));
      Assert.StartsWith("HTTP/1.1 403", app.Http("POST", "/api", "{\"cmd\":\"ping\"}", origin: "http://example.com"));
      Assert.StartsWith("HTTP/1.1 404", app.Http("GET", "/other"));
      // After quit answers ok, the process must exit within five seconds.
      Assert.Equal(true, app.Api("quit")["ok"]); Assert.True(app.P.WaitForExit(5000));
    }
  }

  [Fact] public void InfoNamesDesktopThenICloudAndFindsSoundManager() {
    using (var app = new App()) {
      var i = app.Api("info");
      Assert.Equal(app.At("Desktop/StageKey"), i["dest"]); Assert.Equal("Desktop › StageKey", i["destLabel"]); Assert.Equal(false, i["destCloud"]);
      Assert.Equal(true, Sub(i, "nsm")["found"]); Assert.Equal("Nord Sound Manager", Sub(i, "nsm")["name"]);
      // As soon as an iCloudDrive folder exists in the home folder, the next info call switches
      // dest to it.
      Directory.CreateDirectory(app.At("iCloudDrive")); i = app.Api("info");
      Assert.Equal(app.At("iCloudDrive/StageKey"), i["dest"]); Assert.Equal("iCloud Drive › StageKey", i["destLabel"]); Assert.Equal(true, i["destCloud"]);
    }
  }

  [Fact] public void PrepareMakesTheExportFolder() {
    using (var app = new App()) { Assert.Equal(true, app.Api("prepare")["ok"]); Assert.True(Directory.Exists(app.At("Desktop/Para StageKey"))); }
  }

  [Fact] public void ScanFindsNewFilesOnly() {
    using (var app = new App()) {
      Write(app.At("Desktop/Para StageKey/Nord Stage 3 Program List.html"), 0.5);
      Write(app.At("Downloads/Nord Electro 6 Program List.html"));
      foreach (string n in new[] { "a", "b", "c" }) Write(app.At("Desktop/Para StageKey/s3/" + n + ".ns3f"));
      foreach (string n in new[] { "a", "b", "c", "d" }) Write(app.At("Desktop/old/" + n + ".nlsp"), 48);   // más, pero de antes
      foreach (string n in new[] { "a", ".b", ".c", ".d" }) Write(app.At("Downloads/e6/" + n + ".ne6p"));  // más, pero ocultos
      // The Downloads list written now is expected over the export-folder list written half an
      // hour ago. s3 wins because old's four files are 48 hours old, before since, and e6 has only
      // one file that is not hidden.
      var r = app.Api("scan", new { since = Ms(DateTime.Now.AddHours(-1)) });
      var list = Sub(r, "list"); Assert.Equal("Nord Electro 6 Program List.html", list["name"]); Assert.Equal("Nord Electro 6", list["model"]);
      var p = Sub(r, "progs");
      Assert.Equal(app.At("Desktop/Para StageKey/s3"), p["dir"]); Assert.Equal(3, p["count"]); Assert.Equal("ns3f", p["ext"]); Assert.Equal("Nord Stage 3", p["model"]); Assert.Equal(3, p["size"]);
      // With an explicit dir and since 0, the old files count and no list is returned.
      r = app.Api("scan", new { dir = app.At("Desktop/old"), since = 0 });
      Assert.False(r.ContainsKey("list")); Assert.Equal("Nord Lead", Sub(r, "progs")["model"]); Assert.Equal(4, Sub(r, "progs")["count"]);
      // When since is five minutes in the future nothing qualifies, so the reply is an empty
      // object.
      Assert.Empty(app.Api("scan", new { since = Ms(DateTime.Now.AddMinutes(5)) }));
    }
  }

  // el diálogo se contesta con xdotool; uno ya cerrado puede seguir en la lista, así que se usa el nuevo
  static Dictionary<string, object> Pick(App app, string key) {
    // Lists the IDs of windows titled "Browse For Folder", one per line.
    Func<string[]> windows = () => { var x = Process.Start(new ProcessStartInfo("xdotool", "search --name \"Browse For Folder\"") { UseShellExecute = false, RedirectStandardOutput = true });
      string o = x.StandardOutput.ReadToEnd(); x.WaitForExit(); return o.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); };
    string[] before = windows(); Dictionary<string, object> res = null;
    // pickFolder blocks until the dialog is answered, so it runs on its own thread.
    var t = new Thread(() => res = app.Api("pickFolder", new { kind = "progs" })); t.Start();
    // Polls for up to ten seconds for a window that was not there before the call.
    string w = null; for (int i = 0; i < 100 && w == null; i++) { Thread.Sleep(100); w = windows().Except(before).FirstOrDefault(); }
    // The pause gives the dialog time to accept keys before one is sent.
    Assert.NotNull(w); Thread.Sleep(500);
    Process.Start(new ProcessStartInfo("xdotool", "windowfocus --sync " + w + " key --window " + w + " " + key) { UseShellExecute = false }).WaitForExit();
    Assert.True(t.Join(10000)); return res;
  }
  [Fact] public void PickFolderAnswersChosenFolderOrCancel() {
    using (var app = new App()) {
      // Return accepts the dialog's selection, which is expected to be the Desktop. Escape makes
      // the reply carry cancel instead of path.
      Assert.Equal(app.At("Desktop"), Pick(app, "Return")["path"]);
      Assert.Equal(true, Pick(app, "Escape")["cancel"]);
    }
  }

  [Fact] public void InstallReplacesProgramsAndZips() {
    using (var app = new App()) {
      string src = app.At("export"), dest = app.At("Desktop/StageKey"), root = Path.Combine(dest, "Nord Stage 3");
      Write(Path.Combine(src, "a.ns3f")); Write(Path.Combine(src, "b.ns3f")); Write(Path.Combine(src, "notes.txt"));
      string list = Write(Path.Combine(src, "Nord Stage 3 Program List.html"));
      // The stale program and the older zip are expected to be gone after install.
      Write(Path.Combine(root, "Programs (.ns3f)/stale.ns3f")); Write(Path.Combine(root, "Nord Stage 3 Programs 2020-01-01.zip"));
      var r = app.Api("install", new { dest, model = "Nord Stage 3", list, progs = src, ext = "ns3f" });
      // count is 2 because notes.txt is not an .ns3f file and is not copied.
      Assert.Equal(true, r["ok"]); Assert.Equal(2, r["count"]); Assert.Equal(1, r["lists"]); Assert.Equal(root, r["path"]); Assert.Equal(dest, r["root"]);
      Assert.True(File.Exists(Path.Combine(root, "Program lists/Nord Stage 3 Program List.html")));
      Assert.Equal(new[] { "a.ns3f", "b.ns3f" }, Directory.GetFiles(Path.Combine(root, "Programs (.ns3f)")).Select(Path.GetFileName).OrderBy(n => n));
      string zip = Assert.Single(Directory.GetFiles(root, "*.zip"));
      Assert.Equal("Nord Stage 3 Programs " + DateTime.Now.ToString("yyyy-MM-dd") + ".zip", Path.GetFileName(zip));
      // Zip entries sit at the top level, with no folder prefix.
      using (var z = new ZipArchive(File.OpenRead(zip))) Assert.Equal(new[] { "a.ns3f", "b.ns3f" }, z.Entries.Select(e => e.FullName).OrderBy(n => n));
      // Without dest, install fails with error "dest".
      r = app.Api("install", new { model = "Nord Stage 3" }); Assert.Equal(false, r["ok"]); Assert.Equal("dest", r["error"]);
    }
  }

  [Fact] public void ZipPacksTheFolderOntoTheDesktop() {
    using (var app = new App()) {
      Write(app.At("iCloudDrive/StageKey/Nord Piano/p.npno"));
      var r = app.Api("zip", new { path = app.At("iCloudDrive/StageKey") });
      Assert.Equal(app.At("Desktop/StageKey.zip"), r["path"]);
      // The zip goes to the Desktop, named after the folder, and its entries keep the folder name
      // as a prefix.
      using (var z = new ZipArchive(File.OpenRead((string)r["path"]))) Assert.Contains("StageKey/Nord Piano/p.npno", z.Entries.Select(e => e.FullName));
      r = app.Api("zip", new { path = app.At("nowhere") }); Assert.Equal(false, r["ok"]); Assert.Equal("Can't find the StageKey folder", r["error"]);
    }
  }

  [Fact] public void RevealAndOpenNSMStartTheirPrograms() {
    using (var app = new App()) {
      string f = Write(app.At("Desktop/x.zip"));
      // A file produces "explorer /select,<path>" in the output. A folder produces "explorer
      // <path>".
      app.Api("reveal", new { path = f }); app.Line(l => l == "explorer /select," + f);
      app.Api("reveal", new { path = app.At("Desktop") }); app.Line(l => l == "explorer " + app.At("Desktop"));
      Assert.Equal(true, app.Api("openNSM")["ok"]); app.Line(l => l == "Nord Sound Manager started");
    }
  }

  [Fact] public void OpenURLIgnoresOtherSchemesAndUnknownCommandsFail() {
    using (var app = new App()) {
      // A file: URL still answers ok.
      Assert.Equal(true, app.Api("openURL", new { url = "file:///etc/passwd" })["ok"]);
      Assert.Equal("cmd", app.Api("nothing")["error"]);
    }
  }

  [Fact] public void ExitsAboutThirtySecondsAfterTheLastRequest() {
    using (var app = new App()) {
      // After the last request the process is still running at 25 seconds and must exit within the
      // next 20, so between 25 and 45 seconds.
      app.Api("ping"); Assert.False(app.P.WaitForExit(25000)); Assert.True(app.P.WaitForExit(20000));
    }
  }
}
