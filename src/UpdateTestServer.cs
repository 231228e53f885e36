using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ClearDesk
{
    /// <summary>
    /// 本机更新测试服务器：把一个文件夹（versions.json、downloads\*.zip …）在 http://127.0.0.1:端口/ 上发出去，
    /// 支持 Range 续传。--update-e2e 和更新测试把“更新源”设到这里，不碰任何外部主机。
    ///
    ///   ClearDesk.exe --update-test-server [--root &lt;文件夹&gt;] [--port &lt;端口，0 = 随便一个空闲的&gt;]
    ///
    /// 每个请求写一行到标准输出；收到 GET /quit 后退出。
    /// </summary>
    internal static class UpdateTestServer
    {
        const int DefaultPort = 8731;

        internal static void RunBlocking(string[] args)
        {
            string root = Directory.GetCurrentDirectory();
            int port = DefaultPort;
            for (int i = 1; i + 1 < args.Length; i++)
            {
                if (args[i] == "--root") root = args[++i];
                else if (args[i] == "--port") int.TryParse(args[++i], out port);
            }
            root = Path.GetFullPath(root);

            // 只监听回环地址：别的机器连不进来。
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var quit = new ManualResetEvent(false);
            Console.WriteLine("update test server: http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/ ← " + root);
            try
            {
                while (!quit.WaitOne(0))
                {
                    if (!listener.Pending()) { quit.WaitOne(20); continue; }
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { Serve(client, root, quit); }
                        catch (Exception e) { Console.WriteLine("  error: " + e.Message); }
                        finally { client.Close(); }
                    });
                }
            }
            finally { listener.Stop(); }
        }

        static void Serve(TcpClient client, string root, ManualResetEvent quit)
        {
            client.ReceiveTimeout = 10000;
            client.SendTimeout = 30000;
            NetworkStream net = client.GetStream();

            // 请求头读到空行为止（最多 16 KB）。
            var head = new List<byte>();
            while (head.Count < 16384)
            {
                int b = net.ReadByte();
                if (b < 0) return;
                head.Add((byte)b);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            if (request.Length < 3 || request[0] != "GET") { Reply(net, 405, "text/plain", null, 0, 0, 0); return; }
            string target = request[1];
            int q = target.IndexOfAny(new[] { '?', '#' });
            string path = Uri.UnescapeDataString(q >= 0 ? target.Substring(0, q) : target);
            string range;
            headers.TryGetValue("Range", out range);
            Action<int> log = code => Console.WriteLine(request[0] + " " + target + (range != null ? " [" + range + "]" : "") + " → " + code);

            if (path == "/quit")
            {
                byte[] bye = Encoding.ASCII.GetBytes("bye");
                Reply(net, 200, "text/plain", new MemoryStream(bye), 0, bye.Length, bye.Length);
                log(200);
                quit.Set();
                return;
            }
            // 与更新包里的路径同一套规则：跳出 root 的路径一律 404。
            string rel = UpdatePackage.SafeRelative(path.TrimStart('/'));
            string file = rel == null ? null : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            if (file == null || !File.Exists(file)) { Reply(net, 404, "text/plain", null, 0, 0, 0); log(404); return; }

            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = fs.Length, from = 0, to = length - 1;
                int code = 200;
                if (range != null && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && range.IndexOf(',') < 0)
                {
                    string[] span = range.Substring(6).Split('-');
                    long a, z;
                    if (span.Length == 2 && long.TryParse(span[0], out a))
                    {
                        if (a >= length) { Reply(net, 416, "text/plain", null, 0, 0, length); log(416); return; }
                        from = a;
                        if (span[1].Length > 0 && long.TryParse(span[1], out z) && z < to) to = z;
                        code = 206;
                    }
                }
                string type = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8"
                            : file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream";
                Reply(net, code, type, fs, from, to - from + 1, length);
                log(code);
            }
        }

        static void Reply(Stream net, int code, string type, Stream data, long from, long count, long total)
        {
            string reason = code == 200 ? "OK" : code == 206 ? "Partial Content" : code == 404 ? "Not Found"
                          : code == 416 ? "Range Not Satisfiable" : "Method Not Allowed";
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(reason).Append("\r\n");
            sb.Append("Content-Type: ").Append(type).Append("\r\n");
            sb.Append("Content-Length: ").Append(code == 200 || code == 206 ? count : 0).Append("\r\n");
            sb.Append("Accept-Ranges: bytes\r\n");
            if (code == 206) sb.Append("Content-Range: bytes ").Append(from).Append('-').Append(from + count - 1).Append('/').Append(total).Append("\r\n");
            if (code == 416) sb.Append("Content-Range: bytes */").Append(total).Append("\r\n");
            if (code == 405) sb.Append("Allow: GET\r\n");
            sb.Append("Connection: close\r\n\r\n");
            byte[] h = Encoding.ASCII.GetBytes(sb.ToString());
            net.Write(h, 0, h.Length);
            if (data == null) return;
            data.Position = from;
            var buf = new byte[81920];
            while (count > 0)
            {
                int n = data.Read(buf, 0, (int)Math.Min(buf.Length, count));
                if (n <= 0) break;
                net.Write(buf, 0, n);
                count -= n;
            }
            net.Flush();
        }
    }
}
