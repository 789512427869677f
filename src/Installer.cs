using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Installer
{
    private static string resourceOrigin = InstallerConfig.Origin;
    private static string fingerprint = InstallerConfig.Fingerprint;
    [STAThread]
    private static void Main(string[] args)
    {
        // This setting and the callback below apply to every request in the process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Each host is judged by its scheme, host and port. The channel host gets normal chain
        // validation. The resource origin is accepted only by its pinned fingerprint and validity
        // dates, whatever the chain errors. Every other host is refused. resourceOrigin and
        // fingerprint are read on each call, so values set from the channel take effect at once.
        ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (cert == null) return false;
            X509Certificate2 leaf = new X509Certificate2(cert);
            HttpWebRequest request = sender as HttpWebRequest;
            if (request == null) return false;
            string current = request.RequestUri.GetLeftPart(UriPartial.Authority);
            // When the channel shares the origin's authority, the channel is pinned too.
            if (current == new Uri(InstallerConfig.ChannelUrl).GetLeftPart(UriPartial.Authority) &&
                current != new Uri(resourceOrigin).GetLeftPart(UriPartial.Authority))
                return errors == SslPolicyErrors.None;
            if (current != new Uri(resourceOrigin).GetLeftPart(UriPartial.Authority)) return false;
            // The pin is compared case-sensitively against Hex, which gives uppercase, so the
            // channel must supply uppercase hex.
            using (SHA256 sha = SHA256.Create()) return DateTime.UtcNow >= leaf.NotBefore.ToUniversalTime() && DateTime.UtcNow <= leaf.NotAfter.ToUniversalTime() && Hex(sha.ComputeHash(cert.GetRawCertData())) == fingerprint;
        };
        // The test modes report failure only through exit code 1. --test-install skips the channel
        // and uses the configured Origin and Fingerprint.
        if (args.Length == 2 && args[0] == "--test-install")
        {
            try { Install(Path.GetFullPath(args[1]), null, CancellationToken.None, true).GetAwaiter().GetResult(); Console.WriteLine("Signed bootstrap downloaded, verified and installed."); }
            catch { Environment.ExitCode = 1; }
            return;
        }
        if (args.Length == 2 && args[0] == "--test-install-with-channel")
        {
            try { Install(Path.GetFullPath(args[1]), null, CancellationToken.None, false).GetAwaiter().GetResult(); Console.WriteLine("Channel and bootstrap downloaded, verified and installed."); }
            catch { Environment.ExitCode = 1; }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallWindow());
    }
    /// <summary>
    /// For example, bytes 0x5A,0x4D give "5A-4D" and then "5A4D".
    /// </summary>
    public static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
    private static HttpWebRequest Request(string relative, long offset)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(resourceOrigin), relative));
        // With redirects off, every response comes from the host checked by the pinning callback.
        request.Proxy = null; request.AllowAutoRedirect = false;
        request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        // AddRange(offset) asks for the open-ended range "bytes=offset-".
        if (offset > 0) request.AddRange(offset);
        return request;
    }
    public static async Task Install(string root, IProgress<string> progress, CancellationToken token, bool localVerification = false)
    {
        if (!localVerification)
        {
            HttpWebRequest channelRequest = (HttpWebRequest)WebRequest.Create(new Uri(InstallerConfig.ChannelUrl));
            channelRequest.Proxy = null; channelRequest.AllowAutoRedirect = false;
            channelRequest.Timeout = 20000;
            // GetResponseAsync takes no token; aborting the request on cancellation makes it throw
            // instead.
            using (token.Register(channelRequest.Abort))
            using (WebResponse channelResponse = await channelRequest.GetResponseAsync())
            using (StreamReader channelReader = new StreamReader(channelResponse.GetResponseStream(), Encoding.UTF8))
            {
                var channel = VerifyDocument(await channelReader.ReadToEndAsync());
                if ((string)channel["kind"] != "channel" || !(bool)channel["available"]) throw new InvalidOperationException("AdventureNotOpen");
                Uri origin = new Uri((string)channel["origin"]);
                // Only a bare https root is accepted, so the relative paths in Request stay under
                // it.
                if (origin.Scheme != "https" || origin.UserInfo != "" || origin.AbsolutePath != "/" || origin.Query != "" || origin.Fragment != "") throw new InvalidDataException();
                resourceOrigin = origin.AbsoluteUri;
                fingerprint = (string)channel["fingerprint"];
                // 64 hex digits is the length of a SHA-256 hash.
                if (fingerprint.Length != 64) throw new InvalidDataException();
            }
        }
        root = Path.GetFullPath(root); Directory.CreateDirectory(root);
        var statePath = Path.Combine(root, "GameFiles/.installer"); Safe(root, "GameFiles/.installer"); Directory.CreateDirectory(statePath);
        // FileShare.None makes a second install into the same root fail here. The lock is held
        // until the end.
        using (var installLock = new FileStream(Path.Combine(statePath, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
        if (progress != null) progress.Report("正在准备你的冒险启动器…");
        var request = Request("bootstrap/current", 0);
        string document;
        using (token.Register(request.Abort))
        using (WebResponse response = await request.GetResponseAsync())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            document = await reader.ReadToEndAsync();
        if (document.Length > 32768) throw new InvalidDataException();
        Dictionary<string, object> manifest = VerifyDocument(document);
        string path = (string)manifest["path"], hash = (string)manifest["sha256"];
        long total = Convert.ToInt64(manifest["length"]);
        // Besides the path pattern, the length is capped at 512 MiB, which is 536,870,912 bytes.
        if ((string)manifest["kind"] != "bootstrap" || !Regex.IsMatch(path, "^bootstrap/[a-zA-Z0-9_-]{1,80}/launcher[.]zip$") || total <= 0 || total > 512L * 1024 * 1024 || hash.Length != 64) throw new InvalidDataException();
        // The partial file is named after the expected hash, so bytes of another archive are never
        // resumed.
        string part = Path.Combine(statePath, hash + ".part");
        Safe(root, "GameFiles/.installer/" + hash + ".part");
        long done = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial file longer than the archive cannot be a prefix of it, so the download starts
        // over.
        if (done > total) { File.Delete(part); done = 0; }
        if (done < total)
        {
            request = Request(path, done);
            using (token.Register(request.Abort))
            using (HttpWebResponse data = (HttpWebResponse)await request.GetResponseAsync())
            {
                // A 200 means the server sent the whole file; done becomes 0 and FileMode.Create
                // truncates the partial file.
                if (data.StatusCode == HttpStatusCode.OK) done = 0;
                else if (data.StatusCode == HttpStatusCode.PartialContent)
                {
                    // The range must match exactly. For example, done=1000 and total=5000 need
                    // "bytes 1000-4999/5000".
                    if (data.Headers["Content-Range"] != "bytes " + done + "-" + (total - 1) + "/" + total) throw new InvalidDataException();
                }
                else throw new IOException();
                using (FileStream output = new FileStream(part, done == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true))
                using (Stream input = data.GetResponseStream())
                {
                    byte[] buffer = new byte[131072]; int count;
                    while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        // Writing is refused past the announced length.
                        if (output.Length + count > total) throw new InvalidDataException();
                        await output.WriteAsync(buffer, 0, count, token);
                        // This uses integer percent; for example, 2,500,000 of 10,000,000 bytes
                        // shows 25%.
                        if (progress != null) progress.Report("正在下载启动器  " + (100 * output.Length / total) + "%");
                    }
                }
            }
        }
        // A pause keeps the partial file for the next run; it is not hashed.
        token.ThrowIfCancellationRequested();
        using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(part))
            if (input.Length != total || Hex(sha.ComputeHash(input)) != hash) { File.Delete(part); throw new InvalidDataException(); }
        if (progress != null) progress.Report("正在安装启动器…");
        using (ZipArchive archive = ZipFile.OpenRead(part)) foreach (ZipArchiveEntry entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Directory entries have an empty Name.
            if (entry.Name.Length == 0) continue;
            if (entry.FullName.StartsWith("client/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            // Safe runs again after the directories exist, so its reparse-point test also covers
            // folders created just now.
            string destination = Safe(root, entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(destination)); Safe(root, entry.FullName); entry.ExtractToFile(destination, true);
        }
        // If either required file is missing, the partial file is kept and the run fails.
        if (!File.Exists(Path.Combine(root, "GameFiles/runtime/dotnet.exe")) || !File.Exists(Path.Combine(root, "小阳的冒险岛2.exe"))) throw new InvalidDataException();
        File.Delete(part);
        }
    }
    private static Dictionary<string, object> VerifyDocument(string document)
    {
        if (document.Length > 32768) throw new InvalidDataException();
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> envelope = serializer.Deserialize<Dictionary<string, object>>(document);
        // The signature covers the decoded payload bytes. The payload is parsed only after it
        // verifies.
        byte[] payload = Convert.FromBase64String((string)envelope["Payload"]);
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
        {
            key.PersistKeyInCsp = false;
            key.FromXmlString(InstallerConfig.PublicKey);
            if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String((string)envelope["Signature"]))) throw new InvalidDataException();
        }
        return serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
    }
    private static string Safe(string root, string relative)
    {
        // Only relative paths with forward slashes and no empty, "." or ".." segment are accepted;
        // "a//b" is refused.
        if (relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") || Array.Exists(relative.Split('/'), delegate(string p) { return p == "." || p == ".." || p == ""; })) throw new InvalidDataException();
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling such as "C:\Game2" from passing for root
        // "C:\Game".
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(full));
        // Every existing ancestor up to the drive root must not be a reparse point.
        while (directory != null) { if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(); directory = directory.Parent; }
        if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
        return full;
    }
}
