/*
 * Downloads a file whose size and SHA-256 are known in advance by splitting it into contiguous
 * byte ranges fetched in parallel. Each range is appended to its own part file, so an interrupted
 * run resumes from the bytes already on disk. Run holds an exclusive lock file in a staging folder
 * while RunLocked does the work. RunLocked first probes the server for a quoted ETag, and a marker
 * file recording URL, hash, length and ETag decides whether existing parts may be reused. Every
 * ranged response is checked against the expected Content-Range and ETag, any worker failure stops
 * the others through Cancel, and the assembled file replaces the target only after its length and
 * hash match.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Validation happens once, in the constructor, so every instance holds an HTTPS URL on the fixed
/// host (or a loopback URL when tests allow it), a bare file name, a positive length and a
/// lowercase 64-digit hex hash, the same form FileHash produces.
/// </summary>
internal sealed class DownloadTarget {
    internal readonly Uri Url;
    internal readonly string Name;
    internal readonly long Length;
    internal readonly string Sha256;

    internal DownloadTarget(string url, string name, long length, string sha256, bool allowTestLoopback = false) {
        Url = new Uri(url);
        if (!(allowTestLoopback && Url.IsLoopback) && (Url.Scheme != Uri.UriSchemeHttps || Url.Host != "downloads.example")) throw new ArgumentException("下载地址必须使用示例官网 HTTPS。");
        // Path.GetFileName(name) != name rejects any name containing a directory part, which keeps
        // the saved file inside the chosen directory.
        if (Url.UserInfo.Length != 0 || Path.GetFileName(name) != name || length <= 0 || sha256.Length != 64 || sha256.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("安装包信息无效。");
        Name = name;
        Length = length;
        Sha256 = sha256.ToLowerInvariant();
    }
}

/// <summary>
/// Marks failures that retrying cannot cure; both retry loops rethrow it at once instead of
/// counting it as an attempt.
/// </summary>
internal sealed class DownloadChangedException : IOException {
    internal DownloadChangedException(string message) : base(message) {}
}

internal sealed class FastDownload {
    /// <summary>
    /// LegacyConnections is used only when a four-lane staging folder already holds data; received
    /// is sized by Connections, so Connections must stay at least LegacyConnections.
    /// </summary>
    internal const int LegacyConnections = 4;
    internal const int Connections = 8;
    private const int BufferSize = 64 * 1024;
    private const int MaximumAttempts = 5;

    private readonly DownloadTarget target;
    private readonly string directory;
    private readonly Action<long, long> onProgress;
    private readonly Action<int> wait;
    /// <summary>
    /// Makes connection group names unique per instance, so the lanes and other runs never share
    /// pooled connections.
    /// </summary>
    private readonly string runId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Maps a worker index to its in-flight request (-1 is the ETag probe) so Cancel can abort
    /// blocked reads.
    /// </summary>
    private readonly ConcurrentDictionary<int, HttpWebRequest> requests = new ConcurrentDictionary<int, HttpWebRequest>();
    /// <summary>
    /// Per-lane byte counts that include bytes already on disk, written with Interlocked and summed
    /// by GetReceived for progress.
    /// </summary>
    private readonly long[] received = new long[Connections];
    /// <summary>
    /// 0 while running, 1 after Cancel; it is never reset, so a cancelled instance cannot be run
    /// again.
    /// </summary>
    private int stopped;

    internal FastDownload(DownloadTarget target, string directory, Action<long, long> onProgress, Action<int> wait = null) {
        this.target = target;
        this.directory = Path.GetFullPath(directory);
        this.onProgress = onProgress;
        this.wait = wait ?? Thread.Sleep;
    }

    /// <summary>
    /// The flag is set before aborting, and a request registered after this loop is caught by the
    /// recheck in Request.
    /// </summary>
    internal void Cancel() {
        Interlocked.Exchange(ref stopped, 1);
        foreach (HttpWebRequest request in requests.Values) request.Abort();
    }

    private void CheckCancellation() {
        if (Volatile.Read(ref stopped) != 0) throw new OperationCanceledException();
    }

    private static string Number(long n) { return n.ToString(CultureInfo.InvariantCulture); }

    /// <summary>
    /// Identity encoding, no decompression and no redirects make body bytes map one-to-one to file
    /// offsets; If-Range makes a server whose ETag changed send a full 200 response, which Validate
    /// rejects.
    /// </summary>
    private HttpWebRequest Request(int worker, long start, long end, string etag) {
        CheckCancellation();
        var request = (HttpWebRequest)WebRequest.Create(target.Url);
        request.ProtocolVersion = HttpVersion.Version11;
        request.ConnectionGroupName = "TaldariaFastDownload-" + runId + "-" + worker;
        request.KeepAlive = false;
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.None;
        request.Timeout = 16000;
        request.ReadWriteTimeout = 22000;
        request.UserAgent = "TaldariaBrowser-FastDownload/1";
        request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
        if (etag != null) request.Headers["If-Range"] = etag;
        request.AddRange(start, end);
        requests[worker] = request;
        // Closes the gap where Cancel walked the dictionary just before this request was added.
        if (Volatile.Read(ref stopped) != 0) request.Abort();
        return request;
    }

    /// <summary>
    /// HTTP 4xx answers other than 408 and 429 become DownloadChangedException and are not retried;
    /// everything else, including failures with no response, is rethrown as WebException and
    /// retried by the caller.
    /// </summary>
    private HttpWebResponse Response(HttpWebRequest request) {
        try { return (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) {
            using (var response = ex.Response as HttpWebResponse) {
                int status = response == null ? -1 : (int)response.StatusCode;
                if (status >= 400 && status < 500 && status != 408 && status != 429)
                    throw new DownloadChangedException("官网未能提供所需的安装包范围（HTTP " + status + "）。");
                throw;
            }
        }
    }

    /// <summary>
    /// For start 100, end 199 and Length 1000 the required header is "bytes 100-199/1000", the
    /// status must be exactly 206, and a stated Content-Length must be 100.
    /// </summary>
    private void Validate(HttpWebResponse response, long start, long end, string etag) {
        string expected = "bytes " + Number(start) + "-" + Number(end) + "/" + Number(target.Length);
        string encoding = response.Headers[HttpResponseHeader.ContentEncoding];
        if (response.StatusCode != HttpStatusCode.PartialContent
            || response.Headers["Content-Range"] != expected
            || (response.ContentLength >= 0 && response.ContentLength != end - start + 1)
            || (!string.IsNullOrEmpty(encoding) && !string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase))
            || (etag != null && response.Headers[HttpResponseHeader.ETag] != etag))
            throw new DownloadChangedException("官网文件或续传范围已变化，已停止下载。请重新运行以核对新版文件。");
    }

    /// <summary>
    /// Requests byte 0 alone without If-Range; the ETag must begin and end with a quote, which also
    /// excludes weak W/ tags, be at most 256 characters with no control characters, and the body
    /// must be exactly one byte.
    /// </summary>
    private string GetValidator() {
        for (int attempt = 0; ; ++attempt) {
            try {
                HttpWebRequest request = Request(-1, 0, 0, null);
                using (HttpWebResponse response = Response(request)) {
                    Validate(response, 0, 0, null);
                    string etag = response.Headers[HttpResponseHeader.ETag];
                    if (string.IsNullOrEmpty(etag) || etag.Length < 2 || etag.Length > 256 || etag[0] != '"' || etag[etag.Length - 1] != '"'
                        || etag.Any(char.IsControl)) throw new DownloadChangedException("官网未提供安全续传标识，请使用官网浏览器下载。");
                    using (Stream stream = response.GetResponseStream()) {
                        if (stream.ReadByte() < 0 || stream.ReadByte() >= 0) throw new IOException("无法读取官网检测响应。");
                    }
                    return etag;
                }
            } catch (DownloadChangedException) { throw; }
            catch (WebException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            catch (IOException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            finally { HttpWebRequest ignored; requests.TryRemove(-1, out ignored); }
            // The delay grows linearly: 700 ms after the first failure, up to 2800 ms before the
            // fifth and last attempt.
            wait(700 * (attempt + 1));
        }
    }

    /// <summary>
    /// A path that does not exist passes; an existing file or directory that is a reparse point is
    /// refused.
    /// </summary>
    private static void EnsureOrdinary(string path) {
        if (File.Exists(path) || Directory.Exists(path)) {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("下载目录包含重定向文件，请使用其他保存目录。");
        }
    }

    private static long SafeLength(string file) {
        EnsureOrdinary(file);
        return File.Exists(file) ? new FileInfo(file).Length : 0;
    }

    /// <summary>
    /// Each attempt resumes from the part file's current length: for range 0-999 with 300 bytes on
    /// disk it requests 300-999 and reads 700 bytes. Reads are capped at the remaining count, so
    /// the part never grows past its range.
    /// </summary>
    private void DownloadPart(int index, long start, long end, string file, string etag) {
        long expected = end - start + 1;
        byte[] buffer = new byte[BufferSize];
        for (int attempt = 0; ; ++attempt) {
            CheckCancellation();
            // After a failed attempt the bytes already appended are kept, and the next request
            // starts where the file ends.
            long offset = SafeLength(file);
            if (offset == expected) return;
            try {
                HttpWebRequest request = Request(index, start + offset, end, etag);
                using (HttpWebResponse response = Response(request)) {
                    Validate(response, start + offset, end, etag);
                    using (Stream source = response.GetResponseStream())
                    using (var output = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read, BufferSize)) {
                        while (offset < expected) {
                            CheckCancellation();
                            int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - offset));
                            // A body ending early is an IOException, so it is retried rather than
                            // treated as a changed file.
                            if (read == 0) throw new IOException("连接中断，已保留下载进度。");
                            output.Write(buffer, 0, read);
                            offset += read;
                            Interlocked.Exchange(ref received[index], offset);
                        }
                        // One byte beyond the range means the server is not honouring the
                        // requested range.
                        if (source.ReadByte() >= 0) throw new DownloadChangedException("服务器返回了额外的数据。");
                        output.Flush();
                    }
                }
                return;
            } catch (DownloadChangedException) { throw; }
            catch (WebException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            catch (IOException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            finally { HttpWebRequest ignored; requests.TryRemove(index, out ignored); }
            wait(700 * (attempt + 1));
        }
    }

    /// <summary>
    /// Removes parts, marker and assembled file together, so the next run starts from nothing.
    /// </summary>
    private void ResetParts(string[] parts, string marker, string assembled) {
        foreach (string path in parts.Concat(new[] { marker, assembled })) {
            EnsureOrdinary(path);
            File.Delete(path);
        }
    }

    private long GetReceived(int connections) {
        long total = 0;
        for (int i = 0; i < connections; ++i) total += Interlocked.Read(ref received[i]);
        return total;
    }

    /// <summary>
    /// Produces lowercase hex without dashes, the same form DownloadTarget stores.
    /// </summary>
    private string FileHash(string file) {
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
        using (var sha = new SHA256CryptoServiceProvider())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The lock file is opened with FileShare.None and held through RunLocked, so a second run for
    /// the same hash in the same directory fails to open it. Data left by the four-lane layout is
    /// finished with four lanes; otherwise eight lanes use a separate folder.
    /// </summary>
    internal string Run() {
        Directory.CreateDirectory(directory);
        string legacyStage = Path.Combine(directory, ".taldaria-download-" + target.Sha256.Substring(0, 20));
        EnsureOrdinary(legacyStage); Directory.CreateDirectory(legacyStage);
        string legacyLock = Path.Combine(legacyStage, "download.lock");
        EnsureOrdinary(legacyLock);
        using (var ownership = new FileStream(legacyLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            if (Enumerable.Range(0, LegacyConnections).Any(index => SafeLength(PartPath(legacyStage, index)) > 0))
                return RunLocked(legacyStage, LegacyConnections);
            string stage = legacyStage + "-lanes" + Number(Connections);
            EnsureOrdinary(stage); Directory.CreateDirectory(stage);
            return RunLocked(stage, Connections);
        }
    }

    private static string PartPath(string stage, int index) { return Path.Combine(stage, "segment-" + Number(index) + ".part"); }
    /// <summary>
    /// A matching file already at the target name is returned without any network access. If a
    /// different file has that name, a name with an 8-character hash suffix is used (setup.exe
    /// becomes "setup (abcd1234).exe"), and an existing mismatch under that name too is an error.
    /// </summary>
    private string RunLocked(string stage, int connections) {
        string[] parts = Enumerable.Range(0, connections).Select(index => PartPath(stage, index)).ToArray();
        string marker = Path.Combine(stage, "release.txt"), assembled = Path.Combine(stage, "assembled.part");
        string file = Path.Combine(directory, target.Name);
        EnsureOrdinary(file);
        if (File.Exists(file) && SafeLength(file) == target.Length && FileHash(file) == target.Sha256) return file;
        if (File.Exists(file)) {
            file = Path.Combine(directory, Path.GetFileNameWithoutExtension(target.Name) + " (" + target.Sha256.Substring(0, 8) + ")" + Path.GetExtension(target.Name));
            EnsureOrdinary(file);
            if (File.Exists(file)) {
                if (SafeLength(file) == target.Length && FileHash(file) == target.Sha256) return file;
                throw new IOException("目标目录存在同名文件，请选择其他保存目录。");
            }
        }
        string etag = GetValidator();
        string release = target.Url.AbsoluteUri + "\n" + target.Sha256 + "\n" + Number(target.Length) + "\n" + etag;
        EnsureOrdinary(marker);
        // Parts are reused only when the marker matches URL, hash, length and the current ETag
        // exactly; otherwise they may come from another file version and are discarded.
        if (!File.Exists(marker) || SafeLength(marker) > 4096 || File.ReadAllText(marker) != release) {
            ResetParts(parts, marker, assembled);
            File.WriteAllText(marker, release, System.Text.Encoding.UTF8);
        }
        Task[] tasks = new Task[connections];
        for (int i = 0; i < tasks.Length; ++i) {
            int worker = i;
            // Integer division covers 0..Length-1 without gaps: with Length 10 and 8 lanes the
            // starts are 0,1,2,3,5,6,7,8 and the last range ends at 9.
            long start = target.Length * worker / connections;
            long end = target.Length * (worker + 1) / connections - 1;
            long expected = end - start + 1;
            long existing = SafeLength(parts[worker]);
            // A part longer than its range cannot belong to it, so it restarts empty.
            if (existing > expected) { File.Delete(parts[worker]); existing = 0; }
            Interlocked.Exchange(ref received[worker], existing);
            // LongRunning gives each lane its own thread for blocking I/O; a failing lane calls
            // Cancel so the others stop instead of downloading on.
            tasks[i] = Task.Factory.StartNew(() => {
                try { DownloadPart(worker, start, end, parts[worker], etag); }
                catch { Cancel(); throw; }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        // Reports progress about once a second. On failure the first error that is not a
        // cancellation is rethrown, so the root cause surfaces rather than the cancellations it
        // triggered.
        try { while (!Task.WaitAll(tasks, 1000)) if (onProgress != null) onProgress(GetReceived(connections), target.Length); }
        catch (AggregateException ex) { Exception error = ex.Flatten().InnerExceptions.FirstOrDefault(e => !(e is OperationCanceledException)); if (error != null) throw error; throw new OperationCanceledException(); }
        CheckCancellation();
        if (onProgress != null) onProgress(target.Length, target.Length);
        EnsureOrdinary(assembled);
        // Parts are concatenated in index order, which is byte order because the ranges ascend;
        // Flush(true) writes through to disk before the hash is checked.
        using (var output = new FileStream(assembled, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize)) {
            foreach (string part in parts) {
                CheckCancellation();
                using (var input = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan)) input.CopyTo(output, BufferSize);
            }
            output.Flush(true);
        }
        // A mismatch deletes all parts, because resuming cannot repair bytes already on disk.
        if (SafeLength(assembled) != target.Length || FileHash(assembled) != target.Sha256) {
            ResetParts(parts, marker, assembled);
            throw new DownloadChangedException("安装包完整性校验失败，未生成安装包。请重新下载。");
        }
        CheckCancellation();
        // Parts and marker are deleted only after the move succeeds, so a failed move leaves them
        // for the next run.
        File.Move(assembled, file);
        foreach (string part in parts) File.Delete(part);
        File.Delete(marker);
        return file;
    }
}
