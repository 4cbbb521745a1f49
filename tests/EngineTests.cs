/*
 * Tests FastDownload against a LoopbackServer serving 80000 seeded random bytes, each test in its
 * own temporary folder. A run is expected to probe with "bytes=0-0" and then fetch the body in
 * lanes. Take drains the ranges the server recorded, and Lanes builds the expected list. Both are
 * sorted ordinally, so the order in which lanes arrive does not matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

public sealed class EngineTests : IDisposable {
    private readonly string directory = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
    private readonly LoopbackServer server = new LoopbackServer(Bytes(80000, 1));

    /// <summary>
    /// A fixed seed repeats the same bytes on every call; seed 2 gives a body of equal length but a
    /// different hash.
    /// </summary>
    private static byte[] Bytes(int length, int seed) {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>Runs a download with a wait that does not sleep.</summary>
    private string Download(DownloadTarget target = null) {
        // The wait delegate ignores its delay, so retries come at once.
        return new FastDownload(target ?? server.Target(), directory, null, delay => { }).Run();
    }

    private string[] Take() {
        string range; var taken = new List<string>();
        while (server.Ranges.TryDequeue(out range)) taken.Add(range);
        return taken.OrderBy(r => r, StringComparer.Ordinal).ToArray();
    }

    private string[] Lanes(int lanes, int skip) {
        // Lane i starts at 80000*i/lanes plus skip and ends just before the next lane's start. For
        // 8 lanes and skip 1000, lane 1 is "bytes=11000-19999".
        return Enumerable.Range(0, lanes).Select(i => "bytes=" + (80000 * i / lanes + skip) + "-" + (80000 * (i + 1) / lanes - 1))
            .Concat(new[] { "bytes=0-0" }).OrderBy(r => r, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Each lane fails once after Cut bytes; the run is cancelled once all eight wait to retry.</summary>
    private void RunCancelled() {
        server.Cut = 1000;
        var failed = new CountdownEvent(8);
        FastDownload download = null;
        // Each lane signals at its first retry wait and blocks until all eight have signalled, for
        // up to 10 seconds. So every lane holds its first 1000 bytes when the run is cancelled.
        download = new FastDownload(server.Target(), directory, null, delay => { failed.Signal(); failed.Wait(10000); download.Cancel(); });
        Assert.Throws<OperationCanceledException>(() => download.Run());
        server.Cut = int.MaxValue;
    }

    [Fact]
    public void DownloadsEightRangesAndKeepsWhatIsVerified() {
        string file = Download();
        Assert.Equal(Path.Combine(directory, "setup.exe"), file);
        Assert.Equal(server.Body, File.ReadAllBytes(file));
        Assert.Equal(Lanes(8, 0), Take());
        // A verified file is returned without any request; another file of that name is left alone.
        Assert.Equal(file, Download());
        Assert.Empty(Take());
        File.WriteAllBytes(file, new byte[] { 1 });
        string beside = Download();
        Assert.Equal(Path.Combine(directory, "setup (" + server.Target().Sha256.Substring(0, 8) + ").exe"), beside);
        Assert.Equal(server.Body, File.ReadAllBytes(beside));
    }

    [Fact]
    public void PartsAreReusedOnlyUnderTheSameETag() {
        RunCancelled();
        Take();
        // Under a new ETag the first run's parts are dropped, so the second cancelled run asks
        // every lane from its start. The next full run then resumes each lane after its 1000 kept
        // bytes.
        server.ETag = "\"v2\"";
        RunCancelled();
        Assert.Equal(Lanes(8, 0), Take());
        string file = Download();
        Assert.Equal(Lanes(8, 1000), Take());
        Assert.Equal(server.Body, File.ReadAllBytes(file));
    }

    [Fact]
    public void TheStagingFolderIsLockedAndAnOlderFourLaneOneIsFinishedWithFourLanes() {
        string legacy = Path.Combine(directory, ".taldaria-download-" + server.Target().Sha256.Substring(0, 20));
        Directory.CreateDirectory(legacy);
        // While another handle holds download.lock open, the run must fail with IOException before
        // any request is made.
        using (new FileStream(Path.Combine(legacy, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            Assert.Throws<IOException>(() => Download());
        Assert.Empty(Take());
        File.WriteAllBytes(Path.Combine(legacy, "segment-0.part"), new byte[] { 1 });
        string file = Download();
        Assert.Equal(Lanes(4, 0), Take());
        Assert.Equal(server.Body, File.ReadAllBytes(file));
    }

    [Fact]
    public void RefusedAnswersAreNotRetriedAndOthersFiveTimes() {
        var waits = new List<int>();
        server.Status = range => 404;
        // A 404 ends the run after the probe alone. A 503 is tried five times, with each wait 700
        // longer than the one before.
        Assert.Throws<DownloadChangedException>(() => new FastDownload(server.Target(), directory, null, waits.Add).Run());
        Assert.Single(Take());
        server.Status = range => 503;
        Assert.Throws<WebException>(() => new FastDownload(server.Target(), directory, null, waits.Add).Run());
        Assert.Equal(5, Take().Length);
        Assert.Equal(new[] { 700, 1400, 2100, 2800 }, waits);
    }

    [Fact]
    public void EveryAnswerMustFitTheRangeAsked() {
        // Each rewrite breaks one rule: a 200 status, a wider Content-Range, a longer
        // Content-Length, an added encoding, or lanes carrying a different ETag than the probe.
        // The first three replacements only match the probe's head, whose range is 0-0.
        foreach (var rewrite in new Func<string, string, string>[] {
            (range, head) => head.Replace("206 Partial Content", "200 OK"),
            (range, head) => head.Replace("bytes 0-0/", "bytes 0-1/"),
            (range, head) => head.Replace("Content-Length: 1\r\n", "Content-Length: 2\r\n"),
            (range, head) => head + "Content-Encoding: gzip\r\n",
            (range, head) => range == "bytes=0-0" ? head : head.Replace("ETag: \"v1\"", "ETag: \"v2\"") }) {
            server.Rewrite = rewrite;
            Assert.Throws<DownloadChangedException>(() => Download());
            Assert.False(File.Exists(Path.Combine(directory, "setup.exe")));
        }
    }

    [Fact]
    public void AFailingLaneStopsTheOthers() {
        // The lane from 70000 gets a 404, and the other seven get no answer until Dispose. Ending
        // within 10 seconds shows that one failing lane stops the rest.
        server.Status = range => range == "bytes=0-0" ? 0 : range.StartsWith("bytes=70000-") ? 404 : -1;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Assert.Throws<DownloadChangedException>(() => Download());
        Assert.True(clock.Elapsed.TotalSeconds < 10);
    }

    [Fact]
    public void BytesOfAnotherHashAreRefusedAndAllPartsDiscarded() {
        var target = server.Target("setup.exe", Bytes(80000, 2));
        Assert.Throws<DownloadChangedException>(() => Download(target));
        Assert.Empty(Directory.GetFiles(directory, "*.part", SearchOption.AllDirectories));
        Assert.False(File.Exists(Path.Combine(directory, "setup.exe")));
    }

    public void Dispose() {
        server.Dispose();
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }
}
