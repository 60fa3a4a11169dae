/*
 * Scaffolding shared by the test suites: a self-deleting temp folder, a registry manager that
 * records instead of writing, a progress sink that reports inline, and an Installer fixture that
 * wires the real service graph to a temp target and a package. It also holds zip and SHA-256
 * helpers and a loopback HTTP server for a package body. Installer owns a TempFolder and a
 * provider from BuildInstallerServices. Its RunAsync writes parsed options into the singleton
 * InstallationContext and then runs the pipeline resolved from that same provider.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Gartavia.Installer.Core.Archive;
using Gartavia.Installer.Core.CommandLine;
using Gartavia.Installer.Core.Engines;
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Installer.Core.Network;
using Gartavia.Installer.Core.Pipeline;
using Gartavia.Installer.Core.State;
using Gartavia.Installer.Core.System;
using Gartavia.Installer.Security;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Processes;
using Microsoft.Extensions.DependencyInjection;

namespace Gartavia.Tests;

/// <summary>
/// A temp folder per test, deleted on dispose.
/// </summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh, uniquely named folder under the system temp path, created at
    /// construction.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("gartavia_test_").FullName;

    /// <summary>
    /// System.IO.Path is spelled out because the Path property hides the class here. The folder
    /// goes first, so Combine("a", "b") gives folder/a/b.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        // An IOException, for example from a file still held open, leaves the folder behind
        // instead of failing the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// The one test double: the Windows registry does not exist on Linux.
/// </summary>
public sealed class RecordingRegistryManager : IWindowsRegistryManager
{
    public List<string> Registered { get; } = [];

    /// <summary>
    /// When this is set, calls throw it before recording, so Registered lists only the
    /// registrations that succeeded.
    /// </summary>
    public Exception? FailWith { get; set; }

    public Task<string> RegisterApplicationAsync(string appName, string version, string publisher, string installLocation,
        string mainExePath, string uninstallerExePath, long estimatedSizeKb, CancellationToken cancellationToken = default)
    {
        // The throw happens synchronously, before any Task is returned.
        if (FailWith != null) throw FailWith;
        Registered.Add(appName);
        return Task.FromResult($@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\{appName}");
    }
}

/// <summary>
/// Reports synchronously on the caller's thread.
/// </summary>
public sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
{
    /// <summary>
    /// Progress&lt;T&gt; posts to a captured synchronization context or the thread pool. Here the
    /// handler runs before Report returns, so reports arrive in order during the run.
    /// </summary>
    public void Report(T value) => handler(value);
}

/// <summary>
/// The installer's services, a target folder and a package, in one temp folder.
/// </summary>
public sealed class Installer : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so Temp and Registry already exist
    /// when the constructor uses them.
    /// </summary>
    public TempFolder Temp { get; } = new();
    public RecordingRegistryManager Registry { get; } = new();
    public ServiceProvider Services { get; }
    public string Target { get; }
    public string Zip { get; }

    public Installer(IDictionary<string, string> package)
    {
        Services = TestSupport.BuildInstallerServices(Temp.Combine("installer.log"), Registry);
        Target = Temp.Combine("Gartavia_Client");
        Zip = TestSupport.CreateZip(Temp.Combine("package.zip"), package);
    }

    /// <summary>
    /// Both resolve singletons, the same instances the pipeline uses, so tests can inspect the
    /// state a run changed.
    /// </summary>
    public InstallationContext Context => Services.GetRequiredService<InstallationContext>();
    public InstallerStateMachine StateMachine => Services.GetRequiredService<InstallerStateMachine>();

    /// <summary>
    /// Parses the command line the way App.OnStartup does and runs the pipeline.
    /// </summary>
    public Task RunAsync(string[] extraArgs, IProgress<InstallationProgressReport>? progress = null, CancellationToken token = default)
    {
        // The fixed switches come first, so extraArgs, parsed later, can override them. ApplyTo
        // finishes before the pipeline starts reading the shared options.
        InstallerCliOptions.Parse(["/silent", $"/dir={Target}", "/desktopshortcut=false", "/startmenushortcut=false", .. extraArgs])
            .ApplyTo(Context.Options);
        return Services.GetRequiredService<IInstallationPipeline>().ExecuteAsync(progress, token);
    }

    public void Dispose()
    {
        // The services go first, so the file logger the provider created is disposed before the
        // folder holding its log is deleted.
        Services.Dispose();
        Temp.Dispose();
    }
}

public static class TestSupport
{
    /// <summary>
    /// The installer's services as App.ConfigureServices registers them, UI left out,
    /// with a recording registry manager in place of the Windows one.
    /// </summary>
    public static ServiceProvider BuildInstallerServices(string logPath, RecordingRegistryManager registry)
    {
        var services = new ServiceCollection();
        // A factory lets the log path be passed in. The provider disposes the logger it creates
        // when the provider itself is disposed.
        services.AddSingleton<IStructuredLogger>(_ => new StructuredFileLogger(logPath));
        services.AddSingleton<InstallationContext>();
        services.AddSingleton<InstallerStateMachine>();
        services.AddSingleton<IRollbackEngine, RollbackEngine>();
        services.AddSingleton<ITempStorageManager, TempStorageManager>();
        services.AddSingleton<IHashValidator, HashValidator>();
        services.AddSingleton<ProcessLockDetector>();
        services.AddSingleton<IHttpDownloadClient, HttpDownloadClient>();
        services.AddSingleton<IZipArchiveExtractor, ZipArchiveExtractor>();
        services.AddSingleton<ISystemCheckEngine, SystemCheckEngine>();
        services.AddSingleton<IShortcutManager, ShortcutManager>();
        // Registered as an existing instance, so the caller keeps a handle to the same recorder
        // the pipeline uses.
        services.AddSingleton<IWindowsRegistryManager>(registry);
        // Every registration is a singleton, so all resolutions from one provider share one
        // context, logger and state machine.
        services.AddSingleton<IInstallationPipeline, InstallationPipeline>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Writes a .zip holding the given entries (name to text content).
    /// </summary>
    public static string CreateZip(string zipPath, IDictionary<string, string> entries)
    {
        // The archive is completed when it is disposed at method exit, so the returned path names
        // a finished file.
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            // Without a byte-order mark, an entry's bytes equal Encoding.UTF8.GetBytes of its
            // text, so Sha256OfText matches it. Names are stored as given, '../' included. Each
            // writer is disposed before the next entry, because create mode allows only one open
            // entry.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(content);
        }

        return zipPath;
    }

    /// <summary>
    /// Gives the 32-byte digest as 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Of(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256OfFile(string path) => Sha256Of(File.ReadAllBytes(path));

    public static string Sha256OfText(string text) => Sha256Of(Encoding.UTF8.GetBytes(text));
}

/// <summary>
/// Serves one body on 127.0.0.1 at /GartaviaPackage.zip, and 404 for any other path.
/// </summary>
public sealed class PackageServer : IDisposable
{
    private readonly System.Net.HttpListener _listener = new();

    public string BaseUrl { get; }

    public PackageServer(byte[] body)
    {
        // Binding to port 0 lets the OS pick a free port, which is read and then released so
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}/";
        // The prefix ends in a slash, as HttpListener requires.
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // Requests are served one at a time until Dispose closes the listener.
            while (_listener.IsListening)
            {
                try
                {
                    var request = await _listener.GetContextAsync();
                    // Only this exact path gets the body, with its length set; any other path gets
                    // a bare 404.
                    bool found = request.Request.Url!.AbsolutePath == "/GartaviaPackage.zip";
                    request.Response.StatusCode = found ? 200 : 404;
                    if (found)
                    {
                        request.Response.ContentLength64 = body.Length;
                        await request.Response.OutputStream.WriteAsync(body);
                    }
                    // Closing the response sends it to the client.
                    request.Response.Close();
                }
                catch (Exception)
                {
                    // Any failure, including GetContextAsync throwing after the listener closes,
                    // ends the loop silently.
                    return;
                }
            }
        });
    }

    public void Dispose() => _listener.Close();
}
