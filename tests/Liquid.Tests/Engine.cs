using System.Net.Sockets;
using System.Runtime.InteropServices;
using LiquidFFI;
using UI.Interfaces;
using Xunit;

// The engine stand-in keeps process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Liquid.Tests;

/// <summary>
/// One running Server at a time, as the app makes it, and a client that speaks the stand-in's text
/// lines.
/// </summary>
static class Engine
{
    public static readonly BundleID Bundle = new() { Qualifier = "com", Organization = "garderix", Application = "LiquidTests" };

    /// <summary>
    /// The run keeps its home and data folders in a fresh temporary folder, so nothing an earlier
    /// run saved is read back.
    /// </summary>
    static Engine()
    {
        string home = Directory.CreateTempSubdirectory("liquid-tests-").FullName;
        // .NET names no data folder that does not exist yet.
        string data = Directory.CreateDirectory(Path.Combine(home, "data")).FullName;
        foreach (var (name, value) in new[] { ("HOME", home), ("XDG_DATA_HOME", data) })
        {
            Environment.SetEnvironmentVariable(name, value);
            setenv(name, value, 1);
        }
        setenv("LIQUID_LUNA_DEBUG", "1", 1);
    }

    static Server? server;

    public static Server Server => server ??= StartServer();
    public static GlobalState State => Server.GlobalState;

    static Server StartServer()
    {
        var s = new Server(Bundle, "", new Version(1, 2, 3, 4));
        s.Start();
        s.SetConnectivityEnabled(true);
        return s;
    }

    /// <summary>
    /// Ends the server as the app does on exit; the next use starts a new one.
    /// </summary>
    public static void StopServer()
    {
        server?.Dispose();
        server = null;
    }

    /// <summary>
    /// The stand-in reads its settings with getenv, which Environment.SetEnvironmentVariable does not
    /// reach.
    /// </summary>
    [DllImport("libc")]
    public static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    public static extern int unsetenv(string name);

    public static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    public static T WaitFor<T>(TaskCompletionSource<T> source)
    {
        Assert.True(source.Task.Wait(TimeSpan.FromSeconds(5)), "timed out");
        return source.Task.Result;
    }

    /// <summary>
    /// Connects to the port in the QR string, as a client that scanned it does.
    /// </summary>
    public static Client Connect()
    {
        WaitFor(() => Server.QrString != null);
        var client = new Client(new TcpClient("127.0.0.1", new Uri(Server.QrString!).Port));
        return client;
    }

    public static liquid_server_manager_event_type_t Event(string name) =>
        Enum.Parse<liquid_server_manager_event_type_t>("liquid_server_manager_event_type_t_" + name);
}

sealed class Client : IDisposable
{
    readonly TcpClient tcp;
    readonly StreamReader reader;
    readonly StreamWriter writer;

    public Client(TcpClient tcp)
    {
        this.tcp = tcp;
        reader = new StreamReader(tcp.GetStream());
        writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
    }

    public void Send(string line) => writer.WriteLine(line);
    public string? Read() => reader.ReadLine();
    public void Dispose() => tcp.Dispose();
}
