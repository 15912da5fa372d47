using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Runs AlienRomReader.exe as its caller does: a process, arguments in, JSON lines and exit code out.
public class ReaderTests : IDisposable
{
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
    private readonly string dir = Path.Combine(Path.GetTempPath(), "alien-" + Guid.NewGuid().ToString("N"));
    public ReaderTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    private static byte[] Bytes(int size, int seed) { var bytes = new byte[size]; new Random(seed).NextBytes(bytes); return bytes; }
    private static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    private static string Line(string name, byte[] bytes) { return name + " " + bytes.Length + " " + Sha(bytes) + "\n"; }

    // A package in the stand-in engine's layout: index lines, an empty line, then the images' bytes.
    private string Package(string index, params byte[][] images)
    {
        var path = Path.Combine(dir, "test.alien");
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes(index + "\n").Concat(images.SelectMany(i => i)).ToArray());
        return path;
    }

    private static Process Start(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlienRomReader.exe");
        var mono = Type.GetType("Mono.Runtime") != null;
        var quoted = string.Join(" ", args.Select(a => "\"" + a + "\""));
        return Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + quoted : quoted) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
    }

    private static List<Dictionary<string, object>> Read(Process process, out int exit)
    {
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        exit = process.ExitCode;
        return output.Split('\n').Where(l => l.Trim() != "").Select(l => Json.Deserialize<Dictionary<string, object>>(l)).ToList();
    }

    private static List<Dictionary<string, object>> Run(out int exit, params string[] args) { using (var process = Start(args)) return Read(process, out exit); }

    private static string Error(params string[] args)
    {
        int exit;
        var line = Run(out exit, args).Single();
        Assert.Equal(1, exit);
        Assert.Equal("error", line["kind"]);
        return (string)line["message"];
    }

    [Fact]
    public void InspectListsEveryImage()
    {
        var images = new[] { Bytes(3000, 1), Bytes(5000, 2), Bytes(100, 3), Bytes(10, 4) };
        var names = new[] { "boot.img", "system.img", "userdata.img", "preloader_x.img" };
        var package = Package(string.Concat(names.Select((n, i) => Line(n, images[i]))), images);
        int exit;
        var line = Run(out exit, "inspect", package).Single();
        Assert.Equal(0, exit);
        Assert.Equal("result", line["kind"]);
        Assert.Matches("^[0-9a-f]{64}$", (string)line["identity"]);
        var entries = ((System.Collections.ArrayList)line["entries"]).Cast<Dictionary<string, object>>().ToList();
        Assert.Equal(new[] { "boot", "system", "userdata", "preloader_x" }, entries.Select(e => (string)e["Partition"]));
        Assert.Equal(images.Select(i => (long)i.Length), entries.Select(e => Convert.ToInt64(e["Size"])));
        Assert.Equal(images.Select(Sha), entries.Select(e => (string)e["Sha256"]));
        Assert.Equal(new[] { true, true, false, false }, entries.Select(e => (bool)e["Selected"]));
        Assert.Equal(new[] { false, false, true, false }, entries.Select(e => (bool)e["ErasesData"]));
    }

    [Fact]
    public void InspectRefusals()
    {
        Assert.Equal("inspect PACKAGE | prepare PACKAGE IDENTITY FOLDER IMAGE...", Error());
        Assert.Equal("Select a .alien package.", Error("inspect", Path.Combine(dir, "test.zip")));
        var image = Bytes(10, 1);
        Assert.Equal("Unsupported image name: boot.bin", Error("inspect", Package(Line("boot.bin", image), image)));
        Assert.Equal("The package is empty or contains duplicate partitions.", Error("inspect", Package(Line("boot.img", image) + Line("BOOT.img", image), image, image)));
    }
}
