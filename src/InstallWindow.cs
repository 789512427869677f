using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

sealed class InstallWindow : Form {
    readonly Label status = new Label();
    readonly Label location = new Label();
    readonly Button begin = new Button();
    readonly Button cancel = new Button();
    readonly Button choose = new Button();
    CancellationTokenSource cancellation;
    /// <summary>
    /// Default install root; the choose button can replace it. Install makes it absolute before
    /// use.
    /// </summary>
    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalrivikAdventure");

    public InstallWindow() {
        Icon = new Icon(typeof(Installer).Assembly.GetManifestResourceStream("app.ico"));
        Text = "小阳的冒险岛2 · 冒险启程";
        ClientSize = new Size(640, 430);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(250, 246, 225);
        Font = new Font("Microsoft YaHei UI", 10);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        var logo = new PictureBox { Bounds = new Rectangle(28, 15, 240, 126), SizeMode = PictureBoxSizeMode.Zoom };
        logo.Image = Image.FromStream(typeof(Installer).Assembly.GetManifestResourceStream("logo.png"));
        Controls.Add(logo);
        Controls.Add(new Label { Text = "安装游戏启动器", Font = new Font(Font.FontFamily, 18, FontStyle.Bold), AutoSize = true, Location = new Point(30, 150), ForeColor = Color.FromArgb(73, 91, 56) });
        Controls.Add(new Label { Text = "先准备轻量启动器，登录后分批下载游戏资源。\n支持暂停续传，让下一次出发更轻松。", AutoSize = true, Location = new Point(32, 196) });
        location.SetBounds(32, 253, 460, 24); location.AutoEllipsis = true; location.Text = root; Controls.Add(location);
        choose.Text = "安装位置"; choose.SetBounds(506, 249, 100, 30);
        choose.Click += delegate {
            using (var dialog = new FolderBrowserDialog { SelectedPath = root, Description = "选择小阳的冒险岛2安装位置" })
                if (dialog.ShowDialog(this) == DialogResult.OK) { root = dialog.SelectedPath; location.Text = root; }
        }; Controls.Add(choose);
        status.SetBounds(32, 291, 570, 42); status.Text = "建议预留至少35GB空间。冒险开放安排，请留意官网公告。"; Controls.Add(status);
        begin.Text = "开启我的冒险"; begin.SetBounds(32, 348, 310, 48); begin.BackColor = Color.FromArgb(245, 187, 77); begin.FlatStyle = FlatStyle.Flat;
        cancel.Text = "暂停"; cancel.SetBounds(362, 348, 120, 48); cancel.Enabled = false;
        // begin and choose stay disabled for the whole run, so only one Install runs from this
        // window at a time.
        begin.Click += async delegate {
            cancellation = new CancellationTokenSource(); choose.Enabled = begin.Enabled = false; cancel.Enabled = true;
            // Progress<T> created here on the UI thread posts each report back to it, so status
            // can be set from the download loop.
            var progress = new Progress<string>(s => status.Text = s);
            bool launched = false;
            try {
                await Installer.Install(root, progress, cancellation.Token, false);
                status.Text = "启动器准备完成，欢迎来到冒险岛！";
                Process.Start(Path.Combine(root, "小阳的冒险岛2.exe")); launched = true;
            } catch (Exception error) {
                // Cancellation is checked first because a pause can surface as any exception, such
                // as an aborted request. "AdventureNotOpen" is the message Install throws for a
                // closed channel.
                status.Text = cancellation.IsCancellationRequested ? "已暂停，下次将继续下载。" : error.Message == "AdventureNotOpen" ? "冒险资源尚未开放，请留意官网公告。" : "暂时无法准备启动器，请稍后重试，并留意官网开放公告。";
            } finally { cancellation.Dispose(); cancellation = null; choose.Enabled = begin.Enabled = true; cancel.Enabled = false; }
            // Close comes after the finally block; earlier, FormClosing would still see a running
            // install and veto it.
            if (launched) Close();
        }; cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); };
        // Closing during an install only requests a pause and keeps the window open. The user must
        // close again once the finally block has run.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (cancellation != null) { cancellation.Cancel(); e.Cancel = true; status.Text = "正在暂停，请稍后关闭窗口。"; } };
        Controls.Add(begin); Controls.Add(cancel);
    }
}
/// <summary>
/// Each setting in the app config overrides the default beside it. PublicKey verifies both the
/// channel and the bootstrap documents.
/// </summary>
static class InstallerConfig {
    public static readonly string ChannelUrl = ConfigurationManager.AppSettings["ChannelUrl"] ?? "https://channel-host.example/downloads/channel.json";
    public static readonly string Origin = ConfigurationManager.AppSettings["Origin"] ?? "https://203.0.113.15:24444/";
    public static readonly string Fingerprint = ConfigurationManager.AppSettings["Fingerprint"] ?? "5A4D2D8C73DC3405BB476F51AE0523B3C60831D67460083C629CDF27B7AEDAEA";
    public static readonly string PublicKey = ConfigurationManager.AppSettings["PublicKey"] ?? "<RSAKeyValue><Modulus>oJIyEve3WE+hYoZA6vzb1qYdGZAUyalczSV2S54BF+jQVNn5OMEL3H3dRKF1P6qRNyb3XN5kBTkAEwHJlmbd5N8PhdJlBuxdYFSuDyCPMd7rtXZMHQAdeq4H3sJlAxI5T29SOrPC3Actp3HAylP3hf5kJgMy48tPBF4Y+3A/k2lZIaBOwynC3QitUfQ0oonSAV/pkzRM/m/MXpvfaRY2TtbAoaN8PFLUAaomsF4rOymClzOj2gXMW88Kt7A4/HEku1Dge6Zb+qm9kUdhsUEC6U8GJek/CUnbJDJ5G2un75fEJZW4T+abFDH5nv8XnXqZHuchM4IvLdCFVFmYUf9R0/EKS8MRz0l7PkW6eu5EUJXlCjhwntvP/yNZo9Zb2dpmSVWrajS2EzAP/7qRFOgKSHD1UKRu16WM3FcILMJXX+o/88sQpfzkgrXRrmDcpOwyGQLGJHCYnxrFFt1aQYjxB6JVEdBmNOFCHG/eOHwO2LE1j0CwNuq5oHFk7iTa4ihR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
