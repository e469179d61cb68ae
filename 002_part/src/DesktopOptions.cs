// Unfinished: issue 4.
using System;
using System.Drawing;
using System.Windows.Forms;
internal sealed class DesktopOptions : IDisposable {
  internal DesktopOptions(AirView owner, Action<string> publish, string dataFolder, bool preview) { }
  internal bool Closing(FormClosingEventArgs e, Rectangle restore) { return true; }
  internal void ExitForUpdate() { }
  internal void Handle(string command) { }
  internal void Allow(string service) { }
  internal static Screen Monitor(Form owner, string display) { return Screen.FromControl(owner); }
  public void Dispose() { }
}
