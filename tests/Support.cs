using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DorroNix.Shared;

namespace DorroNix.Tests;

/// <summary>Tests that touch the licence files, the registry folder or the service pipe run one at a time.</summary>
[CollectionDefinition("Machine", DisableParallelization = true)]
public class MachineCollection;

public static class Support
{
    public static readonly string StubsDir = Path.Combine(Path.GetTempPath(), $"dorronix-tests-{Environment.ProcessId}");
    public static readonly FakeServer Server = new();
    public static readonly string LegacyFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorroNix", "license.dat");

    /// <summary>Points the stand-ins and this process's ActivationClient at test-local places before any test runs.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("DORRONIX_STUBS_DIR", StubsDir);
        Environment.SetEnvironmentVariable("DORRONIX_ACTIVATION_URL", Server.Url);
    }

    public static string Exe(string name) => Path.Combine(AppContext.BaseDirectory, name);

    /// <summary>An address where nothing listens.</summary>
    public static string ClosedUrl()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public static Process Start(string exe, string serverUrl, params string[] args)
    {
        var psi = new ProcessStartInfo(Exe(exe)) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DORRONIX_ACTIVATION_URL"] = serverUrl;
        psi.Environment["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")) + ":" + psi.Environment["PATH"];
        return Process.Start(psi)!;
    }

    /// <summary>Runs a program to its end and gives its exit code and standard output.</summary>
    public static (int Code, string Output) Run(string exe, string serverUrl, params string[] args)
    {
        using var p = Start(exe, serverUrl, args);
        var output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60_000), $"{exe} did not finish");
        return (p.ExitCode, output.Result);
    }

    /// <summary>Sends one line on the DorroNixLicense pipe and reads the reply, or null when the server closes without one.</summary>
    public static string? Query(string request = "QUERY")
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "DorroNixLicense", System.IO.Pipes.PipeDirection.InOut);
                pipe.Connect(1000);
                using var reader = new StreamReader(pipe);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(request);
                return reader.ReadLine();
            }
            catch (Exception) when (attempt < 30) { Thread.Sleep(500); }
        }
    }

    public static void Seed(LicenseStatus status, DateTime? graceStarted) => TokenStore.Save(new StoredState
    {
        Status = status, Email = "user@example.com", LicenseKey = "K-1",
        DeviceFingerprint = DeviceFingerprint.Get(), ComputerName = "test", GraceStarted = graceStarted
    });

    public static void DeleteLicenceFiles()
    {
        foreach (var file in new[] { TokenStore.FilePath, LegacyFile })
            if (File.Exists(file)) File.Delete(file);
    }

    public static void WaitUntil(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(250);
        }
    }
}

/// <summary>
/// A test-local HTTP listener on loopback that answers every request with the reply a test sets,
/// and records the paths it was asked.
/// </summary>
public sealed class FakeServer
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public (int Status, string Body) Reply { get; set; } = (404, "");
    public List<string> Paths { get; } = [];

    public FakeServer()
    {
        Url = Support.ClosedUrl();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                lock (Paths) Paths.Add(context.Request.Url!.AbsolutePath);
                var reply = Reply;
                context.Response.StatusCode = reply.Status;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(reply.Body));
                context.Response.Close();
            }
        });
    }
}
