// Stand-in: the network between the app and its servers. A forward proxy on 127.0.0.1 that
// answers CONNECT (TLS ended here with a per-host certificate from a CA made at first start) and
// plain absolute-form HTTP, reads HTTP/1.1 requests itself and hands each to Router by host.
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Servers
{
    public class Request
    {
        public string Method, Scheme, Host, Path, RawQuery = "";
        public int Port;
        public Dictionary<string, string> Query = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = Array.Empty<byte>();
        public string BodyText => Encoding.UTF8.GetString(Body);
        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
    }

    public class Response
    {
        public int Status = 200;
        public List<KeyValuePair<string, string>> Headers = new();
        public byte[] Body = Array.Empty<byte>();

        public static Response Text(int status, string text, string type = "text/plain; charset=utf-8")
        {
            var r = new Response { Status = status, Body = Encoding.UTF8.GetBytes(text) };
            r.Headers.Add(new("Content-Type", type));
            return r;
        }
        public static Response Json(int status, string json) => Text(status, json, "application/json; charset=utf-8");
        public static Response Bytes(byte[] body, string type)
        {
            var r = new Response { Body = body };
            r.Headers.Add(new("Content-Type", type));
            return r;
        }
    }

    public class Proxy
    {
        readonly X509Certificate2 ca;
        readonly Func<Request, Response> route;
        readonly Dictionary<string, X509Certificate2> leaves = new();

        public Proxy(string dataDir, Func<Request, Response> route)
        {
            this.route = route;
            ca = LoadOrMakeCa(dataDir);
        }

        public async Task Run(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("proxy listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.NoDelay = true;
                    Stream stream = client.GetStream();
                    var conn = new Conn(stream);
                    var first = await ReadHead(conn);
                    if (first == null) return;
                    if (first.Method == "CONNECT")
                    {
                        var hostPort = first.Path;
                        var host = hostPort.Split(':')[0];
                        var port = hostPort.Contains(':') ? int.Parse(hostPort.Split(':')[1]) : 443;
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                        var ssl = new SslStream(stream, false);
                        await ssl.AuthenticateAsServerAsync(LeafFor(host));
                        await Loop(new Conn(ssl), null, "https", host, port);
                    }
                    else
                    {
                        await Loop(conn, first, "http", null, 80);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is AuthenticationException || ex is SocketException || ex is ObjectDisposedException)
                {
                }
            }
        }

        async Task Loop(Conn conn, Request pending, string scheme, string tunnelHost, int tunnelPort)
        {
            while (true)
            {
                var req = pending ?? await ReadHead(conn);
                pending = null;
                if (req == null) return;
                req.Scheme = scheme;
                var target = req.Path;
                if (target.StartsWith("http://") || target.StartsWith("https://"))
                {
                    var uri = new Uri(target);
                    req.Host = uri.Host;
                    req.Port = uri.Port;
                    target = uri.PathAndQuery;
                }
                else
                {
                    var hostHeader = req.Header("Host") ?? tunnelHost ?? "";
                    req.Host = tunnelHost ?? hostHeader.Split(':')[0];
                    req.Port = hostHeader.Contains(':') ? int.Parse(hostHeader.Split(':')[1]) : tunnelPort;
                }
                int q = target.IndexOf('?');
                req.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
                if (q >= 0)
                {
                    req.RawQuery = target.Substring(q + 1);
                    foreach (var kv in Form.Parse(req.RawQuery)) req.Query[kv.Key] = kv.Value;
                }
                if ((req.Header("Expect") ?? "").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    await conn.Stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                req.Body = await ReadBody(conn, req);

                Response resp;
                try { resp = route(req); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(req.Method + " " + req.Host + req.Path + ": " + ex);
                    resp = Response.Text(500, "stand-in error: " + ex.Message);
                }
                Console.WriteLine(resp.Status + " " + req.Method + " " + req.Scheme + "://" + req.Host + ":" + req.Port + req.Path + (req.RawQuery.Length > 0 ? "?" + req.RawQuery : ""));
                bool close = (req.Header("Connection") ?? "").Equals("close", StringComparison.OrdinalIgnoreCase)
                             || (req.Header("Proxy-Connection") ?? "").Equals("close", StringComparison.OrdinalIgnoreCase);
                await Write(conn.Stream, req, resp, close);
                if (close) return;
            }
        }

        static async Task Write(Stream s, Request req, Response resp, bool close)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(resp.Status).Append(' ').Append(Reason(resp.Status)).Append("\r\n");
            foreach (var h in resp.Headers) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            bool noBody = resp.Status == 204 || resp.Status == 304;
            if (!noBody && !resp.Headers.Any(h => h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
                sb.Append("Content-Length: ").Append(resp.Body.Length).Append("\r\n");
            sb.Append("Connection: ").Append(close ? "close" : "keep-alive").Append("\r\n\r\n");
            await s.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()));
            if (req.Method != "HEAD" && !noBody) await s.WriteAsync(resp.Body);
            await s.FlushAsync();
        }

        static string Reason(int status) => status switch
        {
            200 => "OK", 201 => "Created", 204 => "No Content", 304 => "Not Modified", 400 => "Bad Request",
            401 => "Unauthorized", 404 => "Not Found", 405 => "Method Not Allowed", 422 => "Unprocessable Entity",
            500 => "Internal Server Error", 502 => "Bad Gateway", _ => "Status"
        };

        static async Task<Request> ReadHead(Conn conn)
        {
            string line;
            do { line = await conn.ReadLine(); if (line == null) return null; } while (line.Length == 0);
            var parts = line.Split(' ');
            if (parts.Length < 3) return null;
            var req = new Request { Method = parts[0].ToUpperInvariant(), Path = parts[1] };
            while ((line = await conn.ReadLine()) != null && line.Length > 0)
            {
                int c = line.IndexOf(':');
                if (c > 0) req.Headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
            }
            return req;
        }

        static async Task<byte[]> ReadBody(Conn conn, Request req)
        {
            if ((req.Header("Transfer-Encoding") ?? "").Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                var ms = new MemoryStream();
                while (true)
                {
                    var sizeLine = (await conn.ReadLine() ?? "0").Split(';')[0].Trim();
                    int size = Convert.ToInt32(sizeLine.Length == 0 ? "0" : sizeLine, 16);
                    if (size == 0)
                    {
                        while (!string.IsNullOrEmpty(await conn.ReadLine())) { }
                        return ms.ToArray();
                    }
                    ms.Write(await conn.ReadExact(size));
                    await conn.ReadLine();
                }
            }
            if (long.TryParse(req.Header("Content-Length"), out var len) && len > 0)
                return await conn.ReadExact((int)len);
            return Array.Empty<byte>();
        }

        X509Certificate2 LeafFor(string host)
        {
            lock (leaves)
            {
                if (leaves.TryGetValue(host, out var c)) return c;
                using var key = RSA.Create(2048);
                var req = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(host);
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
                var serial = RandomNumberGenerator.GetBytes(16);
                serial[0] &= 0x7f;
                using var signed = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
                using var withKey = signed.CopyWithPrivateKey(key);
                c = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
                leaves[host] = c;
                return c;
            }
        }

        static X509Certificate2 LoadOrMakeCa(string dataDir)
        {
            var certPath = Path.Combine(dataDir, "ca.pem");
            var keyPath = Path.Combine(dataDir, "ca-key.pem");
            if (File.Exists(certPath) && File.Exists(keyPath))
            {
                using var loaded = X509Certificate2.CreateFromPemFile(certPath, keyPath);
                return X509CertificateLoader.LoadPkcs12(loaded.Export(X509ContentType.Pkcs12), null);
            }
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=Installer Toolkit stand-in CA, O=stubs/Servers", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            using var ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certPath, ca.ExportCertificatePem());
            return X509CertificateLoader.LoadPkcs12(ca.Export(X509ContentType.Pkcs12), null);
        }

        /// <summary>Buffered reads of lines and exact byte counts off one stream.</summary>
        class Conn
        {
            public readonly Stream Stream;
            readonly byte[] buf = new byte[16384];
            int start, end;
            public Conn(Stream s) { Stream = s; }

            async Task<bool> Fill()
            {
                if (start > 0 && start == end) { start = end = 0; }
                if (end == buf.Length) { Array.Copy(buf, start, buf, 0, end - start); end -= start; start = 0; }
                int n = await Stream.ReadAsync(buf, end, buf.Length - end);
                if (n <= 0) return false;
                end += n;
                return true;
            }

            public async Task<string> ReadLine()
            {
                var sb = new StringBuilder();
                while (true)
                {
                    for (int i = start; i < end; i++)
                    {
                        if (buf[i] == '\n')
                        {
                            sb.Append(Encoding.UTF8.GetString(buf, start, i - start));
                            start = i + 1;
                            return sb.ToString().TrimEnd('\r');
                        }
                    }
                    sb.Append(Encoding.UTF8.GetString(buf, start, end - start));
                    start = end;
                    if (!await Fill()) return sb.Length > 0 ? sb.ToString() : null;
                }
            }

            public async Task<byte[]> ReadExact(int count)
            {
                var result = new byte[count];
                int got = 0;
                while (got < count)
                {
                    if (start == end && !await Fill()) throw new IOException("connection closed in body");
                    int n = Math.Min(count - got, end - start);
                    Array.Copy(buf, start, result, got, n);
                    start += n;
                    got += n;
                }
                return result;
            }
        }
    }

    /// <summary>application/x-www-form-urlencoded and query strings.</summary>
    public static class Form
    {
        public static Dictionary<string, string> Parse(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (text ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int e = part.IndexOf('=');
                var k = Decode(e < 0 ? part : part.Substring(0, e));
                d[k] = e < 0 ? "" : Decode(part.Substring(e + 1));
            }
            return d;
        }
        public static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
