/*
 * Runs a fixed sequence of benchmarks once. Each result is logged to the console and added to a
 * hand-built JSON object, which is written to eredmeny.json at the end. Each step logs a heading,
 * calls a measurement, prints the formatted value and adds its keys to the shared report builder.
 * The builder gets its closing '}' only after the last step. Cinebench and FurMark add keys only
 * when their executables are found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>Inditas: minden meres sorban, naplo a konzolra, a vegen egy JSON-jelentes (eredmeny.json).</summary>
public static class Program
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Uses two decimals in the invariant culture, so the console always shows a dot: 1234.567
    /// becomes "1234.57".
    /// </summary>
    static string F(double d) { return d.ToString("0.00", IC); }

    // Appends "key":value to the report object; the first pair gets no comma.
    static void Put(StringBuilder js, string key, string value)
    {
        // Length 1 means only the opening brace is present. The key goes in unescaped and the
        // value is inserted as it is, so callers must pass text that is already valid JSON.
        js.Append(js.Length > 1 ? "," : "").Append('"').Append(key).Append("\":").Append(value);
    }

    public static void Main()
    {
        Action<string> log = Console.WriteLine;
        var js = new StringBuilder("{");

        log("CPU, 1 szal (3 mp)...");
        double v = MB.CpuOne(3000);
        log("  " + F(v) + " millio lepes/mp"); Put(js, "cpuOne", Ext.Nn(v));

        log("CPU, minden szal (" + Environment.ProcessorCount + " szal, 3 mp)...");
        v = MB.CpuAll(3000);
        log("  " + F(v) + " millio lepes/mp"); Put(js, "cpuAll", Ext.Nn(v));

        log("Stressz teszt (10 mp)...");
        // The callback logs each interim value as it arrives, and the returned values become the
        // stress array.
        var stress = MB.Stress(10, (s, x) => log("  " + s + " mp: " + F(x) + " millio lepes/mp"));
        var sj = new List<string>();
        foreach (double x in stress) sj.Add(Ext.Nn(x));
        Put(js, "stress", "[" + string.Join(",", sj) + "]");

        log("SHA-256 (2 mp)...");
        v = MB.Sha(2000);
        log("  " + F(v) + " MB/mp"); Put(js, "sha", Ext.Nn(v));

        log("GFlops, matrixszorzas (3 mp)...");
        v = MB.Gflops(3000);
        log("  " + F(v) + " GFlops"); Put(js, "gflops", Ext.Nn(v));

        log("Memoria-sebesseg...");
        v = MB.MemBw(128);
        log("  1 szal: " + F(v) + " GB/mp"); Put(js, "memBw", Ext.Nn(v));
        v = MB.MemBwMT(64);
        log("  minden szal: " + F(v) + " GB/mp"); Put(js, "memBwMT", Ext.Nn(v));

        log("Memoria-keses...");
        v = MB.LatencyNs();
        log("  " + F(v) + " ns"); Put(js, "latencyNs", Ext.Nn(v));

        log("Memoriateszt (4 x 32 MB)...");
        var chunks = new List<ulong[]>();
        // 32 * 1024 * 1024 / 8 = 4,194,304 ulongs of 8 bytes each, which is 32 MB per chunk and
        // 128 MB for all four.
        for (int i = 0; i < 4; i++) chunks.Add(new ulong[32 * 1024 * 1024 / 8]);
        long bad = MB.MemTest(chunks, log);
        log("  hibak: " + bad); Put(js, "memErrors", bad.ToString(IC));

        log("Lemezteszt (256 MB)...");
        var d = MB.Disk(Path.Combine(Path.GetTempPath(), "tornelix-disk.tmp"), 256);
        log("  iras: " + F(d[0]) + " MB/mp, olvasas: " + F(d[1]) + " MB/mp, veletlen 4 KB: " + F(d[2]) + " IOPS");
        Put(js, "diskWrite", Ext.Nn(d[0])); Put(js, "diskRead", Ext.Nn(d[1])); Put(js, "diskIops", Ext.Nn(d[2]));

        log("GPU teszt (OpenGL, 10 mp)...");
        var g = GL.Run(10, log);
        if (g.error != null) log("  hiba: " + g.error);
        else log("  " + F(g.mpix) + " Mpixel/mp, " + F(g.fps) + " fps, " + g.layers + " reteg, " + g.w + "x" + g.h);
        // These keys are written even when the GPU test reported an error, so the report always
        // carries them.
        Put(js, "glRenderer", Ext.J(g.renderer)); Put(js, "glVendor", Ext.J(g.vendor)); Put(js, "glVersion", Ext.J(g.version));
        Put(js, "glMpix", Ext.Nn(g.mpix)); Put(js, "glFps", Ext.Nn(g.fps)); Put(js, "glLayers", g.layers.ToString(IC));
        Put(js, "glError", Ext.J(g.error));

        log("Cinebench...");
        string exe = Ext.FindCinebench();
        if (exe == null) log("  nem talalhato - kihagyom");
        else
        {
            log("  " + exe);
            var cb = Ext.RunCinebench(exe, true, log);
            if (cb.Error != null) log("  hiba: " + cb.Error);
            // This is appended directly, not through Put, so any separating comma must come from
            // the CbJson text itself.
            js.Append(Ext.CbJson(cb));
        }

        log("FurMark...");
        exe = Ext.FindFurMark();
        if (exe == null) log("  nem talalhato - kihagyom");
        else
        {
            log("  " + exe);
            var fm = Ext.RunFurMark(exe, 15, log);
            if (fm.Error != null) log("  hiba: " + fm.Error);
            else log("  -> pontszam: " + F(fm.Score) + ", atlag: " + F(fm.Fps) + " fps");
            js.Append(Ext.FmJson(fm));
        }

        // The path is relative to the current working directory, not the executable's folder, and
        // WriteAllText replaces any earlier report.
        string path = Path.GetFullPath("eredmeny.json");
        File.WriteAllText(path, js.Append('}').ToString());
        log("Eredmeny elmentve: " + path);
    }
}
