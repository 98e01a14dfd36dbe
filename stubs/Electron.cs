// Stand-in for the Electron runtime (electron.exe, installed as OneX.exe): says that OneX started and where, then exits.
class Electron {
 static void Main() { System.Console.WriteLine("OneX started in " + System.AppDomain.CurrentDomain.BaseDirectory); }
}
