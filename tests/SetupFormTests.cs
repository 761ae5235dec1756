/*
 * Drives the setup window end to end against an HttpListener on a free local port. Each test sets
 * the download address through an environment variable, and Run starts a background thread that
 * answers every request with bytes the test chooses. Run then pumps the WinForms message loop
 * until the window closes or shows the expected text. The query string of each request is recorded
 * in seen, so tests can check how a link was rewritten. Success shows either as a new line in the
 * temp log written by the started installer or as the contents of the result file; Dispose clears
 * that file and the variable between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Each job of the setup window, run through the real SetupForm against a share host on 127.0.0.1.
public class SetupFormTests : IDisposable
{
    static readonly string Temp = Path.GetTempPath();
    readonly HttpListener host = new HttpListener();
    /// <summary>
    /// Filled on the listener thread and read by asserts on the test thread, hence the lock around
    /// Add.
    /// </summary>
    readonly List<string> seen = new List<string>();
    /// <summary>
    /// A fresh name per test instance, so one test never reads another test's result.
    /// </summary>
    readonly string link, result = Path.Combine(Temp, Guid.NewGuid().ToString("N"));

    public SetupFormTests()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped at once so HttpListener
        // can claim that same port later.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        link = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
    }

    public void Dispose()
    {
        host.Close();
        File.Delete(result);
        Environment.SetEnvironmentVariable("CLUTCH_TINY_TEST_OUT", null);
    }

    // Starts the host (unless serve is null), which answers each request with serve's bytes, then shows
    // the window for link + path and pumps it until it closes or shows `until`.
    SetupForm Run(string path, Func<HttpListenerContext, byte[]> serve, string until = "Try again")
    {
        // With serve null nothing listens on link, which gives the "nobody" case a refused
        // connection.
        if (serve != null)
        {
            host.Prefixes.Add(link);
            host.Start();
            new Thread(delegate ()
            {
                // After Dispose closes the host, GetContext throws; the empty catch absorbs that
                // and the loop ends because IsListening is now false.
                while (host.IsListening)
                    try
                    {
                        var c = host.GetContext();
                        lock (seen) seen.Add(c.Request.Url.Query);
                        var b = serve(c);
                        // A null from serve means the handler already set a status or wrote the
                        // body itself, so only Close remains.
                        if (b != null)
                        {
                            c.Response.ContentLength64 = b.Length;
                            c.Response.OutputStream.Write(b, 0, b.Length);
                        }
                        c.Response.Close();
                    }
                    catch { }
            }) { IsBackground = true }.Start();
        }
        Environment.SetEnvironmentVariable("CLUTCH_TINY_TEST_URL", link + path);
        var f = new SetupForm();
        f.Show();
        // The default "Try again" is the button text a failed download leaves, so failure tests
        // stop pumping as soon as the error shows.
        Pump(() => !f.Visible || Says(f).Contains(until));
        return f;
    }

    static void Pump(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        // After 30 seconds Pump gives up, so a stuck window fails an assert instead of hanging the
        // run.
        while (!done() && sw.Elapsed.TotalSeconds < 30)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    static string Says(Control c)
    {
        // Joins the text of a control and every descendant with "|", so asserts can find a message
        // anywhere in the window.
        return c.Text + "|" + string.Join("|", c.Controls.Cast<Control>().Select(Says));
    }

    static byte[] Exe(int size)
    {
        // Only the "MZ" header bytes are set and the rest stay zero: a file that looks like an
        // executable of the given size.
        var b = new byte[size];
        b[0] = (byte)'M';
        b[1] = (byte)'Z';
        return b;
    }

    static byte[] Zip(Dictionary<string, byte[]> entries)
    {
        var m = new MemoryStream();
        using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
            foreach (var e in entries)
                using (var s = z.CreateEntry(e.Key).Open()) s.Write(e.Value, 0, e.Value.Length);
        return m.ToArray();
    }

    [Fact]
    public void DownloadsAndStartsTheInstaller()
    {
        string log = Path.Combine(Temp, "installer-started.log");
        int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        var exe = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(SetupFormTests).Assembly.Location), "Installer.exe"));
        // Padding to 6 << 20 = 6,291,456 bytes keeps the real installer runnable while making it
        // far larger than the 1000-byte "small" case.
        Array.Resize(ref exe, 6 << 20);
        var f = Run("www.dropbox.com/s/setup.exe?dl=0", c => exe);
        Pump(() => File.Exists(log) && File.ReadAllLines(log).Length > before);
        Assert.False(f.Visible);
        // Exactly one request, with ?dl=0 rewritten to ?dl=1.
        Assert.Equal(new[] { "?dl=1" }, seen);
        string started = File.ReadAllLines(log).Skip(before).Single();
        Assert.StartsWith(Temp, started);
        Assert.EndsWith(".exe", started);
    }

    [Fact]
    public void UnpacksAZippedInstaller()
    {
        Environment.SetEnvironmentVariable("CLUTCH_TINY_TEST_OUT", result);
        // The expected "OK 5300000" shows Setup.exe (5,300,000 bytes) is chosen over the 1000-byte
        // tools/helper.exe and the readme.
        Run("setup.zip", c => Zip(new Dictionary<string, byte[]> { ["readme.txt"] = new byte[100], ["tools/helper.exe"] = Exe(1000), ["Setup.exe"] = Exe(5300000) }));
        Assert.Equal("OK 5300000", File.ReadAllText(result));
    }

    [Theory]
    [InlineData("404", "isn't working")]
    [InlineData("429", "Too many people")]
    [InlineData("460", "Too many people")]
    [InlineData("500", "(error 500)")]
    [InlineData("nobody", "Check your internet connection")]
    [InlineData("page", "didn't give the installer file")]
    [InlineData("small", "didn't give the installer file")]
    [InlineData("zip", "didn't contain")]
    public void ReportsAFailedDownload(string answer, string reason)
    {
        var f = Run("setup.exe", answer == "nobody" ? null : (Func<HttpListenerContext, byte[]>)(c =>
        {
            if (answer == "page") return Encoding.ASCII.GetBytes("<html>Sign in to download</html>".PadRight(6 << 20));
            if (answer == "small") return Exe(1000);
            if (answer == "zip") return Zip(new Dictionary<string, byte[]> { ["readme.txt"] = new byte[100] });
            c.Response.StatusCode = int.Parse(answer);
            return null;
        }));
        Assert.Contains(reason, Says(f));
        Assert.Contains("Download failed", Says(f));
        Assert.Equal("Try again", ((Button)f.CancelButton).Text);
    }

    [Fact]
    public void TriesAgain()
    {
        Environment.SetEnvironmentVariable("CLUTCH_TINY_TEST_OUT", result);
        int calls = 0;
        var f = Run("setup.exe", c =>
        {
            // calls counts requests: the first gets a 404, the retry gets a 6 MiB executable.
            if (calls++ > 0) return Exe(6 << 20);
            c.Response.StatusCode = 404;
            return null;
        });
        f.CancelButton.PerformClick();
        Pump(() => !f.Visible);
        Assert.StartsWith("OK ", File.ReadAllText(result));
    }

    [Fact]
    public void Cancels()
    {
        var before = Directory.GetFiles(Temp, "*-Setup-*.exe");
        var f = Run("setup.exe", c =>
        {
            // Announces 100 MiB but sends 64 KiB every 50 ms, up to 1600 times, so the download is
            // still running when Cancel is clicked.
            c.Response.ContentLength64 = 100 << 20;
            for (int i = 0; i < 1600 && host.IsListening; i++)
            {
                c.Response.OutputStream.Write(new byte[65536], 0, 65536);
                Thread.Sleep(50);
            }
            return null;
        }, "Downloading:");
        f.CancelButton.PerformClick();
        // Cancelling must both close the window and delete the partial file, compared against the
        // files present beforehand.
        Pump(() => !f.Visible && !Directory.GetFiles(Temp, "*-Setup-*.exe").Except(before).Any());
        Assert.False(f.Visible);
        Assert.Empty(Directory.GetFiles(Temp, "*-Setup-*.exe").Except(before));
    }

    [Theory]
    [InlineData("www.dropbox.com/s/setup.exe?dl=0", "?dl=1")]
    [InlineData("www.dropbox.com/s/setup.exe", "?dl=1")]
    [InlineData("www.dropbox.com/s/setup.exe?rlkey=k", "?rlkey=k&dl=1")]
    [InlineData("files/setup.exe?dl=0", "?dl=0")]
    public void MakesShareLinksDirect(string path, string query)
    {
        // A 404 keeps each case to a single request, so seen holds just the rewritten query.
        Run(path, c =>
        {
            c.Response.StatusCode = 404;
            return null;
        });
        Assert.Equal(new[] { query }, seen);
    }
}
