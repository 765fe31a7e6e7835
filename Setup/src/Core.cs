/*
 * Installs and removes a game from a setup executable whose embedded resources hold a
 * tab-separated manifest, a zip payload and two executables. Install normalizes and checks the
 * target folder and parses the manifest, which also sets the static PayloadVersion. It then
 * refuses to continue while the game runs from that folder and compares versions to decide whether
 * an existing newer launcher is kept. Otherwise it extracts each listed file through a hashed
 * staging copy, then adds shortcuts and HKLM registration. Uninstall reads the same manifest and
 * deletes only listed files, shortcuts pointing at this folder and registry keys whose recorded
 * location matches. SafePath runs before the writes and deletes inside the install folder,
 * rejecting reparse points along the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Torlazo.Setup
{
    /// <summary>
    /// Install and uninstall logic for Torlazo, driven by an embedded manifest and zip payload and
    /// by the HKLM uninstall and settings keys.
    /// </summary>
    internal static class Core
    {
        public const string Product = "Torlazo";
        public const string UninstallerName = "Uninstall Torlazo.exe";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Torlazo";
        private const string SettingsKey = @"Software\Torlazo\Installer";
        /// <summary>
        /// Empty until Manifest finds a version row, so any reader must call Manifest first;
        /// Install relies on this order.
        /// </summary>
        public static string PayloadVersion = "";

        public static Stream Resource(string name)
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // Missing resources surface as InstallerException, the message type the rest of this
            // class throws for the user.
            if (stream == null) throw new InstallerException("This installer is damaged (missing " + name + "). Please download it again.");
            return stream;
        }

        public static byte[] ResourceBytes(string name)
        {
            using (var input = Resource(name))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }

        // Embedded text without a leading byte-order mark.
        public static string ResourceText(string name)
        {
            return Encoding.UTF8.GetString(ResourceBytes(name)).TrimStart('\uFEFF');
        }

        public static List<PayloadFile> Manifest()
        {
            var files = new List<PayloadFile>();
            // version\t<string>, then one Name\tBytes\tSha256 per payload file.
            foreach (var line in ResourceText("payload.manifest").Split('\n'))
            {
                var row = line.Trim('\r');
                var fields = row.Split('\t');
                if (fields.Length == 2 && fields[0] == "version")
                    PayloadVersion = fields[1];
                else if (fields.Length == 3)
                {
                    var file = new PayloadFile { Name = fields[0], Size = long.Parse(fields[1]), Sha256 = fields[2].ToLowerInvariant() };
                    // Names must be plain file names, so Path.Combine in Install and Uninstall
                    // keeps them inside the Launcher folder.
                    if (file.Name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || file.Name.Contains(".."))
                        throw new InstallerException("Invalid payload name.");
                    files.Add(file);
                }
            }
            if (files.Count == 0) throw new InstallerException("This installer is damaged (empty payload).");
            return files;
        }

        public static string DefaultDirectory
        {
            get
            {
                // Registry.GetValue returns null when the key is absent. The recorded folder is
                // reused only while both the stub and the launcher manifest are still there.
                var recorded = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + SettingsKey, "InstallDir", null) as string;
                if (!string.IsNullOrEmpty(recorded) && File.Exists(Path.Combine(recorded, "Torlazo.exe"))
                    && File.Exists(Path.Combine(recorded, "Launcher", "build-manifest.json"))) return recorded;
                // ProgramW6432 names the 64-bit Program Files folder even when read from a 32-bit
                // process; the SpecialFolder value is the fallback where the variable is unset.
                var programs = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(programs))
                    programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                return Path.Combine(programs, Product);
            }
        }

        public static string InstalledVersion(string directory)
        {
            try
            {
                // The Launcher subfolder layout is tried first, then a manifest at the folder
                // root.
                var manifest = Path.Combine(directory, "Launcher", "build-manifest.json");
                if (!File.Exists(manifest)) manifest = Path.Combine(directory, "build-manifest.json");
                var text = File.ReadAllText(manifest);
                // Takes the first "version" whose value is only digits and dots: "1.4.2" matches,
                // while "1.4.2-beta" does not and yields "".
                var match = Regex.Match(text, "\"version\"\\s*:\\s*\"([0-9.]+)\"");
                return match.Success ? match.Groups[1].Value : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Compares dot-separated parts numerically, padding the shorter version with zeros. "1.10"
        /// against "1.9" compares 10 with 9 and returns positive; "1.0" against "1" returns 0. With
        /// an empty PayloadVersion, "".Split gives one empty part read as 0, so any installed
        /// version above zero compares greater.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            var left = a.Split('.');
            var right = b.Split('.');
            for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                var x = i < left.Length ? SafeInt(left[i]) : 0;
                var y = i < right.Length ? SafeInt(right[i]) : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// Non-numeric or out-of-range parts count as 0 rather than throwing.
        /// </summary>
        private static int SafeInt(string text) { int value; return int.TryParse(text, out value) ? value : 0; }

        /// <summary>
        /// Strips spaces and quotes, expands %VARS%, makes the path absolute and drops trailing
        /// backslashes. For example, "\"C:\Games\Torlazo\\\"" becomes C:\Games\Torlazo, and "C:\"
        /// becomes "C:", which the drive-root check relies on.
        /// </summary>
        public static string Normalize(string directory)
        {
            var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory.Trim().Trim('"')));
            return full.TrimEnd('\\');
        }

        /// <summary>
        /// Expects a normalized path. System and profile folders are refused only on an exact
        /// match, not their subfolders. A non-empty folder passes only if it already holds
        /// Torlazo.exe.
        /// </summary>
        public static void CheckDirectory(string directory)
        {
            SafePath(directory);
            // For C:\Games the root is "C:\", trimmed to "C:", so only the drive itself matches.
            var root = Path.GetPathRoot(directory);
            if (string.Equals(root.TrimEnd('\\'), directory, StringComparison.OrdinalIgnoreCase))
                throw new InstallerException("Choose a folder, not the root of a drive.");
            foreach (var folder in new[] {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.Personal })
            {
                // GetFolderPath returns "" for folders that do not exist here; the Length check
                // keeps those from matching.
                var location = Environment.GetFolderPath(folder).TrimEnd('\\');
                if (location.Length > 0 && string.Equals(location, directory, StringComparison.OrdinalIgnoreCase))
                    throw new InstallerException("Choose a dedicated folder for Torlazo.");
            }
            if (Directory.Exists(directory))
            {
                var hasGame = File.Exists(Path.Combine(directory, "Torlazo.exe"));
                // A missing folder passes and is created later. A folder already holding the stub
                // passes whatever else is in it, which allows reinstalling over an existing
                // install.
                if (!hasGame && Directory.GetFileSystemEntries(directory).Length > 0)
                    throw new InstallerException("That folder already has other files in it. Choose an empty folder or a new one.");
            }
        }

        private static void SafePath(string path)
        {
            // Refuse to follow planted junctions or symlinks: they could redirect the installer or the uninstaller's deletions.
            for (var cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
            {
                if ((File.Exists(cursor) || Directory.Exists(cursor))
                    && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    throw new InstallerException("Choose a normal folder, not a linked location.");
            }
        }

        private static void EnsureNotRunning(string directory)
        {
            // Matches processes by name without the .exe extension.
            foreach (var running in Process.GetProcessesByName(Product))
            {
                try
                {
                    // MainModule can throw for elevated processes or ones that have exited; those
                    // are ignored. The trailing "\\" keeps a sibling such as Torlazo2 from
                    // matching.
                    var location = running.MainModule.FileName;
                    if (location.StartsWith(directory + "\\", StringComparison.OrdinalIgnoreCase))
                        throw new InstallerException("Torlazo is running. Close the game, then try again.");
                }
                catch (InstallerException) { throw; }
                catch { /* running elevated or exited meanwhile */ }
            }
        }

        public static void Install(Options options, Action<double,string> progress)
        {
            var directory = Normalize(options.Directory);
            CheckDirectory(directory);
            // Must run before PayloadVersion is read at the version comparison.
            var files = Manifest();
            Directory.CreateDirectory(directory);
            // Checked after the folder exists, and before any file is staged or replaced.
            EnsureNotRunning(directory);
            // Never replace a newer launcher with an older setup.
            var installed = InstalledVersion(directory);
            var hasLauncherFolder = Directory.Exists(Path.Combine(directory, "Launcher"));
            var hasLauncher = hasLauncherFolder && File.Exists(Path.Combine(directory, "Launcher", "build-manifest.json"));
            var keepLauncher = installed.Length > 0 && CompareVersions(installed, PayloadVersion) > 0;
            // An installed version found without Launcher\build-manifest.json came from a
            // root-level manifest, so the newer launcher sits directly in the folder. Writing the
            // Launcher layout beside it is refused.
            if (keepLauncher && !hasLauncher)
                throw new InstallerException("A newer standalone launcher is already in this folder. Choose another folder or use a newer installer; the existing files were preserved.");
            var target = Path.Combine(directory, "Launcher");
            SafePath(target);
            Directory.CreateDirectory(target);
            // Starts at 1 so the division never hits zero and the fraction stays below 1 until
            // "Done". With files of 100 and 300 bytes, total is 401 and the first file ends at
            // 100/401, about 0.25.
            var total = 1L;
            foreach (var file in files) total += file.Size;
            var done = 0L;
            // An existing newer launcher is left untouched: only the shortcuts and registration below are updated.
            if (!keepLauncher)
            using (var stream = Resource("payload.zip"))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // 256 KiB copy buffer shared by all files.
                var buffer = new byte[262144];
                foreach (var file in files)
                {
                    var entry = archive.GetEntry(file.Name);
                    // A missing entry or a size that differs from the manifest stops the install
                    // before anything is written for that file.
                    if (entry == null || entry.Length != file.Size)
                        throw new InstallerException("This installer is damaged (" + file.Name + "). Please download it again.");
                    var destination = Path.Combine(target, file.Name);
                    SafePath(destination);
                    // Data goes to a sibling ".installing" file, and the real file is replaced
                    // only after the hash matches. Uninstall also deletes this name, so leftovers
                    // from an interrupted copy are cleaned up. Files already moved into place stay
                    // if a later one fails.
                    var staging = destination + ".installing";
                    SafePath(staging);
                    using (var sha = SHA256.Create())
                    {
                        using (var input = entry.Open())
                        using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                sha.TransformBlock(buffer, 0, read, null, 0);
                                done += read;
                                if (progress != null) progress((double)done / total, file.Name);
                            }
                            // Finishes the incremental hash so sha.Hash becomes readable below.
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                        }
                        // Formats the digest as lowercase hex without dashes, the same form
                        // Manifest stores.
                        var hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (hash != file.Sha256)
                        {
                            File.Delete(staging);
                            throw new InstallerException("A file failed its integrity check (" + file.Name + "). Please download the installer again.");
                        }
                    }
                    // The existing file is deleted first because File.Move throws when the
                    // destination exists.
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(staging, destination);
                }
                // The launch stub and the uninstaller go beside Launcher, where the shortcuts and
                // the registration point.
                foreach (var name in new[] { "Torlazo.exe", UninstallerName })
                {
                    var path = Path.Combine(directory, name);
                    SafePath(path);
                    // Each embedded resource name is the file name it is written under, and
                    // existing copies are overwritten.
                    File.WriteAllBytes(path, ResourceBytes(name));
                }
            }
            else if (progress != null) progress(0.95, "Keeping your newer launcher " + installed);
            var exe = Path.Combine(directory, "Torlazo.exe");
            if (options.Desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Torlazo.lnk"), exe, directory);
            if (options.StartMenu) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Torlazo.lnk"), exe, directory);
            // A kept launcher is registered under its own installed version. EstimatedSize still
            // comes from the payload total.
            if (options.Register) Register(directory, keepLauncher ? installed : PayloadVersion, total);
            if (progress != null) progress(1.0, "Done");
        }

        private static void Shortcut(string link, string target, string directory)
        {
            // Late-bound through the WScript.Shell ProgID and dynamic, so no interop assembly is
            // referenced.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(type);
            dynamic item = shell.CreateShortcut(link);
            item.TargetPath = target;
            item.WorkingDirectory = directory;
            // ",0" selects the first icon embedded in the target executable.
            item.IconLocation = target + ",0";
            item.Description = "Play Torlazo";
            item.Save();
        }

        private static string ShortcutTarget(string link)
        {
            try
            {
                var type = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(type);
                dynamic item = shell.CreateShortcut(link);
                return (string)item.TargetPath;
            }
            catch { return ""; }
        }

        private static void Register(string directory, string version, long bytes)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                var exe = Path.Combine(directory, UninstallerName);
                key.SetValue("DisplayName", Product);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", Product);
                key.SetValue("DisplayIcon", Path.Combine(directory, "Torlazo.exe") + ",0");
                key.SetValue("InstallLocation", directory);
                // Quoted because the install path and the uninstaller name contain spaces. The
                // quiet form adds /silent.
                key.SetValue("UninstallString", "\"" + exe + "\"");
                key.SetValue("QuietUninstallString", "\"" + exe + "\" /silent");
                // EstimatedSize is in KiB, clamped to fit a DWORD-sized int; for example,
                // 5,242,880 bytes gives 5120.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            using (var settings = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                // Read back by DefaultDirectory to suggest this folder next time.
                settings.SetValue("InstallDir", directory);
            }
        }

        /// <summary>
        /// Removes only manifest-listed files and their staging leftovers; other files in the
        /// folder stay. Shortcuts are removed only if they point at this folder's Torlazo.exe.
        /// </summary>
        public static void Uninstall(string directory, bool unregister, Action<double,string> progress)
        {
            directory = Normalize(directory);
            CheckDirectory(directory);
            EnsureNotRunning(directory);
            var files = Manifest();
            var launcher = Path.Combine(directory, "Torlazo.exe");
            // Without a Launcher subfolder, files are looked up at the folder root, the standalone
            // layout.
            var folder = Directory.Exists(Path.Combine(directory, "Launcher")) ? Path.Combine(directory, "Launcher") : directory;
            SafePath(folder);
            var done = 0;
            // One step per file, two for the shortcuts and one spare, so the fraction stays below
            // 1 until "Done". With 4 files, total is 7: 4/7 after the files, 6/7 after the
            // shortcuts.
            var total = files.Count + 3;
            foreach (var file in files)
            {
                var path = Path.Combine(folder, file.Name);
                SafePath(path);
                if (File.Exists(path)) File.Delete(path);
                // Removes the staging file Install writes before verifying each file's hash.
                foreach (var leftover in new[] { path + ".installing" })
                {
                    SafePath(leftover);
                    if (File.Exists(leftover)) File.Delete(leftover);
                }
                if (progress != null) progress(++done / (double)total, file.Name);
            }
            if (!string.Equals(folder, directory, StringComparison.OrdinalIgnoreCase))
            {
                // A Launcher folder still holding other files is kept. Torlazo.exe is removed
                // only in this Launcher layout.
                if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
                SafePath(launcher);
                if (File.Exists(launcher)) File.Delete(launcher);
            }
            foreach (var link in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Torlazo.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Torlazo.lnk") })
            {
                // Compares against the stub path in this folder, so shortcuts from an install
                // elsewhere are kept.
                if (File.Exists(link) && string.Equals(ShortcutTarget(link), launcher, StringComparison.OrdinalIgnoreCase))
                    File.Delete(link);
                if (progress != null) progress(++done / (double)total, "Shortcuts");
            }
            if (unregister)
            {
                // Both hives are checked, and keys are removed only when they record this same
                // folder, so another install's registration stays.
                RemoveRegistration(Registry.LocalMachine, directory);
                RemoveRegistration(Registry.CurrentUser, directory);
            }
            if (progress != null) progress(1.0, "Done");
        }

        private static void RemoveRegistration(RegistryKey hive, string directory)
        {
            using (var uninstall = hive.OpenSubKey(UninstallKey))
            {
                var recorded = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
                // Recorded paths are normalized the same way as the argument, so quoting or
                // trailing backslashes do not prevent a match. DeleteSubKeyTree with false does
                // not throw if the key is already gone.
                if (recorded != null && string.Equals(Normalize(recorded), directory, StringComparison.OrdinalIgnoreCase))
                    hive.DeleteSubKeyTree(UninstallKey, false);
            }
            using (var settings = hive.OpenSubKey(SettingsKey))
            {
                var recorded = settings == null ? null : settings.GetValue("InstallDir") as string;
                if (recorded != null && string.Equals(Normalize(recorded), directory, StringComparison.OrdinalIgnoreCase))
                    hive.DeleteSubKeyTree(SettingsKey, false);
            }
        }

        // The game is started through the desktop shell so it does not inherit the setup's elevation.
        public static void LaunchFromDesktop(string game, string directory)
        {
            // The object created from this CLSID is used late-bound only for FindWindowSW.
            var shellType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"));
            dynamic windows = Activator.CreateInstance(shellType);
            object location = 0, hwnd = 0;
            const int swcDesktop = 8, swfNoActivate = 1;
            int found;
            // Asks for the desktop window (swcDesktop) without activating it. No result means
            // there is no desktop shell to start the game through, and the user is told to use the
            // Start menu.
            object browser = windows.FindWindowSW(ref location, ref hwnd, swcDesktop, out found, swfNoActivate);
            if (browser == null) throw new InstallerException("Open Torlazo from the Start menu to play.");
            var browserService = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
            var iid = typeof(ShellBrowser).GUID;
            var services = (ShellServices)browser;
            // QueryService on the desktop window object gives the browser interface, whose active
            // view yields the dispatch object whose Application runs ShellExecute.
            var shell = (ShellBrowser)services.QueryService(ref browserService, ref iid);
            var dispatchIid = new Guid("00020400-0000-0000-C000-000000000046");
            var view = shell.QueryActiveShellView();
            dynamic background = view.GetItemObject(0, ref dispatchIid);
            dynamic application = background.Application;
            // The game is started with the folder as working directory and the "open" verb.
            application.ShellExecute(game, "", directory, "open", 1);
        }

        public static void ScheduleSelfRemoval(string directory)
        {
            var self = Assembly.GetExecutingAssembly().Location;
            // ping to localhost with -n 3 waits about two seconds so this process can exit before
            // del removes its executable. rmdir without /s removes the folder only if it is empty
            // by then.
            var command = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + self + "\" & rmdir \"" + directory + "\"";
            var info = new ProcessStartInfo("cmd.exe", command) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(info);
        }

        /// <summary>
        /// Interface used to get a service from the desktop window object. With no PreserveSig, a
        /// failing HRESULT becomes an exception.
        /// </summary>
        [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ShellServices
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object QueryService(ref Guid service, ref Guid iid);
        }

        /// <summary>
        /// Placeholder methods hold vtable slots in order so that QueryActiveShellView maps to its
        /// real slot; removing or reordering them would make calls land on other methods.
        /// </summary>
        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ShellBrowser
        {
            void GetWindow(); void ContextHelp(); void InsertMenus(); void SetMenu(); void RemoveMenus();
            void SetStatusText(); void EnableModeless(); void TranslateAccelerator(); void BrowseObject();
            void GetViewStateStream(); void GetControlWindow(); void SendControlMessage();
            ShellView QueryActiveShellView();
        }

        /// <summary>
        /// As with ShellBrowser, the placeholders fix GetItemObject's vtable position; only that
        /// method is called.
        /// </summary>
        [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ShellView
        {
            void GetWindow(); void ContextHelp(); void TranslateAccelerator(); void EnableModeless();
            void Activate(); void Refresh(); void CreateViewWindow(); void DestroyViewWindow();
            void GetCurrentInfo(); void AddPropertyPages(); void SaveViewState(); void SelectItem();
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(uint aspect, ref Guid iid);
        }
    }
}
