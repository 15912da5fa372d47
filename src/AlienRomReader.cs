/*
 * Reads a .alien package and reports to its caller as one JSON object per stdout line. "inspect"
 * sends the package identity and image index. "prepare" first checks that the identity passed by
 * the caller still matches, then hands the named images to Preparation.Prepare and streams log and
 * progress messages before the final result. A "cancel" line on stdin stops preparation, and
 * failures end with exit code 1, or 2 when canceled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ShfwFlash;

internal static class AlienRomReader
{
    private static readonly object Sync = new object();
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
    /// <summary>
    /// The lock keeps each JSON line whole if Send is called from more than one thread at once.
    /// </summary>
    private static void Send(object value) { lock (Sync) Console.WriteLine(Json.Serialize(value)); }
    private static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        // UTF-8 without a byte order mark, so the first JSON line is not prefixed by one.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            if (args.Length < 2) throw new ArgumentException("inspect PACKAGE | prepare PACKAGE IDENTITY FOLDER IMAGE...");
            using (var cancel = new CancellationTokenSource())
            using (var reader = new PackageReader(args[1]))
            {
                var info = reader.Info;
                if (args[0] == "inspect")
                {
                    Send(new { kind = "result", identity = info.Identity, entries = info.Entries });
                    return 0;
                }
                if (args[0] != "prepare" || args.Length < 5) throw new ArgumentException("Invalid reader command.");
                // args[2] is the identity from an earlier inspect; a mismatch means the image
                // index is no longer the same.
                if (args[2] != info.Identity) throw new InvalidDataException("The package changed. Select it again.");
                var names = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(args, 4));
                if (System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(names, StringComparer.OrdinalIgnoreCase)) != names.Length) throw new InvalidDataException("Duplicate images.");
                // Single matches names case-sensitively and throws for a name that is not in the
                // index, which ends as an error message with exit code 1.
                var entries = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(names, n => System.Linq.Enumerable.Single(info.Entries, e => e.Name == n)));
                ThreadPool.QueueUserWorkItem(_ => { try { if (Console.ReadLine() == "cancel") cancel.Cancel(); } catch {} });
                int last = -1;
                List<string> mismatches;
                var paths = Preparation.Prepare(info, entries, args[3], cancel.Token,
                    message => Send(new { kind = "log", message }),
                    (name, percent) => { if (percent != last) { last = percent; Send(new { kind = "progress", name, percent }); } },
                    out mismatches);
                Send(new { kind = "result", identity = info.Identity, paths, mismatches });
                return 0;
            }
        }
        catch (Exception ex)
        {
            // Reflection calls wrap the real failure in TargetInvocationException; unwrapping
            // reports the inner message instead.
            ex = PackageReader.Unwrap(ex);
            Send(new { kind = ex is OperationCanceledException ? "canceled" : "error", message = ex.Message });
            return ex is OperationCanceledException ? 2 : 1;
        }
    }
}
