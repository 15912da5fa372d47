/*
 * Loads an external reader assembly by reflection to list the .img entries of a .alien package,
 * checks each entry's name, size and 32-byte hash, and fingerprints the index as an identity
 * string. The assembly is loaded once per process into a static field shared by all readers.
 * Preparation reopens the package and requires the same identity. For each selected image it then
 * either hashes an existing file of the right size or extracts the image through a temporary file
 * while hashing, reporting progress and collecting hash mismatches.
 */
namespace ShfwFlash
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

public sealed class ImageEntry
{
    /// <summary>
    /// Raw index object from the reader assembly; Open passes it back to read this image's bytes.
    /// </summary>
    internal object Native;
    public string Name { get; set; }
    public string Partition { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; }
    public bool Selected { get; set; }
    /// <summary>
    /// Starts as "Pending" and becomes "SHA-256 OK" or "SHA mismatch" in Prepare.
    /// </summary>
    public string State { get; set; }
    public bool ErasesData { get { return Partition == "userdata" || Partition == "metadata"; } }
}

public sealed class PackageInfo
{
    public string Path;
    public string Identity;
    public List<ImageEntry> Entries;
}

public sealed class PackageReader : IDisposable
{
    private static readonly object LoadLock = new object();
    private static Assembly engine;
    private readonly object reader;
    private readonly Type readerType;
    public readonly PackageInfo Info;

    public PackageReader(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".alien", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Select a .alien package.");
        lock (LoadLock)
        {
            // Loaded once under LoadLock; later readers reuse the same assembly.
            if (engine == null)
            {
                var engineFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pkg_reader.exe");
                if (!File.Exists(engineFile)) throw new FileNotFoundException("Package reader not found. Extract the entire application folder.");
                engine = Assembly.LoadFile(engineFile);
            }
        }
        // throwOnError is true, so a missing type throws TypeLoadException instead of returning
        // null.
        readerType = engine.GetType("FF35439B", true);
        try
        {
            var open = readerType.GetMethod("JC22812B");
            // The returned object is the open package; this class owns it and disposes it through
            // IDisposable.
            reader = open.Invoke(null, new object[] { path, null });
            var entries = new List<ImageEntry>();
            var rawEntries = (System.Collections.IEnumerable)readerType.GetProperty("N73D1C30").GetValue(reader, null);
            foreach (var raw in rawEntries)
            {
                var type = raw.GetType();
                var name = (string)type.GetProperty("A2A6D404").GetValue(raw, null);
                if (!Regex.IsMatch(name ?? "", @"\A[a-zA-Z0-9_\-]+\.img\z", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsupported image name: " + name);
                // Drops the four-character ".img" suffix and lowercases, e.g. "Boot_A.img" gives
                // "boot_a".
                var partition = name.Substring(0, name.Length - 4).ToLowerInvariant();
                var size = (long)type.GetProperty("FF80E806").GetValue(raw, null);
                var hash = (byte[])type.GetProperty("CE9DDA0E").GetValue(raw, null);
                // 32 bytes is the length of a SHA-256 digest.
                if (size <= 0 || hash == null || hash.Length != 32) throw new InvalidDataException("Invalid image index.");
                var item = new ImageEntry { Name = name, Partition = partition, Size = size, Sha256 = Hex(hash), Native = raw, State = "Pending" };
                // Selected by default unless it erases data or matches the listed partition names;
                // the pattern is case-sensitive, but partition is already lowercase.
                item.Selected = !item.ErasesData && !Regex.IsMatch(partition, @"\A(nvram|nvdata|persist|proinfo|protect.*|frp|seccfg|preloader.*)\z");
                entries.Add(item);
            }
            // Rejects an index with no entries or with two entries that map to the same partition.
            if (entries.Count == 0 || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(entries, e => e.Partition), StringComparer.OrdinalIgnoreCase)) != entries.Count)
                throw new InvalidDataException("The package is empty or contains duplicate partitions.");
            Info = new PackageInfo { Path = Path.GetFullPath(path), Entries = entries, Identity = Identity(entries) };
        }
        catch (Exception e) { if (reader != null) ((IDisposable)reader).Dispose(); throw Unwrap(e); }
    }

    public Stream Open(ImageEntry entry)
    {
        // entry.Native must come from this reader's own entries, which is why Prepare looks each
        // image up in its own reader's Info.
        try { return (Stream)readerType.GetMethod("KBBC7D8C").Invoke(reader, new object[] { entry.Native }); }
        catch (Exception e) { throw Unwrap(e); }
    }
    public void Dispose() { if (reader != null) ((IDisposable)reader).Dispose(); }
    /// <summary>
    /// Walks through nested TargetInvocationException layers to the innermost cause.
    /// </summary>
    public static Exception Unwrap(Exception ex) { while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException; return ex; }
    /// <summary>
    /// Lowercase hex without separators, e.g. {0xAB, 0x01} gives "ab01", the same format as Sha256.
    /// </summary>
    public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    public static string Identity(IEnumerable<ImageEntry> entries)
    {
        // One "Name|Size|Sha256" line per entry in index order, so renaming, resizing, rehashing
        // or reordering any entry changes the identity.
        var text = string.Join("\n", System.Linq.Enumerable.Select(entries, e => e.Name + "|" + e.Size + "|" + e.Sha256));
        using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
    }
    /// <summary>
    /// Hashes in 1 MiB chunks, checks cancellation after each read and reports the running byte
    /// total, so progress sees cumulative counts up to the file length.
    /// </summary>
    public static string HashFile(string path, System.Threading.CancellationToken token, Action<long> progress)
    {
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
        using (var sha = SHA256.Create())
        {
            const int chunkSize = 1024 * 1024;
            var chunk = new byte[chunkSize];
            long total = 0;
            int count;
            while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                sha.TransformBlock(chunk, 0, count, null, 0);
                total += count;
                if (progress != null) progress(total);
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return Hex(sha.Hash);
        }
    }
}

public static class Preparation
{
    /// <summary>
    /// Returns a map from partition to final file path for every selected image; hash mismatches go
    /// to mismatches and log and are not thrown.
    /// </summary>
    public static Dictionary<string, string> Prepare(PackageInfo snapshot, IList<ImageEntry> selected, string folder, System.Threading.CancellationToken token, Action<string> log, Action<string,int> progress, out List<string> mismatches)
    {
        mismatches = new List<string>();
        if (selected.Count == 0) throw new InvalidOperationException("Select at least one partition.");
        // The folder must exist before RejectReparsePath can read its attributes.
        Directory.CreateDirectory(folder);
        var root = Path.GetFullPath(folder);
        RejectReparsePath(root);
        // A fresh reader guards against the package having been replaced since the snapshot was
        // taken.
        using (var reader = new PackageReader(snapshot.Path))
        {
            if (reader.Info.Identity != snapshot.Identity) throw new InvalidDataException("The package changed. Open it again before continuing.");
            var result = new Dictionary<string, string>();
            long required = 0;
            // Planning pass: existing files of the expected size are kept for hashing, and missing
            // ones count toward the space needed; checked makes an overflowing total throw.
            foreach (var entry in selected)
            {
                var file = SafePath(root, entry.Name);
                if (!File.Exists(file)) required = checked(required + entry.Size);
                else if (new FileInfo(file).Length != entry.Size) throw new IOException("A different file already exists: " + file + ". Select a different extraction folder.");
                result.Add(entry.Partition, file);
            }
            var drive = new DriveInfo(Path.GetPathRoot(root));
            // 64 MiB of headroom is required beyond the bytes to be written.
            if (drive.AvailableFreeSpace < required + 64L * 1024 * 1024) throw new IOException("Not enough free space. Required: " + Format.Bytes(required) + ".");
            for (int index = 0; index < selected.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var entry = selected[index]; var file = result[entry.Partition];
                int baseIndex = index;
                // Overall percent across all images, e.g. the second of four images (baseIndex 1),
                // half done, gives (1 + 0.5) * 100 / 4 = 37.5, truncated to 37.
                Action<long> percent = done => { if (progress != null) progress(entry.Name, (int)((baseIndex + (double)done / entry.Size) * 100 / selected.Count)); };
                bool valid;
                if (File.Exists(file)) { log("Checking SHA-256: " + entry.Name); valid = PackageReader.HashFile(file, token, percent) == entry.Sha256; }
                else
                {
                    log("Extracting and authenticating: " + entry.Name);
                    // Unique temporary name; CreateNew fails rather than overwrite, and the final
                    // name appears only after a full-size copy.
                    var temporary = file + ".partial-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        var image = System.Linq.Enumerable.Single(reader.Info.Entries, e => e.Name == entry.Name);
                        using (var input = reader.Open(image))
                        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, FileOptions.SequentialScan))
                        using (var sha = SHA256.Create())
                        {
                            var chunk = new byte[1024 * 1024]; long copied = 0; int count;
                            while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                output.Write(chunk,0,count); sha.TransformBlock(chunk,0,count,null,0); copied += count; percent(copied);
                            }
                            sha.TransformFinalBlock(new byte[0],0,0);
                            // A short stream throws here, and the finally block removes the
                            // temporary file.
                            if (copied != entry.Size) throw new InvalidDataException("Incomplete image (size mismatch): " + entry.Name + ". The .alien file is truncated or corrupt.");
                            valid = PackageReader.Hex(sha.Hash) == entry.Sha256;
                            // Writes through to disk before the rename exposes the file under its
                            // final name.
                            output.Flush(true);
                        }
                        File.Move(temporary, file);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                if (valid) { entry.State = "SHA-256 OK"; log("OK · " + entry.Name); }
                else { mismatches.Add(entry.Partition); entry.State = "SHA mismatch"; log("WARNING - SHA-256 mismatch (content differs from index): " + entry.Name); }
            }
            // A final 100 completes the bar, since per-image values are truncated below it.
            if (progress != null) progress("Images ready", 100);
            return result;
        }
    }

    /// <summary>
    /// Accepts only plain image names, resolves them under root, and rejects results outside it or
    /// existing links.
    /// </summary>
    public static string SafePath(string root, string name)
    {
        if (!Regex.IsMatch(name, @"\A[a-zA-Z0-9_\-]+\.img\z", RegexOptions.IgnoreCase)) throw new InvalidDataException("Invalid image path.");
        var combined = Path.GetFullPath(Path.Combine(root, name));
        // The trailing separator stops a sibling such as "C:\imgs2" from counting as inside
        // "C:\imgs".
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Image path is outside the selected folder.");
        if (File.Exists(combined) && (File.GetAttributes(combined) & FileAttributes.ReparsePoint) != 0) throw new IOException("Links cannot be used as cached images.");
        return combined;
    }

    /// <summary>
    /// Walks from the folder up to its drive root and rejects any level that is a directory link or
    /// other reparse point.
    /// </summary>
    private static void RejectReparsePath(string folder)
    {
        var dir = new DirectoryInfo(folder);
        while (dir != null)
        {
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Select a local folder without directory links.");
            dir = dir.Parent;
        }
    }
}

public static class Format
{
    /// <summary>
    /// Binary units; anything under 1 MiB, including zero, is shown in KiB, e.g. 1610612736 gives
    /// "1.50 GiB" and 512 gives "0.5 KiB".
    /// </summary>
    public static string Bytes(long size)
    {
        if (size >= 1024L * 1024 * 1024) return (size / (1024.0 * 1024 * 1024)).ToString("0.00") + " GiB";
        if (size >= 1024L * 1024) return (size / (1024.0 * 1024)).ToString("0.0") + " MiB";
        return (size / 1024.0).ToString("0.0") + " KiB";
    }
}
}
