/*
 * Measures machine performance with timed loops. MB runs the CPU, stress, SHA-256, matrix,
 * memory-bandwidth, latency, memory-pattern and disk tests, each bounded by a Stopwatch budget and
 * returning a rate. GL opens a Win32 window with a legacy OpenGL context and measures fill rate by
 * drawing blended full-window quads. The CPU, stress and GFlops tests start one thread per logical
 * processor, give each thread its own result slot or add to an interlocked counter, then join them
 * and sum. MemTest fills caller-supplied chunks with each Pat pattern and reads them back against
 * the regenerated sequence. Apart from the static delegate GL.keep the methods share no mutable
 * state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Globalization;

/// <summary>Teljesitmenymero motorok: CPU, stressz, SHA-256, GFlops, memoria-sebesseg es -keses, memoriateszt, lemez.</summary>
public static class MB
{
    /// <summary>
    /// FileOptions has no named member for this Win32 flag, so the raw value is cast; Disk uses it
    /// for the unbuffered read passes, which bypass the OS file cache.
    /// </summary>
    const FileOptions NoBuffering = (FileOptions)0x20000000; // FILE_FLAG_NO_BUFFERING

    /// <summary>Allando egesz- es lebegopontos munka n lepesben; az eredmeny miatt nem optimalizalhato ki.</summary>
    public static double Work(long n)
    {
        // An FNV-style xor-multiply on a and a bounded floating-point recurrence on b; returning a
        // + b keeps both dependency chains live.
        uint a = 2166136261u;
        double b = 1.0001;
        for (long i = 0; i < n; i++)
        {
            a ^= (uint)i; a *= 16777619u;
            b = b * 1.0000001 + Math.Sqrt(a & 1023) * 1e-7;
            // Resetting b keeps it from growing toward infinity, so the cost per step stays the
            // same for any n.
            if (b > 1e6) b = 1;
        }
        return a + b;
    }

    /// <summary>Egyszalas mero (1 mag), ms ezredmasodpercig.</summary>
    public static double CpuOne(int ms)
    {
        var sw = Stopwatch.StartNew();
        long ops = 0; double s = 0;
        // Whole 1,000,000-step chunks run until the budget is spent, so the run can overshoot ms
        // by up to one chunk; the rate below uses the real elapsed time, not ms.
        while (sw.ElapsedMilliseconds < ms)
        {
            const long chunk = 1000000;
            s += Work(chunk);
            ops += chunk;
        }
        // Steps per millisecond are thousands per second, and the extra /1000 gives millions:
        // 300,000,000 steps in 1,500 ms gives 200. The conditional term keeps s in use and adds 0
        // unless s passes 1e300.
        return ops / sw.Elapsed.TotalMilliseconds / 1000.0 + (s > 1e300 ? 1 : 0); // millio lepes/mp
    }

    /// <summary>Osszesen (minden logikai magon egy szal).</summary>
    public static double CpuAll(int ms)
    {
        int thr = Environment.ProcessorCount;
        var res = new double[thr]; var pool = new Thread[thr];
        for (int i = 0; i < thr; i++)
        {
            // The per-iteration copy makes each thread write only its own slot of res; capturing i
            // directly would hand the threads the loop's final value.
            int idx = i;
            pool[i] = new Thread(() => { res[idx] = CpuOne(ms); });
            pool[i].Start();
        }
        // Joining before summing guarantees every slot has been written; the result is the sum of
        // the per-thread million-steps-per-second rates.
        foreach (var t in pool) t.Join();
        double sum = 0;
        foreach (double r in res) sum += r;
        return sum;
    }

    /// <summary>Minden logikai magon egyszerre, alacsony prioritassal, sec mp-ig; 5 mp-enkent visszajelzi az osszteljesitmenyt.</summary>
    public static List<double> Stress(int sec, Action<int, double> progress)
    {
        int thr = Environment.ProcessorCount;
        // run is the stop flag that every worker reads through Volatile, and total is the shared
        // step counter, changed only through Interlocked.
        long total = 0; bool run = true;
        var pool = new Thread[thr];
        for (int i = 0; i < thr; i++)
        {
            pool[i] = new Thread(() =>
            {
                double acc = 0;
                while (Volatile.Read(ref run))
                {
                    // Each worker adds its 250,000 steps to total after finishing a chunk, so the
                    // counter lags the real work by at most one chunk per thread.
                    acc += Work(250000L);
                    Interlocked.Add(ref total, 250000);
                }
                // Touches acc so the Work results count as used; what gets written is an empty
                // string.
                if (acc > 1e300) Console.Write(string.Empty);
            });
            // Below-normal priority keeps the machine responsive while every logical processor is
            // saturated.
            pool[i].Priority = ThreadPriority.BelowNormal;
            pool[i].Start();
        }
        var rates = new List<double>();
        var sw = Stopwatch.StartNew();
        long last = 0; double lastMs = 0;
        // Samples are taken at 5, 10, 15 … seconds up to sec. With sec = 12 there are two samples,
        // at 5 and 10, and the run ends after the second; with sec below 5 no sample is taken and
        // the workers are stopped at once.
        for (int m = 5; m <= sec; m += 5)
        {
            while (sw.Elapsed.TotalSeconds < m)
            {
                Thread.Sleep(50);
            }
            long nowt = Interlocked.Read(ref total);
            double nowms = sw.Elapsed.TotalMilliseconds;
            // The rate covers only the latest interval, in million steps per second: 4,000,000,000
            // new steps in 5,000 ms gives 800.
            double v = (nowt - last) / (nowms - lastMs) / 1000.0;
            rates.Add(v); last = nowt; lastMs = nowms;
            progress.Invoke(m, v);
        }
        // Clearing the flag and joining lets each worker finish its current chunk, so no thread
        // outlives the call.
        Volatile.Write(ref run, false);
        foreach (var t in pool) t.Join();
        return rates;
    }

    /// <summary>Rovid SHA-256 sebesseg (MB/mp, 1 mag).</summary>
    public static double Sha(int ms)
    {
        // 16 MB of fixed-seed random data is hashed whole on each pass.
        var buf = new byte[16 * 1024 * 1024];
        new Random(3).NextBytes(buf);
        using (var hash = SHA256.Create())
        {
            var sw = Stopwatch.StartNew();
            long bytes = 0;
            while (sw.ElapsedMilliseconds < ms)
            {
                hash.ComputeHash(buf);
                bytes += buf.Length;
            }
            // 1,048,576 bytes per MB, so 20 passes (320 MB) in 2 s give 160 MB/s; with ms of 0 or
            // less no pass runs and the result is 0.
            return bytes / 1048576.0 / sw.Elapsed.TotalSeconds;
        }
    }

    /// <summary>256x256-os matrixszorzas minden logikai magon; GFlops osszesen.</summary>
    public static double Gflops(int ms)
    {
        int thr = Environment.ProcessorCount;
        var res = new double[thr]; var pool = new Thread[thr];
        for (int i = 0; i < thr; i++)
        {
            int idx = i;
            // Each thread owns three 256x256 row-major flat matrices seeded by idx, so the threads
            // share nothing but their own res slot.
            pool[i] = new Thread(() =>
            {
                const int n = 256;
                var a = new double[n*n]; var b = new double[n*n]; var c = new double[n*n];
                var rnd = new Random(idx);
                for (int p = 0; p < n * n; p++) { a[p] = rnd.NextDouble(); b[p] = rnd.NextDouble(); }
                var sw = Stopwatch.StartNew();
                long ops = 0;
                while (sw.ElapsedMilliseconds < ms)
                {
                    // Row, k, j order walks b and c row by row while a[row,k] stays in a local,
                    // building c = a × b one row at a time.
                    for (int row = 0; row < n; row++)
                    {
                        int ro = row * n;
                        for (int j = 0; j < n; j++) c[ro + j] = 0;
                        for (int k = 0; k < n; k++)
                        {
                            double av = a[ro + k];
                            int rk = k * n;
                            for (int j = 0; j < n; j++) c[ro + j] += av * b[rk + j];
                        }
                    }
                    // One multiply and one add per innermost step: 2 × 256³ = 33,554,432
                    // floating-point operations per full product.
                    ops += (long)2 * n * n * n;
                }
                // Per-thread GFlops from whole products only; the last product may run past ms.
                res[idx] = ops / sw.Elapsed.TotalSeconds / 1e9;
            });
            pool[i].Start();
        }
        foreach (var t in pool) t.Join();
        double sum = 0;
        foreach (double r in res) sum += r;
        return sum;
    }

    /// <summary>Memoria-sebesseg (GB/mp), a legjobb kor alapjan.</summary>
    public static double MemBw(int mb)
    {
        // mb*1024*1024 is evaluated in int, so mb must stay below 2048; mb = 256 gives 33,554,432
        // doubles, 256 MB per array.
        int len = mb * 1024 * 1024 / 8;
        double[] a = new double[len], b = new double[len];
        // One write every 512 doubles (4 KB) touches each page of a before timing, and the copy
        // below does the same for b.
        for (int i = 0; i < len; i += 512) a[i] = i;
        Array.Copy(a, b, len);
        double best = 0;
        for (int round = 0; round < 5; round++)
        {
            var sw = Stopwatch.StartNew();
            // Eight copies per round, each reading and writing 8 × len bytes, so 16 × 8 × len
            // bytes are counted: 4,294,967,296 bytes for mb = 256.
            for (int r = 0; r < 4; r++) { Array.Copy(a, b, len); Array.Copy(b, a, len); }
            double gbs = (8.0 * len) * 16 / sw.Elapsed.TotalSeconds / 1e9;
            // Only the best of the five rounds is kept, so a single slow round does not lower the
            // result.
            if (gbs > best) best = gbs;
        }
        return best;
    }

    /// <summary>
    /// Multi-thread memory bandwidth: each of at least two workers copies its own pair of
    /// mbPerThread-MB arrays back and forth, and the best total GB/s over four rounds is returned.
    /// </summary>
    public static double MemBwMT(int mbPerThread)
    {
        int thr = Math.Max(2, Environment.ProcessorCount);
        int len = mbPerThread * 1024 * 1024 / 8;
        double[][] a = new double[thr][], b = new double[thr][];
        for (int i = 0; i < thr; i++) { a[i] = new double[len]; b[i] = new double[len]; }
        double best = 0;
        for (int round = 0; round < 4; round++)
        {
            var sw = Stopwatch.StartNew();
            Parallel.For(0, thr, t => { for (int r = 0; r < 4; r++) { Array.Copy(a[t], b[t], len); Array.Copy(b[t], a[t], len); } });
            // Uses the same 16-copy count as MemBw, multiplied by the number of arrays.
            // Parallel.For returns only when every iteration has finished, so the time covers the
            // slowest worker.
            double gbs = (8.0 * len) * 16 * thr / sw.Elapsed.TotalSeconds / 1e9;
            if (gbs > best) best = gbs;
        }
        return best;
    }

    /// <summary>
    /// Memory latency in nanoseconds per dependent load, found by chasing a random single-cycle
    /// permutation through a 64 MB int array.
    /// </summary>
    public static double LatencyNs()
    {
        const int len = 1 << 24; // 64 MB tomb
        int[] p = new int[len];
        for (int i = 0; i < len; i++) p[i] = i;
        Random rnd = new Random(7); // fix mag
        // Sattolo's shuffle: idx is drawn from 0..v-1 and never equals v, which turns the identity
        // into one cycle through all 16,777,216 entries, so the chase cannot fall into a short
        // loop that fits in cache.
        for (int v = len - 1; v > 0; v--)
        {
            int idx = rnd.Next(v);
            int tmp = p[v]; p[v] = p[idx]; p[idx] = tmp;
        }
        // bemelegites
        int cur = 0;
        // Each load's address comes from the previous load, so the hops cannot overlap; these
        // 1,000,000 warm-up hops are not timed.
        for (int i = 0; i < 1000000; i++) cur = p[cur];
        const int h = 20000000;
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < h; i++) cur = p[cur];
        // ms × 1e6 / hops gives ns per hop: 1,600 ms over 20,000,000 hops is 80 ns.
        double ns = sw.Elapsed.TotalMilliseconds * 1e6 / h;
        return cur >= 0 ? ns : -1; // az eredmeny felhasznalasa, hogy a lanc ne essen ki
    }

    /// <summary>Memoriateszt mintak: a k. minta i. eleme (5: xorshift, 6: vandorlo 1-es).</summary>
    private static ulong Pat(int k, int chunk, long i, ref ulong x)
    {
        // Patterns 0 to 4 and 6 are pure functions of chunk and index, while 5 advances x on every
        // call, so fill and verify must start from the same x and visit the same indices in the
        // same order.
        switch (k)
        {
            case 0: return 0UL;
            case 1: return ulong.MaxValue;
            case 2: return 0xAAAAAAAAAAAAAAAAUL;
            case 3: return 0x5555555555555555UL;
            // The chunk number goes into the upper bits and the index into the lower bits, so
            // distinct (chunk, index) pairs give distinct words while the index stays below 2^40.
            case 4: return ((ulong)chunk << 40) ^ (ulong)i ^ 0x9E3779B97F4A7C15UL;
            // 64-bit xorshift with shifts 13, 7 and 17; the state carries over from one index to
            // the next.
            case 5: x ^= x << 13; x ^= x >> 7; x ^= x << 17; return x;
            // The single set bit moves one position per index, starting at chunk mod 64; any k
            // above 5 lands here.
            default:return 1UL << (int)((i + chunk) & 63);
        }
    }
    /// <summary>
    /// Writes each of the seven patterns to every chunk, reads every chunk back, and logs the
    /// mismatch count and time for each pattern. Returns the total number of mismatches; the
    /// caller's chunks are left holding the last pattern.
    /// </summary>
    public static long MemTest(List<ulong[]> chunks, Action<string> log)
    {
        long total = 0;
        for (int k = 0; k < PatNames.Length; k++)
        {
            var sw = Stopwatch.StartNew();
            // One parallel iteration per chunk; the whole fill pass ends before the verify pass
            // starts, so every check reads memory written in an earlier pass.
            Parallel.For(0, chunks.Count, c =>
            {
                ulong[] a = chunks[c];
                // The seed depends only on the chunk index, so the verify loop below regenerates
                // the identical xorshift sequence for each chunk.
                ulong x = 2685821657736338717UL ^ ((ulong)(c + 1) * 0x9E3779B97F4A7C15UL);
                for (long i = 0; i < a.Length; i++) a[i] = Pat(k, c, i, ref x);
            });
            long wrong = 0;
            Parallel.For(0, chunks.Count, c =>
            {
                ulong[] a = chunks[c];
                ulong x = 2685821657736338717UL ^ ((ulong)(c + 1) * 0x9E3779B97F4A7C15UL);
                long bad = 0;
                for (long i = 0; i < a.Length; i++) if (a[i] != Pat(k, c, i, ref x)) bad++;
                // bad is counted per chunk and added once, which limits interlocked traffic to one
                // add per chunk.
                if (bad > 0) Interlocked.Add(ref wrong, bad);
            });
            total += wrong;
            // The time shown covers both the fill and the verify pass of this pattern.
            log("  minta " + (k + 1) + "/" + PatNames.Length + " (" + PatNames[k] + "): " + (wrong == 0 ? "OK" : "HIBA: " + wrong)
                + "  " + sw.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " mp");
        }
        return total;
    }

    /// <summary>Lemezteszt: iras (MB/mp), olvasas (MB/mp), veletlen 4 KB-os olvasas (IOPS); a fajlt a vegen torli.</summary>
    public static double[] Disk(string path, int mb)
    {
        // A fixed-seed 8 MB random buffer serves as the write source and as the read target.
        var buf = new byte[8 * 1024 * 1024];
        new Random(1).NextBytes(buf);
        try
        {
            var sw = Stopwatch.StartNew();
            // WriteThrough plus Flush(true) push the data to the device before the clock is read,
            // so the write rate includes the physical write.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.WriteThrough))
            {
                // Writes mb MB in 8 MB blocks, the last one shorter when mb is not divisible by 8.
                for (int i = 0; i < mb; i += 8) fs.Write(buf, 0, Math.Min(8, mb - i) * 1024 * 1024);
                fs.Flush(true);
            }
            // MB/s from the requested size: 1,024 MB in 4 s gives 256.
            double write = mb / sw.Elapsed.TotalSeconds;
            sw.Restart();
            // sum adds the first byte of each block read and is returned, so the reads have an
            // observable result.
            long sum = 0;
            try
            {
                // Unbuffered read in 8 MB requests; if opening or reading throws, the catch reruns
                // the whole read with caching on and a restarted clock.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1024 * 1024, NoBuffering))
                {
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) sum += buf[0];
                }
            }
            catch
            {
                // puffereletlen olvasas nem sikerult: szekvencialis olvasas
                sw.Restart();
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                {
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) sum += buf[0];
                }
            }
            double read = mb / sw.Elapsed.TotalSeconds;
            double iops = 0;
            try
            {
                var blk = new byte[4096];
                var rnd = new Random(5);
                // A MB holds 256 blocks of 4 KB.
                long blocks = mb * 256L;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 4096, NoBuffering))
                {
                    sw.Restart();
                    int count = 0;
                    // Three seconds of single outstanding random 4 KB reads, so IOPS = reads /
                    // elapsed seconds.
                    while (sw.ElapsedMilliseconds < 3000)
                    {
                        // Offsets are whole multiples of 4096 inside the file: with mb = 100 there
                        // are 25,600 blocks, at offsets 0 to 25,599 × 4096.
                        fs.Position = (long)(rnd.NextDouble() * blocks) * 4096;
                        fs.Read(blk, 0, 4096);
                        count++;
                    }
                    iops = count / sw.Elapsed.TotalSeconds;
                }
            }
            catch { }
            // The order is write MB/s, read MB/s, IOPS, checksum; IOPS stays 0 if the random pass
            // throws.
            return new double[] { write, read, iops, sum };
        }
        finally { File.Delete(path); } // a fajl hiba eseten sem marad a lemezen
    }

    public static readonly string[] PatNames = { "0x00", "0xFF", "0xAA", "0x55", "cim-fuggo", "veletlen", "vandorlo 1-es" };
}

/// <summary>GPU kitoltesi teszt OpenGL-lel: atlatszo, teljes ablakos negyszog-retegek, a retegszam az fps-hez igazodik.
/// Win32 user32 + gdi32 + opengl32 PInvoke.</summary>
public static class GL
{
    static WndProc keep;

    /// <summary>
    /// Filled by Run. When a step fails, error is set and the remaining fields keep whatever the
    /// run reached.
    /// </summary>
    public class Result { public string vendor, renderer, version, error; public double mpix, fps; public int layers, w, h; public double sec; }

    /// <summary>
    /// Mirrors PIXELFORMATDESCRIPTOR field by field; sequential layout keeps that order for
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PFD
    {
        public ushort nSize, nVersion; public uint dwFlags; public byte iPixelType, cColorBits,
            cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift,
            cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits,
            cAccumBlueBits, cAccumAlphaBits, cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
        public uint dwLayerMask, dwVisibleMask, dwDamageMask;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int l, t, r, b; }

    delegate IntPtr WndProc(IntPtr h, uint m, IntPtr w, IntPtr l);
    /// <summary>
    /// The Unicode charset matches the wide RegisterClassEx entry point, so the strings marshal as
    /// UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEX { public uint cbSize, style; [MarshalAs(UnmanagedType.FunctionPtr)] public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra; public IntPtr hInstance, hIcon, hCursor, hbrBackground; public string lpszMenuName, lpszClassName; public IntPtr hIconSm; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]   static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]   static extern IntPtr CreateWindowEx(uint ex, string cls, string title,
        uint style, int x, int y, int w, int h, IntPtr p, IntPtr m, IntPtr i, IntPtr lp);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]   static extern IntPtr DefWindowProc(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")]   static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")]   static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("user32.dll")]   static extern bool DestroyWindow(IntPtr h);
    [DllImport("user32.dll")]   static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")]   static extern bool PeekMessage(out MSG m, IntPtr h, uint a, uint b, uint rem);
    [DllImport("user32.dll")]   static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")]   static extern IntPtr DispatchMessage(ref MSG m);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(IntPtr n);
    [DllImport("gdi32.dll")]    static extern int ChoosePixelFormat(IntPtr dc, ref PFD p);
    [DllImport("gdi32.dll")]    static extern bool SetPixelFormat(IntPtr dc, int f, ref PFD p);
    [DllImport("gdi32.dll")]    static extern bool SwapBuffers(IntPtr dc);
    [DllImport("opengl32.dll")] static extern IntPtr wglCreateContext(IntPtr dc);
    [DllImport("opengl32.dll")] static extern bool wglMakeCurrent(IntPtr dc, IntPtr rc);
    [DllImport("opengl32.dll")] static extern bool wglDeleteContext(IntPtr rc);
    [DllImport("opengl32.dll")] static extern IntPtr glGetString(uint n);
    [DllImport("opengl32.dll")] static extern void glViewport(int x, int y, int w, int h);
    [DllImport("opengl32.dll")] static extern void glClearColor(float r, float g, float b, float a);
    [DllImport("opengl32.dll")] static extern void glClear(uint m);
    [DllImport("opengl32.dll")] static extern void glEnable(uint c);
    [DllImport("opengl32.dll")] static extern void glBlendFunc(uint s, uint d);
    [DllImport("opengl32.dll")] static extern void glColor4f(float r, float g, float b, float a);
    [DllImport("opengl32.dll")] static extern void glBegin(uint m);
    [DllImport("opengl32.dll")] static extern void glEnd();
    [DllImport("opengl32.dll")] static extern void glVertex2f(float x, float y);
    [DllImport("opengl32.dll")] static extern void glFinish();

    /// <summary>
    /// Returns null when glGetString gives no string, for example without a current context.
    /// </summary>
    static string Str(uint n) { IntPtr p = glGetString(n); return p == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(p); }

    /// <summary>Kitoltesi sebesseg (Mpixel/mp) es fps merese seconds mp-ig.</summary>
    public static Result Run(int seconds, Action<string> log)
    {
        var r = new Result();
        IntPtr hwnd = IntPtr.Zero, dc = IntPtr.Zero, rc = IntPtr.Zero;
        try
        {
            // Made once and kept in a static field: the class is registered on the first call only,
            // so later calls must hand on the same delegate, which then stays reachable for good.
            if (keep == null) keep = DefWindowProc; // a delegate-es valtozo nem lehet szemetteleve, amig kell
            var wc = new WNDCLASSEX { cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)), style = 0x3 | 0x20 /* CS_HREDRAW|VREDRAW|OWNDC */,
                lpfnWndProc = keep, hInstance = GetModuleHandle(IntPtr.Zero), lpszClassName = "TornelixGlBench" };
            // The return value is ignored; on later calls registration of the existing class fails
            // and CreateWindowEx uses the class registered first.
            RegisterClassEx(ref wc);
            hwnd = CreateWindowEx(0, "TornelixGlBench", "Tornelix Tech - GPU teszt (OpenGL) - ne zard be, magatol bezarul",
                0x10CF0000 /* WS_VISIBLE|WS_OVERLAPPEDWINDOW */, 60, 60, 1296, 759, IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
            // Early returns still pass through finally, which releases whatever was created.
            if (hwnd == IntPtr.Zero) { r.error = "nem nyilt ablak"; return r; }
            dc = GetDC(hwnd);
            var pfd = new PFD { nSize = (ushort)Marshal.SizeOf(typeof(PFD)), nVersion = 1,
                dwFlags = 0x4 | 0x1 | 0x20 /* DRAW_TO_WINDOW|SUPPORT_OPENGL|DOUBLEBUFFER */, iPixelType = 0, cColorBits = 32, cDepthBits = 24 };
            int fmt = ChoosePixelFormat(dc, ref pfd);
            if (fmt == 0 || !SetPixelFormat(dc, fmt, ref pfd)) { r.error = "pixel format hiba"; return r; }
            rc = wglCreateContext(dc);
            if (rc == IntPtr.Zero || !wglMakeCurrent(dc, rc)) { r.error = "OpenGL context hiba"; return r; }
            // GL_VENDOR, GL_RENDERER and GL_VERSION; these need a current context, so they are
            // read only after wglMakeCurrent.
            r.vendor = Str(0x1F00); r.renderer = Str(0x1F01); r.version = Str(0x1F02);
            log("  GPU: " + r.renderer + " (" + r.vendor + "), OpenGL " + r.version);
            // The viewport follows the client size measured after creation; w and h also drive the
            // pixel count.
            RECT cr; GetClientRect(hwnd, out cr); r.w = cr.r - cr.l; r.h = cr.b - cr.t;
            glViewport(0, 0, r.w, r.h);
            // GL_BLEND with SRC_ALPHA and ONE_MINUS_SRC_ALPHA.
            glEnable(0x0BE2); glBlendFunc(0x0302, 0x0303); // atlatszo keveres

            // layers starts at 16 and stays a power of two between 4 and 4096.
            int layers = 16; long pixels = 0; long frames = 0;
            var sw = Stopwatch.StartNew(); var frameT = Stopwatch.StartNew(); long frameW = 0;
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                MSG msg;
                // PM_REMOVE drains every pending message each frame, so the window keeps
                // responding during the run.
                while (PeekMessage(out msg, IntPtr.Zero, 0, 0, 1)) { TranslateMessage(ref msg); DispatchMessage(ref msg); }
                glClearColor(0.05f, 0.05f, 0.08f, 1);
                // Clears the color and depth buffers.
                glClear(0x4100);
                float tt = (float)sw.Elapsed.TotalSeconds;
                // GL_QUADS: each layer is one quad covering the whole viewport at alpha 0.06, with
                // colors cycling over time.
                glBegin(0x0007);
                for (int i = 0; i < layers; i++)
                {
                    float fi = (float)i / layers;
                    glColor4f(0.5f + 0.5f * (float)Math.Sin(tt + fi * 6f), 0.5f + 0.5f * (float)Math.Sin(tt * 1.3 + fi * 4f),
                              0.5f + 0.5f * (float)Math.Sin(tt * 0.7 + fi * 9f), 0.06f);
                    glVertex2f(-1, -1); glVertex2f(1, -1); glVertex2f(1, 1); glVertex2f(-1, 1);
                }
                glEnd();
                glFinish(); // megvarja, amig a GPU mindent kirajzol
                // Each frame adds layers × w × h pixels: 64 layers at 1000x500 add 32,000,000.
                frames++; frameW++; pixels += (long)layers * r.w * r.h;
                // The buffers are shown only on every eighth frame; glFinish above still makes
                // each frame's drawing count in the timing.
                if (frames % 8 == 0) SwapBuffers(dc);
                if (frameT.ElapsedMilliseconds > 500)
                { // a retegszam igazitasa: 60 fps folott duplazas, 15 fps alatt felezes
                    double fps = frameW / frameT.Elapsed.TotalSeconds;
                    // 90 fps at 16 layers gives 32 for the next window, 10 fps at 8 gives 4; the
                    // bounds 4096 and 4 stop further changes.
                    if (fps > 60 && layers < 4096) layers *= 2; else if (fps < 15 && layers > 4) layers /= 2;
                    frameT.Restart(); frameW = 0;
                }
            }
            // Averages over the whole run: 6e10 pixels in 20 s gives 3,000 Mpixel/s; layers
            // reports the final count.
            r.sec = sw.Elapsed.TotalSeconds; r.mpix = pixels / r.sec / 1e6; r.fps = frames / r.sec; r.layers = layers;
        }
        catch (Exception e) { r.error = e.Message; }
        finally
        {
            try
            {
                // The context is unbound before deletion, then the DC is released and the window
                // destroyed; this runs on success, early return and exception, and cleanup errors
                // are ignored.
                if (rc != IntPtr.Zero) { wglMakeCurrent(IntPtr.Zero, IntPtr.Zero); wglDeleteContext(rc); }
                if (dc != IntPtr.Zero) ReleaseDC(hwnd, dc);
                if (hwnd != IntPtr.Zero) DestroyWindow(hwnd);
            }
            catch { }
        }
        return r;
    }
}
