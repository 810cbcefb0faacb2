using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// A socat null-modem pair whose far end the receiver stand-in from stubs/ plays, or nobody when
/// no arguments are given. Port is the end for the program.
/// </summary>
sealed class StandIn : IDisposable
{
    public readonly string Port;
    public readonly string Output;
    readonly Process socat;
    readonly Process receiver;

    public StandIn(params string[] receiverArguments)
    {
        string folder = TestSupport.TempFolder();
        string device = Path.Combine(folder, "device");
        Port = Path.Combine(folder, "host");
        Output = Path.Combine(folder, "flashed.bin");
        socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + Port + ",raw,echo=0 pty,link=" + device + ",raw,echo=0") { UseShellExecute = false });
        for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(device)); i++)
        {
            Thread.Sleep(50);
        }
        if (receiverArguments.Length == 0)
        {
            return;
        }

        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        }
        string exe = Path.Combine(root, "stubs", "Receiver", "bin", "Debug", "net48", "Receiver.exe");
        ProcessStartInfo start = new ProcessStartInfo("mono", exe + " " + device + " --out " + Output + " " + string.Join(" ", receiverArguments));
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        receiver = Process.Start(start);
        // The stand-in's first line tells that it has opened its end.
        receiver.StandardOutput.ReadLine();
        receiver.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    public void Dispose()
    {
        foreach (Process process in new[] { receiver, socat })
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
