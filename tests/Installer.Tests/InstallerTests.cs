using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Runs Installer.Main against the stand-in AdventureServer, with stubs/Installer.exe.config as the settings.
public sealed class InstallerTests : IDisposable
{
    static readonly Assembly Program = Assembly.Load("Installer");
    readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    string output;

    int Run(params string[] args)
    {
        TextWriter console = Console.Out; StringWriter writer = new StringWriter();
        // ExitCode is reset because Main only sets it on failure.
        Console.SetOut(writer); Environment.ExitCode = 0;
        try { Program.EntryPoint.Invoke(null, new object[] { args }); } finally { Console.SetOut(console); }
        output = writer.ToString();
        return Environment.ExitCode;
    }
    bool Installed { get { return File.Exists(Path.Combine(root, "小阳的冒险岛2.exe")) && File.Exists(Path.Combine(root, "GameFiles/runtime/dotnet.exe")); } }
    string Part(AdventureServer server) { Directory.CreateDirectory(Path.Combine(root, "GameFiles/.installer")); return Path.Combine(root, "GameFiles/.installer", server.Hash + ".part"); }
    public void Dispose() { Environment.ExitCode = 0; if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void TestInstallDownloadsVerifiesAndInstalls()
    {
        using (new AdventureServer()) Assert.Equal(0, Run("--test-install", root));
        Assert.Contains("Signed bootstrap downloaded, verified and installed.", output);
        Assert.True(Installed);
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "GameFiles/.installer"), "*.part"));
    }

    [Fact]
    public void TestInstallWithChannelGoesThroughTheChannel()
    {
        using (new AdventureServer()) Assert.Equal(0, Run("--test-install-with-channel", root));
        Assert.Contains("Channel and bootstrap downloaded, verified and installed.", output);
        Assert.True(Installed);
    }

    [Fact]
    public void WindowInstallsIntoTheChosenFolderStartsTheLauncherAndCloses()
    {
        using (new AdventureServer())
        {
            // WinForms needs an STA thread. With no arguments Main opens the window.
            Thread program = new Thread(() => Run());
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            // This waits up to 30 s for the window to appear.
            for (int i = 0; i < 300 && Application.OpenForms.Count == 0; i++) Thread.Sleep(100);
            Form window = Application.OpenForms[0];
            window.Invoke((Action)delegate {
                // Setting the private root field avoids the folder dialog.
                window.GetType().GetField("root", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, root);
                window.Controls.OfType<Button>().First(b => b.Text == "开启我的冒险").PerformClick();
            });
            // The window closes itself after starting the launcher, which ends Main.
            Assert.True(program.Join(60000));
        }
        for (int i = 0; i < 300 && !File.Exists(Path.Combine(root, "launched")); i++) Thread.Sleep(100);
        Assert.True(Installed);
        Assert.True(File.Exists(Path.Combine(root, "launched")));
    }

    [Fact]
    public void APartialDownloadResumesAndAnOverlongOneStartsOver()
    {
        using (AdventureServer server = new AdventureServer())
        {
            // A 1000-byte prefix must resume at offset 1000.
            File.WriteAllBytes(Part(server), server.Archive.Take(1000).ToArray());
            Assert.Equal(0, Run("--test-install", root));
            Assert.Equal(1000, server.Resumed);
            // One byte too many must discard the file and download from offset 0.
            File.WriteAllBytes(Part(server), server.Archive.Concat(new byte[1]).ToArray());
            Assert.Equal(0, Run("--test-install", root));
            Assert.Equal(0, server.Resumed);
        }
    }

    void Refused(AdventureServer server, string mode)
    {
        using (server) Assert.Equal(1, Run(mode, root));
        Assert.False(File.Exists(Path.Combine(root, "小阳的冒险岛2.exe")));
    }

    [Fact]
    public void AClosedChannelIsNotOpen()
    {
        Refused(new AdventureServer(false), "--test-install-with-channel");
        using (new AdventureServer(false))
        {
            // Install is called directly so the exception message can be checked.
            Task install = (Task)Program.GetType("Installer").GetMethod("Install").Invoke(null, new object[] { root, null, CancellationToken.None, false });
            Assert.Equal("AdventureNotOpen", Assert.Throws<InvalidOperationException>(() => install.GetAwaiter().GetResult()).Message);
        }
    }

    [Fact]
    public void DocumentsSignedWithAnotherKeyAreRefused() { Refused(new AdventureServer(key: new RSACryptoServiceProvider(2048)), "--test-install"); }

    [Fact]
    public void AnArchiveWithAnotherHashIsRefusedAndDeleted()
    {
        AdventureServer server = new AdventureServer();
        // 1000 bytes that are not a prefix of the archive are resumed, then fail the hash and are
        // deleted.
        File.WriteAllBytes(Part(server), new byte[1000]);
        Refused(server, "--test-install");
        Assert.False(File.Exists(Part(server)));
    }

    [Theory]
    [InlineData("client/patch.dat")]
    [InlineData("../escape.txt")]
    public void ArchivesWithForbiddenEntriesAreRefused(string entry)
    {
        Refused(new AdventureServer(archive: AdventureServer.Launcher(entry)), "--test-install");
        Assert.False(File.Exists(Path.Combine(root, entry)));
    }

    [Fact]
    public void AnOriginWithAnotherCertificateIsRefused()
    {
        // The channel run overwrites the static pin, so it is restored for later tests.
        FieldInfo pinned = Program.GetType("Installer").GetField("fingerprint", BindingFlags.NonPublic | BindingFlags.Static);
        object fingerprint = pinned.GetValue(null);
        try { Refused(new AdventureServer(fingerprint: new string('0', 64)), "--test-install-with-channel"); }
        finally { pinned.SetValue(null, fingerprint); }
    }
}
