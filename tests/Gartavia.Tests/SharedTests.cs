/*
 * Exercises the shared pieces outside the installer UI: the structured file logger's line format,
 * the update engine's version check and in-place update, and the uninstallation engine. The
 * uninstall test first runs the real pipeline through the Installer helper. It then edits the
 * manifest that run wrote, so the engine also sees shortcuts. Every test works in a temp folder
 * that is deleted on dispose.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Maintenance;
using Gartavia.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Gartavia.Tests;

public class SharedTests
{
    [Fact]
    public void Logger_WritesOneLinePerCall_WithTimeLevelCallerAndException()
    {
        using var temp = new TempFolder();
        string logPath = temp.Combine("logs", "installer.log");
        // The logs subfolder is never created here, so the logger has to create it. The block ends
        // the logger's lifetime before the file is read.
        using (var logger = new StructuredFileLogger(logPath))
        {
            logger.Info("instalação iniciada");
            logger.Error("falha grave", new InvalidOperationException("disco cheio"));
        }

        string[] lines = File.ReadAllLines(logPath);
        // Index 0 is not checked, so the first call lands on index 1. The level is padded to eight
        // characters inside brackets, and the caller part gives the source file name, its position
        // and the calling method.
        Assert.Matches(new Regex(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} UTC\] \[INFO    \] \[SharedTests\.cs:\d+#Logger_WritesOneLinePerCall_WithTimeLevelCallerAndException\] instalação iniciada$"), lines[1]);
        Assert.Matches(new Regex(@"\[ERROR   \] \[SharedTests\.cs:\d+#\w+\] falha grave$"), lines[2]);
        // The exception goes on its own indented line, with the type's full name and its message.
        Assert.Equal("  [EXCEÇÃO] System.InvalidOperationException: disco cheio", lines[3]);
    }

    [Fact]
    public async Task UpdateEngine_FindsNewerVersion_AndAppliesUpdateKeepingUserFiles()
    {
        using var temp = new TempFolder();
        using var logger = new StructuredFileLogger(temp.Combine("update.log"));
        var engine = new UpdateEngine(logger);
        string install = temp.Combine("Gartavia_Client");
        Directory.CreateDirectory(install);
        // These three files stand for an installed 1.9.0. The manifest gives hashes for the exe
        // and dll but none for the user config.
        File.WriteAllText(Path.Combine(install, "Gartavia.exe"), "v1.9");
        File.WriteAllText(Path.Combine(install, "config.user.json"), "{ \"mine\": true }");
        File.WriteAllText(Path.Combine(install, "Gartavia.dll"), "unchanged");
        var current = new InstallationManifest
        {
            Product = "Gartavia Client",
            Version = "1.9.0",
            Files = [new() { RelativePath = "Gartavia.exe", Sha256 = TestSupport.Sha256OfText("v1.9") },
                     new() { RelativePath = "Gartavia.dll", Sha256 = TestSupport.Sha256OfText("unchanged") },
                     new() { RelativePath = "config.user.json" }],
        };
        File.WriteAllText(Path.Combine(install, "manifest.json"), JsonSerializer.Serialize(current));
        // 1.10.0 counts as newer than 1.9.0 only under part-by-part comparison, because ordinal
        // string order would put "1.10.0" first.
        var remote = new PackageMetadata { Version = "1.10.0" };
        // The package replaces the exe, carries a different user config and has an entry that
        // climbs out of the install folder. It holds no dll.
        string zip = TestSupport.CreateZip(temp.Combine("update.zip"), new Dictionary<string, string>
        {
            ["Gartavia.exe"] = "v1.10",
            ["config.user.json"] = "{ \"mine\": false }",
            ["../escaped.txt"] = "fora",
        });

        Assert.True(engine.CheckForUpdate(current, remote).HasUpdate);
        UpdateResult result = await engine.ApplyUpdateAsync(zip, install, remote);

        // Plain extraction throws on an escaping entry, but the update still reports success and
        // writes nothing outside the folder.
        Assert.True(result.Success);
        Assert.Equal("v1.10", File.ReadAllText(Path.Combine(install, "Gartavia.exe")));
        Assert.Equal("{ \"mine\": true }", File.ReadAllText(Path.Combine(install, "config.user.json")));
        Assert.False(File.Exists(temp.Combine("escaped.txt")));
        var manifest = JsonSerializer.Deserialize<InstallationManifest>(File.ReadAllText(Path.Combine(install, "manifest.json")))!;
        Assert.Equal("1.10.0", manifest.Version);
        // Files the package leaves alone or that are preserved keep their entries.
        Assert.Equal(["Gartavia.dll", "Gartavia.exe", "config.user.json"], manifest.Files.Select(f => f.RelativePath).Order(StringComparer.Ordinal));
        Assert.Equal(TestSupport.Sha256OfText("v1.10"), manifest.Files.Single(f => f.RelativePath == "Gartavia.exe").Sha256);
    }

    [Fact]
    public async Task Uninstall_RemovesWhatTheManifestLists_AndFailsWithoutManifest()
    {
        using var installer = new Installer(new Dictionary<string, string>
        {
            ["Gartavia.exe"] = "launcher",
            ["data/nested/config.json"] = "{}",
        });
        string target = installer.Target;
        // This installs the package into Target through the real pipeline, silently and without
        // shortcuts.
        await installer.RunAsync([$"/package={installer.Zip}"]);
        // user.txt is not in the manifest, so the uninstall must leave it, and with it the data
        // folder.
        File.WriteAllText(Path.Combine(target, "data", "user.txt"), "meu");
        // A desktop shortcut sits in a shared folder; the Start-menu one in a folder of its own.
        string desktop = Directory.CreateDirectory(installer.Temp.Combine("Desktop")).FullName;
        string startMenuFolder = Directory.CreateDirectory(installer.Temp.Combine("Programs", "Gartavia Client")).FullName;
        string manifestPath = Path.Combine(target, "manifest.json");
        // The manifest written by the install is read, given both shortcut paths and written back,
        // so the engine treats them as installed.
        var manifest = JsonSerializer.Deserialize<InstallationManifest>(File.ReadAllText(manifestPath))!;
        foreach (string folder in new[] { desktop, startMenuFolder })
        {
            File.WriteAllText(Path.Combine(folder, "Gartavia Client.lnk"), "lnk");
            manifest.Shortcuts.Add(new ShortcutInfo { Location = Path.Combine(folder, "Gartavia Client.lnk") });
        }
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest));
        // The engine shares the install's logger, taken from the same service provider.
        var engine = new UninstallationEngine(installer.Services.GetRequiredService<IStructuredLogger>());

        UninstallationResult result = await engine.UninstallAsync(target);

        Assert.True(result.IsSuccess);
        // Only two removals are counted, although the exe, the nested config and manifest.json are
        // all deleted.
        Assert.Equal(2, result.FilesRemovedCount);
        Assert.Equal(2, result.ShortcutsRemovedCount);
        // A shortcut folder of its own is removed once empty, while the shared desktop folder
        // stays. data/nested goes too, but user.txt keeps data alive.
        Assert.True(Directory.Exists(desktop));
        Assert.False(Directory.Exists(startMenuFolder));
        Assert.False(File.Exists(Path.Combine(target, "Gartavia.exe")));
        Assert.False(Directory.Exists(Path.Combine(target, "data", "nested")));
        Assert.False(File.Exists(Path.Combine(target, "manifest.json")));
        Assert.True(File.Exists(Path.Combine(target, "data", "user.txt")));
        // uninstaller.exe is not part of the package and is left in place.
        Assert.True(File.Exists(Path.Combine(target, "uninstaller.exe")));

        // With manifest.json gone, a second run fails, names the missing file and removes nothing.
        UninstallationResult again = await engine.UninstallAsync(target);

        Assert.False(again.IsSuccess);
        Assert.Contains("manifest.json", again.ErrorMessage);
        Assert.True(File.Exists(Path.Combine(target, "data", "user.txt")));
        Assert.True(File.Exists(Path.Combine(target, "uninstaller.exe")));
    }
}
