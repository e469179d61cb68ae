// Unfinished: issue 3.
using System;
internal static class PairedDevices {
  internal static void Handle(string command, bool stopped, Action<string> publish) { }
}
