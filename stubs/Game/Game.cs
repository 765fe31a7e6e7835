// Stand-in for the game itself (Torlazo.exe, an engine export that is not part of this project).
// It prints one line with the version in build-manifest.json beside it, its folder and its
// arguments, and acknowledges a launcher update token the way the game does.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

static class Game
{
    static void Main(string[] args)
    {
        string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string version = Regex.Match(File.ReadAllText(Path.Combine(folder, "build-manifest.json")), "\"version\"\\s*:\\s*\"([0-9]+\\.[0-9]+\\.[0-9]+)\"").Groups[1].Value;
        Console.WriteLine("Torlazo " + version + " in " + folder + string.Concat(Array.ConvertAll(args, arg => " [" + arg + "]")));
        foreach (string arg in args)
        {
            if (!arg.StartsWith("--launcher-update-token=")) continue;
            string[] parts = version.Split('.');
            string ready = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlazo", "updates", "launcher", "ready-" + arg.Substring(24) + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(ready));
            File.WriteAllText(ready + ".tmp", "{\"version\":\"" + version + "\",\"sequence\":" + (int.Parse(parts[0]) * 10000 + int.Parse(parts[1]) * 100 + int.Parse(parts[2])) + ",\"pid\":" + Process.GetCurrentProcess().Id + "}");
            File.Move(ready + ".tmp", ready);
            Thread.Sleep(5000);
        }
    }
}
