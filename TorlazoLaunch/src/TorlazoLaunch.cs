/*
 * Checks a launcher bundle kept beside this executable against a manifest embedded as a resource,
 * copies it into a per-user cache when the cache copy differs, then starts the cached Torlazo.exe
 * with the caller's arguments. Main builds both paths and calls Start, which holds a named mutex
 * for the cache while Seed verifies and copies. Seed reads Manifest, checks the bundle, and copies
 * files one at a time through CopyEntry. Any failed Require becomes a message box and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class TorlazoLaunch
{
    /// <summary>
    /// The exact file set the bundle must contain and the manifest must list. Manifest requires one
    /// entry per name, and Seed rejects any other entry in the bundle directory.
    /// </summary>
    static readonly string[] Owned = {
        "Torlazo.exe", "Torlazo.pck", "Torlazo.Update.exe", "Torlazo.Credentials.exe",
        "libgodotopus.windows.template_release.x86_64.dll", "libwebrtc_native.windows.template_release.x86_64.dll",
        "READ ME.txt", "THIRD_PARTY.md", "VOICE-LICENSES.txt", "GODOT-COPYRIGHT.txt", "build-manifest.json"
    };
    sealed class Entry { public string Name, Hash; public long Size; }
    static void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
    /// <summary>
    /// BitConverter yields "AB-CD"; removing dashes and lowercasing gives "abcd", the form the
    /// manifest pattern requires.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    static string Hash(string path) { using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var s = SHA256.Create()) return Hex(s.ComputeHash(f)); }
    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component that is a reparse
    /// point. Missing components are skipped, so this works on paths not yet created.
    /// </summary>
    static void Safe(string path) { path = Path.GetFullPath(path); while (!String.IsNullOrEmpty(path)) { try { Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "A launcher path is a link or reparse point: " + path); } catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {} string parent = Path.GetDirectoryName(path); if (parent == path) break; path = parent; } }
    static Version ParseVersion(string v) { Require(Regex.IsMatch(v, "^[0-9]+\\.[0-9]+\\.[0-9]+$") && Version.TryParse(v, out Version version), "Invalid launcher version."); return Version.Parse(v); }
    static List<Entry> Manifest(out Version version)
    {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.manifest");
        Require(s != null, "The launcher manifest is missing.");
        string text;
        using (s) using (var reader = new StreamReader(s, new UTF8Encoding(false, true))) text = reader.ReadToEnd();
        Require(text.Length <= 16384, "The launcher manifest is too large.");
        var entries = new List<Entry>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); string versionText = null;
        foreach (string raw in text.Split('\n')) {
            string line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            string[] fields = line.Split('\t');
            // Only the first two-field version line is taken; a repeat falls to the entry branch
            // and fails there for having two fields.
            if (fields.Length == 2 && fields[0] == "version" && versionText == null) versionText = fields[1];
            else {
                long size = 0;
                // Requires three tab-separated fields: an Owned name not yet seen
                // (case-insensitive), an unsigned decimal size, and 64 lowercase hex digits.
                Require(fields.Length == 3 && Array.IndexOf(Owned, fields[0]) >= 0 && seen.Add(fields[0]) && Int64.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) && size >= 0 && Regex.IsMatch(fields[2], "^[0-9a-f]{64}$"), "Invalid launcher manifest entry.");
                entries.Add(new Entry(){ Name = fields[0], Size = size, Hash = fields[2] });
            }
        }
        // With duplicates refused and every name drawn from Owned, a matching count means each
        // owned file is listed exactly once.
        Require(versionText != null && entries.Count == Owned.Length, "Incomplete launcher manifest.");
        version = ParseVersion(versionText);
        return entries;
    }
    /// <summary>
    /// Compares the size first, so a file whose length differs is never hashed.
    /// </summary>
    static bool Matches(string path, Entry e) { Safe(path); return File.Exists(path) && !Directory.Exists(path) && new FileInfo(path).Length == e.Size && Hash(path) == e.Hash; }
    /// <summary>
    /// Checks only that each owned file exists as a file, not its contents.
    /// </summary>
    static bool Complete(string dir) { foreach (string name in Owned) { string p = Path.Combine(dir, name); Safe(p); if (!File.Exists(p) || Directory.Exists(p)) return false; } return true; }
    static Version InstalledVersion(string dir) {
        string path = Path.Combine(dir, "build-manifest.json"); Safe(path); if (!File.Exists(path)) return null;
        // Takes the first "version": "x.y.z" pair by pattern rather than by JSON parsing. It
        // returns null when the file or pattern is absent.
        string raw = File.ReadAllText(path); Match m = Regex.Match(raw, "\\\"version\\\"\\s*:\\s*\\\"([0-9]+\\.[0-9]+\\.[0-9]+)\\\""); return m.Success ? ParseVersion(m.Groups[1].Value) : null;
    }
    static void EnsureNotRunning(string exe)
    {
        foreach (Process p in Process.GetProcessesByName("Torlazo"))
        using (p) {
            if (p.Id == Process.GetCurrentProcess().Id) continue;
            // Access denied while reading another Torlazo process's module is treated as a
            // failure, not skipped, so a copy cannot proceed under an unchecked process.
            try { if (String.Equals(Path.GetFullPath(p.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Close Torlazo before repairing its launcher."); }
            catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException("Cannot check whether Torlazo is running; close it and try again."); }
            catch (ArgumentException) {}
        }
    }
    internal static void Seed(string bundle, string cache)
    {
        bundle = Path.GetFullPath(bundle); cache = Path.GetFullPath(cache);
        // Trimmed separators make "C:\" and the root "C:" compare equal, so a drive root is
        // refused.
        Require(!String.Equals(bundle.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetPathRoot(bundle).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) && !String.Equals(cache.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetPathRoot(cache).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase), "Launcher directories cannot be drive roots.");
        bundle = bundle.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); cache = cache.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The appended separator stops C:\A\Launcher2 from counting as inside C:\A\Launcher, while
        // C:\A\Launcher\Sub is refused.
        Require(!String.Equals(bundle, cache, StringComparison.OrdinalIgnoreCase) && !bundle.StartsWith(cache + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !cache.StartsWith(bundle + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Launcher directories cannot overlap.");
        Safe(bundle); Safe(cache); Require(!File.Exists(cache), "Launcher cache is invalid.");
        Version binaryVersion; List<Entry> entries = Manifest(out binaryVersion);
        // A journal.json inside a .torlazo-update directory marks a pending recovery.
        string lockPath = Path.Combine(cache, ".torlazo-update"), journal = Path.Combine(lockPath, "journal.json"); Safe(lockPath); Safe(journal);
        Require(!File.Exists(lockPath) && !Directory.Exists(journal), "Invalid launcher recovery state.");
        // While recovery is pending, the cache is left untouched as long as every owned file is
        // present.
        if (File.Exists(journal)) { Require(Complete(cache), "Launcher recovery is pending but its files are incomplete. Recovery state was preserved."); return; }
        Require(Directory.Exists(bundle), "The installed launcher bundle is missing.");
        // An exact count plus the per-entry name check below means the directory holds precisely
        // the Owned files.
        string[] actual = Directory.GetFileSystemEntries(bundle); Require(actual.Length == Owned.Length, "The installed launcher bundle has unexpected files.");
        foreach (string p in actual) { Safe(p); Require(Array.IndexOf(Owned, Path.GetFileName(p)) >= 0 && File.Exists(p) && !Directory.Exists(p), "The installed launcher bundle has an unexpected entry."); }
        foreach (Entry e in entries) Require(Matches(Path.Combine(bundle, e.Name), e), "The installed launcher bundle is damaged: " + e.Name);
        // A missing bundle version gives null, which never equals the manifest version, so it
        // fails here.
        Require(InstalledVersion(bundle) == binaryVersion, "Launcher bundle version does not match its manifest.");
        // A newer cache, for example 1.5.0 against a manifest of 1.4.2, is kept as it is.
        Version cacheVersion = InstalledVersion(cache); if (cacheVersion != null && cacheVersion > binaryVersion) { Require(Complete(cache), "The newer launcher cache is incomplete. Its files were preserved."); return; }
        bool stale = false; foreach (Entry e in entries) if (!Matches(Path.Combine(cache, e.Name), e)) stale = true; if (!stale) return;
        // Safe is repeated after CreateDirectory because that call may have just created path
        // components.
        EnsureNotRunning(Path.Combine(cache, "Torlazo.exe")); Safe(cache); Directory.CreateDirectory(cache); Safe(cache);
        foreach (Entry e in entries) if (e.Name != "build-manifest.json") CopyEntry(bundle, cache, e);
        // build-manifest.json goes last, so the cache reports the new version only after every
        // other file is copied.
        foreach (Entry e in entries) if (e.Name == "build-manifest.json") CopyEntry(bundle, cache, e);
    }
    static void CopyEntry(string bundle, string cache, Entry e)
    {
        string destination = Path.Combine(cache, e.Name); if (Matches(destination, e)) return;
        // The temporary file sits in the cache directory, so the final move or replace stays on
        // one volume.
        string temporary = Path.Combine(cache, ".torlazo-seed-" + Guid.NewGuid().ToString("N")); Safe(temporary); Safe(destination);
        try
        {
            using (var source = new FileStream(Path.Combine(bundle, e.Name), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) { source.CopyTo(target); target.Flush(true); }
            Require(Matches(temporary, e), "Launcher copy verification failed: " + e.Name); Safe(destination);
            if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Uses Windows argument escaping: backslashes before a quote are doubled and the quote is
    /// escaped, and trailing backslashes are doubled. For example, a\"b becomes "a\\\"b" and
    /// c:\dir\ becomes "c:\dir\\".
    /// </summary>
    static string Quote(string s) { return "\"" + Regex.Replace(s, "(\\\\*)\"|(\\\\+)$", m => m.Groups[1].Success ? new String('\\', m.Groups[1].Length * 2) + "\\\"" : new String('\\', m.Groups[2].Length * 2)) + "\""; }
    internal static Process Start(string bundle, string cache, string[] args)
    {
        cache = Path.GetFullPath(cache);
        if (!String.Equals(cache, Path.GetPathRoot(cache), StringComparison.OrdinalIgnoreCase)) cache = cache.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string key;
        // Uppercasing and trimming make C:\X\ and c:\x hash alike, so both map to one mutex name;
        // the hex digest keeps backslashes out of it.
        using (var hash = SHA256.Create()) key = Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(cache.ToUpperInvariant())));
        using (var mutex = new Mutex(false, "Local\\TorlazoLauncherUpdate_" + key))
        {
            // WaitOne(0) never blocks, and an abandoned mutex counts as acquired. Seeding and the
            // process start both happen while the mutex is held.
            bool locked = false; try { try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; } Require(locked, "A Torlazo launcher update is already in progress. Try again shortly."); Seed(bundle, cache);
                var info = new ProcessStartInfo(Path.Combine(cache, "Torlazo.exe")); info.WorkingDirectory = cache; info.UseShellExecute = false; var parts = new List<string>(); foreach (string arg in args) parts.Add(Quote(arg)); info.Arguments = String.Join(" ", parts.ToArray()); return Process.Start(info);
            }
            finally { if (locked) mutex.ReleaseMutex(); }
        }
    }
    [STAThread] static int Main(string[] args)
    {
        try
        {
            string binary = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string bundle = Path.Combine(binary, "Launcher");
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torlazo", "Launcher");
            // Disposing releases only the process handle, so the launcher exits with 0 without
            // waiting for the game.
            using (Start(bundle, cache, args)) { }
            return 0;
        }
        catch (Exception error) { MessageBox.Show(error.Message, "Torlazo", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
