using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Serves Body on 127.0.0.1 as the download server does: one byte range a request, 206 with
/// Content-Range and a quoted ETag, and the whole body with 200 when If-Range names another ETag.
/// Status may answer a range with another status instead, or with -1 not at all until the server is
/// disposed; Rewrite may change the head of an answer; Cut drops the connection after that many body
/// bytes. Ranges records each requested range.
/// </summary>
internal sealed class LoopbackServer : IDisposable {
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    internal byte[] Body;
    internal string ETag = "\"v1\"";
    internal Func<string, int> Status = range => 0;
    internal Func<string, string, string> Rewrite = (range, head) => head;
    private readonly ManualResetEvent disposed = new ManualResetEvent(false);
    internal int Cut = int.MaxValue;
    internal readonly ConcurrentQueue<string> Ranges = new ConcurrentQueue<string>();

    internal LoopbackServer(byte[] body) {
        Body = body;
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    internal string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/setup.exe"; } }

    internal DownloadTarget Target(string name = "setup.exe", byte[] expected = null) {
        expected = expected ?? Body;
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return new DownloadTarget(Url, name, expected.Length, BitConverter.ToString(sha.ComputeHash(expected)).Replace("-", ""), true);
    }

    private void Accept() {
        try { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }
        catch (SocketException) { }
    }

    /// <summary>A client that hangs up early, as an aborted request does, is let go.</summary>
    private void Serve(TcpClient client) {
        using (client)
        using (NetworkStream stream = client.GetStream()) {
            try { Answer(stream); } catch (IOException) { }
        }
    }

    private void Answer(NetworkStream stream) {
        var reader = new StreamReader(stream, Encoding.ASCII);
        string line, range = null, ifRange = null;
        reader.ReadLine();
        while (!string.IsNullOrEmpty(line = reader.ReadLine())) {
            if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line.Substring(6).Trim();
            if (line.StartsWith("If-Range:", StringComparison.OrdinalIgnoreCase)) ifRange = line.Substring(9).Trim();
        }
        if (line == null) return;
        Ranges.Enqueue(range);
        string[] bounds = range.Substring("bytes=".Length).Split('-');
        long start = long.Parse(bounds[0]), end = long.Parse(bounds[1]);
        bool whole = ifRange != null && ifRange != ETag;
        if (whole) { start = 0; end = Body.Length - 1; }
        int status = Status(range), count = status != 0 ? 0 : (int)(end - start + 1);
        if (status < 0) { disposed.WaitOne(); return; }
        string head = status != 0 ? "HTTP/1.1 " + status + " Refused\r\n"
            : whole ? "HTTP/1.1 200 OK\r\n"
            : "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + start + "-" + end + "/" + Body.Length + "\r\n";
        byte[] header = Encoding.ASCII.GetBytes(Rewrite(range, head + "ETag: " + ETag + "\r\nContent-Length: " + count + "\r\nConnection: close\r\n") + "\r\n");
        stream.Write(header, 0, header.Length);
        stream.Write(Body, (int)start, Math.Min(count, Cut));
    }

    public void Dispose() {
        listener.Stop();
        disposed.Set();
    }
}
