/*
 * Starts a built program as a child process and collects its standard output and error in one
 * locked buffer. Each instance gets its own temporary signals folder for the ready file, stop file
 * and logs, and passes these to the child through environment variables. Tests wait for the ready
 * file, write the stop file and then wait for the exit. LocalAgentFixture shares one local-mode
 * agent across the "agent" test collection and disposes it, killing the process tree, at the end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BusinessCentralAgent.Tests;

/// <summary>Starts a program of this build (the agent, the supervisor, the print stand-in) as its users do.</summary>
public sealed class AgentProcess : IDisposable
{
    /// <summary>
    /// Found by walking up from the test output folder to the folder that holds
    /// BusinessCentralAgent.slnx.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// For a test output folder such as bin/Release/net10.0/, the parent is "Release", so the agent
    /// is taken from the same configuration build.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly string AgentDirectory = Path.Combine(Root, "src", "BusinessCentralAgent", "bin", Configuration, "net10.0");
    public static readonly string EInvoiceHome = Path.Combine(Root, ".work", "einvoice");

    readonly Process process;
    readonly StringBuilder output = new();
    /// <summary>
    /// A fresh folder per process keeps parallel tests from seeing each other's ready, stop and log
    /// files.
    /// </summary>
    public string Signals { get; } = Directory.CreateTempSubdirectory("bcagent-test").FullName;
    public string ReadyFile => Path.Combine(Signals, "ready");
    public string StopFile => Path.Combine(Signals, "stop");
    public string LogDirectory => Path.Combine(Signals, "logs");
    /// <summary>
    /// The output events arrive on other threads, hence the lock here and in the handlers.
    /// </summary>
    public string Output { get { lock (output) return output.ToString(); } }

    public AgentProcess(string program, string workingDirectory, IEnumerable<string> arguments, bool signals = true, Dictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(program) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // error.log always lands under Signals, where the tests read it.
        start.Environment["BCAGENT_LOG_DIRECTORY"] = LogDirectory;
        start.Environment["BCAGENT_EINVOICE_HOME"] = EInvoiceHome;
        // Passing signals as false leaves the ready and stop files unset, for runs that are
        // expected to exit on their own.
        if (signals)
        {
            start.Environment["BCAGENT_READY_FILE"] = ReadyFile;
            start.Environment["BCAGENT_STOP_FILE"] = StopFile;
        }
        // The extra variables are applied last, so they override the defaults above.
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static AgentProcess Agent(IEnumerable<string> arguments, bool signals = true, Dictionary<string, string>? environment = null) =>
        new(Path.Combine(AgentDirectory, "BusinessCentralAgent"), AgentDirectory, arguments, signals, environment);

    /// <summary>
    /// Waits for the ready file before building the client, so the first request finds the agent
    /// listening. The three-minute timeout leaves room for slow plugin calls.
    /// </summary>
    public static AgentProcess Local(out HttpClient client, string[]? more = null, Dictionary<string, string>? environment = null)
    {
        var port = FreePort();
        var agent = Agent(["--local", "--listen", "http://127.0.0.1:" + port, .. more ?? []], environment: environment);
        agent.WaitForFile(agent.ReadyFile);
        client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromMinutes(3) };
        return agent;
    }

    public int ExitCode => process.ExitCode;

    /// <summary>
    /// Polls every 100 ms; with the default of 60 seconds that is about 600 checks. On timeout the
    /// exception carries the child's output.
    /// </summary>
    public void WaitForFile(string path, int seconds = 60)
    {
        for (var waited = 0; !File.Exists(path); waited += 100)
        {
            if (waited > seconds * 1000) throw new TimeoutException(path + " did not appear.\n" + Output);
            Thread.Sleep(100);
        }
    }

    public bool WaitForExit(int seconds = 30)
    {
        if (!process.WaitForExit(seconds * 1000)) return false;
        // The parameterless WaitForExit also waits until the redirected streams are drained, so
        // Output is complete afterwards.
        process.WaitForExit(); // drains the redirected output
        return true;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released again when the listener is
        // disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
        process.Dispose();
    }

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "BusinessCentralAgent.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>One agent in local mode, with the working directory beside it as the README starts it.</summary>
public sealed class LocalAgentFixture : IDisposable
{
    public AgentProcess Agent { get; }
    public HttpClient Client { get; }

    /// <summary>
    /// xUnit creates this fixture once for the "agent" collection, so every test there talks to the
    /// same agent process.
    /// </summary>
    public LocalAgentFixture()
    {
        Agent = AgentProcess.Local(out var client);
        Client = client;
    }

    public string Get(string path) => Client.GetStringAsync(path).GetAwaiter().GetResult();

    public void Dispose() => Agent.Dispose();
}

[CollectionDefinition("agent")]
public sealed class AgentCollection : ICollectionFixture<LocalAgentFixture>;
