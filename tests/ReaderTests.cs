/*
 * Exercises the reader executable end to end by launching it as a child process, passing
 * arguments, optionally writing a "cancel" line to its standard input, and parsing each non-blank
 * standard output line as a JSON object with a "kind" field. Each test builds its package inside a
 * per-instance temporary folder, which the constructor creates and Dispose deletes recursively.
 * Start launches the process, Read drains its output, waits and captures the exit code, Run
 * combines the two, and Error, Identity, Messages and Mismatches pick fields out of the parsed
 * lines. The tests expect exit code 0 on success, 1 on a refusal and 2 on cancellation.
 */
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
    /// <summary>
    /// JavaScriptSerializer turns JSON arrays into ArrayList and numbers into numeric boxes, which
    /// is why later lines cast through ArrayList and read sizes with Convert.ToInt64.
    /// </summary>
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own folder and
    /// packages never collide across tests.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "alien-" + Guid.NewGuid().ToString("N"));
    public ReaderTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// A fixed seed makes the content repeatable: the same size and seed always yield the same
    /// bytes, so an image can be rebuilt for comparison.
    /// </summary>
    private static byte[] Bytes(int size, int seed) { var bytes = new byte[size]; new Random(seed).NextBytes(bytes); return bytes; }
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form the tests expect for the identity and
    /// for each entry's Sha256.
    /// </summary>
    private static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Builds one index line of the form "name size hash" ending in a newline, e.g.
    /// Line("boot.img", ten bytes) gives "boot.img 10 " followed by the 64-character hash.
    /// </summary>
    private static string Line(string name, byte[] bytes) { return name + " " + bytes.Length + " " + Sha(bytes) + "\n"; }

    // A package in the stand-in engine's layout: index lines, an empty line, then the images' bytes.
    private string Package(string index, params byte[][] images)
    {
        var path = Path.Combine(dir, "test.alien");
        // Every index line already ends in a newline, so the extra newline forms the empty
        // separator line; the images follow back to back in order. The fixed file name means each
        // call overwrites the previous package, which PrepareRefusals relies on when it rebuilds
        // one.
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes(index + "\n").Concat(images.SelectMany(i => i)).ToArray());
        return path;
    }

    private static Process Start(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlienRomReader.exe");
        // Under Mono the executable has to be run through the mono launcher with its path as the
        // first argument; otherwise it is started directly.
        var mono = Type.GetType("Mono.Runtime") != null;
        var quoted = string.Join(" ", args.Select(a => "\"" + a + "\""));
        // Shell execution must be off for the standard streams to be redirected.
        return Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + quoted : quoted) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
    }

    private static List<Dictionary<string, object>> Read(Process process, out int exit)
    {
        // Output is read to the end before WaitForExit so the child cannot stall on a full output
        // pipe while the test waits for it.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        exit = process.ExitCode;
        // The trailing newline leaves an empty last element, which the blank-line filter drops.
        return output.Split('\n').Where(l => l.Trim() != "").Select(l => Json.Deserialize<Dictionary<string, object>>(l)).ToList();
    }

    private static List<Dictionary<string, object>> Run(out int exit, params string[] args) { using (var process = Start(args)) return Read(process, out exit); }

    private static string Error(params string[] args)
    {
        int exit;
        // Log lines may come first, so only the last line carries the error.
        var line = Run(out exit, args).Last();
        Assert.Equal(1, exit);
        Assert.Equal("error", line["kind"]);
        return (string)line["message"];
    }

    /// <summary>
    /// Single asserts that inspect prints exactly one line.
    /// </summary>
    private static string Identity(string package) { int exit; return (string)Run(out exit, "inspect", package).Single()["identity"]; }
    private static IEnumerable<string> Messages(List<Dictionary<string, object>> lines, string kind) { return lines.Where(l => (string)l["kind"] == kind).Select(l => (string)l["message"]); }
    private static object[] Mismatches(List<Dictionary<string, object>> lines) { return ((System.Collections.ArrayList)lines.Last()["mismatches"]).ToArray(); }

    [Fact]
    public void InspectListsEveryImage()
    {
        // The four names cover the selection rules: only boot and system come out selected, only
        // userdata erases data, and preloader_x is neither. Each Partition is the file name
        // without ".img".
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
        // Running with no arguments reports the usage text as an error.
        Assert.Equal("inspect PACKAGE | prepare PACKAGE IDENTITY FOLDER IMAGE...", Error());
        Assert.Equal("Select a .alien package.", Error("inspect", Path.Combine(dir, "test.zip")));
        var image = Bytes(10, 1);
        Assert.Equal("Unsupported image name: boot.bin", Error("inspect", Package(Line("boot.bin", image), image)));
        // Names that differ only in case count as the same partition.
        Assert.Equal("The package is empty or contains duplicate partitions.", Error("inspect", Package(Line("boot.img", image) + Line("BOOT.img", image), image, image)));
    }

    [Fact]
    public void PrepareExtractsThenChecksExistingFiles()
    {
        byte[] boot = Bytes(3000, 1), system = Bytes(5000, 2);
        var package = Package(Line("boot.img", boot) + Line("system.img", system), boot, system);
        var identity = Identity(package);
        var folder = Path.Combine(dir, "out");
        int exit;
        var lines = Run(out exit, "prepare", package, identity, folder, "boot.img", "system.img");
        Assert.Equal(0, exit);
        Assert.Equal(new[] { "Extracting and authenticating: boot.img", "OK · boot.img", "Extracting and authenticating: system.img", "OK · system.img" }, Messages(lines, "log"));
        Assert.Contains(lines, l => (string)l["kind"] == "progress" && (string)l["name"] == "system.img" && (int)l["percent"] == 100);
        var paths = (Dictionary<string, object>)lines.Last()["paths"];
        Assert.Equal(Path.Combine(folder, "boot.img"), paths["boot"]);
        Assert.Equal(system, File.ReadAllBytes((string)paths["system"]));
        Assert.Equal(boot, File.ReadAllBytes((string)paths["boot"]));
        Assert.Empty(Mismatches(lines));

        // A second run into the same folder checks the existing files instead of extracting them
        // again. The overwritten boot is reported as a mismatch but left as it is, and the exit
        // code is still 0.
        var other = Bytes(3000, 9);
        File.WriteAllBytes((string)paths["boot"], other);
        lines = Run(out exit, "prepare", package, identity, folder, "boot.img", "system.img");
        Assert.Equal(0, exit);
        Assert.Equal(new[] { "Checking SHA-256: boot.img", "WARNING - SHA-256 mismatch (content differs from index): boot.img", "Checking SHA-256: system.img", "OK · system.img" }, Messages(lines, "log"));
        Assert.Equal(new object[] { "boot" }, Mismatches(lines));
        Assert.Equal(other, File.ReadAllBytes((string)paths["boot"]));
    }

    [Fact]
    public void PrepareWritesAnImageThatDiffersFromTheIndex()
    {
        byte[] boot = Bytes(3000, 1);
        // The declared hash comes from seed-2 bytes, while the package holds seed-1 bytes of the
        // same size. The reader still writes the file and lists the partition as mismatched.
        var package = Package(Line("boot.img", Bytes(3000, 2)), boot);
        int exit;
        var lines = Run(out exit, "prepare", package, Identity(package), Path.Combine(dir, "out"), "boot.img");
        Assert.Equal(0, exit);
        Assert.Equal(new object[] { "boot" }, Mismatches(lines));
        Assert.Equal(boot, File.ReadAllBytes(Path.Combine(dir, "out", "boot.img")));
    }

    [Fact]
    public void CancelStopsExtractionAndLeavesNoPartialFile()
    {
        // The declared size is 268435456 bytes (256 MiB), and the package is built with no image
        // bytes at all.
        var package = Package("boot.img 268435456 " + new string('0', 64) + "\n");
        // SetLength pads the file so the declared image is present in full, and extraction runs
        // long enough to be canceled partway.
        using (var file = File.OpenWrite(package)) file.SetLength(file.Length + 268435456);
        var folder = Path.Combine(dir, "out");
        using (var process = Start("prepare", package, Identity(package), folder, "boot.img"))
        {
            // Waiting for the first progress line makes the cancel arrive while extraction is
            // under way.
            while (!process.StandardOutput.ReadLine().Contains("\"progress\"")) { }
            process.StandardInput.WriteLine("cancel");
            process.StandardInput.Flush();
            int exit;
            Assert.Equal("canceled", Read(process, out exit).Last()["kind"]);
            Assert.Equal(2, exit);
        }
        // The output folder exists but is empty, so the partly written image was removed.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void PrepareRefusals()
    {
        byte[] boot = Bytes(3000, 1), system = Bytes(5000, 2);
        var package = Package(Line("boot.img", boot) + Line("system.img", system), boot, system);
        var identity = Identity(package);
        var folder = Path.Combine(dir, "out");
        Assert.Equal("The package changed. Select it again.", Error("prepare", package, new string('0', 64), folder, "boot.img"));
        Assert.Equal("Duplicate images.", Error("prepare", package, identity, folder, "boot.img", "BOOT.img"));
        Directory.CreateDirectory(folder);
        // These 10 bytes don't match boot's declared 3000, so the existing file is refused rather
        // than checked.
        File.WriteAllBytes(Path.Combine(folder, "boot.img"), new byte[10]);
        Assert.StartsWith("A different file already exists: ", Error("prepare", package, identity, folder, "boot.img"));
        // Creates a symbolic link to the output folder through the ln tool, so this step needs a
        // Unix-like system.
        Process.Start("ln", "-s \"" + folder + "\" \"" + Path.Combine(dir, "link") + "\"").WaitForExit();
        Assert.Equal("Select a local folder without directory links.", Error("prepare", package, identity, Path.Combine(dir, "link"), "system.img"));

        package = Package(Line("boot.img", boot) + Line("system.img", system), boot, system.Take(4000).ToArray());
        // Only 4000 of system's 5000 declared bytes are present, and the next line shows no
        // partial file remains.
        Assert.StartsWith("Incomplete image (size mismatch): system.img.", Error("prepare", package, Identity(package), Path.Combine(dir, "cut"), "system.img"));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "cut")));
        package = Package("boot.img 1125899906842624 " + new string('0', 64) + "\n");
        Assert.Equal("Not enough free space. Required: 1048576.00 GiB.", Error("prepare", package, Identity(package), Path.Combine(dir, "huge"), "boot.img"));
    }
}
