using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class OneXSetupTests {
 static readonly Type Setup = Type.GetType("OneXSetup, OneXSetup");
 static T Get<T>(Form f, string name) { return (T)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }
 static Form NewForm() { WindowsFormsSynchronizationContext.AutoInstall = false; var f = (Form)Activator.CreateInstance(Setup, true); f.Show(); return f; }

 [Fact] public void WithoutAppAsarTheInstallStopsAndOffersRetry() {
  using (Form f = NewForm()) {
   Button install = Get<Button>(f, "install");
   Assert.Equal("Install OneX", f.Text); Assert.Equal("Install OneX", install.Text);
   install.PerformClick();
   Assert.Equal("Installation could not finish: Extract the complete OneX download first, then open OneXSetup.exe.", Get<Label>(f, "status").Text);
   Assert.Equal("Retry", install.Text); Assert.True(install.Enabled);
  }
 }
}
