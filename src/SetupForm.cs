/*
 * Downloads an installer on a background thread and then starts it, showing progress in a fixed
 * dialog. Showing the form calls StartDownload, which resets the labels and starts Download on a
 * new thread. Download saves the file to the temp folder, unpacks it if it is a zip, checks it,
 * launches it and closes the form. Every control update from that thread goes through UI. The
 * shared cancel flag stops the read loop, and any other error turns the button into Try again,
 * which calls StartDownload again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;

class SetupForm : Form
{
    readonly Label heading, subheading, status;
    readonly ProgressBar bar;
    readonly Button action;
    /// <summary>
    /// Set on the UI thread when a download fails, so the button retries instead of cancelling.
    /// </summary>
    bool failed;
    /// <summary>
    /// Written by the UI thread and read by the download thread, hence volatile; each new start
    /// clears it.
    /// </summary>
    volatile bool cancel;

    public SetupForm()
    {
        Text = "Clutch Macro Setup";
        ClientSize = new Size(497, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont;
        BackColor = SystemColors.Control;
        // Kept outside the try so the header logo is added only when the executable's icon could
        // be read.
        Icon icon = null;
        try
        {
            icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Icon = icon;
        }
        catch { }

        var top = new Panel { Location = new Point(0, 0), Size = new Size(497, 58), BackColor = Color.White };
        heading = new Label { Text = "Downloading " + Cfg.App, Font = new Font(Font, FontStyle.Bold), Location = new Point(14, 10), AutoSize = true };
        subheading = new Label { Text = "Please wait while the latest version of " + Cfg.App + " is downloaded.", Location = new Point(24, 30), AutoSize = true };
        top.Controls.Add(heading);
        top.Controls.Add(subheading);
        if (icon != null)
        {
            var logo = new PictureBox { Size = new Size(40, 40), Location = new Point(445, 9), SizeMode = PictureBoxSizeMode.Zoom };
            try { logo.Image = new Icon(icon, 48, 48).ToBitmap(); } catch { }
            top.Controls.Add(logo);
        }
        var line = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(0, 58), Size = new Size(497, 2) };

        status = new Label { Text = "Connecting...", Location = new Point(24, 92), Size = new Size(450, 40) };
        bar = new ProgressBar { Location = new Point(24, 136), Size = new Size(450, 18), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        var note = new Label { Text = "When the download finishes, " + Cfg.App + " Setup opens so you can choose where to install it.", Location = new Point(24, 170), Size = new Size(450, 36), ForeColor = SystemColors.GrayText };

        var footerLine = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(84, 311), Size = new Size(405, 2) };
        var footer = new Label { Text = Cfg.App + " Setup", ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(8, 304) };
        action = new Button { Text = "Cancel", Size = new Size(75, 23), Location = new Point(410, 326), UseVisualStyleBackColor = true };
        action.Click += delegate
        {
            // The one button cancels while a download runs and retries after a failure; cancelling
            // closes the form, and the thread stops at its next check.
            if (failed) StartDownload(); else { cancel = true; Close(); }
        };
        CancelButton = action;

        Controls.AddRange(new Control[] { top, line, status, bar, note, footer, footerLine, action });
        footer.BringToFront();
        // Starting on Shown gives the form a window handle before the thread's first BeginInvoke.
        Shown += delegate { StartDownload(); };
        FormClosing += delegate { cancel = true; };
    }

    void UI(Action a)
    {
        // BeginInvoke queues the update without waiting, so the download thread never blocks on
        // the UI; the catch drops updates that arrive while the form is closing.
        try { if (!IsDisposed) BeginInvoke(a); } catch { }
    }

    void StartDownload()
    {
        failed = false;
        cancel = false;
        action.Text = "Cancel";
        heading.Text = "Downloading " + Cfg.App;
        subheading.Text = "Please wait while the latest version of " + Cfg.App + " is downloaded.";
        status.Text = "Connecting...";
        bar.Style = ProgressBarStyle.Marquee;
        // Being a background thread, it does not keep the process alive after the form closes.
        new Thread(Download) { IsBackground = true }.Start();
    }

    static string DirectLink(string url)
    {
        // Dropbox share links show a web page instead of the file when downloaded directly;
        // this switches them to the direct download.
        if (url.Contains("dropbox.com"))
        {
            if (url.Contains("dl=0")) return url.Replace("dl=0", "dl=1");
            // A link ending in ?rlkey=x gains &dl=1, and one with no query gains ?dl=1; links on
            // other hosts pass through unchanged.
            if (!url.Contains("dl=1")) return url + (url.Contains("?") ? "&" : "?") + "dl=1";
        }
        return url;
    }

    void Download()
    {
        // An eight-hex-digit random suffix gives each attempt its own temp file, so a retry cannot
        // collide with an earlier file.
        string file = Path.Combine(Path.GetTempPath(), Cfg.App.Replace(" ", "") + "-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
        try
        {
            // Asks for TLS 1.2 and 1.3, and falls back to 1.2 alone where the runtime rejects the
            // pair.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // When the CLUTCH_TINY_TEST_URL environment variable is set, it replaces the
            // configured link.
            var req = (HttpWebRequest)WebRequest.Create(DirectLink(Environment.GetEnvironmentVariable("CLUTCH_TINY_TEST_URL") ?? Cfg.Url));
            req.UserAgent = "SoltaVanSetup/1.0";
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 10;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (var response = req.GetResponse())
            using (var src = response.GetResponseStream())
            using (var dst = File.Create(file))
            {
                long total = response.ContentLength;
                // ContentLength is -1 when the server sends no length; the bar then stays a
                // marquee and only the size so far is shown.
                if (total > 0)
                    UI(delegate { bar.Style = ProgressBarStyle.Continuous; bar.Maximum = 1000; });
                long read = 0;
                var buf = new byte[81920];
                var sw = Stopwatch.StartNew();
                long lastUi = 0;
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked after each read returns, so the exception jumps to the handler that
                    // only deletes the partial file.
                    if (cancel) throw new OperationCanceledException();
                    dst.Write(buf, 0, n);
                    read += n;
                    // Limits updates to about one per 150 ms instead of one per 80 KB buffer.
                    if (sw.ElapsedMilliseconds - lastUi > 150)
                    {
                        lastUi = sw.ElapsedMilliseconds;
                        double mb = read / 1048576.0;
                        // The 0.1 s floor avoids dividing by zero at the start; 30 MB after 12 s
                        // gives 2.5 MB/s.
                        double spd = mb / Math.Max(0.1, sw.Elapsed.TotalSeconds);
                        string line = total > 0 ? string.Format("Downloading: {0:0} MB of {1:0} MB  ({2:0.0} MB/s)", mb, total / 1048576.0, spd) : string.Format("Downloading: {0:0} MB  ({1:0.0} MB/s)", mb, spd);
                        // The copy freezes the count for the queued delegate, since read keeps
                        // changing.
                        long r = read;
                        UI(delegate
                        {
                            status.Text = line;
                            // The bar runs from 0 to 1000: 50 MB of 200 MB gives 50 × 1000 / 200 =
                            // 250, and Math.Min caps it if more arrives than announced.
                            if (total > 0) bar.Value = (int)Math.Min(1000, r * 1000 / total);
                        });
                    }
                }
            }

            // Some big files are provided as a zip - unpack the installer inside
            bool archive;
            // Reopened after the writer is disposed, the file's first two bytes are compared with
            // the ZIP signature.
            using (var check = File.OpenRead(file)) archive = check.Length > 2 && check.ReadByte() == 0x50 && check.ReadByte() == 0x4B;
            if (archive)
            {
                UI(delegate { status.Text = "Unpacking..."; });
                string exe = file + ".exe";
                using (var zip = ZipFile.OpenRead(file))
                {
                    ZipArchiveEntry entry = null;
                    // Picks the largest .exe entry anywhere in the archive, ignoring case; on a
                    // tie the first one wins.
                    foreach (var e in zip.Entries)
                        if (e.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && (entry == null || e.Length > entry.Length))
                            entry = e;
                    if (entry == null) throw new Exception("The download didn't contain the " + Cfg.App + " installer. Ask in the Discord for help.");
                    using (var s = entry.Open())
                    using (var o = File.Create(exe)) s.CopyTo(o);
                }
                TryDelete(file);
                // From here on, the checks, the launch and the cleanup use the extracted file.
                file = exe;
            }

            var fi = new FileInfo(file);
            bool valid;
            using (var check = File.OpenRead(file)) valid = check.Length > 2 && check.ReadByte() == 0x4D && check.ReadByte() == 0x5A;
            // The file must have the executable signature and be at least 5 MB, so a web page or a
            // truncated file is rejected here.
            if (!valid || fi.Length < 5 * 1024 * 1024)
                throw new Exception("The download link didn't give the installer file. It may have been moved, or it has hit its daily download limit. Try again later or ask in the Discord.");

            UI(delegate
            {
                status.Text = "Download complete. Starting " + Cfg.App + " Setup...";
                if (bar.Style == ProgressBarStyle.Continuous) bar.Value = bar.Maximum;
            });

            // If this names a file, it receives OK and the byte count, and the download is deleted
            // rather than run.
            string testOut = Environment.GetEnvironmentVariable("CLUTCH_TINY_TEST_OUT");
            if (!string.IsNullOrEmpty(testOut))
            {
                File.WriteAllText(testOut, "OK " + fi.Length);
                TryDelete(file);
                UI(delegate { Close(); });
                return;
            }

            var psi = new ProcessStartInfo(file) { UseShellExecute = true };
            Process.Start(psi);
            // Shell execution opens the file as Explorer would, and setup keeps running after this
            // form closes.
            UI(delegate { Close(); });
        }
        catch (OperationCanceledException)
        {
            TryDelete(file);
        }
        catch (Exception ex)
        {
            TryDelete(file);
            // Both paths are tried because the failure may come before or after unpacking.
            TryDelete(file + ".exe");
            // Web failures that have no HTTP response get the connection message; other errors,
            // including the two thrown above, show their own text.
            string msg = ex is WebException ? "Couldn't download " + Cfg.App + ". Check your internet connection and try again." : ex.Message;
            var we = ex as WebException;
            if (we != null && we.Response is HttpWebResponse)
            {
                int code = (int)((HttpWebResponse)we.Response).StatusCode;
                we.Response.Close();
                if (code == 429 || code == 460)
                    msg = "Too many people are downloading right now. Try again in a little while.";
                else if (code == 404)
                    msg = "The download link isn't working right now. Ask in the Discord for a new link.";
                else
                    msg = "Couldn't download " + Cfg.App + " (error " + code + "). Try again in a little while.";
            }
            UI(delegate
            {
                // Set on the UI thread together with the Try again text, so the button handler
                // sees both at once.
                failed = true;
                heading.Text = "Download failed";
                subheading.Text = Cfg.App + " could not be downloaded.";
                status.Text = msg;
                bar.Style = ProgressBarStyle.Continuous;
                bar.Value = 0;
                action.Text = "Try again";
            });
        }
    }

    static void TryDelete(string p)
    {
        // Errors are ignored so that cleanup never replaces the original failure or cancellation.
        try { if (File.Exists(p)) File.Delete(p); } catch { }
    }
}

static class Cfg
{
    public const string Url = "https://www.dropbox.com/scl/fi/placeholder/ClutchMacro-Setup-full.exe?rlkey=placeholder&dl=0";
    /// <summary>
    /// Used in every heading and message, and with its spaces removed in the temp file name.
    /// </summary>
    public const string App = "Clutch Macro";
}
