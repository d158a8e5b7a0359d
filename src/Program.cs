/*
 * Starts CylaRex.exe from an "app" folder beside this executable, returning 1 if it is missing and
 * 0 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
internal class Program {
  private static int Main(string[] args) {
    var appExe = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "app", "CylaRex.exe");
    if (!File.Exists(appExe))
      return 1;
    // The launcher does not wait for the started process, so that process's exit code never
    // reaches the caller.
    Process.Start(new ProcessStartInfo(appExe) {
      WorkingDirectory = Path.GetDirectoryName(appExe)!,
      UseShellExecute = true
    });
    return 0;
  }
}
