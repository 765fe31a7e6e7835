/*
 * Runs the launch stub from a temporary install laid out like the setup's, and checks how
 * TorlazoLaunch.Seed copies the bundled Launcher folder into a per-user cache. The tests cover
 * seeding a fresh cache, refusing a damaged bundle before anything is written, and leaving a cache
 * alone when it is newer or mid-update.
 */
using System;
using System.IO;
using Xunit;

public class LaunchTests
{
    /// <summary>
    /// An install laid out from the build as the setup lays it out.
    /// </summary>
    static string Install()
    {
        string install = Support.Temporary();
        File.Copy(Path.Combine(Support.Build, "TorlazoLaunch", "Torlazo.exe"), Path.Combine(install, "Torlazo.exe"));
        Support.CopyFolder(Support.Launcher, Path.Combine(install, "Launcher"));
        return install;
    }

    [Fact]
    public void StubSeedsTheCacheAndStartsTheGameFromItWithTheArguments()
    {
        string install = Install(), data = Support.Temporary(), cache = Path.Combine(data, "Torlazo", "Launcher");
        // XDG_DATA_HOME moves the data folder into a temporary one, where the cache is expected at
        // Torlazo/Launcher. The arguments check Windows-style quoting: escaped quotes must arrive
        // as plain quotes, and the last argument ends in two backslashes before its closing quote,
        // which must arrive as one, giving [C:\dir\].
        var run = Support.Run(Path.Combine(install, "Torlazo.exe"), "\"two words\" \"say \\\"hi\\\"\" \"C:\\dir\\\\\"", ("XDG_DATA_HOME", data));
        Assert.Equal(0, run.Code);
        Assert.Equal(11, Directory.GetFiles(cache).Length);
        Assert.Contains("Torlazo 1.0.0 in " + cache + " [two words] [say \"hi\"] [C:\\dir\\]", run.Output);
    }

    [Fact]
    public void DamagedBundleIsRefusedAndTheCacheLeftUntouched()
    {
        string bundle = Path.Combine(Install(), "Launcher"), cache = Path.Combine(Support.Temporary(), "Launcher");
        // One extra byte changes the size and hash of Torlazo.pck, so Seed must throw before it
        // creates the cache folder at all.
        File.AppendAllText(Path.Combine(bundle, "Torlazo.pck"), "!");
        var error = Assert.Throws<InvalidOperationException>(() => TorlazoLaunch.Seed(bundle, cache));
        Assert.Equal("The installed launcher bundle is damaged: Torlazo.pck", error.Message);
        Assert.False(Directory.Exists(cache));
    }

    [Theory]
    [InlineData("build-manifest.json", "{\"version\": \"1.1.0\"}")]
    [InlineData(".torlazo-update/journal.json", "{}")]
    public void NewerCacheOrOneWithAPendingUpdateIsKept(string marker, string text)
    {
        string bundle = Path.Combine(Install(), "Launcher"), cache = Path.Combine(Support.Temporary(), "Launcher");
        TorlazoLaunch.Seed(bundle, cache);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(cache, marker)));
        File.WriteAllText(Path.Combine(cache, marker), text);
        // Overwriting Torlazo.pck shows whether the second Seed copies the bundle again; with
        // either marker present it must not.
        File.WriteAllText(Path.Combine(cache, "Torlazo.pck"), "kept");
        TorlazoLaunch.Seed(bundle, cache);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(cache, "Torlazo.pck")));
        Assert.Equal(text, File.ReadAllText(Path.Combine(cache, marker)));
    }
}
