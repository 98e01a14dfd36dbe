/*
 * Tests the OneXSetup form through reflection, without a visible user. The static setup builds a
 * temporary folder tree with a compiled Electron stub (zipped) and two tar.gz packages, and points
 * XDG and PATH at it. Before each test, the constructor restores app.asar and re-offers both
 * payloads with matching digests, so a theory case that changed them cannot affect later tests.
 * Each test creates the form, calls its private Run and checks the status label, the button and
 * the files under Target.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Payloads made from stubs/ are offered through the ONEX_ settings as file:// URLs; the install folder, desktop
// and Start menu (the working folder under Mono) lie in a temp folder.
public class OneXSetupTests {
 /// <summary>
 /// Resolved by assembly-qualified name; every reflection helper below depends on it.
 /// </summary>
 static readonly Type Setup = Type.GetType("OneXSetup, OneXSetup");
 /// <summary>
 /// Program ends with a slash so file names can be appended directly; Stubs is five levels above
 /// the test binary folder.
 /// </summary>
 static readonly string Program = AppDomain.CurrentDomain.BaseDirectory + "/", Stubs = Path.GetFullPath(Program + "../../../../../stubs");
 static readonly string Root = Path.Combine(Path.GetTempPath(), "OneXSetup.Tests-" + Guid.NewGuid().ToString("N")), Target = Root + "/data/Programs/OneX";
 /// <summary>
 /// Field initializers run in textual order before the static constructor body, so both packages
 /// exist before any test starts.
 /// </summary>
 static readonly string Electron = Root + "/e/electron.exe", Zip = Root + "/electron.zip", Codex = Tar("codex", "bin/codex.exe"), NoAgent = Tar("noagent", "README");
 /// <summary>
 /// Writes a file whose content is the package name under package/vendor/x86_64-pc-windows-msvc and
 /// packs it with the system tar. For example, Tar("codex", "bin/codex.exe") yields Root/codex.tgz;
 /// NoAgent holds only a README.
 /// </summary>
 static string Tar(string name, string file) {
  string dir = Root + "/" + name, f = dir + "/package/vendor/x86_64-pc-windows-msvc/" + file;
  Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, name);
  Process.Start("tar", "-czf " + dir + ".tgz -C " + dir + " package").WaitForExit();
  return dir + ".tgz";
 }
 static OneXSetupTests() {
  Directory.CreateDirectory(Root + "/desktop"); Directory.CreateDirectory(Root + "/config"); Directory.CreateDirectory(Root + "/e");
  File.WriteAllText(Root + "/config/user-dirs.dirs", "XDG_DESKTOP_DIR=\"" + Root + "/desktop\"\n");
  // A failed compile fails type initialization, so every test in the class fails.
  Assert.False(CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromFile(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Electron }, Stubs + "/Electron.cs").Errors.HasErrors);
  // Zipped only after the stub executable exists in Root/e.
  ZipFile.CreateFromDirectory(Root + "/e", Zip);
  Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root + "/data"); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root + "/config");
  Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
  // With AutoInstall off, creating a form installs no WinForms synchronization context, so the
  // blocking Wait in Run has no UI-thread context to post continuations to.
  WindowsFormsSynchronizationContext.AutoInstall = false; Environment.CurrentDirectory = Root;
 }
 public OneXSetupTests() { File.Copy(Stubs + "/app.asar", Program + "app.asar", true); Offer("ELECTRON_SHA256", Zip); Offer("CODEX_SHA512", Codex); }
 static void Offer(string setting, string file) {
  // The algorithm name is the setting's last six characters, such as SHA256 or SHA512.
  byte[] hash = HashAlgorithm.Create(setting.Substring(setting.Length - 6)).ComputeHash(File.ReadAllBytes(file));
  // For example, ELECTRON_SHA256 sets ONEX_ELECTRON_URL.
  Environment.SetEnvironmentVariable("ONEX_" + setting.Split('_')[0] + "_URL", new Uri(file).AbsoluteUri);
  // SHA512 digests are given as Base64 and SHA256 digests as lowercase hex without dashes.
  Environment.SetEnvironmentVariable("ONEX_" + setting, setting.EndsWith("512") ? Convert.ToBase64String(hash) : BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
 }
 static T Get<T>(Form f, string name) { return (T)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }
 static Form NewForm() { var f = (Form)Activator.CreateInstance(Setup, true); f.Show(); return f; }
 /// <summary>
 /// Awaits the install directly, unlike PerformClick, which does not wait for it.
 /// </summary>
 static void Run(Form f) { ((Task)Setup.GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null)).Wait(); }
 /// <summary>
 /// Sorted paths joined with their contents, or empty when nothing is installed, so two snapshots
 /// compare equal only when the install folder is unchanged.
 /// </summary>
 static string Snapshot() { return Directory.Exists(Target) ? string.Join("\n", Directory.GetFiles(Target, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => f + File.ReadAllText(f))) : ""; }

 [Fact] public void WithoutAppAsarTheInstallStopsAndOffersRetry() {
  File.Delete(Program + "app.asar");
  using (Form f = NewForm()) {
   Button install = Get<Button>(f, "install");
   Assert.Equal("Install OneX", f.Text); Assert.Equal("Install OneX", install.Text);
   install.PerformClick();
   Assert.Equal("Installation could not finish: Extract the complete OneX download first, then open OneXSetup.exe.", Get<Label>(f, "status").Text);
   Assert.Equal("Retry", install.Text); Assert.True(install.Enabled);
  }
 }

 [Fact] public void InstallsShortcutsLaunchesAndCloses() {
  Form f = NewForm(); Button install = Get<Button>(f, "install"); string exe = Target + "/OneX.exe";
  Run(f);
  Assert.Equal("OneX is installed. Launching your workspace…", Get<Label>(f, "status").Text); Assert.Equal("Close", install.Text);
  foreach (string file in new[] { "resources/app.asar", "resources/codex/bin/codex.exe", "onex.ico" }) Assert.True(File.Exists(Target + "/" + file), file);
  Assert.Equal(exe, File.ReadAllLines(Root + "/desktop/OneX.lnk")[0]); Assert.Equal(exe, File.ReadAllLines(Root + "/Programs/OneX/OneX.lnk")[0]);
  // Changes the installed exe, so the second Run must overwrite existing files.
  File.WriteAllText(exe, "earlier OneX"); Run(f);
  Assert.Equal(File.ReadAllBytes(Electron), File.ReadAllBytes(exe));
  // Once installed, the button closes the form; this also disposes it without a using block.
  install.PerformClick(); Assert.True(f.IsDisposed);
 }

 [Theory]
 [InlineData("wrong hash", "Download verification failed. Installation stopped.")]
 [InlineData("no gzip", "Could not extract the Codex engine.")]
 [InlineData("no agent", "Agent runtime was not found in the verified package.")]
 public void AFailureChangesNothingAndOffersRetry(string fault, string message) {
  // The other faults keep valid digests: app.asar verifies but is not gzip, and NoAgent verifies
  // but lacks the agent.
  if (fault == "wrong hash") Environment.SetEnvironmentVariable("ONEX_ELECTRON_SHA256", new string('0', 64));
  else Offer("CODEX_SHA512", fault == "no gzip" ? Stubs + "/app.asar" : NoAgent);
  string before = Snapshot();
  using (Form f = NewForm()) {
   Button install = Get<Button>(f, "install");
   Run(f);
   Assert.Equal("Installation could not finish: " + message, Get<Label>(f, "status").Text);
   Assert.Equal("Retry", install.Text); Assert.True(install.Enabled); Assert.Equal(before, Snapshot());
  }
 }
}
