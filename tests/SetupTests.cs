/*
 * Drives Core directly: it installs into a temporary folder, optionally registering it under the
 * machine uninstall key, then checks the laid-out files against Core.Manifest and the build
 * outputs, the progress callback, and that Uninstall removes only what Install placed. Installed()
 * gives a ready, unregistered install for the tests that start from one.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Torlazo.Setup;
using Xunit;

/// <summary>
/// Core as TorlazoSetup's Program calls it, with the payload that the setup embeds; shortcuts off.
/// </summary>
public class SetupTests
{
    /// <summary>
    /// Registry.GetValue with a null default returns null whether this key or its value is missing,
    /// which the uninstall check relies on.
    /// </summary>
    const string UninstallKey = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\Torlazo";

    static Options Options(string directory, bool register)
    {
        return new Options { Directory = directory, Desktop = false, StartMenu = false, Register = register };
    }

    static string Installed()
    {
        string directory = Path.Combine(Support.Temporary(), "Torlazo");
        Core.Install(Options(directory, false), null);
        return directory;
    }

    [Fact]
    public void InstallLaysOutTheFolderAndRegistersIt_UninstallTakesItAllAway()
    {
        string directory = Path.Combine(Support.Temporary(), "Torlazo"), launcher = Path.Combine(directory, "Launcher");
        var steps = new List<(double, string)>();
        // Progress arrives as (fraction, step text) pairs; only the last pair, (1.0, "Done"), is
        // pinned.
        Core.Install(Options(directory, true), (value, step) => steps.Add((value, step)));
        Assert.Equal(11, Directory.GetFiles(launcher).Length);
        // Size and SHA-256 of each manifest entry are checked against the installed copy in
        // Launcher.
        foreach (var file in Core.Manifest())
        {
            Assert.Equal(file.Size, new FileInfo(Path.Combine(launcher, file.Name)).Length);
            Assert.Equal(file.Sha256, Support.Sha256(Path.Combine(launcher, file.Name)));
        }
        Assert.Equal(File.ReadAllBytes(Path.Combine(Support.Build, "TorlazoLaunch", "Torlazo.exe")), File.ReadAllBytes(Path.Combine(directory, "Torlazo.exe")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Support.Build, "UninstallTorlazo", Core.UninstallerName)), File.ReadAllBytes(Path.Combine(directory, Core.UninstallerName)));
        Assert.Equal((1.0, "Done"), steps[steps.Count - 1]);
        Assert.Equal("\"" + Path.Combine(directory, Core.UninstallerName) + "\"", Registry.GetValue(UninstallKey, "UninstallString", null));
        // After a registered install DefaultDirectory reports this folder, and after the uninstall
        // below it must not.
        Assert.Equal(directory, Core.DefaultDirectory);

        // A file the setup did not place must survive uninstall, while Launcher and Torlazo.exe
        // are removed.
        File.WriteAllText(Path.Combine(directory, "notes.txt"), "the user's");
        Core.Uninstall(directory, true, null);
        Assert.False(Directory.Exists(launcher));
        Assert.False(File.Exists(Path.Combine(directory, "Torlazo.exe")));
        Assert.True(File.Exists(Path.Combine(directory, "notes.txt")));
        Assert.Null(Registry.GetValue(UninstallKey, "UninstallString", null));
        Assert.NotEqual(directory, Core.DefaultDirectory);
    }

    [Fact]
    public void InstallKeepsANewerLauncherAndRefusesAFolderOfOtherFiles()
    {
        string directory = Installed(), manifest = Path.Combine(directory, "Launcher", "build-manifest.json");
        // Version 9.0.0 is newer than the payload's launcher, so the second Install must leave
        // this manifest as it is and report that through the progress text.
        File.WriteAllText(manifest, "{\"version\": \"9.0.0\"}");
        var steps = new List<string>();
        Core.Install(Options(directory, false), (value, step) => steps.Add(step));
        Assert.Contains("Keeping your newer launcher 9.0.0", steps);
        Assert.Equal("{\"version\": \"9.0.0\"}", File.ReadAllText(manifest));

        // A folder holding an unrelated file is refused with InstallerException rather than
        // installed into.
        string other = Support.Temporary();
        File.WriteAllText(Path.Combine(other, "report.doc"), "");
        var error = Assert.Throws<InstallerException>(() => Core.Install(Options(other, false), null));
        Assert.Equal("That folder already has other files in it. Choose an empty folder or a new one.", error.Message);
    }

    [Fact]
    public void UninstallKeepsALauncherFolderThatHoldsAFileOfTheUsers()
    {
        string directory = Installed(), launcher = Path.Combine(directory, "Launcher");
        // Uninstall still removes the installed launcher files but keeps the folder because
        // mods.txt is in it, and that file must be its only entry left.
        File.WriteAllText(Path.Combine(launcher, "mods.txt"), "the user's");
        Core.Uninstall(directory, false, null);
        Assert.Equal(new[] { Path.Combine(launcher, "mods.txt") }, Directory.GetFileSystemEntries(launcher));
    }
}
