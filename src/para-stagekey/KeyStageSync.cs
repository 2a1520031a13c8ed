/*
 * Runs a single-instance desktop helper: a loopback-only HTTP server on a random port serves an
 * embedded page, opens it in a browser window, and answers JSON commands posted to /api. Handle
 * parses each request by hand, rejects requests whose Host or Origin does not match the server,
 * refreshes the idle timer and dispatches through Api. The helpers look for installed tools and
 * connected devices, scan user folders for recent program files and list pages, copy them into a
 * per-model folder with a dated zip, and zip the result for mailing. Main exits once requests stop
 * arriving, so the page must keep calling in, for example with ping, to keep the process alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Globalization;

static class KeyStageSync {
  /// <summary>
  /// MaxJsonLength is raised so large request and response bodies do not hit the serializer's
  /// default limit.
  /// </summary>
  static readonly JavaScriptSerializer JSON = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  /// <summary>
  /// Every user-facing string checks ES, which is true when the current UI language code is "es".
  /// </summary>
  static readonly bool ES = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";
  static readonly string HOME = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
  static readonly string DESKTOP = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
  static readonly string DOCS = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
  static readonly string DOWNLOADS = Path.Combine(HOME, "Downloads");
  static readonly string ICLOUD = Path.Combine(HOME, "iCloudDrive");
  static readonly string EXPORT_DIR = Path.Combine(DESKTOP, "Para StageKey");
  /// <summary>
  /// Scan counts only files whose lower-case extension is a key here, and reports the mapped name
  /// as the model.
  /// </summary>
  static readonly Dictionary<string, string> PROG_EXT = new Dictionary<string, string> {
    { "ns2p", "Nord Stage 2" }, { "ns3f", "Nord Stage 3" }, { "ns4f", "Nord Stage 4" },
    { "ne5p", "Nord Electro 5" }, { "ne6p", "Nord Electro 6" }, { "ne7p", "Nord Electro 7" },
    { "nlsp", "Nord Lead" }, { "npno", "Nord Piano" }
  };
  /// <summary>
  /// port is set in Main before the accept thread starts and is then only read, by Handle's Host
  /// and Origin check.
  /// </summary>
  static int port;
  /// <summary>
  /// lastPing and seen are written by request threads and read by Main's idle loop without locking.
  /// </summary>
  static DateTime lastPing = DateTime.Now;
  static bool seen;
  [STAThread] static void Main() {
    // The named mutex allows one running instance; a second launch shows a message and returns.
    bool first; var mutex = new Mutex(true, "KeyStageSync-1", out first);
    if (!first) { MessageBox.Show(ES ? "StageKey Sync ya está abierto." : "StageKey Sync is already open.", "StageKey Sync"); return; }
    Application.EnableVisualStyles();
    // Port 0 lets the OS choose a free port, which is read back on the next line.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port;
    // Each accepted connection goes to the thread pool; if accepting throws, the loop ends. The
    // thread is a background thread, so it does not keep the process alive.
    new Thread(() => { while (true) { try { TcpClient c = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); } catch { break; } } }) { IsBackground = true }.Start();
    OpenWindow("http://127.0.0.1:" + port + "/");
    // se cierra cuando el navegador deja de pedir cosas (30 s, o 180 s si nunca llegó a pedir nada)
    while (true) { Thread.Sleep(1000); double idle = (DateTime.Now - lastPing).TotalSeconds;
      // Example: after at least one accepted request, 31 s without another breaks the loop and
      // Main returns; before the first request the limit is 180 s.
      if (seen && idle > 30) break; if (!seen && idle > 180) break; }
    // Keeping the mutex referenced up to here stops the GC from collecting it, and so freeing its
    // name, while the loop runs.
    GC.KeepAlive(mutex);
  }
  static void OpenWindow(string url) {
    // The browser executable is looked up under both program-files folders and local app data; the
    // first path that exists is used.
    string edge = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Select(d => Path.Combine(d, "Microsoft\\Edge\\Application\\msedge.exe")).FirstOrDefault(File.Exists);
    // A found browser is started in app mode with its own profile folder under local app data,
    // giving a bare window apart from the user's normal profile. With no browser found, or if the
    // start throws, the URL goes to the shell's default handler.
    try { if (edge != null) { string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StageKey Sync", "Edge");
        Process.Start(new ProcessStartInfo(edge, "--app=\"" + url + "\" --window-size=900,760 --no-first-run --no-default-browser-check --user-data-dir=\"" + prof + "\"") { UseShellExecute = false }); }
      else Process.Start(url); } catch { Process.Start(url); }
  }
  static void Handle(TcpClient c) {
    using (c) using (NetworkStream s = c.GetStream()) {
      try {
        // The header is read one byte at a time so that no body bytes are consumed past the blank
        // line. Reading stops at 16384 chars, and a client that closes first gets no reply.
        var head = new StringBuilder(); var b = new byte[1]; while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 16384) { if (s.Read(b, 0, 1) <= 0) return; head.Append((char)b[0]); }
        string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
        // The path is the second token with any query string removed; a request line with a single
        // token yields "/".
        string[] first = lines[0].Split(' '); string method = first[0]; string path = first.Length > 1 ? first[1].Split('?')[0] : "/";
        // Header names are lower-cased. A repeated header name makes ToDictionary throw, and the
        // outer catch then closes the connection silently.
        var h = lines.Skip(1).Where(l => l.Contains(":")).ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim().ToLowerInvariant(), l => l.Substring(l.IndexOf(':') + 1).Trim());
        string host; h.TryGetValue("host", out host); string origin; h.TryGetValue("origin", out origin);
        if (host != "127.0.0.1:" + port || (origin != null && origin != "http://127.0.0.1:" + port)) { Send(s, 403, "text/plain", Encoding.UTF8.GetBytes("no")); return; }
        // A missing or unparsable Content-Length means no body is read. Otherwise reading stops at
        // len bytes or when the stream ends.
        int len = 0; string cl; if (h.TryGetValue("content-length", out cl)) int.TryParse(cl, out len);
        var data = new byte[len]; int got = 0; while (got < len) { int k = s.Read(data, got, len - got); if (k <= 0) break; got += k; }
        // Only requests that pass the header check refresh the idle timer.
        lastPing = DateTime.Now; seen = true;
        if (method == "GET" && (path == "/" || path == "/index.html")) Send(s, 200, "text/html; charset=utf-8", Res("index.html"));
        else if (method == "GET" && path == "/icon.png") Send(s, 200, "image/png", Res("icon.png"));
        else if (method == "POST" && path == "/api") {
          // The body must be a JSON object with a string "cmd"; "args" is used only when it is an
          // object. Bad JSON or a missing cmd throws outside the inner try, so the connection
          // closes with no response.
          var req = JSON.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
          var args = req.ContainsKey("args") && req["args"] is Dictionary<string, object> ? (Dictionary<string, object>)req["args"] : new Dictionary<string, object>();
          // A command's exception becomes {ok:false, error:message}, still sent with status 200.
          object res; try { res = Api((string)req["cmd"], args); } catch (Exception ex) { res = new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }; }
          Send(s, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JSON.Serialize(res)));
          // For quit, the reply is written first and the short sleep lets it reach the client
          // before the process ends.
          if ((string)req["cmd"] == "quit") { Thread.Sleep(200); Environment.Exit(0); }
        } else Send(s, 404, "text/plain", Encoding.UTF8.GetBytes("404"));
      } catch { return; }
    }
  }
  static void Send(Stream s, int code, string type, byte[] data) {
    // The status text is "OK" for every code; Connection: close matches the
    // one-request-per-connection handling.
    byte[] hdr = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " OK\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
    s.Write(hdr, 0, hdr.Length); s.Write(data, 0, data.Length);
  }
  /// <summary>
  /// The resource is matched by name suffix. First throws when nothing matches, and Handle turns
  /// that into a closed connection.
  /// </summary>
  static byte[] Res(string name) { Assembly asm = Assembly.GetExecutingAssembly(); string res = asm.GetManifestResourceNames().First(n => n.EndsWith(name));
    using (Stream st = asm.GetManifestResourceStream(res)) using (var ms = new MemoryStream()) { st.CopyTo(ms); return ms.ToArray(); } }

  // ---- API ----
  static Dictionary<string, object> D(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
  /// <summary>
  /// Non-null values come back as invariant-culture text, so a number arrives as "12.5" whatever
  /// the locale; a missing or null value gives null.
  /// </summary>
  static string Str(Dictionary<string, object> a, string k) { object v; return a.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
  /// <summary>
  /// An unknown command returns {error:"cmd"}. Commands that start processes return without waiting
  /// for them.
  /// </summary>
  static object Api(string cmd, Dictionary<string, object> a) {
    switch (cmd) {
      case "ping": return D("ok", true);
      case "info": return Info();
      case "prepare": Directory.CreateDirectory(EXPORT_DIR); return D("ok", true);
      case "nord": return Nord();
      // ok reports whether an executable was found; it is started with its own folder as the
      // working directory.
      case "openNSM": { string nsm = FindNSM(); if (nsm != null) Process.Start(new ProcessStartInfo(nsm) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(nsm) }); return D("ok", nsm != null); }
      // Only http and https URLs go to the shell; anything else is ignored but still answered with
      // ok.
      case "openURL": { string u = Str(a, "url"); if (u != null && (u.StartsWith("https://") || u.StartsWith("http://"))) Process.Start(u); return D("ok", true); }
      // A file is shown selected in Explorer and a folder is opened; a path that is neither does
      // nothing.
      case "reveal": { string p = Str(a, "path"); if (p != null) { if (File.Exists(p)) Process.Start("explorer.exe", "/select,\"" + p + "\""); else if (Directory.Exists(p)) Process.Start("explorer.exe", "\"" + p + "\""); } return D("ok", true); }
      case "scan": {
        // since is in milliseconds since the Unix epoch; when it is missing or null, 0 turns the
        // age filter off.
        double since = 0; object o; if (a.TryGetValue("since", out o) && o != null) since = Convert.ToDouble(o, CultureInfo.InvariantCulture);
        return Scan(since, Str(a, "dir")); }
      case "pickFolder": return PickFolder(Str(a, "kind") ?? "");
      case "install": return Install(a);
      case "zip": return Zip(Str(a, "path"));
      // The zip, if it exists, is revealed in Explorer, and the mail client opens with an escaped
      // subject and body; the mailto link carries no attachment.
      case "mail": { string zip = Str(a, "zip"); if (zip != null && File.Exists(zip)) Process.Start("explorer.exe", "/select,\"" + zip + "\""); Process.Start("mailto:?subject=" + Uri.EscapeDataString(Str(a, "subject") ?? "StageKey") + "&body=" + Uri.EscapeDataString(Str(a, "body") ?? "")); return D("ok", true); }
      case "quit": return D("ok", true);
    }
    return D("error", "cmd");
  }
  /// <summary>Buscar Nord Sound Manager, prefiriendo el de la última versión instalada.</summary>
  static string FindNSM() {
    // Every exe whose name contains "Sound Manager" is collected from the matching top-level
    // folders. Distinct skips a root when two special folders resolve to the same path.
    var found = new List<string>();
    foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Distinct()) {
      // An exception inside a root stops the search of that root but keeps the matches already
      // found.
      try { foreach (string sm in Directory.GetDirectories(root).Where(d =>
          Path.GetFileName(d).StartsWith("Nord", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(d).StartsWith("Clavia", StringComparison.OrdinalIgnoreCase))) {
        foreach (string f in Directory.GetFiles(sm, "*.exe", SearchOption.AllDirectories))
          if (Path.GetFileName(f).IndexOf("Sound Manager", StringComparison.OrdinalIgnoreCase) >= 0) found.Add(f);
      } } catch { }
    }
    // Digit runs are padded to six places so text order follows numeric order: "…9…" becomes
    // "000009" and sorts before "000010". The last entry is then the highest version, or null when
    // there are none.
    return found.OrderBy(f => Regex.Replace(f, @"\d+", m => m.Value.PadLeft(6, '0'))).LastOrDefault();
  }
  static object Info() {
    string nsm = FindNSM(); bool icloud = Directory.Exists(ICLOUD);
    // diskFree is the free space on the drive that holds the user profile, or 0 if it cannot be
    // read.
    long free = 0; try { free = new DriveInfo(Path.GetPathRoot(HOME)).AvailableFreeSpace; } catch { }
    // The default destination is StageKey inside ICLOUD when that folder exists, and otherwise on
    // the desktop.
    string dest = icloud ? Path.Combine(ICLOUD, "StageKey") : Path.Combine(DESKTOP, "StageKey");
    return D("os", "win", "nsm", D("found", nsm != null, "name", nsm != null ? Path.GetFileNameWithoutExtension(nsm) : ""),
      "icloud", D("found", icloud, "path", icloud ? ICLOUD : ""), "diskFree", (double)free, "exportDir", EXPORT_DIR,
      "dest", dest, "destLabel", icloud ? "iCloud Drive › StageKey" : (ES ? "Escritorio › StageKey" : "Desktop › StageKey"), "destCloud", icloud);
  }
  static object Nord() {
    // The first matching Plug and Play device returns at once. Its own name is reported only if it
    // contains the same word the query filters on; otherwise the generic label is used.
    try { using (var sr = new ManagementObjectSearcher("SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_0FFE%' OR Name LIKE '%Nord%'"))
      foreach (ManagementObject mo in sr.Get()) { string n = Convert.ToString(mo["Name"]) ?? "Nord"; return D("connected", true, "name", n.IndexOf("Nord", StringComparison.OrdinalIgnoreCase) >= 0 ? n : "Nord"); } } catch { }
    // No match and a WMI failure both report not connected.
    return D("connected", false);
  }
  /// <summary>Buscar ficheros que no estaban antes: programas (todas las extensiones conocidas) y listas.</summary>
  static object Scan(double since, string dir) {
    // since is converted from UTC epoch milliseconds to local time to compare with LastWriteTime;
    // 0 gives MinValue, so every file passes.
    DateTime limit = since > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(since).ToLocalTime() : DateTime.MinValue;
    // donde mirar: la carpeta indicada, si no las de siempre
    var roots = dir != null ? new[] { dir } : new[] { EXPORT_DIR, DESKTOP, DOCS, DOWNLOADS };
    // Program files are counted per "folder|ext" key so that one folder and extension can win
    // later.
    var lists = new List<FileInfo>(); var progDirs = new Dictionary<string, int>();
    // Roots overlap (EXPORT_DIR lies inside DESKTOP), and the case-insensitive set stops a folder
    // from being scanned twice.
    var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    Action<string, int> walk = null;
    walk = (d, depth) => {
      // Roots start at depth 1, so the roots and two levels of subfolders below them are scanned.
      if (depth > 3 || !seenDirs.Add(d)) return;
      try { foreach (FileInfo f in new DirectoryInfo(d).GetFiles()) { if ((f.Attributes & FileAttributes.Hidden) != 0 || f.LastWriteTime < limit) continue;
          string ext = f.Extension.TrimStart('.').ToLowerInvariant();
          if ((ext == "html" || ext == "htm") && f.Name.IndexOf("program", StringComparison.OrdinalIgnoreCase) >= 0) lists.Add(f);
          else if (PROG_EXT.ContainsKey(ext)) { string k = f.DirectoryName + "|" + ext; int c; progDirs.TryGetValue(k, out c); progDirs[k] = c + 1; }
        } foreach (string sub in Directory.GetDirectories(d)) { if ((new DirectoryInfo(sub).Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0) walk(sub, depth + 1); }
      } catch { }
    };
    foreach (string r in roots) if (Directory.Exists(r)) walk(r, 1);
    var res = new Dictionary<string, object>();
    var newest = lists.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
    // The model is the list name before " Program": "Stage Program List.html" gives "Stage"; if
    // the match is at position 0 or absent, "Nord" is used.
    if (newest != null) { int sp = newest.Name.IndexOf(" Program", StringComparison.OrdinalIgnoreCase); res["list"] = D("path", newest.FullName, "name", newest.Name, "model", sp > 0 ? newest.Name.Substring(0, sp) : "Nord", "size", newest.Length); }
    if (progDirs.Count > 0) {
      // Ties go to whichever key the ordering sees first.
      var top = progDirs.OrderByDescending(p => p.Value).First();            // la carpeta con más programas
      string[] k = top.Key.Split('|'); string progDir = k[0], ext = k[1];
      // The winning folder is listed again without the age filter, so count and size cover all its
      // files of that extension, not just the new ones.
      var files = new DirectoryInfo(progDir).GetFiles("*." + ext).Where(f => f.Extension.Equals("." + ext, StringComparison.OrdinalIgnoreCase)).ToList();
      res["progs"] = D("dir", progDir, "count", files.Count, "ext", ext, "model", PROG_EXT[ext], "size", files.Sum(f => f.Length));
    }
    return res;
  }
  static object PickFolder(string kind) {
    string path = null;
    // FolderBrowserDialog needs an STA thread, so it runs on a new one while the request thread
    // waits on Join. The zero-size topmost owner form brings the dialog above the browser window.
    var th = new Thread(() => { using (Form f = new Form { TopMost = true, ShowInTaskbar = false, Width = 0, Height = 0, StartPosition = FormStartPosition.CenterScreen })
      using (var fb = new FolderBrowserDialog()) {
        fb.Description = kind == "dest" ? (ES ? "Elige dónde guardar la carpeta StageKey" : "Choose where to save the StageKey folder")
          : kind == "list" ? (ES ? "Elige la carpeta donde guardaste las listas" : "Choose the folder where you saved the lists")
          : (ES ? "Elige la carpeta con los programas del Nord" : "Choose the folder with the Nord programs");
        fb.ShowNewFolderButton = true; fb.SelectedPath = kind == "dest" && Directory.Exists(ICLOUD) ? ICLOUD : DESKTOP;
        f.Show(); f.Activate(); if (fb.ShowDialog(f) == DialogResult.OK) path = fb.SelectedPath; } });
    th.SetApartmentState(ApartmentState.STA); th.Start(); th.Join();
    // Closing the dialog without OK leaves path null and reports cancel.
    return path == null ? D("cancel", true) : D("path", path);
  }
  /// <summary>Ordenar los ficheros en la carpeta elegida, con nombres claros y fecha.</summary>
  static object Install(Dictionary<string, object> a) {
    string dest = Str(a, "dest"); if (dest == null) return D("ok", false, "error", "dest");
    // Slashes become dashes so the model stays a single folder name: "A/B" becomes "A-B".
    string model = (Str(a, "model") ?? "Nord").Replace("\\", "-").Replace("/", "-");
    string root = Path.Combine(dest, model);
    int np = 0, nl = 0; Directory.CreateDirectory(root);
    string list = Str(a, "list");
    // The list is copied into the lists subfolder, replacing a file with the same name; nl is 0 or
    // 1.
    if (list != null && File.Exists(list)) { string sub = Path.Combine(root, ES ? "Listas de programas" : "Program lists"); Directory.CreateDirectory(sub);
      File.Copy(list, Path.Combine(sub, Path.GetFileName(list)), true); nl = 1; }
    string progs = Str(a, "progs"); string pext = Str(a, "ext");
    if (progs != null && pext != null && Directory.Exists(progs)) {
      string d = Path.Combine(root, (ES ? "Programas" : "Programs") + " (." + pext + ")");
      // Programs are first copied into a staging folder, cleared of any leftovers, which then
      // replaces d as a whole. d ends up holding only this run's files.
      string tmp = Path.Combine(root, ".nuevo"); if (Directory.Exists(tmp)) Directory.Delete(tmp, true); Directory.CreateDirectory(tmp);
      foreach (string f in Directory.GetFiles(progs, "*." + pext).Where(f => f.EndsWith("." + pext, StringComparison.OrdinalIgnoreCase))) { File.Copy(f, Path.Combine(tmp, Path.GetFileName(f)), true); np++; }
      // el ordenador solo guarda los programas actuales de esta instalación
      if (Directory.Exists(d)) Directory.Delete(d, true); Directory.Move(tmp, d);
      // Older zips in the model folder are deleted; any deletion that fails is skipped.
      foreach (string z in Directory.GetFiles(root, "*.zip")) { try { File.Delete(z); } catch { } }
      // The zip name is the model, the word Programs and the current date in yyyy-MM-dd. It holds
      // d's contents without the folder itself.
      string zip = Path.Combine(root, model + (ES ? " Programas " : " Programs ") + DateTime.Now.ToString("yyyy-MM-dd") + ".zip");
      ZipFile.CreateFromDirectory(d, zip, CompressionLevel.Optimal, false);
    }
    // bytes counts everything under the model folder, including the new zip and earlier lists.
    return D("ok", true, "count", np, "lists", nl, "bytes", Size(root), "path", root, "root", dest);
  }
  /// <summary>Comprimir la carpeta StageKey ya terminada en el escritorio, lista para enviar por correo.</summary>
  static object Zip(string path) {
    if (path == null || !Directory.Exists(path)) return D("ok", false, "error", (ES ? "No encuentro la carpeta StageKey" : "Can't find the StageKey folder"));
    // The zip always goes to the desktop as StageKey.zip, replacing an existing one. The true flag
    // puts the chosen folder itself at the top of the archive.
    string z = Path.Combine(DESKTOP, "StageKey.zip"); if (File.Exists(z)) File.Delete(z);
    ZipFile.CreateFromDirectory(path, z, CompressionLevel.Optimal, true);
    return D("ok", true, "path", z, "bytes", new FileInfo(z).Length);
  }
  /// <summary>
  /// Sums file sizes in all subfolders; any error returns 0.
  /// </summary>
  static long Size(string d) { try { return new DirectoryInfo(d).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); } catch { return 0; } }
}
