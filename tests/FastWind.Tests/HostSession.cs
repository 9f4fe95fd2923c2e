/*
 * Provides the host for tests that run plug-in commands: a test collection with parallel runs
 * turned off, and a session that fakes the host. The session sets process-wide environment
 * variables, and Run swaps the process-wide console, so two sessions must never run at once. One
 * refusing licence server is started on a free loopback port and shared by every session in the
 * test process.
 */
using System.Net;
using System.Net.Sockets;
using LicenseServer;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using RhinoLbmPlugin;

namespace FastWind.Tests;

[CollectionDefinition("Console", DisableParallelization = true)]
public sealed class ConsoleCollection
{
}

// Plays the host for one test: a fresh application-data folder, FASTWIND_LICENSE_* pointed at the
// refusing licence server stand-in on loopback, a headless document with one box, the plug-in and
// every command of its assembly; Run() answers a command's prompts from a script.
internal sealed class HostSession
{
    /// <summary>
    /// This static field is set once per test process, so every session and test talks to the same
    /// server.
    /// </summary>
    public static readonly string ServerBaseUrl = StartServer();

    public HostSession(bool withBox = true)
    {
        // Each session gets its own temporary folder, so licence files from one test never reach
        // another.
        Folder = Directory.CreateTempSubdirectory("fastwind-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("FASTWIND_LICENSE_VALIDATE_URL", ServerBaseUrl + "api/v1/licenses/validate");
        Environment.SetEnvironmentVariable("FASTWIND_LICENSE_TRIAL_URL", ServerBaseUrl + "api/v1/licenses/trial");
        Doc = RhinoDoc.CreateHeadless(null);
        if (withBox)
        {
            Doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 20)))!);
        }

        Plugin = new Plugin();
        foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Command)) && !type.IsAbstract))
        {
            Activator.CreateInstance(type);
        }
    }

    public string Folder { get; }

    public RhinoDoc Doc { get; }

    public Plugin Plugin { get; }

    public static string Run(string command, string answers)
    {
        var output = new StringWriter();
        // The old console streams are restored in finally, so a failing assertion still leaves
        // later tests with the real console.
        var (oldOut, oldIn) = (Console.Out, Console.In);
        Console.SetOut(output);
        Console.SetIn(new StringReader(answers));
        try
        {
            Assert.True(RhinoApp.RunScript(command, false));
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetIn(oldIn);
        }

        return output.ToString();
    }

    private static string StartServer()
    {
        // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped so that
        // the HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var prefix = $"http://127.0.0.1:{port}/";
        RefusingLicenseServer.Start(prefix);
        return prefix;
    }
}
