/*
 * Runs the repository's built programs as child dotnet processes for end-to-end tests.
 * RunningProgram finds a project's dll beside the test build, merges its stdout and stderr into
 * one locked buffer, and polls that buffer. Relay and Game wait in their constructors until the
 * program reports it is ready. Game runs each program in a fresh temporary folder and reaches the
 * developer console over a new TCP connection per line. On Dispose, Game deletes that folder once
 * the process is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests;

/// <summary>A program of this repository run as a process, its output kept, its input typed.</summary>
public class RunningProgram : IDisposable
{
    /// <summary>
    /// With a base directory of tests/bin/Debug/net10.0/, trimming the separator and taking the
    /// parent folder's name gives Debug.
    /// </summary>
    static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    protected RunningProgram(string project, string dll, string folder, params string[] args)
    {
        // Four levels up from the test output is the folder holding the projects, so the dll comes
        // from the same configuration as the tests.
        string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..", project, "bin", Configuration, "net10.0", dll));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(path);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        process = Process.Start(start);
        // The handlers run on other threads, so every append and every read takes the same lock.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Type(string line) => process.StandardInput.WriteLine(line);

    public void Quit()
    {
        Type("quit");
        if (!process.WaitForExit(15000)) throw new TimeoutException("still running after quit:\n" + Output);
    }

    /// <summary>Waits until the output holds the text, and returns the output.</summary>
    public string WaitFor(string text, int seconds = 15) => Until(() => Output.Contains(text) ? Output : null, seconds, "'" + text + "' in\n" + Output);

    public static T Until<T>(Func<T> found, int seconds, string what) where T : class
    {
        // Checks every 100 ms. With seconds of zero or less, it throws without checking at all.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            if (found() is T result) return result;
        throw new TimeoutException("waited " + seconds + " s for " + what);
    }

    /// <summary>
    /// Port 0 lets the system pick an unused port, which is read back and released so a child
    /// process can bind it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        // Waiting after the kill makes sure the process is gone before Game deletes its folder.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }
}

public class Relay : RunningProgram
{
    public Relay(int port) : base("stubs/Relay", "Relay.dll", AppContext.BaseDirectory, port.ToString()) { WaitFor("listening"); }
}

/// <summary>The example, in a temporary folder of its own that stands for the game's folder.</summary>
public class Game : RunningProgram
{
    public readonly string Folder;
    readonly int console;

    public Game(string folder, params string[] args) : base("example", "Example.dll", folder, args)
    {
        Folder = folder;
        string port = args.FirstOrDefault(a => a.StartsWith("--nebula-console-port="));
        WaitFor(" loaded, role=");
        // A value such as off fails TryParse, so no console wait happens and console stays 0.
        if (port != null && int.TryParse(port.Split('=')[1], out console)) WaitFor("Debug console listening");
    }

    /// <summary>A host or a guest of the room on the relay, with a console.</summary>
    public static Game Player(string role, string room, int relay, string name) => new Game(NewFolder(), "--nebula-role=" + role,
        "--nebula-room=" + room, "--nebula-server=127.0.0.1:" + relay, "--nebula-console-port=" + FreePort(), "--nebula-name=" + name);

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nebula-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>One line to the developer console, and its answer.</summary>
    public string Ask(string line)
    {
        using var client = new TcpClient("127.0.0.1", console);
        using var stream = client.GetStream();
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        stream.Write(bytes, 0, bytes.Length);
        var answer = new MemoryStream();
        var buffer = new byte[65536];
        // Every answer ends with a two-character terminator, which the Substring below drops. A
        // read of zero bytes means the console closed before finishing.
        while (!Encoding.UTF8.GetString(answer.ToArray()).EndsWith("\u0004\n", StringComparison.Ordinal))
        {
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0) throw new IOException("the console closed: " + Encoding.UTF8.GetString(answer.ToArray()));
            answer.Write(buffer, 0, read);
        }
        string text = Encoding.UTF8.GetString(answer.ToArray());
        return text.Substring(0, text.Length - 2);
    }

    /// <summary>Waits until the console's answer to the line holds the text.</summary>
    public string AskUntil(string line, string text, int seconds = 15)
    {
        string last = null;
        return Until(() => (last = Ask(line)).Contains(text) ? last : null, seconds, "'" + text + "' from " + line + ", last:\n" + last);
    }

    /// <summary>What the last frame drew, one text a line.</summary>
    public string Screen()
    {
        // Counts the end markers already seen, so only a newer dump ends the wait.
        int seen = Output.Split("end of screen").Length;
        Type("screen");
        Until(() => Output.Split("end of screen").Length > seen ? "" : null, 10, "the screen");
        string[] parts = Output.Split("end of screen");
        // For output "x screen: A end of screen", the parts are "x screen: A " and "", and this
        // returns "screen: A ".
        return parts[parts.Length - 2].Substring(parts[parts.Length - 2].LastIndexOf("screen:"));
    }

    public override void Dispose()
    {
        // An IOException while deleting is ignored and leaves the folder behind.
        base.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
