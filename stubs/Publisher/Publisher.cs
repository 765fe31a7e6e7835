// Stand-in for the maker's release signing, which is not part of this project. It holds the
// private half of the launcher update key "torlazo-updates-1" and publishes a folder of bundle
// files as a signed launcher update: the archive <sha256>.zip and its envelope <version>.json, in
// the form that Torlazo.Update.exe verifies.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Zips each top-level file of FOLDER, recording its name, SHA-256 and size, renames the archive to
/// its own hash, and signs the exact UTF-8 payload bytes that the envelope carries base64-encoded
/// beside the signature. The sequence packs the version as major*10000+minor*100+patch, so 1.2.3
/// gives 10203.
/// </summary>
static class Publisher
{
    static string Sha256(byte[] bytes)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: Publisher.exe VERSION FOLDER OUTPUT");
            return 1;
        }
        string version = args[0], output = Directory.CreateDirectory(args[2]).FullName, temporary = Path.Combine(output, "archive.tmp");
        int[] parts = Array.ConvertAll(version.Split('.'), int.Parse);
        var files = new List<object>();
        using (var zip = new ZipArchive(File.Create(temporary), ZipArchiveMode.Create))
            foreach (string file in Directory.GetFiles(args[1]))
            {
                byte[] bytes = File.ReadAllBytes(file);
                using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open()) entry.Write(bytes, 0, bytes.Length);
                files.Add(new Dictionary<string, object> { { "name", Path.GetFileName(file) }, { "sha256", Sha256(bytes) }, { "size", bytes.LongLength } });
            }
        byte[] archive = File.ReadAllBytes(temporary);
        string hash = Sha256(archive), zipPath = Path.Combine(output, hash + ".zip"), envelope = Path.Combine(output, version + ".json");
        File.Delete(zipPath);
        File.Move(temporary, zipPath);
        var windows = new Dictionary<string, object> { { "path", "/updates/launchers/" + hash + ".zip" }, { "sha256", hash }, { "size", archive.LongLength }, { "engine", "4.4.1" }, { "loader_api", 1 }, { "files", files } };
        var json = new JavaScriptSerializer();
        byte[] payload = new UTF8Encoding(false).GetBytes(json.Serialize(new Dictionary<string, object> {
            { "schema", 1 }, { "kind", "torlazo-launcher" }, { "channel", "stable" }, { "version", version },
            { "sequence", parts[0] * 10000L + parts[1] * 100 + parts[2] }, { "platforms", new Dictionary<string, object> { { "windows", windows } } } }));
        byte[] signature;
        using (var key = new RSACryptoServiceProvider())
        using (var text = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PublisherPrivateKey.xml")))
        {
            key.PersistKeyInCsp = false;
            string xml = text.ReadToEnd();
            // The note at the top of the key file is skipped.
            key.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue>", StringComparison.Ordinal)));
            signature = key.SignData(payload, "SHA256");
        }
        File.WriteAllText(envelope, json.Serialize(new Dictionary<string, object> { { "key_id", "torlazo-updates-1" }, { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
        Console.WriteLine(envelope);
        Console.WriteLine(zipPath);
        return 0;
    }
}
