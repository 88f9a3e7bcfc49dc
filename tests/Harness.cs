using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Tests;

/// <summary>
/// The server stand-ins, started in this process on a free loopback port with their own data folder.
/// </summary>
public sealed class Servers : IAsyncDisposable
{
    WebApplication app;
    public string Url { get; private set; }
    public string DataDir { get; private set; }

    public static async Task<Servers> Start()
    {
        var s = new Servers { DataDir = PlayerProcess.TempDir() };
        s.app = await global::Servers.ServerHost.StartAsync(s.DataDir);
        s.Url = global::Servers.ServerHost.Url(s.app);
        return s;
    }

    /// <summary>
    /// A server that answers every request with 200 and the body given for its path; else a signed-in
    /// teacher for /auth/login, the running version for /check/pc and "[]" for the rest.
    /// </summary>
    public static async Task<Servers> Answering(params (string path, string body)[] answers)
    {
        IEnumerable<(string path, string body)> all = answers.Append(("/check/pc", """{"version":"1.0.0"}"""))
            .Append(("/auth/login", """{"token":"t","refreshToken":"r","user":{"id":1,"username":"Ms Rivera","role":1}}"""));
        var s = new Servers { app = WebApplication.Create() };
        s.app.Urls.Add("http://127.0.0.1:0");
        s.app.Run(c => c.Response.WriteAsync(all.FirstOrDefault(a => a.path == c.Request.Path).body ?? "[]"));
        await s.app.StartAsync();
        s.Url = s.app.Urls.First();
        return s;
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}

/// <summary>
/// Runs the Player (stubs/Player) as its own process with a temporary data folder, feeds it typed
/// commands and collects what it prints.
/// </summary>
public sealed class PlayerProcess : IDisposable
{
    static readonly string Root = FindRoot();
    readonly Process process;
    readonly StringBuilder output = new();
    public string DataDir { get; }

    public PlayerProcess(string server, string dataDir = null, params string[] args)
    {
        DataDir = dataDir ?? TempDir();
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Built in the tests' own configuration (bin/<configuration>/net10.0).
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        info.ArgumentList.Add(Path.Combine(Root, "stubs/Player/bin", configuration, "net10.0/Player.dll"));
        foreach (var a in new[] { "--server", server, "--data", DataDir }.Concat(args)) info.ArgumentList.Add(a);
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public PlayerProcess Send(params string[] commands)
    {
        foreach (var c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Flush();
        return this;
    }

    /// <summary>Waits until the output, after `from`, contains text; fails with the output otherwise.</summary>
    public int WaitFor(string text, int from = 0, int seconds = 60)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            string o = Output;
            int at = o.IndexOf(text, Math.Min(from, o.Length), StringComparison.Ordinal);
            if (at >= 0) return at + text.Length;
            if (process.HasExited && Output.Length == o.Length) break;
            Thread.Sleep(50);
        }
        throw new Xunit.Sdk.XunitException($"'{text}' not seen. Output:\n{Output}");
    }

    /// <summary>Sends the commands, waits until they have all run and returns what they printed.</summary>
    public string Run(int seconds, params string[] commands)
    {
        int from = Output.Length;
        Send(commands.Append("wait 0").ToArray());
        int end = WaitFor("> wait 0\n", from, seconds);
        return Output[from..end];
    }

    public string Run(params string[] commands) => Run(120, commands);

    /// <summary>
    /// Repeats the commands until what they print satisfies ok and returns that output; fails with the
    /// last output once `seconds` have passed.
    /// </summary>
    public string RunUntil(Func<string, bool> ok, int seconds, params string[] commands)
    {
        var clock = Stopwatch.StartNew();
        string printed;
        while (!ok(printed = Run(commands)))
            if (clock.Elapsed.TotalSeconds > seconds)
                throw new Xunit.Sdk.XunitException($"'{string.Join("', '", commands)}' never matched in {seconds} s:\n{printed}");
        return printed;
    }

    /// <summary>Sends `show` and returns what it printed.</summary>
    public string Show(string target = "") => Run(("show " + target).Trim());

    /// <summary>Ends the script and waits for the Player to exit.</summary>
    public string Finish(int seconds = 60)
    {
        Send("quit");
        process.StandardInput.Close();
        if (!process.WaitForExit(seconds * 1000)) throw new Xunit.Sdk.XunitException("Player did not exit:\n" + Output);
        process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(true); } catch { }
        process.Dispose();
    }

    /// <summary>Signs in from the start screen and waits for the menu (scene 1).</summary>
    public PlayerProcess SignIn(string email = "teacher@school.example", string password = "password")
    {
        string printed = Run("until Preload.loginButton Login 20", "type Preload.emailInput " + email,
            "type Preload.passwordInput " + password, "click Preload.loginButton", "until Dashboard.usernameText Welcome 30");
        Assert.DoesNotContain("timeout", printed);
        return this;
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vr360-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "VR360.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("repo root not found");
    }
}
