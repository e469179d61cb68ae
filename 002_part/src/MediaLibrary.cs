// Unfinished: issue 5.
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
internal sealed class MediaLibrary : IDisposable {
  internal MediaLibrary(Form owner, Action<string> publish, string dataFolder) { }
  internal void Attach(CoreWebView2 core) { }
  internal void Handle(string command) { }
  public void Dispose() { }
}
