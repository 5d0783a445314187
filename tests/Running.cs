using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

// One program at a time on the display, so that a click lands on the dialog it is meant for.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The program built beside the tests, started as the README starts it, with a home folder of its own;
// the WebView2 stand-in reads the page's actions from its standard input and prints what it is posted.
sealed class Running : IDisposable
{
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VTVL.exe");
    private readonly Process process;
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    public readonly string Home = Path.Combine(Path.GetTempPath(), "vtvl-test-" + Guid.NewGuid().ToString("N"));
    public string Data { get { return Path.Combine(Home, ".config", "VTVL"); } }

    public Running(string args = "", string updateBase = null)
    {
        Directory.CreateDirectory(Home);
        var si = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        si.EnvironmentVariables["HOME"] = Home;
        si.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        if (updateBase != null) si.EnvironmentVariables["VTVL_UPDATE_BASE"] = updateBase;
        process = Process.Start(si);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public void Send(string line)
    {
        byte[] bytes = new UTF8Encoding(false).GetBytes(line + "\n");
        process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        process.StandardInput.BaseStream.Flush();
    }

    // The next printed line that starts with the prefix; earlier lines are passed over.
    public string Expect(string prefix)
    {
        string line;
        while (lines.TryTake(out line, 30000)) if (line.StartsWith(prefix)) return line;
        throw new TimeoutException("nothing printed that starts with " + prefix);
    }

    public string Ask(string line, string prefix) { Send(line); return Expect(prefix); }

    // Answers the folder dialog as a person would: clicks the home folder ("Personal"), then OK.
    public void ChooseHomeFolder()
    {
        string dialog = Xdotool("search --sync --onlyvisible --name \"Browse For Folder\"").Split('\n')[0];
        Thread.Sleep(500);
        Xdotool("mousemove --window " + dialog + " 101 86 click 1");
        Thread.Sleep(300);
        Xdotool("mousemove --window " + dialog + " 175 296 click 1");
    }

    private static string Xdotool(string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    public bool Exited() { return process.WaitForExit(30000); }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        Directory.Delete(Home, true);
    }
}
