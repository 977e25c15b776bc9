/*
 * Tests detection, running, parsing and JSON output for Cinebench and FurMark against stub
 * programs in a stubs folder instead of the real tools. Before each test, the constructor points
 * ComSpec, ProgramW6432 and ProgramFiles at that folder, and tests set USERPROFILE themselves, so
 * lookups resolve inside it. Some tests build throwaway executables as shell scripts in unique
 * temp folders.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Xunit;

// One class, so the runs that share environment variables and FurMark's work folder go in turn.
public class ExtTests
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly string Stubs = FindStubs();

    static string FindStubs()
    {
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
        return Path.Combine(d, "stubs");
    }

    static string TempDir()
    {
        // Format "N" gives 32 hex digits, so each call gets a fresh folder.
        var d = Path.Combine(Path.GetTempPath(), "bench-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    static string Script(string path, string text)
    {
        File.WriteAllText(path, text);
        // Waiting for chmod makes the script executable before it is run, which needs a chmod
        // command on the path.
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        return path;
    }

    public ExtTests()
    {
        // xUnit builds a new instance per test, so these values are reset before every test.
        Environment.SetEnvironmentVariable("ComSpec", Path.Combine(Stubs, "cmd.exe"));
        Environment.SetEnvironmentVariable("ProgramW6432", Stubs);
        Environment.SetEnvironmentVariable("ProgramFiles", Stubs);
    }

    [Fact]
    public void CinebenchFoundRunAndReported()
    {
        Environment.SetEnvironmentVariable("USERPROFILE", Stubs);
        string exe = Ext.FindCinebench();
        Assert.StartsWith(Path.Combine(Stubs, "Downloads"), exe);
        var r = Ext.RunCinebench(exe, true, s => { });
        Assert.Null(r.Error);
        Assert.True(r.Multi > 0 && r.Single > 0);
        string js = Ext.CbJson(r);
        // "0.##" drops trailing zeros, so 512.50 is expected as 512.5.
        Assert.Contains("\"cbMulti\":" + r.Multi.ToString("0.##", IC), js);
        Assert.Contains("\"cbSingle\":" + r.Single.ToString("0.##", IC), js);
    }

    [Fact]
    public void FindCinebenchPrefersThe64BitTwin()
    {
        string home = TempDir();
        string dl = Path.Combine(home, "Downloads");
        Directory.CreateDirectory(dl);
        File.WriteAllText(Path.Combine(dl, "CinebenchR15_windows32.exe"), "");
        File.WriteAllText(Path.Combine(dl, "CinebenchR15_windows64.exe"), "");
        Environment.SetEnvironmentVariable("USERPROFILE", home);
        Assert.Equal(Path.Combine(dl, "CinebenchR15_windows64.exe"), Ext.FindCinebench());
        Directory.Delete(home, true);
    }

    [Fact]
    public void CinebenchThatExitsAtOnceIsAnError()
    {
        string dir = TempDir();
        // A script that exits at once with code 0 must still count as a failure, with a negative
        // Multi and an error text.
        var r = Ext.RunCinebench(Script(Path.Combine(dir, "Cinebench_windows.exe"), "#!/bin/sh\nexit 0\n"), false, s => { });
        Assert.True(r.Multi < 0);
        Assert.Contains("azonnal kilepett", r.Error);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CbScoresReadsItsForms()
    {
        Assert.Equal(new[] { 512.5 }, Ext.CbScores("CB 512.5"));
        Assert.Equal(new[] { 98.0 }, Ext.CbScores("Rendering (Single CPU): 98 pts"));
        // A comma decimal is accepted, so 1234,56 is read as 1234.56.
        Assert.Equal(new[] { 1234.56 }, Ext.CbScores("eredmeny 1234,56 cb"));
        Assert.Empty(Ext.CbScores("nincs pontszam 42"));
        Assert.Empty(Ext.CbScores(null));
    }

    [Fact]
    public void ClockJsonEndsOpenPhasesAndZeroesBadSamples()
    {
        var c = new Ext.Clock { Threads = 2 };
        c.Phase("cbMulti");
        c.Samples.Add(new float[] { 3000.4f, float.NaN });
        c.EndPhase();
        c.Phase("cbSingle");
        c.Samples.Add(new float[] { -5, 200000 });
        c.Samples.Add(new float[] { 2500, 100000 });
        // EndPhase is never called for cbSingle, so Json closes it at sample 3. 3000.4 is written
        // as 3000, while NaN, -5 and 200000 become 0 and 100000 is kept. cores lists each thread's
        // samples in order.
        Assert.Equal("{\"stepMs\":500,\"threads\":2,\"eff\":[0,0],\"phases\":[{\"name\":\"cbMulti\",\"from\":0,\"to\":1},"
            + "{\"name\":\"cbSingle\",\"from\":1,\"to\":3}],\"cores\":[[3000,0,2500],[0,0,100000]]}", c.Json());
    }

    [Fact]
    public void FurMark2FoundRunAndPreferenceRestored()
    {
        string exe = Ext.FindFurMark();
        Assert.Equal(Path.Combine(Stubs, "Geeks3D", "FurMark2", "FurMark.exe"), exe);
        var r = Ext.RunFurMark(exe, 2, s => { });
        Assert.Null(r.Error);
        Assert.Equal("2", r.Version);
        Assert.True(r.Score > 0 && r.Fps > 0);
        Assert.False(string.IsNullOrEmpty(r.GpuCsv));
        Assert.StartsWith("[[0,", r.GpuLogJson);
        string js = Ext.FmJson(r);
        Assert.Contains("\"fmScore\":" + r.Score.ToString("0.##", IC), js);
        Assert.Contains("\"fmGpu\":" + r.GpuLogJson, js);
        // After the run, no UserGpuPreferences value may remain for the executable's path.
        using (var k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\DirectX\\UserGpuPreferences"))
            Assert.True(k == null || k.GetValue(exe) == null);
    }

    [Fact]
    public void FurMark1ReadsItsResultFile()
    {
        string dir = TempDir();
        string exe = Path.Combine(dir, "FurMark.exe");
        // The FurMark2 stub's script is copied to a folder outside the FurMark2 tree, and the run
        // must then report version 1 and a result.txt section.
        Script(exe, File.ReadAllText(Path.Combine(Stubs, "Geeks3D", "FurMark2", "FurMark.exe")));
        var r = Ext.RunFurMark(exe, 1, s => { });
        Assert.Equal("1", r.Version);
        Assert.True(r.Score > 0);
        Assert.Contains("--- result.txt ---", r.Raw);
        Directory.Delete(dir, true);
    }
}
