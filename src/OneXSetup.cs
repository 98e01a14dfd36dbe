/*
 * A one-window Windows installer that checks for the packaged app archive next to itself, then
 * downloads a desktop runtime zip and an agent package tarball into a per-run temp folder. It
 * verifies each download against an expected hash before unpacking it. Files are then assembled
 * under the user's local Programs folder, with the runtime executable renamed and the app archive,
 * agent binaries and icon placed beside it. Desktop and Start menu shortcuts are written and the
 * app is launched. The button first starts the install, and once an install succeeds it closes the
 * window.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

class OneXSetup : Form {
 Label status = new Label();
 ProgressBar progress = new ProgressBar();
 Button install = new Button();
 string stage;
 /// <summary>
 /// Returns the environment variable if it is set and otherwise the default, so each URL and hash
 /// below can be overridden per machine.
 /// </summary>
 static string Setting(string name, string value) { return Environment.GetEnvironmentVariable(name) ?? value; }
 [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new OneXSetup()); }
 OneXSetup() {
  Text = "Install OneX"; Width = 520; Height = 240; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
  status.SetBounds(26, 25, 450, 70); status.Text = "OneX for Windows\nInstall the desktop app and its official Electron / Codex runtimes. Internet required. Your existing chats are preserved.";
  progress.SetBounds(26, 105, 450, 15); install.SetBounds(326, 140, 150, 35); install.Text = "Install OneX";
  // A Tag of "done" is set only after a successful install, so later clicks close the window
  // instead of installing again.
  install.Click += async (s, e) => { if (Convert.ToString(install.Tag) == "done") { Close(); return; } await Run(); };
  Controls.AddRange(new Control[] { status, progress, install });
 }
 async Task Download(string url, string file, string algorithm, string expected) {
  using (var c = new WebClient()) {
   // The progress percentage is clamped to 0–100 before it is assigned, so a value of 130 shows as
   // 100 and -5 shows as 0.
   c.DownloadProgressChanged += (s, e) => progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); await c.DownloadFileTaskAsync(new Uri(url), file); }
  using (var hash = HashAlgorithm.Create(algorithm))
  using (var s = File.OpenRead(file)) {
   byte[] b = hash.ComputeHash(s);
   // SHA512 digests are compared as Base64 and every other algorithm as lowercase hex without
   // dashes, so the bytes AB 01 compare as "ab01"; the expected string must use the matching form.
   string actual = algorithm == "SHA512" ? Convert.ToBase64String(b) : BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
   if (actual != expected) throw new Exception("Download verification failed. Installation stopped.");
  }
 }
 static void CopyTree(string src, string dst) {
  Directory.CreateDirectory(dst);
  foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
  // Recurses depth-first, so each nested folder is recreated under dst and existing files are
  // overwritten.
  foreach (string d in Directory.GetDirectories(src)) CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
 }
 static void Shortcut(string file, string exe, string working) {
  // WScript.Shell is reached through late-bound COM calls, so every member is invoked by name
  // through reflection.
  object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
  object link = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { file });
  Type lt = link.GetType();
  lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { exe });
  lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { working });
  lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.Combine(working, "onex.ico") });
  lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
 }
 async Task Run() {
  install.Enabled = false;
  try {
   string source = AppDomain.CurrentDomain.BaseDirectory;
   if (!File.Exists(Path.Combine(source, "app.asar"))) throw new Exception("Extract the complete OneX download first, then open OneXSetup.exe.");
   // Each run gets a fresh unique folder, so a failed or retried run never reuses a half-extracted
   // earlier download.
   stage = Path.Combine(Path.GetTempPath(), "OneX-install-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
   // TLS 1.2 is selected for the whole process before the first HTTPS download.
   ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
   status.Text = "Downloading verified Electron runtime…";
   string zip = Path.Combine(stage, "electron.zip");
   await Download(Setting("ONEX_ELECTRON_URL", "https://github.com/electron/electron/releases/download/v45.4.1/electron-v45.4.1-win32-x64.zip"), zip, "SHA256", Setting("ONEX_ELECTRON_SHA256", "2ba6223afa9121f42831fefe92c434334907540165294fc56697449d12e7cfe9"));
   string runtime = Path.Combine(stage, "app"); await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(zip, runtime));
   status.Text = "Downloading verified Codex agent engine…";
   string tgz = Path.Combine(stage, "codex.tgz");
   await Download(Setting("ONEX_CODEX_URL", "https://registry.npmjs.org/@openai/codex/-/codex-0.170.0-win32-x64.tgz"), tgz, "SHA512", Setting("ONEX_CODEX_SHA512", "eNlCGvSTKMegqo1R0PPfAf0jOQp8OGfWH8WX2UyTtRN6E/YOecJnz4n1X9lIb02O8Zda/Lv6/WST7+8mufTVSw=="));
   string unpack = Path.Combine(stage, "codex"); Directory.CreateDirectory(unpack);
   // The system tar.exe unpacks the tarball on a worker thread, and a nonzero exit code aborts the
   // install.
   await Task.Run(() => { var p = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe"), "-xzf \"" + tgz + "\" -C \"" + unpack + "\"") { UseShellExecute = false, CreateNoWindow = true }; using (var x = System.Diagnostics.Process.Start(p)) { x.WaitForExit(); if (x.ExitCode != 0) throw new Exception("Could not extract the Codex engine."); } });
   // Package tarballs unpack under a top-level "package" folder, so the agent binaries are looked
   // up under that path.
   string codex = Path.Combine(unpack, "package", "vendor", "x86_64-pc-windows-msvc");
   if (!File.Exists(Path.Combine(codex, "bin", "codex.exe"))) throw new Exception("Agent runtime was not found in the verified package.");
   string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OneX");
   status.Text = "Installing OneX…";
   // Only processes whose executable path matches the install target are closed. Each gets five
   // seconds after its window is asked to close before it is killed, and errors such as denied
   // module access are ignored.
   foreach (var p in System.Diagnostics.Process.GetProcessesByName("OneX")) {
    try { if (Path.GetFullPath(p.MainModule.FileName) .Equals(Path.Combine(target, "OneX.exe"), StringComparison.OrdinalIgnoreCase)) { p.CloseMainWindow(); if (!p.WaitForExit(5000)) p.Kill(); } } catch { }
   }
   // The old executable is deleted before the rename because File.Move fails when the destination
   // exists. The runtime must be copied first, since the rename and the resources folder both
   // depend on it.
   await Task.Run(() => { Directory.CreateDirectory(target); CopyTree(runtime, target); if (File.Exists(Path.Combine(target, "OneX.exe"))) File.Delete(Path.Combine(target, "OneX.exe")); File.Move(Path.Combine(target, "electron.exe"), Path.Combine(target, "OneX.exe")); Directory.CreateDirectory(Path.Combine(target, "resources")); File.Copy(Path.Combine(source, "app.asar"), Path.Combine(target, "resources", "app.asar"), true); CopyTree(codex, Path.Combine(target, "resources", "codex")); File.Copy(Path.Combine(source, "onex.ico"), Path.Combine(target, "onex.ico"), true); });
   string exe = Path.Combine(target, "OneX.exe"); Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OneX.lnk"), exe, target);
   string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "OneX"); Directory.CreateDirectory(menu); Shortcut(Path.Combine(menu, "OneX.lnk"), exe, target);
   status.Text = "OneX is installed. Launching your workspace…"; progress.Value = 100;
   var launch = new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = target, UseShellExecute = true}; System.Diagnostics.Process.Start(launch);
   // Restoring the button only here and in the catch keeps it disabled for the whole run.
   install.Text = "Close"; install.Enabled = true; install.Tag = "done";
  } catch (Exception ex) { status.Text = "Installation could not finish: " + ex.Message; install.Text = "Retry"; install.Enabled = true; }
  // The downloads and unpacked runtimes are removed after every run; one still held open stays in the temp folder.
  finally { try { Directory.Delete(stage, true); } catch { } }
 }
}
