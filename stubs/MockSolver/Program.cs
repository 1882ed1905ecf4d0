// Stand-in for the RSM mock solver (the real one ships with RSM and can't be had here): does what the arguments ask, see shared/STANDIN.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Melmedex.Rsm.StandIn.MockSolver;

public static class Program
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("-", StringComparison.Ordinal) && args[i].Length > 1)
            {
                options[args[i].Substring(1)] = i + 1 < args.Length ? args[++i] : string.Empty;
            }
        }

        int exitCode = 0;
        try
        {
            exitCode = options.ContainsKey("exitCode") ? int.Parse(options["exitCode"], CultureInfo.InvariantCulture) : 0;
            Run(options);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("mocksolver: " + ex.Message);
            exitCode = 1;
        }

        File.WriteAllText("exitcodeout.mockslv", exitCode.ToString(CultureInfo.InvariantCulture) + "\n");
        Console.WriteLine("mocksolver: exiting with code " + exitCode);
        return exitCode;
    }

    private static void Run(Dictionary<string, string> options)
    {
        string sharedDir = PathOf(options, "sharedDir") ?? Directory.GetCurrentDirectory();

        string listing = PathOf(options, "directoryListingFileName");
        if (listing != null)
        {
            var enumeration = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            List<string> files = Directory.EnumerateFiles(sharedDir, "*", enumeration)
                .Where(f => Path.GetFullPath(f) != listing)
                .Select(f => Path.GetRelativePath(sharedDir, f).Replace('\\', '/'))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            CreateParent(listing);
            File.WriteAllLines(listing, files);
            Console.WriteLine("mocksolver: listed " + files.Count + " files below " + sharedDir);
        }

        var ranks = new List<string[]>();
        string inp = PathOf(options, "inp");
        if (inp != null)
        {
            foreach (string line in File.ReadAllLines(inp))
            {
                if (line.Trim().Length > 0)
                {
                    ranks.Add(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                }
            }
        }
        if (ranks.Count == 0)
        {
            ranks.Add(new[] { "0", "0" });
        }
        int n = ranks.Count;

        string output = PathOf(options, "outputFileName");
        if (output != null)
        {
            CreateParent(output);
            File.WriteAllLines(output, ranks.Select(r => "rank " + r[0] + " port " + (r.Length > 1 ? r[1] : "?") + " solved"));
        }

        string largeName = PathOf(options, "largeFileName");
        if (largeName != null && options.ContainsKey("largeFile"))
        {
            long megabytes = long.Parse(options["largeFile"], CultureInfo.InvariantCulture);
            byte[] chunk = RandomNumberGenerator.GetBytes(1024 * 1024);
            for (int r = 0; r < n; r++)
            {
                string name = largeName + "_" + r + "_output.dat";
                CreateParent(name);
                using (var stream = new FileStream(name, FileMode.Create, FileAccess.Write))
                {
                    for (long m = 0; m < megabytes; m++)
                    {
                        stream.Write(chunk, 0, chunk.Length);
                    }
                }
            }
            Console.WriteLine("mocksolver: wrote " + n + " large files of " + megabytes + " MB");
        }

        if (options.ContainsKey("mpi") && n > 1)
        {
            SimulateMpi(n);
            Console.WriteLine("mocksolver: simulated mpi between " + n + " ranks");
        }

        double sleep = options.ContainsKey("sleep") ? double.Parse(options["sleep"], CultureInfo.InvariantCulture) : 0;
        double progress = options.ContainsKey("progress") ? double.Parse(options["progress"], CultureInfo.InvariantCulture) : 1;
        string progressFile = PathOf(options, "progressFileName");
        string interruptFile = PathOf(options, "interruptFileName");
        var clock = Stopwatch.StartNew();
        double nextProgress = 0;
        while (true)
        {
            double elapsed = clock.Elapsed.TotalSeconds;
            if (progressFile != null && elapsed >= nextProgress)
            {
                CreateParent(progressFile);
                File.WriteAllText(progressFile, "progress " + ((int)elapsed).ToString(CultureInfo.InvariantCulture) + "\n");
                nextProgress = progress > 0 ? nextProgress + progress : double.MaxValue;
            }
            if (elapsed >= sleep)
            {
                break;
            }
            if (interruptFile != null && File.Exists(interruptFile))
            {
                File.WriteAllText("interrupted.solve", "interrupted after " + ((int)elapsed).ToString(CultureInfo.InvariantCulture) + " s\n");
                Console.WriteLine("mocksolver: interrupted by " + interruptFile);
                break;
            }
            Thread.Sleep((int)Math.Max(1, Math.Min(100, (sleep - elapsed) * 1000)));
        }
    }

    private static void SimulateMpi(int n)
    {
        var inboxes = new BlockingCollection<KeyValuePair<int, string>>[n];
        for (int i = 0; i < n; i++)
        {
            inboxes[i] = new BlockingCollection<KeyValuePair<int, string>>();
        }

        var threads = new Thread[n];
        for (int rank = 0; rank < n; rank++)
        {
            int i = rank;
            threads[i] = new Thread(() =>
            {
                for (int j = i + 1; j < n; j++)
                {
                    string data = "rank " + i + " to rank " + j + " of " + n + ": " + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) + "\n";
                    File.WriteAllText("dataFromRank_" + i + "_to_" + j + "_of_" + n + "_expected.dat", data);
                    inboxes[j].Add(new KeyValuePair<int, string>(i, data));
                }
                for (int k = 0; k < i; k++)
                {
                    KeyValuePair<int, string> message = inboxes[i].Take();
                    File.WriteAllText("dataFromRank_" + message.Key + "_to_" + i + "_of_" + n + ".dat", message.Value);
                }
            });
            threads[i].Start();
        }
        foreach (Thread thread in threads)
        {
            thread.Join();
        }
    }

    private static string PathOf(Dictionary<string, string> options, string name)
    {
        return options.TryGetValue(name, out string value) && value.Length > 0 ? Path.GetFullPath(value.Replace('\\', '/')) : null;
    }

    private static void CreateParent(string path)
    {
        string parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
    }
}
