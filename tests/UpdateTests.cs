/*
 * Publishes three updates from copies of the shipped launcher bundle, then runs the updater as a
 * separate process in --verify and --apply modes and reads its exit code and the one-line JSON
 * result it prints. The verify tests pair envelopes and archives to reach each refusal code. The
 * apply tests check several outcomes: files are replaced and the journal committed, a launcher
 * that never acknowledges is rolled back within 30 seconds, and a leftover applying journal is
 * rolled back and moved to history before the next update goes ahead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Torlazo.Update.exe run as its own process from outside the install, as the game runs it, on an
/// install laid out from the payload, with updates made by the publisher stand-in.
/// </summary>
public class UpdateTests
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The three Publish calls run Publisher.exe once each when the class is first used, so every
    /// test shares the same envelopes and archives: Newer 1.1.0 and Same 1.0.0 are intact, and
    /// Broken 1.2.0 carries a Torlazo.exe that is only text.
    /// </summary>
    static readonly Update Newer = Publish("1.1.0", false), Same = Publish("1.0.0", false), Broken = Publish("1.2.0", true);

    class Update { public string Envelope, Zip, Folder; }

    static Update Publish(string version, bool broken)
    {
        string folder = Support.CopyFolder(Support.Launcher, Support.Temporary());
        File.WriteAllText(Path.Combine(folder, "build-manifest.json"), "{\"version\": \"" + version + "\"}");
        if (broken) File.WriteAllText(Path.Combine(folder, "Torlazo.exe"), "a launcher that cannot start");
        // Publisher prints the envelope path and then the archive path, so lines[0] and lines[1]
        // are those two.
        string[] lines = Support.Run(Path.Combine(Support.Build, "Publisher", "Publisher.exe"), version + " \"" + folder + "\" \"" + Support.Temporary() + "\"").Output.Split('\n');
        return new Update { Envelope = lines[0], Zip = lines[1], Folder = folder };
    }

    /// <summary>
    /// The first line that the updater prints; a launcher that it restarts may print after it.
    /// </summary>
    static (int Code, string Result) Updater(string arguments, string userData)
    {
        // libkernel32.so from the build is preloaded into the updater, and XDG_CONFIG_HOME points
        // at userData so that each run gets its own folder for user data.
        var run = Support.Run(Path.Combine(Support.Build, "Torlazo.Update", "Torlazo.Update.exe"), arguments,
            ("LD_PRELOAD", Path.Combine(Support.Build, "kernel32", "libkernel32.so")), ("XDG_CONFIG_HOME", userData));
        return (run.Code, run.Output.Split('\n')[0]);
    }

    static (int, string) Verify(Update update, string envelope = null)
    {
        // The target is always a fresh copy of the shipped bundle, so every verify compares
        // against the same installed version; passing envelope swaps in another envelope while
        // keeping the update's archive.
        return Updater("--verify \"" + (envelope ?? update.Envelope) + "\" \"" + update.Zip + "\" \"" + Support.CopyFolder(Support.Launcher, Support.Temporary()) + "\"", Support.Temporary());
    }

    /// <summary>
    /// Applies with the id of a parent that has already exited; the new launcher acknowledges
    /// into USER_DATA = ApplicationData/Torlazo.
    /// </summary>
    static (int, string) Apply(Update update, string install)
    {
        int parent;
        // A finished process supplies the parent id, so the id the updater is given belongs to a
        // process that has already exited. Output is read to the end before WaitForExit so that a
        // full pipe cannot block the child.
        using (var exited = Process.Start(new ProcessStartInfo("mono", "--version") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            exited.StandardOutput.ReadToEnd();
            exited.WaitForExit();
            parent = exited.Id;
        }
        string data = Support.Temporary();
        // The arguments are the envelope, archive, install folder, parent id and the user-data
        // folder data/Torlazo, with data also set as XDG_CONFIG_HOME.
        return Updater("--apply \"" + update.Envelope + "\" \"" + update.Zip + "\" \"" + install + "\" " + parent + " \"" + Path.Combine(data, "Torlazo") + "\"", data);
    }

    static void AssertSameFiles(string expected, string actual)
    {
        // Only files directly in expected are compared, so extra entries in actual, such as
        // .torlazo-update, are ignored; a file missing from actual makes ReadAllBytes throw.
        foreach (string file in Directory.GetFiles(expected))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(actual, Path.GetFileName(file))));
    }

    static string Phase(string journal)
    {
        return (string)((Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(journal)))["phase"];
    }

    [Fact]
    public void VerifyAcceptsTheSignedUpdate()
    {
        Assert.Equal((0, "{\"ok\":true,\"code\":\"verified\"}"), Verify(Newer));
    }

    [Fact]
    public void VerifyRefusesATamperedPayloadAnotherArchiveAndAnUpdateThatIsNotNewer()
    {
        var envelope = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Newer.Envelope));
        // Only the version text inside the signed payload changes, from 1.1.0 to 1.1.1, so the
        // unchanged signature no longer matches those bytes.
        envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"])).Replace("1.1.0", "1.1.1")));
        string tampered = Path.Combine(Support.Temporary(), "tampered.json");
        File.WriteAllText(tampered, Json.Serialize(envelope));
        Assert.Equal((1, "{\"ok\":false,\"code\":\"invalid_signature\"}"), Verify(Newer, tampered));
        // Newer's envelope names a hash and size that Same's archive does not have.
        Assert.Equal((1, "{\"ok\":false,\"code\":\"archive_hash_or_size\"}"), Verify(new Update { Envelope = Newer.Envelope, Zip = Same.Zip }));
        // Same is 1.0.0, the version the launch test shows the shipped bundle running as, so it is
        // not newer than the install.
        Assert.Equal((1, "{\"ok\":false,\"code\":\"not_newer\"}"), Verify(Same));
    }

    [Fact]
    public void ApplyReplacesTheFilesAndCommitsOnceTheNewLauncherAcknowledges()
    {
        string install = Support.CopyFolder(Support.Launcher, Support.Temporary());
        Assert.Equal((0, "{\"ok\":true,\"code\":\"committed\"}"), Apply(Newer, install));
        AssertSameFiles(Newer.Folder, install);
        // The journal stays in the install after success, now with phase committed.
        Assert.Equal("committed", Phase(Path.Combine(install, ".torlazo-update", "journal.json")));
    }

    [Fact]
    public void ALauncherThatDoesNotAcknowledgeIsRolledBack()
    {
        string install = Support.CopyFolder(Support.Launcher, Support.Temporary());
        var watch = Stopwatch.StartNew();
        Assert.Equal((1, "{\"ok\":false,\"code\":\"rolled_back\"}"), Apply(Broken, install));
        // The broken launcher never acknowledges, and the updater must give up and restore the old
        // files within 30 seconds.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 30);
        AssertSameFiles(Support.Launcher, install);
    }

    [Fact]
    public void AnInterruptedTransactionIsRolledBackAndRetiredBeforeTheNextUpdate()
    {
        string install = Support.CopyFolder(Support.Launcher, Support.Temporary()), transaction = Path.Combine(install, ".torlazo-update");
        // Recreates an interrupted apply: prior records each original file's size and hash, backup
        // holds copies of those files, and the journal is left in phase applying with child_pid 0.
        var prior = new Dictionary<string, object>();
        foreach (string file in Directory.GetFiles(install))
            prior[Path.GetFileName(file)] = new Dictionary<string, object> { { "exists", true }, { "size", new FileInfo(file).Length }, { "sha256", Support.Sha256(file) } };
        Support.CopyFolder(install, Path.Combine(transaction, "backup"));
        string token = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(transaction, "journal.json"), Json.Serialize(new Dictionary<string, object> {
            { "schema", 1 }, { "phase", "applying" }, { "token", token }, { "envelope", File.ReadAllText(Newer.Envelope) },
            { "prior", prior }, { "child_pid", 0 }, { "child_start", "0" } }));
        // Torlazo.pck is changed to look half applied, so the rollback has something to restore
        // from backup.
        File.WriteAllText(Path.Combine(install, "Torlazo.pck"), "half applied");

        // Apply must first roll back and retire the old transaction under history/<token>, then
        // install Newer as usual.
        Assert.Equal((0, "{\"ok\":true,\"code\":\"committed\"}"), Apply(Newer, install));
        Assert.Equal("rolled_back", Phase(Path.Combine(transaction, "history", token, "journal.json")));
        // backup must hold the shipped files, not the half-applied Torlazo.pck.
        AssertSameFiles(Support.Launcher, Path.Combine(transaction, "backup"));
        AssertSameFiles(Newer.Folder, install);
    }
}
