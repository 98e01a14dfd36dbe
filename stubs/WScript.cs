// Stand-in for Windows' WScript.Shell COM object: CreateShortcut and a shortcut whose Save()
// writes its target, working folder and icon to the .lnk path as plain text lines.
using System.IO;
using System.Runtime.InteropServices;

namespace WScript {
 [ProgId("WScript.Shell")] public class Shell {
  public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
 }
 public class Shortcut {
  readonly string path;
  public Shortcut(string path) { this.path = path; }
  public string TargetPath { get; set; }
  public string WorkingDirectory { get; set; }
  public string IconLocation { get; set; }
  public void Save() { File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation }); }
 }
}
