// Stand-in for the channel host and the resource origin of 小阳的冒险岛2, which can't be had here. On https://localhost:24444/
// (TLS 1.2 with localhost.pfx, whose key also signs the documents) it serves the signed channel document, the signed bootstrap
// manifest and launcher.zip (the stand-in launcher and a placeholder runtime), with Range requests. `--closed`: not available.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

public sealed class AdventureServer : IDisposable
{
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    readonly X509Certificate2 certificate = new X509Certificate2(Path.Combine(Here, "localhost.pfx"), "", X509KeyStorageFlags.Exportable);
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 24444);
    readonly bool available;
    readonly RSA key;
    readonly string fingerprint;
    public readonly byte[] Archive;
    public readonly string Hash;
    public long Resumed; // where the last download of launcher.zip began

    public AdventureServer(bool available = true, byte[] archive = null, RSA key = null, string fingerprint = null)
    {
        this.available = available;
        Archive = archive ?? Launcher();
        this.key = key ?? certificate.GetRSAPrivateKey();
        using (SHA256 sha = SHA256.Create())
        {
            this.fingerprint = fingerprint ?? Hex(sha.ComputeHash(certificate.RawData));
            Hash = Hex(sha.ComputeHash(Archive));
        }
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }
    static void Main(string[] args)
    {
        using (new AdventureServer(Array.IndexOf(args, "--closed") < 0))
        {
            Console.WriteLine("Stand-in adventure server on https://localhost:24444/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
    // launcher.zip: the entries named first (empty), then the stand-in launcher and a placeholder runtime.
    public static byte[] Launcher(params string[] first)
    {
        using (MemoryStream zip = new MemoryStream())
        {
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                foreach (string name in first) archive.CreateEntry(name);
                archive.CreateEntryFromFile(Path.Combine(Here, "小阳的冒险岛2.exe"), "小阳的冒险岛2.exe");
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("GameFiles/runtime/dotnet.exe").Open())) writer.Write("placeholder runtime");
            }
            return zip.ToArray();
        }
    }
    static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
    string Sign(string json)
    {
        byte[] payload = Encoding.UTF8.GetBytes(json);
        return "{\"Payload\":\"" + Convert.ToBase64String(payload) + "\",\"Signature\":\"" + Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) + "\"}";
    }
    void Accept()
    {
        try { while (true) { TcpClient client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(delegate { Serve(client); }); } }
        catch (Exception) { } // stopped
    }
    void Serve(TcpClient client)
    {
        using (client) using (SslStream tls = new SslStream(client.GetStream()))
        try
        {
            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            StreamReader reader = new StreamReader(tls, Encoding.ASCII);
            string path = reader.ReadLine().Split(' ')[1], header;
            long from = 0;
            while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                if (header.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase)) from = long.Parse(header.Substring(13).TrimEnd('-'));
            string zip = "bootstrap/" + Hash.Substring(0, 16) + "/launcher.zip";
            if (path == "/downloads/channel.json")
                Send(tls, "200 OK", "", Encoding.UTF8.GetBytes(Sign("{\"kind\":\"channel\",\"available\":" + (available ? "true" : "false") + ",\"origin\":\"https://localhost:24444/\",\"fingerprint\":\"" + fingerprint + "\"}")), 0);
            else if (path == "/bootstrap/current")
                Send(tls, "200 OK", "", Encoding.UTF8.GetBytes(Sign("{\"kind\":\"bootstrap\",\"path\":\"" + zip + "\",\"sha256\":\"" + Hash + "\",\"length\":" + Archive.Length + "}")), 0);
            else if (path == "/" + zip && (Resumed = from) > 0)
                Send(tls, "206 Partial Content", "Content-Range: bytes " + from + "-" + (Archive.Length - 1) + "/" + Archive.Length + "\r\n", Archive, from);
            else if (path == "/" + zip) Send(tls, "200 OK", "", Archive, 0);
            else Send(tls, "404 Not Found", "", new byte[0], 0);
        }
        catch (Exception) { } // the client went away or refused the certificate
    }
    static void Send(Stream tls, string status, string headers, byte[] body, long from)
    {
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + (body.Length - from) + "\r\nConnection: close\r\n\r\n");
        tls.Write(head, 0, head.Length);
        tls.Write(body, (int)from, (int)(body.Length - from));
    }
    public void Dispose() { listener.Stop(); }
}
