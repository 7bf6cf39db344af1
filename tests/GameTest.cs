/*
 * Provides the shared harness. A collection fixture starts the game server as a node process on a
 * free loopback port with shortened phase timings. Each test gets fresh PlayerPrefs, has the
 * server URL set in environment variables and has its console redirected into Log. Tests drive the
 * game through Game.Do and Game.Run and observe it through the screen dump and the captured log,
 * and Until steps frames until a condition holds. Parallel runs are disabled for the assembly
 * because environment variables, the console and the engine host are shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plain HTTP for the tests' own calls to a server.</summary>
static class LocalHttp
{
    /// <summary>
    /// One client is reused for every send.
    /// </summary>
    static readonly HttpClient Http = new HttpClient();

    public static string Send(string url, HttpMethod method, string token = null, string json = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Sends synchronously and returns the body whatever the status code.
        return new StreamReader(Http.Send(request).Content.ReadAsStream()).ReadToEnd();
    }

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port, which is read and then released for the
        // server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>The game server stand-in, started once for all tests with short rounds.</summary>
public sealed class ServerFixture : IDisposable
{
    public readonly string Url;
    readonly Process process;

    public ServerFixture()
    {
        int port = LocalHttp.FreePort();
        Url = "http://127.0.0.1:" + port + "/";

        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "server"))) root = Path.GetDirectoryName(root);
        var start = new ProcessStartInfo("node", Path.Combine(root, "stubs", "server", "server.js"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["PORT"] = port.ToString();
        // Phase lengths in seconds, kept short so that rounds pass within the tests' timeouts.
        start.Environment["BET_SECONDS"] = "4";
        start.Environment["AUTOSUBMIT_SECONDS"] = "1";
        start.Environment["CALC_SECONDS"] = "0.5";
        start.Environment["SPIN_SECONDS"] = "4.5";
        start.Environment["RESULT_SECONDS"] = "1";
        start.Environment["RO_BET_SECONDS"] = "4";
        start.Environment["RO_DRAW_SECONDS"] = "1";
        process = Process.Start(start);
        // Empty handlers with asynchronous reading drain the redirected output so the child
        // process does not block on a full pipe.
        process.OutputDataReceived += (s, e) => { };
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var http = new HttpClient();
        // Polls up to 100 times at 100 ms intervals, about 10 s in all; any HTTP response counts
        // as started, and only connection failures are retried.
        for (int i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url).Wait(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The game server stand-in did not start");
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<ServerFixture> { }

/// <summary>
/// Starts the game as the example program does, with PlayerPrefs in a fresh file, and drives it
/// with the program's own commands.
/// </summary>
[Collection("game")]
public abstract class GameTest : IDisposable
{
    protected readonly ServerFixture Server;
    protected readonly StringBuilder Log = new StringBuilder();
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// GetTempFileName creates the file; the constructor deletes it so the game starts with no
    /// saved prefs.
    /// </summary>
    readonly string prefs = Path.GetTempFileName();
    /// <summary>
    /// The static counter keeps generated emails distinct across all tests in the run.
    /// </summary>
    static int accounts;

    protected GameTest(ServerFixture server)
    {
        Server = server;
        File.Delete(prefs);
        Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", prefs);
        Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
        // Game console output from here on lands in Log, which Logged and the waits read.
        Console.SetOut(TextWriter.Synchronized(new StringWriter(Log)));
    }

    public void Dispose()
    {
        // Resets the engine host and pauses briefly before the console and the prefs file are
        // restored.
        EngineHost.Reset();
        Thread.Sleep(100);
        Console.SetOut(console);
        File.Delete(prefs);
    }

    /// <summary>
    /// The counter plus six hex digits of a new GUID.
    /// </summary>
    protected static string NewEmail() => "player" + Interlocked.Increment(ref accounts) + "." + Guid.NewGuid().ToString("N")[..6] + "@test.com";

    protected string Screen => Game.Screen();

    protected void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            Game.Do(command);
            // Each command is followed by one engine step so its effect is visible before the next
            // one.
            EngineHost.Step();
        }
    }

    /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
    protected void Until(Func<bool> condition, double seconds = 10, string what = null)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
                Assert.Fail("Timed out waiting for " + (what ?? "the condition") + "\n" + Screen + "\n" + Logged);
            // Advances 0.02 s of game time per check; a timeout failure includes the screen and
            // the whole log.
            Game.Run(0.02);
        }
    }

    protected void UntilShown(string text, double seconds = 10) => Until(() => Screen.Contains(text), seconds, text);
    protected void UntilLogged(string text, double seconds = 10) => Until(() => Logged.Contains(text), seconds, text);

    /// <summary>
    /// Takes the copy under a lock on Log.
    /// </summary>
    protected string Logged { get { lock (Log) return Log.ToString(); } }

    /// <summary>The screen line of the named object.</summary>
    protected string Line(string name) =>
        Screen.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith(name + " ") || l.Trim() == name);

    /// <summary>Starts the game and waits for the dashboard.</summary>
    protected void StartToDash()
    {
        Game.Start();
        Until(() => EngineHost.Scene == "Dash", 10, "the Dash scene");
        Game.Run(0.1);
    }

    /// <summary>Registers a new account through the registration page and waits for its profile.</summary>
    protected string Register()
    {
        string email = NewEmail();
        StartToDash();
        // An update popup, if one is shown, is dismissed first.
        if (Line("AppUpdatePopup(Clone)") != null) Do("click updateButton");
        Until(() => Line("createAccountButton") != null, 10, "the login page");
        Do("click createAccountButton",
            "type mobileInput 9876543210", "type emailInput " + email,
            "type passwordInput secret1", "type confirmPasswordInput secret1", "click registerButton");
        // Registration has finished once the logged-in ID text starts with AC.
        UntilShown("loggedIDText \"AC");
        return email;
    }
}
