/*
 * Tests DesktopUpdates against the test server and against ReleaseServer, a minimal HTTPS
 * responder that serves release metadata and a file of the test's choosing. Check runs the updater
 * inside Ui.Run on a bare form and toolbar. It repeats the automatic check until a message box
 * opens, may click the update button, and waits for the button to be enabled again. The tests then
 * compare the message box texts, the button label, whether the exit callback ran and what was left
 * in the updates folder.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IPAM.Desktop;

public class UpdatesTests
{
    /// <summary>
    /// An HTTPS endpoint on localhost with the server stand-in's certificate that publishes the
    /// release metadata given, for the releases that the stand-in, computing it from a real file,
    /// never publishes; any other path gets the file's bytes.
    /// </summary>
    sealed class ReleaseServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back below.
        /// </summary>
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        internal readonly Uri Uri;

        internal ReleaseServer(string release, byte[] file)
        {
            listener.Start();
            Uri = new Uri("https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            // Uses the test server's certificate and empty password, so the updater accepts the
            // TLS connection just as it does with the test server.
            var certificate = new X509Certificate2(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local/state/ipam-server/cert.pfx"), "");
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Connections are handled one at a time, one request each; "Connection: close"
                    // tells the client not to reuse it.
                    using var client = await listener.AcceptTcpClientAsync();
                    using var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(certificate);
                    var reader = new StreamReader(tls);
                    // The request line "GET /path HTTP/1.1" split on spaces gives the path, and
                    // the headers are then skipped up to the blank line.
                    var path = (await reader.ReadLineAsync()).Split(' ')[1];
                    while ((await reader.ReadLineAsync())?.Length > 0) { }
                    var body = path == "/desktop-app/release" ? Encoding.UTF8.GetBytes(release) : file;
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    await tls.WriteAsync(head, 0, head.Length);
                    await tls.WriteAsync(body, 0, body.Length);
                }
            });
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends the serving loop.
        /// </summary>
        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// For example, Release("1.2.0", "abc", 10) gives download_url "/desktop-app/update/abc" unless
    /// a url is passed.
    /// </summary>
    static string Release(string version, string sha256, long size, string url = "") =>
        "{\"release\":{\"version\":\"" + version + "\",\"sha256\":\"" + sha256 + "\",\"size\":" + size + ",\"download_url\":\"" + (url.Length > 0 ? url : "/desktop-app/update/" + sha256) + "\"}}";

    /// <summary>
    /// Makes the updater as MainWindow does, checks once its first automatic check is done and,
    /// when asked, presses its toolbar button to download.
    /// </summary>
    static List<string> Check(Uri server, Action<ToolStripItem, bool> check, bool download = false)
    {
        // Set by the exit callback that DesktopUpdates calls after starting a download.
        var exited = false;
        return Ui.Run(async () =>
        {
            using var window = new Form();
            var toolbar = new ToolStrip();
            using var tray = new NotifyIcon();
            using var updates = new DesktopUpdates(server, window, toolbar, tray, () => exited = true, () => { });
            // Checks up to 100 times, 100 ms apart, until any message box has opened; Ui.Run
            // answers it Yes.
            for (var i = 0; i < 100 && Ui.Messages.Count == 0; i++)
            {
                await updates.Check(true);
                await Task.Delay(100);
            }
            // The updater adds its button as the toolbar's first item.
            var button = toolbar.Items[0];
            if (download) button.PerformClick();
            // The button is disabled while a download runs, so Enabled marks the end of it.
            await Ui.Until(() => button.Enabled, "The download did not finish.");
            check(button, exited);
        }, DialogResult.Yes);
    }

    [Fact]
    public void TheStandInsReleaseIsOfferedAndTheSameBuildIsUpToDate()
    {
        // The test server's release names this build's version, so the button offers it; the
        // ReleaseServer then publishes the running file's own hash and size, and that counts as up
        // to date.
        Assert.Equal("A new Windows app is available. Click Update app to download and restart.", Check(Ui.Server, (button, _) => Assert.Equal("Update app · " + DesktopInstaller.Version, button.Text)).Single());
        var current = File.ReadAllBytes(Application.ExecutablePath);
        using var server = new ReleaseServer(Release("1.0.0", Ui.Sha256(current), current.Length), current);
        Assert.Equal("The Windows app is up to date.", Check(server.Uri, (button, _) => Assert.Equal("App up to date", button.Text)).Single());
    }

    [Theory]
    [InlineData("1.2.0", "ABC", 10, "", "Update check failed: Invalid update checksum or size.")]
    [InlineData("1.2.0", "", 0, "", "Update check failed: Invalid update checksum or size.")]
    [InlineData("1.2.0", "", 200 * 1024 * 1024 + 1, "", "Update check failed: Invalid update checksum or size.")]
    [InlineData("1.2.0", "", 10, "https://127.0.0.1/desktop-app/update/", "Update check failed: The update points outside the configured server.")]
    [InlineData("1.2.0", "", 10, "/desktop-app/other/", "Update check failed: The update points outside the configured server.")]
    [InlineData("1.0.0", "", 10, "", "This server offers an older desktop build. Automatic downgrade was not performed.")]
    public void TheCheckRefusesBadReleases(string version, string sha256, long size, string url, string message)
    {
        // An empty hash becomes 64 "a" characters, a well-formed value, so only the case's other
        // field is wrong.
        sha256 = sha256.Length > 0 ? sha256 : new string('a', 64);
        using var server = new ReleaseServer(Release(version, sha256, size, url.Length > 0 ? url + sha256 : ""), []);
        // After any refusal, the button keeps its neutral label.
        Assert.Equal(message, Check(server.Uri, (button, _) => Assert.Equal("App updates", button.Text)).Single());
    }

    [Theory]
    [InlineData(11, "Update failed: Update size exceeds the published value.")]
    [InlineData(9, "Update failed: Incomplete download.")]
    [InlineData(10, "Update failed: Update checksum mismatch. The update was not installed.")]
    public void TheDownloadIsCheckedForSizeAndHash(int length, string message)
    {
        var published = Encoding.ASCII.GetBytes("0123456789");
        // The published hash and size are those of "0123456789" (10 bytes); the file served is 11,
        // 9 or 10 "x" bytes: too long, too short, or the right length with a wrong hash.
        using var server = new ReleaseServer(Release("1.2.0", Ui.Sha256(published), published.Length), Encoding.ASCII.GetBytes(new string('x', length)));
        var messages = Check(server.Uri, (_, exited) => Assert.False(exited), true);
        Assert.Equal(message, messages.Last());
        // A refused download leaves no executable in updates/<hash>.
        Assert.False(File.Exists(Path.Combine(DesktopInstaller.Root, "updates", Ui.Sha256(published), "IPAM.Desktop.exe")));
    }

    [Fact]
    public void AVerifiedDownloadIsStartedAndTheAppExits()
    {
        var program = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        // Builds an empty program, which exits at once when the updater starts it.
        new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = program }, "static class P { static void Main() { } }");
        var published = File.ReadAllBytes(program);
        using var server = new ReleaseServer(Release("1.2.0", Ui.Sha256(published), published.Length), published);
        Check(server.Uri, (_, exited) => Assert.True(exited), true);
        // The installed copy in updates/<hash>/IPAM.Desktop.exe has exactly the published hash.
        Assert.Equal(Ui.Sha256(published), DesktopInstaller.Hash(Path.Combine(DesktopInstaller.Root, "updates", Ui.Sha256(published), "IPAM.Desktop.exe")));
    }
}
