/*
 * Checks installer rules against real temp folders and a real log file. Archive extraction refuses
 * entries that escape the target, and path resolution keeps entries under a base folder.
 * Command-line parsing accepts several spellings of switches and values, and the step machine
 * gates forward and backward moves. The system check combines its network and disk results, and
 * rollback undoes registered actions. Each test creates its own temp folder and logger, so tests
 * share no state.
 */
using System.Security;
using Gartavia.Installer.Core.Archive;
using Gartavia.Installer.Core.CommandLine;
using Gartavia.Installer.Core.Engines;
using Gartavia.Installer.Core.State;
using Gartavia.Installer.Core.System;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Utilities;
using Xunit;

namespace Gartavia.Tests;

public class InstallerRulesTests
{
    [Fact]
    public async Task ZipSlipEntry_IsRefused_BeforeAnythingIsWritten()
    {
        using var temp = new TempFolder();
        using var logger = new StructuredFileLogger(temp.Combine("installer.log"));
        // The second entry climbs one level out of the target, while good.txt is harmless, so the
        // assertions below show the whole archive is refused before even the harmless entry is
        // written.
        string zip = TestSupport.CreateZip(temp.Combine("evil.zip"), new Dictionary<string, string>
        {
            ["good.txt"] = "ok",
            ["../evil.txt"] = "escaped",
        });
        string target = temp.Combine("target");

        await Assert.ThrowsAsync<SecurityException>(() =>
            new ZipArchiveExtractor(logger, new RollbackEngine(logger)).ExtractAsync(zip, target));

        Assert.False(File.Exists(Path.Combine(target, "good.txt")));
        // evil.txt would land in the temp folder itself, the parent of target, if the '..' entry
        // were followed.
        Assert.False(File.Exists(temp.Combine("evil.txt")));
    }

    [Theory]
    [InlineData("a/b/file.txt", true)]
    [InlineData(@"a\b\file.txt", true)]
    [InlineData("../evil.txt", false)]
    [InlineData(@"a\..\..\evil.txt", false)]
    [InlineData("/etc/evil.txt", false)]
    [InlineData(@"C:\Windows\evil.txt", false)]
    public void PathSanitizer_KeepsEntriesInsideTheBase(string entry, bool isSafe)
    {
        string baseDir = Path.Combine(Path.GetTempPath(), "gartavia_base");

        // Backslashes count as separators, so both safe spellings resolve to base/a/b/file.txt.
        // Rooted and drive-letter entries are refused even where the OS would not treat a drive
        // letter as rooted.
        Assert.Equal(isSafe, PathSanitizer.TryResolveSafeExtractionPath(entry, baseDir, out string? destination));
        if (isSafe)
        {
            Assert.Equal(Path.Combine(baseDir, "a", "b", "file.txt"), destination);
        }
    }

    [Fact]
    public void CommandLine_AcceptsSwitchAndValueForms()
    {
        // The prefixes -, -- and / are interchangeable, and names ignore case (--FORCE). Values
        // follow either = or :, with the surrounding quotes stripped.
        var options = InstallerCliOptions.Parse(
        [
            "-S", "--FORCE", "/norestart",
            "/dir=\"C:\\First\"", "--dir:\"C:\\Program Files\\Gartavia\"",
            "-package=ignored.zip", "/package:pkg.zip",
            "/desktopshortcut=false", "/startmenushortcut=yes",
        ]);

        Assert.True(options.IsSilent);
        Assert.True(options.ForceCloseProcesses);
        Assert.True(options.NoRestart);
        // Two dir values are given and the later one wins, with the space inside its quotes kept;
        // package likewise takes pkg.zip over ignored.zip.
        Assert.Equal(@"C:\Program Files\Gartavia", options.TargetDirectory);
        Assert.Equal("pkg.zip", options.LocalPackageZipPath);
        Assert.False(options.CreateDesktopShortcut);
        // 'yes' is not read as a boolean, so the option stays unset rather than becoming false.
        Assert.Null(options.CreateStartMenuShortcut);

        var profile = new InstallationOptions();
        options.ApplyTo(profile);
        Assert.False(profile.CreateDesktopShortcut);
        // ApplyTo copies only the options that were set. The unset start-menu flag leaves the
        // profile's default of true, while the explicit false overrides the desktop default.
        Assert.True(profile.CreateStartMenuShortcut);
        Assert.Equal(@"C:\Program Files\Gartavia", profile.TargetDirectory);

        Assert.All(new[] { "/help", "-h", "/?" }, arg => Assert.True(InstallerCliOptions.Parse([arg]).ShowHelp));
    }

    [Fact]
    public void StateMachine_GatesNextAndBack()
    {
        using var temp = new TempFolder();
        using var logger = new StructuredFileLogger(temp.Combine("installer.log"));
        var context = new InstallationContext();
        var machine = new InstallerStateMachine(context, logger);

        // The first step has nothing behind it, and two forward moves reach Location.
        Assert.False(machine.MoveBack());
        Assert.True(machine.MoveNext());
        Assert.True(machine.MoveNext());
        Assert.Equal(InstallerStep.Location, machine.CurrentStep);

        // A single space is not accepted as a folder, so the move is refused until a real path is
        // set.
        context.Options.TargetDirectory = " ";
        Assert.False(machine.MoveNext());
        context.Options.TargetDirectory = temp.Path;
        Assert.True(machine.MoveNext());

        // The next gate needs at least one selected component.
        context.Options.SelectedComponents.Clear();
        Assert.False(machine.MoveNext());
        context.Options.SelectedComponents.Add("Gartavia Client");
        Assert.True(machine.MoveNext());
        Assert.True(machine.MoveNext());
        Assert.True(machine.MoveNext());
        // Once Installing is reached, the machine holds still in both directions; it leaves that
        // step through MoveToComplete or MoveToError.
        Assert.Equal(InstallerStep.Installing, machine.CurrentStep);
        Assert.False(machine.MoveNext());
        Assert.False(machine.MoveBack());

        machine.MoveToComplete();
        // Complete allows Next but not Back. Error allows neither and stores its message in the
        // shared context.
        Assert.True(machine.CanGoNext());
        Assert.False(machine.CanGoBack());

        machine.MoveToError("falhou");
        Assert.False(machine.CanGoNext());
        Assert.False(machine.CanGoBack());
        Assert.Equal("falhou", context.ErrorMessage);
    }

    [Fact]
    public async Task SystemCheck_WithoutNetwork_IsOffline_AndOnOneDrive_NeedsDownloadPlusContentPlusOneMargin()
    {
        using var temp = new TempFolder();
        using var logger = new StructuredFileLogger(temp.Combine("installer.log"));
        using var storage = new TempStorageManager(logger);
        // Both probe addresses point at loopback, so the result does not depend on the test
        // machine's network.
        var engine = new SystemCheckEngine(storage, logger) { PrimaryProbeAddress = "127.0.0.1", SecondaryProbeAddress = "127.0.0.1" };
        // Free space is read once here and split below to build a request that just misses.
        long available = new DriveInfo(temp.Path).AvailableFreeSpace;

        var fits = await engine.PerformCheckAsync(temp.Path, 1024, 1024);
        Assert.True(fits.HasSufficientDiskSpace);
        // Nothing answers on 127.0.0.1:53, so the machine counts as offline.
        Assert.False(fits.IsInternetAvailable);
        Assert.Equal("Sem conexão ativa com a internet para download do pacote da aplicação.", fits.FailureReason);

        // Each half fits with its own margin; together with one margin they do not.
        long half = available / 2;
        // Worked case: with 10,000,000,001 bytes free, half is 5,000,000,000. The two halves total
        // 10,000,000,000, which fits, but adding the margin constant exceeds the free space.
        var shortOfSpace = await engine.PerformCheckAsync(temp.Path, half, half);
        Assert.False(shortOfSpace.HasSufficientDiskSpace);
        Assert.False(shortOfSpace.CanProceed);
        Assert.StartsWith("Espaço insuficiente na unidade '", shortOfSpace.FailureReason);
        // The expected requirement is download size plus content size plus one margin, formatted
        // with ByteSizeFormatter.
        Assert.Contains($"Necessário: {ByteSizeFormatter.FormatBytes(half + half + 262_144_000L)}", shortOfSpace.FailureReason);
    }

    [Fact]
    public async Task Rollback_RunsNewestFirst_AndKeepsGoingPastAFailure()
    {
        using var temp = new TempFolder();
        using var logger = new StructuredFileLogger(temp.Combine("installer.log"));
        var engine = new RollbackEngine(logger);
        var order = new List<string>();
        // The actions are registered as first, failing, last. The failing delegate throws when
        // invoked instead of returning a faulted task.
        engine.RegisterAction(() => { order.Add("first"); return Task.CompletedTask; }, "primeira");
        engine.RegisterAction(() => throw new IOException("bloqueado"), "falha");
        engine.RegisterAction(() => { order.Add("last"); return Task.CompletedTask; }, "última");

        await engine.ExecuteRollbackAsync();

        // The newest action runs first, and the throwing one in the middle does not stop the
        // oldest from running.
        Assert.Equal(["last", "first"], order);
        Assert.Equal(0, engine.RegisteredActionsCount);
    }
}
