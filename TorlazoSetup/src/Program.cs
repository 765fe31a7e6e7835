/*
 * Parses command-line switches into Options, then either installs with no window or runs a WPF
 * SetupWindow. Silent runs report a failure as its message on stderr and exit code 1, success as
 * 0. In the windowed path, exceptions that escape go to Report, which writes a timestamped file to
 * the temp folder and shows a message box unless /capture was given.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Shapes;

namespace Torlazo.Setup
{
    static class Program
    {
        static bool quietErrors;

        [STAThread]
        static int Main(string[] args)
        {
            // Switches are matched on a lowered copy, but /dir= and /capture= values are cut from
            // the original argument, so "/DIR=C:\Apps" keeps "C:\Apps"; unknown switches are
            // ignored and a repeated one keeps its last value.
            bool silent = false;
            Options options = new Options();
            foreach (string arg in args)
            {
                string lower = arg.ToLowerInvariant();
                if (lower == "/silent" || lower == "/s") silent = true;
                else if (lower.StartsWith("/dir=")) options.Directory = arg.Substring(5);
                else if (lower == "/nodesktop") options.Desktop = false;
                else if (lower == "/nostartmenu") options.StartMenu = false;
                else if (lower == "/noregister") options.Register = false;
                else if (lower.StartsWith("/capture=")) options.Capture = arg.Substring(9);
            }

            // This Main is the setup, which only installs; removal is the job of the uninstaller
            // that Install writes beside Launcher and UninstallString names.
            bool uninstall = false;
            // A bare "/dir=" yields an empty string, not null, so the default is not applied.
            if (options.Directory == null) options.Directory = Core.DefaultDirectory;

            if (silent)
            {
                try
                {
                    if (uninstall)
                    {
                        Core.Uninstall(options.Directory, options.Register, null);
                        if (string.Equals(Core.Normalize(options.Directory), Core.Normalize(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)), StringComparison.OrdinalIgnoreCase))
                            Core.ScheduleSelfRemoval(Core.Normalize(options.Directory));
                    }
                    else Core.Install(options, null);
                    return 0;
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine(error.Message);
                    return 1;
                }
            }

            // Any /capture value, even empty, suppresses the message box; the error file is still
            // written.
            quietErrors = options.Capture != null;
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Report(e.ExceptionObject as Exception);
            try
            {
                Application app = new Application();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Handled stops WPF's default crash, and Shutdown(1) makes Run return 1 as the
                // exit code.
                app.DispatcherUnhandledException += (sender, e) => { Report(e.Exception); e.Handled = true; app.Shutdown(1); };
                SetupWindow window = new SetupWindow(uninstall, options);
                return app.Run(window);
            }
            catch (Exception error)
            {
                Report(error);
                return 1;
            }
        }

        static void Report(Exception error)
        {
            // The fixed name means each failure overwrites the previous report.
            string report = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TorlazoSetup-error.txt");
            // Write errors are swallowed so reporting never throws from inside a handler.
            try { File.WriteAllText(report, DateTime.Now.ToString("u") + Environment.NewLine + error); } catch { }
            if (quietErrors) return;
            try
            {
                // error is null when the unhandled object is not an Exception, leaving the message
                // blank.
                MessageBox.Show("Torlazo Setup ran into a problem and has to close.\n\n" + (error == null ? "" : error.Message) + "\n\nDetails: " + report,
                    "Torlazo Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }

    /// <summary>
    /// Plain mutable state paired with an Ellipse, with no behaviour of its own.
    /// </summary>
    class Ember
    {
        public Ellipse Shape;
        public double X, Y, Vx, Vy, Phase, Sway, Life, Age, Size, Peak;
        public bool Burst;
    }
}
