/*
 * Reads command-line switches into Options, then either does the work silently and returns an exit
 * code, or runs SetupWindow under WPF. In silent mode, errors go to stderr with exit code 1. In
 * window mode, errors are written to a temp file and, unless /capture was given, shown in a
 * message box. Ember only holds per-particle values for an animated ellipse.
 */
namespace Torlazo.Setup;

using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Shapes;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var silent = false;
        var options = new Options();
        foreach (var raw in args)
        {
            // Only the lowered copy is matched, and values are cut from raw so paths keep their
            // case; "/Dir=D:\Apps" gives Substring(5) = "D:\Apps".
            var arg = raw.ToLowerInvariant();
            if (arg == "/silent" || arg == "/s") { silent = true; }
            else if (arg.StartsWith("/dir=")) { options.Directory = raw.Substring(5); }
            else if (arg == "/nodesktop") { options.Desktop = false; }
            else if (arg == "/nostartmenu") { options.StartMenu = false; }
            else if (arg == "/noregister") { options.Register = false; }
            else if (arg.StartsWith("/capture=")) { options.Capture = raw.Substring(9); }
        }
        // This Main is the uninstaller, "Uninstall Torlazo.exe", which UninstallString names; the
        // setup, TorlazoSetup.exe, has its own Main with uninstall off.
        var uninstall = true;
        // With no /dir=, the target is the folder holding the running executable.
        options.Directory ??= System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (silent)
        {
            try
            {
                if (uninstall)
                {
                    Core.Uninstall(options.Directory, options.Register, null);
                    // Self-removal is scheduled only when the uninstalled folder is the one this
                    // executable runs from. Both paths are normalized and compared
                    // case-insensitively.
                    if (string.Equals(Core.Normalize(options.Directory), Core.Normalize(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)), StringComparison.OrdinalIgnoreCase)) { Core.ScheduleSelfRemoval(Core.Normalize(options.Directory)); }
                }
                else { Core.Install(options, null); }
                return 0;
            }
            catch (Exception failure)
            {
                Console.Error.WriteLine(failure.Message);
                return 1;
            }
        }
        // This is set before any handler can call Report, so a /capture run never blocks on a
        // message box.
        quietErrors = options.Capture != null;
        AppDomain.CurrentDomain.UnhandledException += (sender, e) => Report(e.ExceptionObject as Exception);
        try
        {
            var app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Handled = true stops WPF from rethrowing, and Shutdown(1) makes app.Run return 1 as
            // the exit code.
            app.DispatcherUnhandledException += (sender, e) => { Report(e.Exception); e.Handled = true; app.Shutdown(1); };
            var window = new SetupWindow(uninstall, options);
            return app.Run(window);
        }
        catch (Exception failure)
        {
            Report(failure);
            return 1;
        }
    }

    static bool quietErrors;

    static void Report(Exception? error)
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TorlazoSetup-error.txt");
        // Write failures are swallowed so Report itself never throws inside an exception handler.
        try { File.WriteAllText(path, DateTime.Now.ToString("u") + Environment.NewLine + error); } catch { }
        if (!quietErrors)
        {
            try { MessageBox.Show("Torlazo Setup ran into a problem and has to close.\n\n" + (error == null ? "" : error.Message) + "\n\nDetails: " + path, "Torlazo Setup", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
        }
    }
}

internal class Ember
{
    public Ellipse Shape = null!;
    public double X, Y, Vx, Vy, Phase, Sway, Life, Age, Size, Peak;
    public bool Burst;
}
