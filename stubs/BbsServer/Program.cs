// Stand-in for the sites that the providers read: the boards' web servers, the sign-in server of
// MoritapoUtil and NicoVideo's comment servers, none of which these machines can reach. It is an
// HTTP proxy on 127.0.0.1 that answers every request itself, choosing the site by the host in the
// request, from a data folder laid out as <data>/<host>/<path>.
//
// Usage: BbsServer DATA WORK
//   Serves DATA (a copy: posts change it), writes the TLS certificate to WORK/cert.pem and, once
//   it listens, the proxy port to WORK/port.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;

static class Program
{
    static string root;
    static X509Certificate2 certificate;
    static ChatServer chat;
    static readonly ConcurrentDictionary<string, bool> sessions = new ConcurrentDictionary<string, bool>();
    static readonly TimeZoneInfo Jst = TimeZoneInfo.CreateCustomTimeZone("JST", TimeSpan.FromHours(9), "JST", "JST");
    static readonly object appendLock = new object();
    const string ConfirmCookie = "standin=confirmed";

    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        root = Path.GetFullPath(args[0]);
        var work = args[1];
        certificate = MakeCertificate(Directory.GetDirectories(root).Select(Path.GetFileName));
        File.WriteAllText(Path.Combine(work, "cert.pem"), certificate.ExportCertificatePem() + "\n");

        chat = new ChatServer(Path.Combine(root, "jk.nicovideo.jp", "chat"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(Path.Combine(work, "port"), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    /// <summary>
    /// One certificate for every host in the data folder, trusted through SSL_CERT_FILE.
    /// </summary>
    static X509Certificate2 MakeCertificate(IEnumerable<string> hosts)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=BbsServer stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                Stream stream = client.GetStream();
                string tunnelHost = null;
                // The connection is served until the client closes it. A Connection: close header
                // does not end it here, whereas an HTTP/1.1 server closes the connection after
                // answering such a request.
                while (ReadRequest(stream) is Request request)
                {
                    if (request.Method == "CONNECT")
                    {
                        // A proxy would relay a CONNECT tunnel to the named host. This stub
                        // instead ends TLS itself with its own certificate and answers every later
                        // request on the connection as that host, with the port dropped.
                        Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate);
                        stream = tls;
                        tunnelHost = request.Target.Split(':')[0];
                        continue;
                    }
                    var url = tunnelHost == null ? new Uri(request.Target) : new Uri("https://" + tunnelHost + request.Target);
                    Console.WriteLine("{0} {1}", request.Method, url);
                    var response = Answer(request, url);
                    response.Send(stream);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
        {
        }
    }

    static Response Answer(Request request, Uri url)
    {
        var host = url.Host;
        var path = Uri.UnescapeDataString(url.AbsolutePath);
        var query = HttpUtility.ParseQueryString(url.Query);
        try
        {
            if (request.Method == "POST" && path.EndsWith("/test/bbs.cgi"))
                return PostToBoard(request, host, path.Substring(0, path.Length - "test/bbs.cgi".Length));
            if (request.Method == "POST" && host == "jbbs.shitaraba.net" && path.StartsWith("/bbs/write.cgi"))
                return PostToShitaraba(request, host);
            if (request.Method == "POST" && host == "2chv.tora3.net" && path == "/futen.cgi")
                return SignIn(request, host);
            if (request.Method == "POST" && host == "jk.nicovideo.jp" && path == "/api/v2_app/getflv")
                return Flv(request);
            if (path.Contains("/test/offlaw.cgi/"))
                return Offlaw(request, host, path, query["sid"]);
            if (host == "jbbs.shitaraba.net" && path.StartsWith("/bbs/rawmode.cgi/"))
                return Rawmode(host, path);
            return StaticFile(request, host, path, url.Query);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return new Response(500, "text/plain", Encoding.UTF8.GetBytes(ex.Message + "\n"));
        }
    }

    static string SitePath(string host, string path)
    {
        var full = Path.GetFullPath(Path.Combine(root, host, path.TrimStart('/')));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar)) throw new UnauthorizedAccessException(path);
        return full;
    }

    /// <summary>
    /// The charset a site uses for its .dat lines ("dat"), its subject.txt ("subject") or its
    /// posting form ("form"), named in the site folder's .charsets as key=charset; Shift_JIS
    /// where none is named.
    /// </summary>
    static Encoding Charset(string host, string use)
    {
        var file = Path.Combine(root, host, ".charsets");
        if (File.Exists(file))
        {
            foreach (var line in File.ReadAllLines(file))
            {
                var pair = line.Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == use) return Encoding.GetEncoding(pair[1].Trim());
            }
        }
        return Encoding.GetEncoding("Shift_JIS");
    }

    static Response StaticFile(Request request, string host, string path, string query)
    {
        var file = SitePath(host, path.EndsWith("/") ? path + "index.html" : path);
        if (query.Length > 1 && File.Exists(file + query)) file += query;
        if (File.Exists(file)) return FileRange(request, File.ReadAllBytes(file));
        if (path.EndsWith("/subject.txt") && Directory.Exists(Path.Combine(Path.GetDirectoryName(file), "dat")))
            return Subject(host, Path.Combine(Path.GetDirectoryName(file), "dat"));
        return NotFound();
    }

    /// <summary>
    /// The whole file, or with "Range: bytes=N-" the part from byte N (416 past the end).
    /// </summary>
    static Response FileRange(Request request, byte[] data)
    {
        // Only the open form bytes=N- is served as a part. A closed range such as bytes=0-99 gets
        // the whole file with 200, where a server supporting ranges answers 206 with just those
        // bytes.
        if (request.Headers.TryGetValue("range", out var range) && range.StartsWith("bytes=") && range.EndsWith("-"))
        {
            var from = long.Parse(range.Substring(6, range.Length - 7));
            if (from >= data.Length)
                return new Response(416, "text/plain", new byte[0]) { Extra = { "Content-Range: bytes */" + data.Length } };
            return new Response(206, "text/plain", data.Skip((int)from).ToArray()) { Extra = { string.Format("Content-Range: bytes {0}-{1}/{2}", from, data.Length - 1, data.Length) } };
        }
        return new Response(200, "text/plain", data);
    }

    static Response NotFound()
    {
        return new Response(404, "text/plain", Encoding.ASCII.GetBytes("Not Found\n"));
    }

    /// <summary>
    /// subject.txt made from the board's dat/*.dat: KEY.dat&lt;&gt;TITLE (COUNT), newest first.
    /// </summary>
    static Response Subject(string host, string datDir)
    {
        var dat = Charset(host, "dat");
        var text = new StringBuilder();
        foreach (var file in new DirectoryInfo(datDir).GetFiles("*.dat").OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name))
        {
            var lines = ReadLines(file.FullName, dat);
            if (lines.Length == 0) continue;
            var title = lines[0].Split("<>").Last();
            text.AppendFormat("{0}<>{1} ({2})\n", file.Name, title, lines.Length);
        }
        return new Response(200, "text/plain", Charset(host, "subject").GetBytes(text.ToString()));
    }

    static string[] ReadLines(string file, Encoding encoding)
    {
        return encoding.GetString(File.ReadAllBytes(file)).Split('\n').Where(l => l.Length > 0).ToArray();
    }

    static Response Rawmode(string host, string path)
    {
        // /bbs/rawmode.cgi/<cat>/<num>/<key>/<n>-
        var parts = path.Trim('/').Split('/');
        var file = SitePath(host, string.Format("{0}/{1}/dat/{2}.dat", parts[2], parts[3], parts[4]));
        if (!File.Exists(file)) return NotFound();
        var first = parts.Length > 5 ? int.Parse(parts[5].TrimEnd('-')) : 1;
        var dat = Charset(host, "dat");
        var text = new StringBuilder();
        var lines = ReadLines(file, dat);
        for (var n = Math.Max(first, 1); n <= lines.Length; n++)
            text.AppendFormat("{0}<>{1}\n", n, lines[n - 1]);
        return new Response(200, "text/plain", dat.GetBytes(text.ToString()));
    }

    static Response Offlaw(Request request, string host, string path, string sid)
    {
        // /test/offlaw.cgi/<board>/<key>/
        var parts = path.Substring(path.IndexOf("/test/offlaw.cgi/") + 17).Trim('/').Split('/');
        if (sid == null || !sessions.ContainsKey(sid))
            return new Response(200, "text/plain", Encoding.ASCII.GetBytes("-ERR invalid session id\n"));
        var file = SitePath(host, string.Format("{0}{1}/dat/{2}.dat", path.Substring(0, path.IndexOf("test/offlaw.cgi/")), parts[0], parts[1]));
        return File.Exists(file) ? FileRange(request, File.ReadAllBytes(file)) : NotFound();
    }

    static Response SignIn(Request request, string host)
    {
        var form = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(request.Body), Encoding.ASCII);
        var accounts = Path.Combine(root, host, "accounts");
        var known = File.Exists(accounts) && File.ReadAllLines(accounts)
            .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            .Any(a => a.Length == 2 && a[0] == form["ID"] && a[1] == form["PW"]);
        if (!known)
            return new Response(200, "text/plain", Encoding.ASCII.GetBytes("SESSION-ID=ERROR:account not accepted\n"));
        var sid = "Monazilla/2.00:" + Guid.NewGuid().ToString("N");
        sessions[sid] = true;
        return new Response(200, "text/plain", Encoding.ASCII.GetBytes("SESSION-ID=" + sid + "\n"));
    }

    static Response Flv(Request request)
    {
        var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(request.Body));
        var channel = form["v"];
        if (!File.Exists(Path.Combine(root, "jk.nicovideo.jp", "chat", Path.GetFileName(channel))))
            return NotFound();
        var text = string.Format("thread_id={0}&ms=127.0.0.1&ms_port={1}", channel, chat.Port);
        return new Response(200, "text/plain", Encoding.ASCII.GetBytes(text));
    }

    /// <summary>
    /// The reply form of a board: without the stand-in's cookie, a confirmation page whose hidden
    /// inputs carry the form back; with it, one line appended to the thread's .dat.
    /// </summary>
    static Response PostToBoard(Request request, string host, string basePath)
    {
        var formCharset = Charset(host, "form");
        var form = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(request.Body), formCharset);
        request.Headers.TryGetValue("cookie", out var cookie);
        if (cookie == null || !cookie.Contains(ConfirmCookie))
        {
            var page = new StringBuilder("<html><head><title>■ 書き込み確認 ■</title></head><body>\n<form method=\"POST\" action=\"" + basePath + "test/bbs.cgi?guid=ON\">\n");
            foreach (string name in form)
                if (name != "submit")
                    page.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\">\n", name, HttpUtility.HtmlEncode(form[name]));
            page.Append("<input type=\"submit\" value=\"上記全てを承諾して書き込む\" name=\"submit\">\n</form></body></html>\n");
            return new Response(200, "text/html", formCharset.GetBytes(page.ToString())) { Extra = { "Set-Cookie: " + ConfirmCookie + "; path=/" } };
        }
        return Append(host, string.Format("{0}{1}/dat/{2}.dat", basePath, form["bbs"], form["key"]), form["FROM"], form["mail"], form["MESSAGE"], formCharset);
    }

    static Response PostToShitaraba(Request request, string host)
    {
        var formCharset = Charset(host, "form");
        var form = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(request.Body), formCharset);
        return Append(host, string.Format("{0}/{1}/dat/{2}.dat", form["DIR"], form["BBS"], form["KEY"]), form["NAME"], form["MAIL"], form["MESSAGE"], formCharset);
    }

    static Response Append(string host, string datPath, string name, string mail, string message, Encoding pageCharset)
    {
        var file = SitePath(host, datPath);
        if (!File.Exists(file))
            return new Response(200, "text/html", pageCharset.GetBytes("<html><head><title>ＥＲＲＯＲ！</title></head><body>ＥＲＲＯＲ：該当するスレッドはありません。</body></html>\n"));
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Jst);
        var id = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(name + now.ToString("yyyyMMdd")))).Substring(0, 8);
        var body = string.Join(" <br> ", (message ?? "").Replace("\r\n", "\n").Split('\n').Select(HttpUtility.HtmlEncode));
        var line = string.Format("{0}<>{1}<>{2}({3}) {4} ID:{5}<> {6} <>\n",
            HttpUtility.HtmlEncode(name), HttpUtility.HtmlEncode(mail),
            now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), now.ToString("ddd", CultureInfo.GetCultureInfo("ja-JP")),
            now.ToString("HH:mm:ss.ff", CultureInfo.InvariantCulture), id, body);
        lock (appendLock)
            using (var output = new FileStream(file, FileMode.Append))
                output.Write(Charset(host, "dat").GetBytes(line));
        return new Response(200, "text/html", pageCharset.GetBytes("<html><head><title>書きこみました。</title></head><body>書きこみが終わりました。</body></html>\n"));
    }

    static Request ReadRequest(Stream stream)
    {
        var head = ReadLine(stream);
        // An empty line before the request line ends the connection here, where an HTTP server
        // should skip it and keep waiting for the request.
        if (string.IsNullOrEmpty(head)) return null;
        var parts = head.Split(' ');
        var request = new Request { Method = parts[0], Target = parts[1] };
        for (string line; !string.IsNullOrEmpty(line = ReadLine(stream));)
        {
            var colon = line.IndexOf(':');
            // A repeated header keeps only its last value, where HTTP treats repeated fields as
            // one comma-joined list.
            request.Headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
        }
        if (request.Headers.TryGetValue("content-length", out var length))
            request.Body = ReadExactly(stream, int.Parse(length));
        else if (request.Headers.TryGetValue("transfer-encoding", out var te) && te.Contains("chunked"))
        {
            var body = new MemoryStream();
            for (int size; (size = int.Parse(ReadLine(stream).Split(';')[0], NumberStyles.HexNumber)) > 0; ReadLine(stream))
                body.Write(ReadExactly(stream, size));
            while (!string.IsNullOrEmpty(ReadLine(stream))) { }
            request.Body = body.ToArray();
        }
        return request;
    }

    static byte[] ReadExactly(Stream stream, int count)
    {
        var data = new byte[count];
        stream.ReadExactly(data, 0, count);
        return data;
    }

    static string ReadLine(Stream stream)
    {
        var line = new List<byte>();
        for (int b; (b = stream.ReadByte()) >= 0;)
        {
            if (b == '\n') return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            line.Add((byte)b);
        }
        return line.Count > 0 ? Encoding.ASCII.GetString(line.ToArray()) : null;
    }

    static void Write(Stream stream, string text)
    {
        stream.Write(Encoding.ASCII.GetBytes(text));
        stream.Flush();
    }

    sealed class Request
    {
        public string Method, Target;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        public byte[] Body = new byte[0];
    }

    sealed class Response
    {
        readonly int status;
        readonly string type;
        readonly byte[] body;
        public readonly List<string> Extra = new List<string>();

        public Response(int status, string type, byte[] body)
        {
            this.status = status;
            this.type = type;
            this.body = body;
        }

        public void Send(Stream stream)
        {
            var head = new StringBuilder();
            // Any other status, such as the 500 from Answer, gets the reason phrase Error instead
            // of the standard one, which for 500 is Internal Server Error.
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", status, status switch { 200 => "OK", 206 => "Partial Content", 404 => "Not Found", 416 => "Range Not Satisfiable", _ => "Error" });
            // No Last-Modified or ETag is sent and conditional headers are never checked, so a
            // repeated request always gets the full body with 200 rather than a 304.
            head.AppendFormat("Date: {0:r}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\n", DateTime.UtcNow, type, body.Length);
            foreach (var line in Extra) head.Append(line).Append("\r\n");
            head.Append("\r\n");
            stream.Write(Encoding.ASCII.GetBytes(head.ToString()));
            stream.Write(body);
            stream.Flush();
        }
    }
}
