using System.Diagnostics;
using System.Text.Json;
using Gartavia.Installer.Core.CommandLine;
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Installer.Core.Pipeline;
using Gartavia.Installer.Core.State;
using Gartavia.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Gartavia.Tests;

/// <summary>
/// Runs the real pipeline through the installer's services on the real file system; only the
/// registry is replaced.
/// </summary>
public class InstallationPipelineTests
{
    private static readonly Dictionary<string, string> Package = new()
    {
        ["Gartavia.exe"] = "launcher v1",
        ["data/config.json"] = "{ \"lang\": \"pt-BR\" }",
        ["a/b/file.txt"] = "nested content",
    };

    [Fact]
    public async Task SilentInstall_FromLocalPackage_InstallsFilesManifestAndUninstaller()
    {
        using var installer = new Installer(Package);
        string sessionTemp = installer.Services.GetRequiredService<ITempStorageManager>().SessionTempDirectory;

        // A local /package skips the download, so no HTTP is involved.
        await installer.RunAsync([$"/package={installer.Zip}"]);

        foreach (var (name, content) in Package)
        {
            Assert.Equal(content, File.ReadAllText(Path.Combine(installer.Target, name)));
        }

        var manifest = JsonSerializer.Deserialize<InstallationManifest>(File.ReadAllText(Path.Combine(installer.Target, "manifest.json")))!;
        // Package keys use '/', but the manifest stores paths with the platform separator.
        Assert.Equal(Package.Keys.Select(k => k.Replace('/', Path.DirectorySeparatorChar)).Order(), manifest.Files.Select(f => f.RelativePath).Order());
        Assert.All(manifest.Files, f => Assert.Equal(TestSupport.Sha256OfFile(Path.Combine(installer.Target, f.RelativePath)), f.Sha256));
        Assert.Equal(TestSupport.Sha256OfFile(installer.Zip), manifest.PackageSource.PackageSha256);
        Assert.True(File.Exists(Path.Combine(installer.Target, "uninstaller.exe")));
        Assert.Equal(["Gartavia Client"], installer.Registry.Registered);
        // The per-session temp folder must be gone once the install succeeds.
        Assert.False(Directory.Exists(sessionTemp));
        Assert.Equal(InstallerStep.Complete, installer.StateMachine.CurrentStep);
    }

    [Fact]
    public async Task Install_FromHttpUrl_WithPublishedHash_Completes()
    {
        using var installer = new Installer(Package);
        byte[] body = File.ReadAllBytes(installer.Zip);
        using var server = new PackageServer(body);
        // The package location and its published hash are set on the context, not passed as
        // arguments.
        installer.Context.Options.PackageUrl = server.BaseUrl + "GartaviaPackage.zip";
        installer.Context.RemoteMetadata.Package.Sha256 = TestSupport.Sha256Of(body);
        var downloads = new List<InstallationProgressReport>();

        await installer.RunAsync([], new InlineProgress<InstallationProgressReport>(r =>
        {
            if (r.Phase == InstallationPhase.Downloading) downloads.Add(r);
        }));

        Assert.Equal(Package["Gartavia.exe"], File.ReadAllText(Path.Combine(installer.Target, "Gartavia.exe")));
        // The server sends Content-Length, so the last report is the one where downloaded equals
        // total, at exactly 100 percent.
        Assert.Equal(body.Length, downloads[^1].DownloadedBytes);
        Assert.Equal(body.Length, downloads[^1].TotalBytes);
        Assert.Equal(100, downloads[^1].ProgressPercentage);
        Assert.Equal(InstallerStep.Complete, installer.StateMachine.CurrentStep);
    }

    /// <summary>
    /// Both published-hash cases are refused as InvalidDataException. An unknown path gets a 404,
    /// which EnsureSuccessStatusCode turns into HttpRequestException.
    /// </summary>
    [Theory]
    [InlineData("GartaviaPackage.zip", "0000000000000000000000000000000000000000000000000000000000000000", typeof(InvalidDataException))]
    [InlineData("GartaviaPackage.zip", "", typeof(InvalidDataException))]
    [InlineData("missing.zip", "", typeof(HttpRequestException))]
    public async Task Install_FromHttpUrl_IsRefused_OnWrongOrMissingHash_OrHttpError(string path, string publishedHash, Type expected)
    {
        using var installer = new Installer(Package);
        using var server = new PackageServer(File.ReadAllBytes(installer.Zip));
        installer.Context.Options.PackageUrl = server.BaseUrl + path;
        installer.Context.RemoteMetadata.Package.Sha256 = publishedHash;

        var error = await Assert.ThrowsAnyAsync<Exception>(() => installer.RunAsync([]));

        Assert.IsType(expected, error);
        // A refused package must leave no target folder behind.
        Assert.False(Directory.Exists(installer.Target));
        Assert.Equal(InstallerStep.Error, installer.StateMachine.CurrentStep);
    }

    [Fact]
    public async Task FailureAfterExtraction_RollsBackEverything()
    {
        using var installer = new Installer(Package);
        // Registration runs after extraction, so this failure exercises the rollback of files
        // already written.
        installer.Registry.FailWith = new InvalidOperationException("Registro indisponível");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.RunAsync([$"/package={installer.Zip}"]));

        Assert.False(Directory.Exists(installer.Target));
        Assert.Equal(InstallerStep.Error, installer.StateMachine.CurrentStep);
        // The exception message is what the pipeline stores as the context's error.
        Assert.Equal(error.Message, installer.Context.ErrorMessage);
    }

    [Fact]
    public async Task Cancellation_DuringExtraction_RollsBackAndReturnsToWelcome()
    {
        using var installer = new Installer(Package);
        // The Location step refuses to advance with a blank target, so it is set before walking
        // the state machine.
        installer.Context.Options.TargetDirectory = installer.Target;
        // Cancellation from the Installing step is expected to return to Welcome, so the machine
        // is moved there first.
        while (installer.StateMachine.CurrentStep != InstallerStep.Installing)
        {
            Assert.True(installer.StateMachine.MoveNext());
        }

        using var cts = new CancellationTokenSource();
        var progress = new InlineProgress<InstallationProgressReport>(r =>
        {
            // Cancelling after the first extracted file leaves something on disk for the rollback
            // to remove.
            if (r.Phase == InstallationPhase.Extracting && r.ExtractedFilesCount == 1) cts.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.RunAsync([$"/package={installer.Zip}"], progress, cts.Token));

        Assert.False(Directory.Exists(installer.Target));
        Assert.Equal(InstallerStep.Welcome, installer.StateMachine.CurrentStep);
    }

    [Fact]
    public async Task RunningGartavia_InTarget_StopsInstall_UnlessForced()
    {
        using var installer = new Installer(Package);
        Directory.CreateDirectory(installer.Target);
        // A copy of sleep named Gartavia gives a running process whose executable lives in the
        // target folder; this needs /bin/sleep, so it is Linux-only.
        string exe = Path.Combine(installer.Target, "Gartavia");
        File.Copy("/bin/sleep", exe);
        using var running = Process.Start(exe, "60");
        try
        {
            // Without /force the install stops with IOException. The target keeps only the running
            // executable, and the process is left alive.
            await Assert.ThrowsAsync<IOException>(() => installer.RunAsync([$"/package={installer.Zip}"]));
            Assert.Equal([exe], Directory.GetFileSystemEntries(installer.Target));
            Assert.False(running.HasExited);

            // With /force the process is closed and the install completes.
            await installer.RunAsync([$"/package={installer.Zip}", "/force"]);

            Assert.True(running.WaitForExit(5000));
            Assert.True(File.Exists(Path.Combine(installer.Target, "manifest.json")));
            Assert.Equal(InstallerStep.Complete, installer.StateMachine.CurrentStep);
        }
        finally
        {
            // Runs even when an assertion fails, so no 60-second sleep outlives the test.
            if (!running.HasExited) running.Kill();
        }
    }
}
