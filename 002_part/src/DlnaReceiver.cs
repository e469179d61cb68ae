// Unfinished: issue 6.
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
internal sealed class DlnaReceiver : IDisposable {
  internal DlnaReceiver(Form owner, Action<string> publish) { }
  internal void Attach(CoreWebView2 core) { }
  internal void Handle(string command) { }
  public void Dispose() { }
}
