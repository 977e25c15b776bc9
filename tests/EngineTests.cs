/*
 * These xUnit checks call each measurement with short durations or small sizes and assert positive
 * results. They also check stress reporting, the memory test, disk cleanup and the OpenGL window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class EngineTests
{
    [Fact]
    public void CpuOne() { Assert.True(MB.CpuOne(200) > 0); }

    [Fact]
    public void CpuAll() { Assert.True(MB.CpuAll(200) > 0); }

    [Fact]
    public void StressReportsEveryFiveSeconds()
    {
        var seen = new List<int>();
        // Five seconds must give exactly one callback, at second 5. Three seconds has no full
        // interval, so nothing is reported.
        var vals = MB.Stress(5, (s, v) => seen.Add(s));
        Assert.Equal(new[] { 5 }, seen);
        Assert.True(vals[0] > 0);
        Assert.Empty(MB.Stress(3, (s, v) => seen.Add(s)));
    }

    [Fact]
    public void Sha() { Assert.True(MB.Sha(300) > 0); }

    [Fact]
    public void Gflops() { Assert.True(MB.Gflops(300) > 0); }

    [Fact]
    public void MemorySpeedOneAndAllThreads()
    {
        Assert.True(MB.MemBw(16) > 0);
        Assert.True(MB.MemBwMT(8) > 0);
    }

    [Fact]
    public void Latency() { Assert.True(MB.LatencyNs() > 0); }

    [Fact]
    public void MemTestRunsSevenPatternsWithoutErrors()
    {
        var lines = new List<string>();
        // Three chunks of 65,536 ulongs, 512 KB each, keep the test quick.
        var chunks = new List<ulong[]> { new ulong[1 << 16], new ulong[1 << 16], new ulong[1 << 16] };
        Assert.Equal(0, MB.MemTest(chunks, lines.Add));
        // One log line is expected per pattern.
        Assert.Equal(7, lines.Count);
        Assert.All(lines, l => Assert.Contains(": OK", l));
    }

    [Fact]
    public void DiskMeasuresAndDeletesItsFile()
    {
        string path = Path.Combine(Path.GetTempPath(), "bench-test-disk.tmp");
        var d = MB.Disk(path, 16);
        Assert.True(d[0] > 0 && d[1] > 0 && d[2] > 0);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void GlFillTestDrawsInItsWindow()
    {
        // This needs a machine where an OpenGL window can be opened, and log messages are
        // discarded.
        var r = GL.Run(2, s => { });
        Assert.Null(r.error);
        Assert.False(string.IsNullOrEmpty(r.renderer));
        Assert.True(r.w > 0 && r.h > 0);
        Assert.True(r.mpix > 0 && r.fps > 0);
    }
}
