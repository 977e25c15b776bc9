/*
 * Finds the Cinebench and FurMark executables on local disks, runs them, and turns their results
 * into JSON fragments. The finders walk an ordered list of candidate roots with a depth-limited
 * recursive search. RunCinebench starts the benchmark through cmd inside this console and reads
 * scores from its redirected output or, failing that, from the console screen buffer. RunFurMark
 * starts its benchmark while a background thread samples GPU load, optional nvidia-smi lines are
 * collected, and fresh log files are scraped afterwards. Both runs use a Clock that samples
 * per-thread CPU frequency on its own thread and marks named phases by sample index; CbJson and
 * FmJson then emit comma-led members for a larger JSON object.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;

public static class Ext
{
    /// <summary>
    /// Used for every number parse and format here, so the decimal separator is always '.' whatever
    /// the machine's locale.
    /// </summary>
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Subkey under the current user's hive; RunFurMark writes a value named by the exe path here
    /// and restores or deletes it in its finally block.
    /// </summary>
    private static string GpuPrefKey = "Software\\Microsoft\\DirectX\\UserGpuPreferences";

    // ---------------------------------------------------------------- tools
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// Each lookup sits in its own try, so a failing one only drops that entry. The order is kept:
    /// user folders and program folders come before whole drive roots, so FindCinebench and
    /// FindFurMark search them first.
    /// </summary>
    private static List<string> Roots()
    {
        var roots = new List<string>();
        try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); } catch { }
        try { roots.Add(KnownDownloads()); } catch { }
        try { roots.Add(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "Downloads")); } catch { }
        try { roots.Add(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "Desktop")); } catch { }
        try { roots.Add(Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? "", "Desktop")); } catch { }
        try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)); } catch { }
        try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)); } catch { }
        try
        {
            // Only ready fixed and removable drives are added; a drive whose IsReady is false is
            // skipped.
            foreach (var di in DriveInfo.GetDrives())
                if ((di.DriveType == DriveType.Removable || di.DriveType == DriveType.Fixed) && di.IsReady)
                    roots.Add(di.RootDirectory.FullName);
        }
        catch { }
        // Empty or null entries (such as a failed KnownDownloads) and folders that do not exist
        // are dropped; duplicates are removed by exact string equality, keeping the first
        // occurrence.
        var dedup = new List<string>();
        foreach (var r in roots)
            if (!string.IsNullOrEmpty(r) && Directory.Exists(r) && !dedup.Contains(r))
                dedup.Add(r);
        return dedup;
    }

    /// <summary>
    /// Asks the shell for the known folder identified by the GUID, with flags 0 and the default
    /// user token. A result of 0 means success; anything else returns null, which Roots filters
    /// out.
    /// </summary>
    private static string KnownDownloads()
    {
        IntPtr p;
        if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
        {
            var s = Marshal.PtrToStringUni(p);
            // The shell allocates the path buffer, so it is freed with FreeCoTaskMem only after
            // the string has been copied out.
            Marshal.FreeCoTaskMem(p);
            return s;
        }
        return null;
    }

    /// <summary>
    /// Depth-first search that checks the folder's own files before any subfolder, so the first
    /// match in enumeration order wins. Depth 0 checks only root's files; from "C:\" with depth 2 a
    /// file in C:\a\b is found, one in C:\a\b\c is not. An exception at this level (for example
    /// access denied) returns null for this folder, while each recursive call has its own try so
    /// one unreadable subfolder does not stop its siblings.
    /// </summary>
    private static string FindFile(string root, Func<string, bool> match, int depth)
    {
        try
        {
            foreach (var f in Directory.GetFiles(root))
                if (match(Path.GetFileName(f))) return f;
            if (depth <= 0) return null;
            foreach (var d in Directory.GetDirectories(root))
            {
                // Compared in lower case, so "Windows" and "AppData" are skipped as well.
                var dl = Path.GetFileName(d).ToLowerInvariant();
                if (dl == "windows" || dl == "$recycle.bin" || dl == "system volume information"
                    || dl == "appdata" || dl == "node_modules") continue;
                var r = FindFile(d, match, depth - 1);
                if (r != null) return r;
            }
        }
        catch { }
        return null;
    }

    public static string FindCinebench()
    {
        // The name, lowered, must start with "cinebench", end with ".exe", contain "windows" and
        // contain neither "uninst" nor "setup"; for example "CINEBENCH Windows 32 Bit.exe"
        // matches.
        Func<string, bool> m = n =>
        {
            var l = n.ToLowerInvariant();
            return l.StartsWith("cinebench") && l.EndsWith(".exe") && l.Contains("windows") && !l.Contains("uninst") && !l.Contains("setup");
        };
        foreach (var root in Roots())
        {
            // A root of at most three characters is a drive root such as "C:\", searched 2 levels
            // deep; named folders get 4 levels.
            bool big = root.Length <= 3;
            var f = FindFile(root, m, big ? 2 : 4);
            if (f != null) return Prefer64(f);
        }
        return null;
    }

    /// <summary>
    /// On a 64-bit OS, a name containing "32" has every "32" replaced by "64" and that sibling is
    /// used if it exists: "Cinebench Windows 32 Bit.exe" becomes "Cinebench Windows 64 Bit.exe".
    /// Otherwise, or on any error, the original path is returned.
    /// </summary>
    private static string Prefer64(string exe)
    {
        try
        {
            if (!Environment.Is64BitOperatingSystem) return exe;
            var name = Path.GetFileName(exe);
            if (name.IndexOf("32", StringComparison.Ordinal) < 0) return exe;
            var want = Path.Combine(Path.GetDirectoryName(exe), name.Replace("32", "64"));
            if (File.Exists(want)) return want;
        }
        catch { }
        return exe;
    }

    /// <summary>
    /// Matches only the exact name furmark.exe, case-insensitively. A Geeks3D folder under each
    /// program files location is searched first, 5 levels deep, then the general roots as in
    /// FindCinebench.
    /// </summary>
    public static string FindFurMark()
    {
        Func<string, bool> m = n =>
        {
            var l = n.ToLowerInvariant();
            return l == "furmark.exe";
        };
        // ProgramW6432 points to the 64-bit program folder even when this process is 32-bit and
        // SpecialFolder.ProgramFiles resolves to the x86 one; empty entries are skipped below.
        var candidates = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty
        };
        foreach (var c in candidates)
        {
            if (string.IsNullOrEmpty(c)) continue;
            var g3 = Path.Combine(c, "Geeks3D");
            if (!Directory.Exists(g3)) continue;
            var f = FindFile(g3, m, 5);
            if (f != null) return f;
        }
        foreach (var root in Roots())
        {
            var f = FindFile(root, m, root.Length <= 3 ? 2 : 4);
            if (f != null) return f;
        }
        return null;
    }

    // ---------------------------------------------------------------- console read
    [StructLayout(LayoutKind.Sequential)] private struct COORD { public short X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct SMALL_RECT { public short L, T, R, B; }
    /// <summary>
    /// Mirrors the native console screen buffer info layout, so field order and types must stay as
    /// they are; size is the buffer size in character cells and cursor the cursor's cell position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct CSBI { public COORD size, cursor; public ushort attr; public SMALL_RECT win; public COORD max; }

    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int n);
    [DllImport("kernel32.dll")] private static extern bool GetConsoleScreenBufferInfo(IntPtr h, out CSBI i);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ReadConsoleOutputCharacter(IntPtr h, StringBuilder sb, uint len, COORD c, out uint read);

    /// <summary>
    /// Returns the text of this process's console buffer from row 0 to one row past the cursor, one
    /// trimmed line per row. Without a console or on any failure it returns an empty string, which
    /// CbScores treats as no scores.
    /// </summary>
    private static string ConsoleText()
    {
        try
        {
            // -11 is the standard output handle constant of the console API.
            var h = GetStdHandle(-11);
            CSBI i;
            if (!GetConsoleScreenBufferInfo(h, out i)) return string.Empty;
            // Example: buffer height 9001 and cursor on row 57 give rows = 59, read as one block
            // of 40 rows and one of 19.
            int w = i.size.X, rows = Math.Min(i.size.Y, i.cursor.Y + 2);
            var text = new StringBuilder();
            const int block = 40;
            // Reading in blocks keeps each buffer bounded; a block whose read fails is skipped and
            // the rest are still read.
            for (int top = 0; top < rows; top += block)
            {
                int r = Math.Min(block, rows - top);
                var sb = new StringBuilder(w * r + 1);
                uint read;
                COORD c; c.X = 0; c.Y = (short)top;
                if (!ReadConsoleOutputCharacter(h, sb, (uint)(w * r), c, out read)) continue;
                // The API may return fewer characters than requested, so the copy is clamped to
                // both the count read and the buffer length.
                string txt = sb.ToString(0, (int)Math.Min(read, (uint)sb.Length));
                for (int line = 0; line < r; line++)
                {
                    // The buffer comes back as one run without line breaks, so each row is cut out
                    // by width: with w = 120, row 2 is characters 240 to 359.
                    int startIdx = line * w;
                    if (startIdx >= txt.Length) break;
                    text.AppendLine(txt.Substring(startIdx, Math.Min(w, txt.Length - startIdx)).TrimEnd());
                }
            }
            return text.ToString();
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns every positive score found, in text order, so the last element is the latest one. At
    /// each position the alternatives are tried left to right, so "CPU): 1234,5 pts" is taken once
    /// through group 2, becoming 1234.5, and is not counted again by the bare "pts" alternative.
    /// </summary>
    public static List<double> CbScores(string txt)
    {
        var res = new List<double>();
        // "CB szam", a "CPU)" utani pontszam, vagy barmely "pts"/"cb" vegu szam
        var rx = new Regex(@"\bCB\s+(\d+(?:[.,]\d+)?)|CPU\s*\)\s*:?\s*(\d+(?:[.,]\d+)?)\s*(?:pts|cb)\b|(\d+(?:[.,]\d+)?)\s*(?:pts|cb)\b", RegexOptions.IgnoreCase);
        foreach (Match m in rx.Matches(txt ?? string.Empty))
        {
            // Exactly one of the three groups succeeds per match; whichever it is supplies the
            // number.
            string v = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            double d;
            if (double.TryParse(v.Replace(',', '.'), NumberStyles.Float, IC, out d) && d > 0) res.Add(d);
        }
        return res;
    }

    // ---------------------------------------------------------------- timing helpers
    private static string Tail(string s, int n) { if (s == null) return string.Empty; return s.Length > n ? s.Substring(s.Length - n) : s; }

    /// <summary>
    /// Polls once a second and returns true as soon as the process exits, false once maxSec has
    /// elapsed; on false the process is still running and the caller kills it. A line is logged
    /// each time elapsed/30 grows: at 95 s the bucket becomes 3 and "1:35" is written.
    /// </summary>
    private static bool WaitProgress(Process p, int maxSec, Action<string> log, string label)
    {
        var sw = Stopwatch.StartNew();
        int last = 0;
        while (!p.WaitForExit(1000))
        {
            int el = (int)sw.Elapsed.TotalSeconds;
            if (el >= maxSec) return false;
            if (el / 30 > last)
            {
                last = el / 30;
                log("    ... " + label + " fut (" + (el / 60) + ":" + (el % 60).ToString("00") + ")");
            }
        }
        return true;
    }

    /// <summary>
    /// Kills every process whose name equals the exe's base name. RunCinebench needs this because
    /// its Process object is the cmd shell, so killing that does not end the benchmark started
    /// under it.
    /// </summary>
    private static void KillByName(string exe)
    {
        try
        {
            var n = Path.GetFileNameWithoutExtension(exe);
            foreach (var p in Process.GetProcessesByName(n))
                try { p.Kill(); } catch { }
        }
        catch { }
    }

    // ---------------------------------------------------------------- clocks
    public class Clock
    {
        /// <summary>
        /// Number of processor instances found by Start, and the length of every sample row.
        /// </summary>
        public int Threads;
        /// <summary>
        /// One value per thread index taken from EfficiencyClasses, 0 where none was read.
        /// </summary>
        public int[] Eff;
        /// <summary>
        /// One row per tick, each holding Threads effective clock values. This list is also the
        /// lock object for the phase lists, so phase indices and sample counts stay consistent.
        /// </summary>
        public List<float[]> Samples = new List<float[]>();
        /// <summary>
        /// PhaseName, PhaseStart and PhaseEnd are parallel: index p describes one phase, start and
        /// end are sample indices, and an end of -1 marks a phase still open.
        /// </summary>
        public List<string> PhaseName = new List<string>();
        public List<int> PhaseStart = new List<int>();
        public List<int> PhaseEnd = new List<int>();
        /// <summary>
        /// Sampling period read by Loop on every iteration and reported by Json.
        /// </summary>
        public int StepMs = 500;
        private Thread t;
        /// <summary>
        /// Volatile so the sampling thread sees Stop's write without a lock.
        /// </summary>
        private volatile bool run;
        private PerformanceCounter[] perf, freq;

        public Clock() { }

        /// <summary>
        /// Must be called before Phase so phase indices refer to real samples. Returns false when
        /// no instances exist or any counter fails to open; callers then skip all clock work.
        /// </summary>
        public bool Start()
        {
            try
            {
                var cat = new PerformanceCounterCategory("Processor Information");
                var names = new List<string>();
                foreach (var nm in cat.GetInstanceNames())
                    if (nm.IndexOf("_Total", StringComparison.Ordinal) < 0) names.Add(nm);
                // Instance names are "group,index", so they are sorted numerically: a string sort
                // would place "0,10" before "0,2". Names that exclude "_Total", such as
                // "0,_Total", were filtered out first.
                names.Sort((a, b) =>
                {
                    var pa = a.Split(','); var pb = b.Split(',');
                    int g1 = int.Parse(pa[0]), g2 = int.Parse(pb[0]);
                    if (g1 != g2) return g1.CompareTo(g2);
                    return int.Parse(pa[1]).CompareTo(int.Parse(pb[1]));
                });
                if (names.Count == 0) return false;
                Threads = names.Count;
                perf = new PerformanceCounter[Threads];
                freq = new PerformanceCounter[Threads];
                for (int i = 0; i < Threads; i++)
                {
                    perf[i] = new PerformanceCounter("Processor Information", "% Processor Performance", names[i]);
                    freq[i] = new PerformanceCounter("Processor Information", "Processor Frequency", names[i]);
                    // The first reading of these counters has no earlier sample to compare with,
                    // so it is taken and discarded here rather than in the first row.
                    perf[i].NextValue(); freq[i].NextValue();
                }
                Eff = EfficiencyClasses(Threads);
                run = true;
                t = new Thread(Loop);
                t.IsBackground = true;
                t.Start();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deadlines accumulate StepMs from the start, so timing does not drift: with 500 ms steps
        /// and a 120 ms read, the thread sleeps 380 ms; if a read overruns, no sleep happens and
        /// later ticks catch up. A failed read drops only that row.
        /// </summary>
        private void Loop()
        {
            var sw = Stopwatch.StartNew();
            long next = 0;
            while (run)
            {
                try
                {
                    var row = new float[Threads];
                    for (int i = 0; i < Threads; i++)
                        row[i] = (float)Math.Round(freq[i].NextValue() * perf[i].NextValue() / 100.0, 0);
                    lock (Samples) Samples.Add(row);
                }
                catch { }
                next += StepMs;
                int sl = (int)(next - sw.ElapsedMilliseconds);
                if (sl > 0) Thread.Sleep(sl);
            }
        }

        /// <summary>
        /// The current sample count becomes the phase's start, so the phase covers rows added from
        /// now on.
        /// </summary>
        public void Phase(string name)
        {
            lock (Samples)
            {
                PhaseName.Add(name);
                PhaseStart.Add(Samples.Count);
                PhaseEnd.Add(-1);
            }
        }

        /// <summary>
        /// Only the most recent phase is closed and only while it is open, so a second call does
        /// nothing.
        /// </summary>
        public void EndPhase()
        {
            lock (Samples)
            {
                if (PhaseEnd.Count > 0 && PhaseEnd[PhaseEnd.Count - 1] < 0)
                    PhaseEnd[PhaseEnd.Count - 1] = Samples.Count;
            }
        }

        /// <summary>
        /// Waits at most 2 s for the loop, which may be mid-sleep for up to StepMs. Also safe
        /// before Start, since t is then null.
        /// </summary>
        public void Stop()
        {
            run = false;
            try { if (t != null) t.Join(2000); } catch { }
        }

        /// <summary>
        /// Emits stepMs, threads, eff, phases and cores, where cores is transposed to one array per
        /// thread across all samples. An open phase ends at the current count, and NaN, negative or
        /// above-100000 values are written as 0. Phase names are written unescaped; the callers
        /// here pass plain identifiers.
        /// </summary>
        public string Json()
        {
            lock (Samples)
            {
                var sb = new StringBuilder();
                sb.Append("{\"stepMs\":").Append(StepMs).Append(",\"threads\":").Append(Threads).Append(",\"eff\":[");
                for (int i = 0; i < Threads; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Eff != null && i < Eff.Length ? Eff[i] : 0);
                }
                sb.Append("],\"phases\":[");
                for (int p = 0; p < PhaseName.Count; p++)
                {
                    if (p > 0) sb.Append(',');
                    int end = PhaseEnd[p] < 0 ? Samples.Count : PhaseEnd[p];
                    sb.Append("{\"name\":\"").Append(PhaseName[p]).Append("\",\"from\":").Append(PhaseStart[p])
                      .Append(",\"to\":").Append(end).Append('}');
                }
                sb.Append("],\"cores\":[");
                for (int i = 0; i < Threads; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('[');
                    for (int s = 0; s < Samples.Count; s++)
                    {
                        if (s > 0) sb.Append(',');
                        float v = Samples[s][i];
                        sb.Append((float.IsNaN(v) || v < 0 || v > 100000 ? 0 : (int)v).ToString(IC));
                    }
                    sb.Append(']');
                }
                sb.Append("]}");
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Uses the two-call pattern: the first call with no buffer reports the needed length, the
    /// second fills the buffer. Records have variable size: the size is read at offset 0 and the
    /// type at offset 4; each record of type 0 puts its byte at offset 18 into the next slot, until
    /// n slots, the end, or a bad size. On any failure the slots not yet filled stay 0.
    /// </summary>
    private static int[] EfficiencyClasses(int n)
    {
        var cls = new int[n];
        try
        {
            uint len;
            GetSystemCpuSetInformation(IntPtr.Zero, 0, out len, IntPtr.Zero, 0);
            if (len == 0) return cls;
            IntPtr buf = Marshal.AllocHGlobal((int)len);
            try
            {
                uint retLen;
                if (!GetSystemCpuSetInformation(buf, len, out retLen, IntPtr.Zero, 0)) return cls;
                int off = 0, k = 0;
                while (off < retLen && k < n)
                {
                    int sz = Marshal.ReadInt32(buf, off);
                    int typ = Marshal.ReadInt32(buf, off + 4);
                    // A zero or negative size would never advance the offset, so the walk stops
                    // there.
                    if (sz <= 0) break;
                    if (typ == 0) cls[k++] = Marshal.ReadByte(buf, off + 18);
                    off += sz;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { }
        return cls;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemCpuSetInformation(IntPtr info, uint len, out uint ret, IntPtr proc, uint flags);

    // ---------------------------------------------------------------- results
    public class CbResult
    {
        /// <summary>
        /// -1 means no value; Nn writes it as null.
        /// </summary>
        public double Multi = -1, Single = -1;
        /// <summary>
        /// Error stays null on success; RunCinebench keeps the first error it records.
        /// </summary>
        public string Error, Path, ClockJson, Raw;
    }

    public class FmResult
    {
        /// <summary>
        /// Same convention as CbResult: -1 becomes null in FmJson.
        /// </summary>
        public double Score = -1, Fps = -1;
        public string Path, Version, Error, Raw, GpuLogJson, UtilJson, CpuClockJson, GpuCsv;
    }

    /// <summary>
    /// Runs the multi-thread test and, if doSingle, the single-thread test in sequence, each as its
    /// own clock phase. A score comes from the last hit in the redirected output; if there is none,
    /// from the console only when it shows more scores than before the run, so an earlier run's
    /// score is not reused. A timeout kills the benchmark and skips any remaining run.
    /// </summary>
    public static CbResult RunCinebench(string exe, bool doSingle, Action<string> log)
    {
        var res = new CbResult();
        res.Path = exe;
        var clock = new Clock();
        bool hasClock = false;
        try { hasClock = clock.Start(); } catch { hasClock = false; }
        if (!hasClock) log("  (az orajel-mintavetel nem indult el, a pontszam igy is megy)");
        var outBuf = new StringBuilder();
        try
        {
            // Row idx holds the command-line switch and the clock phase name for that run.
            var flags = new[,] { { "-cb_cpux", "cbMulti" }, { "-cb_cpu1", "cbSingle" } };
            string cmd = Environment.GetEnvironmentVariable("ComSpec");
            if (string.IsNullOrEmpty(cmd) || !File.Exists(cmd)) cmd = "cmd.exe";
            for (int idx = 0; idx < (doSingle ? 2 : 1); idx++)
            {
                // Counts scores already on screen before this run, for the comparison after it.
                int before = CbScores(ConsoleText()).Count;
                log(idx == 0 ? "  Cinebench R15 tobbszalu (kb. 1-3 perc, az ablak magatol bezarul; ha licenc-ablak jon, fogadd el)..."
                             : "  Cinebench R15 egyszalu (kb. 1-5 perc)...");
                if (hasClock) clock.Phase(flags[idx, 1]);
                // cmd /d skips AutoRun and /s /c runs the quoted rest; start takes its first
                // quoted argument as a title, hence "parentconsole", and /b /wait keeps the
                // benchmark in this console and makes cmd wait for it.
                var psi = new ProcessStartInfo(cmd,
                    "/d /s /c \"start /b /wait \"parentconsole\" \"" + exe + "\" " + flags[idx, 0] + "\"");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                var outTxt = new StringBuilder();
                var watch = Stopwatch.StartNew();
                var p = Process.Start(psi);
                // Both pipes are drained on their own threads so neither fills up and stalls the
                // child; lines are appended under a lock because both threads write to outTxt.
                var thO = new Thread(delegate ()
                {
                    try { string l; while ((l = p.StandardOutput.ReadLine()) != null) lock (outTxt) outTxt.AppendLine(l); } catch { }
                });
                var thE = new Thread(delegate ()
                {
                    try { string l; while ((l = p.StandardError.ReadLine()) != null) lock (outTxt) outTxt.AppendLine(l); } catch { }
                });
                thO.IsBackground = true; thE.IsBackground = true;
                thO.Start(); thE.Start();
                // Timeouts are 600 s for the multi run and 900 s for the single run.
                bool ok = WaitProgress(p, idx == 0 ? 600 : 900, log, "Cinebench");
                if (!ok)
                {
                    try { p.Kill(); } catch { }
                    KillByName(exe);
                    res.Error = (idx == 0 ? "tobbszalu" : "egyszalu") + " futas: idotullepes (leallitottam)";
                    log("  A Cinebench nem vegzett idoben - leallitottam.");
                }
                // The phase is closed right after the process ends, so the settle time below is
                // not counted in it.
                if (hasClock) clock.EndPhase();
                double elapsed = watch.Elapsed.TotalSeconds;
                // Gives the reader threads time to receive the last pipe data; the joins are
                // time-bounded so a stuck reader cannot hang the run.
                Thread.Sleep(800);
                try { thO.Join(1500); thE.Join(500); } catch { }
                string capture;
                lock (outTxt) capture = outTxt.ToString();
                string cons = ConsoleText();

                // Header such as "[-cb_cpux, 142 mp]", followed by the last 1200 characters of
                // captured output.
                outBuf.AppendLine("[" + flags[idx, 0] + ", " + elapsed.ToString("0", IC) + " mp]")
                      .AppendLine(Tail(capture, 1200));

                double val = -1;
                var hits = CbScores(capture);
                if (hits.Count > 0) val = hits[hits.Count - 1];
                else
                {
                    var ch = CbScores(cons);
                    // Example: one earlier score on screen gives before = 1; after this run the
                    // list must hold 2 or more for its last value to be taken.
                    if (ch.Count > before) val = ch[ch.Count - 1];
                }
                if (val > 0)
                {
                    if (idx == 0) res.Multi = val; else res.Single = val;
                    log("  -> " + (idx == 0 ? "tobbszalu: " : "egyszalu: ") + val.ToString("0.0", IC) + " pont");
                }
                else
                {
                    log("  (a pontszamot nem sikerult kiolvasni - a nyers kimenet bekerul az eredmenybe)");
                    // The console tail is added only when the pipes delivered nothing, so raw
                    // output is not duplicated.
                    if (capture.Trim().Length == 0)
                        outBuf.AppendLine("[konzol vege]").AppendLine(Tail(cons, 800));
                    if (res.Error == null)
                        res.Error = elapsed < 5
                            ? "a Cinebench azonnal kilepett (" + elapsed.ToString("0.0", IC) + " mp) - nem indult el a meres"
                            : "a pontszam nem olvashato ki a Cinebench kimenetebol";
                }
                if (!ok) break;
            }
        }
        catch (Exception ex)
        {
            res.Error = ex.GetType().Name + ": " + ex.Message;
        }
        // The clock runs across all runs and is stopped once here; its JSON exists only if it
        // started.
        try
        {
            if (hasClock)
            {
                clock.Stop();
                res.ClockJson = clock.Json();
            }
        }
        catch (Exception ex)
        {
            if (res.Error == null) res.Error = "orajel-naplo: " + ex.Message;
        }
        res.Raw = Tail(outBuf.ToString(), 3000);
        return res;
    }

    // ---------------------------------------------------------------- furmark
    public static FmResult RunFurMark(string exe, int seconds, Action<string> log)
    {
        var res = new FmResult();
        res.Path = exe;
        string dir = Path.GetDirectoryName(exe);
        // Deleted and recreated each run so an old gpu.csv cannot pass the freshness check; if
        // that fails, the run continues.
        string work = Path.Combine(Path.GetTempPath(), "tornelix-furmark");
        try { if (Directory.Exists(work)) Directory.Delete(work, true); Directory.CreateDirectory(work); } catch { }

        // These locals are shared with the finally block and with the sampler threads that capture
        // them.
        string oldGpuPref = null;
        bool preferApplied = false;
        Process smi = null;
        var smiLines = new List<string>();
        var clock = new Clock();
        bool hasClock = false;
        var utilRun = true;

        try
        {
            // a FurMarknak a nagy teljesitmenyu GPU-t kerem; a regi beallitast elteszem es a vegen visszaallitom
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(GpuPrefKey))
                {
                    // Null when no value existed before, which the finally block turns into a
                    // deletion instead of a write; preferApplied is set only after the write
                    // succeeds, so nothing is restored if it failed.
                    oldGpuPref = k.GetValue(exe) as string;
                    k.SetValue(exe, "GpuPreference=2;", RegistryValueKind.String);
                    preferApplied = true;
                }
            }
            catch { }

            // A GUI executable next to the benchmark selects the version 2 argument style. For 60
            // seconds, version 2 gets "--max-time 60" and writes its GPU CSV into the work folder;
            // version 1 gets "/max_time=60000".
            bool gui = File.Exists(Path.Combine(dir, "FurMark_GUI.exe")) || File.Exists(Path.Combine(dir, "furmark_gui.exe")) || File.Exists(Path.Combine(dir, "FurMark_GUI"));
            res.Version = gui ? "2" : "1";
            string args = gui
                ? "--demo furmark-gl --p1080 --benchmark --max-time " + seconds + " --no-score-box --log-gpu-data --log-gpu-data-filename \"" + Path.Combine(work, "gpu.csv") + "\""
                : "/width=1920 /height=1080 /max_time=" + (seconds * 1000) + " /nogui /nomenubar /noscore /run_mode=1 /log_score";

            // NVIDIA-nal az orajelet/teljesitmenyt/homersekletet az nvidia-smi adja 1 mp-enkent
            string smiExe = NvSmi();
            if (smiExe != null)
            {
                try
                {
                    // Requests five comma-separated fields without header or units, repeating
                    // every second until killed; the reader thread collects each line.
                    smi = Process.Start(new ProcessStartInfo(smiExe, "--query-gpu=clocks.gr,clocks.mem,temperature.gpu,power.draw,utilization.gpu --format=csv,noheader,nounits -l 1")
                    { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
                    var th = new Thread(delegate ()
                    {
                        try { string l; while ((l = smi.StandardOutput.ReadLine()) != null) lock (smiLines) smiLines.Add(l); } catch { }
                    });
                    th.IsBackground = true;
                    th.Start();
                }
                catch { smi = null; }
            }

            hasClock = clock.Start();
            if (hasClock) clock.Phase("furmark");

            // GPU 3D-terheltseg teljesitmenyszamlalokkal
            var util = new List<float>();
            // Every fifth tick (about 5 s) the 3D engine instances are listed again and old
            // counters disposed, since instances can appear and disappear while the run goes on.
            // Each tick sums all instances after a 1 s sleep and caps the sum at 100: readings of
            // 60 and 55 give 100.
            var thU = new Thread(delegate ()
            {
                try
                {
                    var cat = new PerformanceCounterCategory("GPU Engine");
                    var insts = new List<PerformanceCounter>();
                    int tick = 0;
                    while (utilRun)
                    {
                        if (tick % 5 == 0)
                        {
                            foreach (var c in insts) c.Dispose();
                            insts.Clear();
                            foreach (var nm in cat.GetInstanceNames())
                                if (nm.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0)
                                    try { var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", nm); c.NextValue(); insts.Add(c); }
                                    catch { }
                        }
                        Thread.Sleep(1000);
                        double sum = 0;
                        foreach (var c in insts)
                            try { sum += c.NextValue(); } catch { }
                        lock (util) util.Add((float)Math.Min(100, sum));
                        tick++;
                    }
                }
                catch { }
            });
            thU.IsBackground = true;
            thU.Start();

            log("  FurMark " + (gui ? "2" : "1") + " fut (" + seconds + " mp)...");
            var psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = dir;
            // Output is redirected only for version 2, which is the only one whose text is read
            // from pipes.
            psi.RedirectStandardOutput = gui;
            psi.RedirectStandardError = gui;
            psi.CreateNoWindow = false;
            // Local wall-clock time, compared later with local file write times.
            var t0 = DateTime.Now;
            var p = Process.Start(psi);
            var outTxt = new StringBuilder();
            if (gui)
            {
                var thO = new Thread(delegate ()
                {
                    try { string l; while ((l = p.StandardOutput.ReadLine()) != null) lock (outTxt) outTxt.AppendLine(l); } catch { }
                });
                var thE = new Thread(delegate ()
                {
                    try { string l; while ((l = p.StandardError.ReadLine()) != null) lock (outTxt) outTxt.AppendLine(l); } catch { }
                });
                thO.IsBackground = true; thE.IsBackground = true;
                thO.Start(); thE.Start();
            }
            // The run gets its configured length plus 120 s before it is killed.
            if (!WaitProgress(p, seconds + 120, log, "FurMark"))
            {
                try { p.Kill(); } catch { }
                KillByName(exe);
                res.Error = "idotullepes (leallitottam)";
                log("  A FurMark nem vegzett idoben - leallitottam.");
            }
            Thread.Sleep(500);
            // Stops the load thread after one more short wait; it exits after its current 1 s
            // sleep.
            utilRun = false;
            if (hasClock)
            {
                clock.EndPhase();
                clock.Stop();
                res.CpuClockJson = clock.Json();
            }

            string captured;
            lock (outTxt) captured = outTxt.ToString();

            // friss fajlok a mappaban
            string gpuCsv = null;
            // Scans the exe folder, its immediate subfolders and the whole work folder. A file
            // counts if it was written no earlier than 2 s before launch, is 1 to 400000 bytes and
            // ends in txt, csv, json or log. A gpu*.csv becomes GpuCsv (last 8000 characters, last
            // such file wins); any other file is appended to captured under its name (last 2500
            // characters).
            try
            {
                var files = new List<string>();
                foreach (var fp in Directory.GetFiles(dir)) files.Add(fp);
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    try { foreach (var fp in Directory.GetFiles(sub)) files.Add(fp); } catch { }
                }
                foreach (var fp in Directory.GetFiles(work, "*.*", SearchOption.AllDirectories)) files.Add(fp);
                foreach (var fp in files)
                {
                    try
                    {
                        var fi = new FileInfo(fp);
                        if (fi.LastWriteTime < t0.AddSeconds(-2)) continue;
                        if (fi.Length > 400000 || fi.Length == 0) continue;
                        if (!Regex.IsMatch(fp, @"\.(txt|csv|json|log)$", RegexOptions.IgnoreCase)) continue;
                        string txt = File.ReadAllText(fp);
                        if (Regex.IsMatch(Path.GetFileName(fp), @"gpu.*\.csv$", RegexOptions.IgnoreCase))
                        {
                            gpuCsv = Tail(txt, 8000);
                            continue;
                        }
                        captured += "\n--- " + Path.GetFileName(fp) + " ---\n" + Tail(txt, 2500);
                    }
                    catch { }
                }
            }
            catch { }
            res.GpuCsv = gpuCsv;
            // Only the tail is stored; score and fps below are parsed from the full text.
            res.Raw = Tail(captured, 6000);

            Match scoreMatch = null;
            // Patterns are tried in order; the first with any match wins and its last match, the
            // latest in the text, is used. "Score: 12345" is caught by the first; text with only
            // "12345 points" falls to the second.
            foreach (var pat in new[] { @"score\s*[:=]\s*(\d{2,7})", @"(\d{2,7})\s*points", @"points?\s*[:=]\s*(\d{2,7})", @"(?:score|points?)\D{0,20}(\d{2,7})" })
            {
                var mm = Regex.Matches(captured, pat, RegexOptions.IgnoreCase);
                if (mm.Count > 0) { scoreMatch = mm[mm.Count - 1]; break; }
            }
            double d;
            if (scoreMatch != null && double.TryParse(scoreMatch.Groups[1].Value, NumberStyles.Float, IC, out d)) res.Score = d;

            Match fpsMatch = null;
            // "Average FPS: 205,3" matches the first pattern with 205,3, read as 205.3; a bare
            // "fps" number is used only when no avg or average line exists.
            foreach (var pat in new[] { @"(?:avg|average)[^\d\n]{0,20}(\d+(?:[.,]\d+)?)", @"(\d+(?:[.,]\d+)?)\s*fps" })
            {
                var mm = Regex.Matches(captured, pat, RegexOptions.IgnoreCase);
                if (mm.Count > 0) { fpsMatch = mm[mm.Count - 1]; break; }
            }
            if (fpsMatch != null && double.TryParse(fpsMatch.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, IC, out d)) res.Fps = d;

            // One integer percent per load sample, in order.
            lock (util)
            {
                var sb = new StringBuilder("[");
                for (int i = 0; i < util.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(((int)util[i]).ToString(IC));
                }
                res.UtilJson = sb.Append(']').ToString();
            }
            // Each accepted line becomes [row, graphics clock, memory clock, temperature, power
            // with one decimal, utilization]; a line with fewer than five fields or any
            // non-numeric field is skipped and does not advance the row index. "1800, 7000, 65,
            // 210.37, 99" gives [0,1800,7000,65,210.4,99]; with no accepted lines GpuLogJson stays
            // null.
            if (smi != null)
            {
                try { smi.Kill(); } catch { }
                lock (smiLines)
                {
                    var sb = new StringBuilder("[");
                    int n = 0;
                    foreach (var line in smiLines)
                    {
                        var fields = line.Split(',');
                        if (fields.Length < 5) continue;
                        double[] v = new double[5];
                        bool ok = true;
                        for (int i = 0; i < 5; i++)
                            if (!double.TryParse(fields[i].Trim(), NumberStyles.Float, IC, out v[i])) { ok = false; break; }
                        if (!ok) continue;
                        if (n++ > 0) sb.Append(',');
                        sb.Append('[').Append(n - 1).Append(',')
                          .Append(v[0].ToString("0", IC)).Append(',').Append(v[1].ToString("0", IC)).Append(',')
                          .Append(v[2].ToString("0", IC)).Append(',').Append(v[3].ToString("0.0", IC)).Append(',')
                          .Append(v[4].ToString("0", IC)).Append(']');
                    }
                    res.GpuLogJson = n > 0 ? sb.Append(']').ToString() : null;
                }
            }
            if (res.Score < 0) log("  (a FurMark pontszamot nem sikerult biztosan kiolvasni, a nyers kimenetet elmentem)");
        }
        catch (Exception ex)
        {
            res.Error = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            // nvidia-smi loops with "-l 1" until it is killed, and the GPU load and clock sampling
            // threads until told to stop, so they are stopped here even after an exception.
            try { if (smi != null && !smi.HasExited) smi.Kill(); } catch { }
            // Clock.Stop also works when Start failed, because its thread field is then null.
            utilRun = false;
            clock.Stop();
            try
            {
                if (preferApplied)
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(GpuPrefKey))
                    {
                        // No previous value means the value is removed, with false so a missing
                        // value raises no error; otherwise the old string is written back.
                        if (oldGpuPref == null) k.DeleteValue(exe, false);
                        else k.SetValue(exe, oldGpuPref, RegistryValueKind.String);
                    }
                }
            }
            catch { }
        }
        return res;
    }

    /// <summary>
    /// Checks the system folder first, then the program files location; null means RunFurMark skips
    /// smi sampling.
    /// </summary>
    private static string NvSmi()
    {
        string[] paths = new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"),
            Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "NVIDIA Corporation\\NVSMI\\nvidia-smi.exe")
        };
        foreach (var c in paths) if (File.Exists(c)) return c;
        return null;
    }

    // ---------------------------------------------------------------- JSON merges
    internal static string J(string s)
    {
        // Null becomes the JSON null literal, unquoted.
        if (s == null) return "null";
        var sb = new StringBuilder("\"");
        foreach (var ch in s)
        {
            // Quotes and backslashes are escaped; control characters below 32, newlines and tabs
            // included, are replaced by a space, so "a\nb" becomes "a b".
            if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); continue; }
            if (ch < 32) { sb.Append(' '); continue; }
            sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Negative, NaN and infinite values become null; others get at most two decimals, so 1234.567
    /// gives "1234.57" and 12 gives "12".
    /// </summary>
    internal static string Nn(double d) { return d < 0 || double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("0.##", IC); }

    /// <summary>
    /// Each member starts with a comma, so the caller must append this after at least one existing
    /// member. ClockJson is already JSON and is inserted raw.
    /// </summary>
    public static string CbJson(CbResult r)
    {
        return ",\"cbMulti\":" + Nn(r.Multi) + ",\"cbSingle\":" + Nn(r.Single) +
               ",\"cbError\":" + J(r.Error) + ",\"cbPath\":" + J(r.Path) + ",\"cbRaw\":" + J(r.Raw) +
               ",\"cbClk\":" + (r.ClockJson ?? "null");
    }

    /// <summary>
    /// GpuCsv is escaped as a string, while GpuLogJson, UtilJson and CpuClockJson are already JSON
    /// and are inserted raw or as null.
    /// </summary>
    public static string FmJson(FmResult r)
    {
        return ",\"fmScore\":" + Nn(r.Score) + ",\"fmFps\":" + Nn(r.Fps) + ",\"fmVer\":" + J(r.Version) +
               ",\"fmError\":" + J(r.Error) + ",\"fmPath\":" + J(r.Path) + ",\"fmRaw\":" + J(r.Raw) +
               ",\"fmGpu\":" + (r.GpuLogJson ?? "null") + ",\"fmGpuCsv\":" + J(r.GpuCsv) +
               ",\"fmUtil\":" + (r.UtilJson ?? "null") + ",\"fmCpuClk\":" + (r.CpuClockJson ?? "null");
    }
}
