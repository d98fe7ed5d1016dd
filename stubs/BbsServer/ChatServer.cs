// Stand-in for NicoVideo's live-comment server: answers a <thread .../> request on a TCP port with
// the last lines of the channel's chat file, then with each line appended to it later.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

sealed class ChatServer
{
    static readonly Regex reThread = new Regex(@"thread=""(?<thread>[^""]+)""");
    static readonly Regex reResFrom = new Regex(@"res_from=""-(?<count>\d+)""");

    readonly string folder;
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public ChatServer(string folder)
    {
        this.folder = folder;
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        });
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var request = new MemoryStream();
                for (int b; (b = stream.ReadByte()) > 0;) request.WriteByte((byte)b);
                var text = Encoding.UTF8.GetString(request.ToArray());
                var thread = reThread.Match(text).Groups["thread"].Value;
                var count = reResFrom.Match(text).Success ? int.Parse(reResFrom.Match(text).Groups["count"].Value) : 0;
                var file = Path.Combine(folder, Path.GetFileName(thread));
                var lines = Lines(file);
                Send(stream, lines.Skip(Math.Max(0, lines.Length - count)).Prepend(string.Format(@"<thread resultcode=""0"" thread=""{0}"" last_res=""{1}"" server_time=""{2}""/>",
                    thread, lines.Length, DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
                for (var sent = lines.Length; ; Thread.Sleep(200))
                {
                    if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0) return;
                    lines = Lines(file);
                    Send(stream, lines.Skip(sent));
                    sent = lines.Length;
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException)
        {
        }
    }

    static string[] Lines(string file)
    {
        return File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8).Where(l => l.Length > 0).ToArray() : new string[0];
    }

    /// <summary>
    /// The packets go in one write, each ended by a NUL byte, as a server sends what it has.
    /// </summary>
    static void Send(NetworkStream stream, System.Collections.Generic.IEnumerable<string> packets)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Concat(packets.Select(packet => packet + "\0")));
        if (bytes.Length == 0) return;
        stream.Write(bytes);
        stream.Flush();
    }
}
