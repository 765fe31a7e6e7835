using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

static class Support
{
    public static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
    public static readonly string Launcher = Path.Combine(Build, "Launcher");

    public static string Temporary()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torlazo-tests", Guid.NewGuid().ToString("N"))).FullName;
    }

    public static string CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        return to;
    }

    public static string Sha256(string path)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Runs one of the built programs under Mono, as its own process, and returns its exit code
    /// and everything written to its standard output, by it and by what it starts.
    /// </summary>
    public static (int Code, string Output) Run(string program, string arguments, params (string Name, string Value)[] environment)
    {
        var info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var variable in environment) info.EnvironmentVariables[variable.Name] = variable.Value;
        using (var process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
