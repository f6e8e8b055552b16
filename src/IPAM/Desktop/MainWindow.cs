/*
 * Hosts the web interface of a configured IPAM server inside a WebView2 control, with a toolbar of
 * menus, a notification-area icon and a persistent per-server device credential. Start runs once
 * the window is shown: SetServer picks and normalizes the server address and loads the encrypted
 * profile, then the WebView2 environment is created in that server's own folder and its request
 * and navigation handlers are wired. Those handlers share the profile and the autoLoginAttempted,
 * navigating and reconnectNeeded flags with a 15-second timer that drives RetryConnection. Profile
 * changes are written back through SaveProfile each time, so a restart resumes the same state.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IPAM.Desktop;

internal sealed class MainWindow : Form
{
    private const string AppName = "Riverside Network Registry";
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, Padding = new(8), ImageScalingSize = new(20, 20) };
    private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPAM", "Desktop");
    /// <summary>
    /// Replaced by SetServer on each configuration. Until then it points nowhere useful, because
    /// profilePath stays empty.
    /// </summary>
    private DeviceProfile profile = new();
    private string profilePath = "";
    /// <summary>
    /// Normalized to scheme, host and port plus a trailing slash. The many server! uses rely on
    /// Start having run SetServer first.
    /// </summary>
    private Uri? server;
    private bool fullScreen;
    private FormWindowState previousState;
    private Rectangle previousBounds;
    /// <summary>
    /// autoLoginAttempted stops the login page from being filled and submitted in a loop.
    /// navigating and reconnectBusy keep the timer from acting mid-navigation or re-entering.
    /// autoTrust records that the server uses HTTPS.
    /// </summary>
    private bool autoLoginAttempted, reconnectNeeded, navigating, reconnectBusy, autoTrust;
    private readonly System.Windows.Forms.Timer reconnectTimer = new() { Interval = 15_000 };
    private readonly NotifyIcon tray = new();
    private DesktopUpdates? updates;
    private bool exitRequested;
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    public MainWindow()
    {
        Text = AppName;
        Width = 1400;
        Height = 900;
        MinimumSize = new(850, 600);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.Icon = Icon;
        // The tooltip text is clamped to its first 63 characters.
        tray.Text = AppName.Length > 63 ? AppName[..63] : AppName;
        tray.Visible = true;
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Show IPAM", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        trayMenu.Items.Add("Exit", null, (_, _) => { exitRequested = true; Close(); });
        tray.ContextMenuStrip = trayMenu;
        tray.DoubleClick += (_, _) => { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); };
        // A close by the user only hides the window to the tray. Other close reasons, or any path
        // that sets exitRequested first, let the form close for real.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing && !exitRequested)
            {
                e.Cancel = true;
                Hide();
                tray.ShowBalloonTip(2000, AppName, "IPAM is running in the notification area. Right-click its icon and choose Exit to close it.", ToolTipIcon.Info);
            }
        };
        FormClosed += (_, _) => { reconnectTimer.Dispose(); updates?.Dispose(); tray.Dispose(); };
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
        Controls.Add(toolbar);
        DesktopChrome.Apply(toolbar);
        var navigation = DesktopChrome.Menu(toolbar, "Navigate", "\uE80F", Color.FromArgb(224, 242, 254), Color.FromArgb(3, 105, 161));
        DesktopChrome.Item(navigation, "Back", "\uE72B", () => { if (web.CanGoBack) web.GoBack(); });
        DesktopChrome.Item(navigation, "Refresh", "\uE72C", () => web.Reload());
        navigation.DropDownItems.Add(new ToolStripSeparator());
        DesktopChrome.Item(navigation, "Dashboard", "\uE80F", () => Go("/dashboard"));
        DesktopChrome.Item(navigation, "Infrastructure Map", "\uE707", () => Go("/field-map"));
        DesktopChrome.Item(navigation, "Departments", "\uE902", () => Go("/departments"));
        var connection = DesktopChrome.Menu(toolbar, "Connection & account", "\uE77B", Color.FromArgb(224, 247, 239), Color.FromArgb(15, 118, 110));
        DesktopChrome.Item(connection, "Configure connection and login", "\uE713", RestartConfigured);
        DesktopChrome.Item(connection, "Keep this computer signed in", "\uE72E", () =>
        {
            // Persistent sign-in is refused over plain HTTP, because the device token and trust
            // headers are only ever attached to HTTPS requests.
            if (server!.Scheme != Uri.UriSchemeHttps) { MessageBox.Show(this, "Persistent sign-in requires HTTPS with a valid certificate. Configure the system HTTPS address first.", Text); return; }
            Go("/desktop-app/connect");
        });
        DesktopChrome.Item(connection, "Trusted computers", "\uE770", () => Go("/desktop-app/devices"));
        connection.DropDownItems.Add(new ToolStripSeparator());
        DesktopChrome.Item(connection, "Forget this computer", "\uE74D", Forget);
        var languages = DesktopChrome.Menu(toolbar, "Language / اللغة", "\uE774", Color.FromArgb(224, 242, 254), Color.FromArgb(3, 105, 161));
        DesktopChrome.Item(languages, "English", "\uE774", () => SelectLanguage("en"));
        DesktopChrome.Item(languages, "العربية", "\uE774", () => SelectLanguage("ar"));
        // The list is rebuilt from the server each time the menu opens. Redirects are disabled and
        // a 5-second timeout is set. Clear runs only after both awaits succeed, so any failure
        // leaves the previous items in place.
        languages.DropDownOpening += async (_, _) =>
        {
            if (web.CoreWebView2 is null || server is null) return;
            try
            {
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
                using var document = JsonDocument.Parse(await http.GetStringAsync(new Uri(server, "/desktop-app/languages")));
                var current = await web.CoreWebView2.ExecuteScriptAsync("document.documentElement.lang");
                languages.DropDownItems.Clear();
                foreach (var item in document.RootElement.GetProperty("languages").EnumerateArray())
                {
                    var code = item.GetProperty("code").GetString() ?? "";
                    // Accepts only two or three lowercase letters, optionally followed by an
                    // underscore and two capitals, such as en or pt_BR. Anything else is skipped
                    // before it can reach the locale script.
                    if (!Regex.IsMatch(code, "^[a-z]{2,3}(?:_[A-Z]{2})?$")) continue;
                    DesktopChrome.Item(languages, item.GetProperty("name").GetString() ?? code, "\uE774", () => SelectLanguage(code)).Checked = current == JsonSerializer.Serialize(code);
                }
            }
            catch { /* Preserve the static menu if the server or login page is unavailable. */ }
        };
        DesktopChrome.Item(DesktopChrome.Menu(toolbar, "View", "\uE740", Color.FromArgb(238, 232, 255), Color.FromArgb(109, 40, 217)), "Full screen", "\uE740", ToggleFullScreen).ShortcutKeyDisplayString = "F11";
        var application = DesktopChrome.Menu(toolbar, "Application", "\uE713", Color.FromArgb(255, 243, 220), Color.FromArgb(146, 90, 12));
        DesktopChrome.Item(application, "Repair installation", "\uE90F", Install);
        var launchAtLogin = DesktopChrome.Item(application, "Start with Windows", "\uE7E8", () => { });
        launchAtLogin.CheckOnClick = true;
        // The initial check state reflects whether the per-user Run value exists.
        launchAtLogin.Checked = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", "IPAM.Desktop", null) is not null;
        launchAtLogin.CheckedChanged += (_, _) =>
        {
            using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            if (launchAtLogin.Checked)
                key.SetValue("IPAM.Desktop", $"\"{Application.ExecutablePath}\"");
            else
                key.DeleteValue("IPAM.Desktop", false);
        };
        DesktopChrome.Item(application, "Trust server certificate", "\uE72E", () => DesktopCertificate.EnsureTrusted(true));
        application.DropDownItems.Add(new ToolStripSeparator());
        DesktopChrome.Item(application, "About · v" + DesktopInstaller.Version, "\uE946", ShowAbout);
        DesktopChrome.Item(application, "Exit application", "\uE8BB", () => { exitRequested = true; Close(); });
        KeyPreview = true;
        // The handler is attached both to the form, which sees keys through KeyPreview, and to the
        // WebView2 control. This lets F11 work wherever focus is, and Handled stops a second
        // toggle.
        KeyEventHandler hotkeys = (_, e) =>
        {
            if (!e.Handled && e.KeyCode == Keys.F11)
            {
                ToggleFullScreen();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };
        KeyDown += hotkeys;
        web.KeyDown += hotkeys;
        // Start waits for Shown so that its dialogs and message boxes have a visible owner window.
        Shown += async (_, _) => await Start();
    }

    private void ShowAbout()
    {
        using var about = new Form
        {
            Text = "About " + AppName,
            ClientSize = new(480, 330),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.FromArgb(245, 249, 255),
            Icon = Icon
        };
        var title = new Label { Text = AppName, Font = new("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(20, 43, 70), AutoEllipsis = true, Bounds = new(28, 25, 424, 42) };
        // Only the authority of the server, meaning scheme, host and port, is displayed.
        var body = new Label { Text = "WINDOWS APPLICATION  ·  Version " + DesktopInstaller.Version + "\n\nSecure desktop access to your IPAM system.\n\nConnected server: " + (server?.GetLeftPart(UriPartial.Authority) ?? "Not configured") + "\n\nUpdates are published by your system administrator.", Font = new("Segoe UI", 10), ForeColor = Color.FromArgb(71, 85, 105), Bounds = new(28, 85, 424, 168) };
        var updateButton = new Button { Text = "Check for updates", Bounds = new(28, 270, 200, 38), BackColor = Color.FromArgb(14, 116, 185), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // Does nothing when Start has not yet created the updater.
        updateButton.Click += async (_, _) => { if (updates != null) await updates.Check(true); };
        var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Bounds = new(342, 270, 110, 38) };
        about.Controls.AddRange(new Control[] { title, body, updateButton, close });
        about.AcceptButton = close;
        about.CancelButton = close;
        about.ShowDialog(this);
    }

    private void RestartConfigured()
    {
        // Forces the connection dialog. If the user cancels, nothing is restarted.
        if (!SetServer(true)) return;
        // Launches the installer target with --restart and this process id, then closes this
        // instance with exitRequested so it is not merely hidden.
        Process.Start(new ProcessStartInfo(DesktopInstaller.Target) { UseShellExecute = false, ArgumentList = { "--restart", Environment.ProcessId.ToString() } });
        exitRequested = true;
        Close();
    }

    private void Go(string path)
    {
        if (web.CoreWebView2 is not null) web.CoreWebView2.Navigate(new Uri(server!, path).AbsoluteUri);
    }

    private bool SameServer(Uri uri) => uri.Scheme == server!.Scheme
        && uri.IdnHost == server.IdnHost
        && uri.Port == server.Port;

    /// <summary>
    /// Returns false only when the user cancels the dialog. The file server.txt holds the last
    /// address, and Defaults.Url is used when that file does not exist.
    /// </summary>
    private bool SetServer(bool force = false)
    {
        Directory.CreateDirectory(root);
        var serverFile = Path.Combine(root, "server.txt");
        var value = File.Exists(serverFile) ? File.ReadAllText(serverFile).Trim() : Defaults.Url;
        string? entered = null, enteredPassword = null;
        // Kept so that the saved password is reused only when both the server and the login are
        // unchanged.
        var originalServer = server?.AbsoluteUri;
        // The dialog appears when forced or when the stored value is not an absolute URI. Inside
        // this block, server names the text box and not the field.
        if (force || !Uri.TryCreate(value, UriKind.Absolute, out _))
        {
            using var dialog = new Form { Text = "Configure IPAM connection", Width = 550, Height = 370, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
            var prompt = new Label { Text = "Server IP/domain URL (HTTPS for automatic sign-in)", Left = 16, Top = 16, Width = 500 };
            var server = new TextBox { Left = 16, Top = 45, Width = 490, Text = value };
            var loginLabel = new Label { Text = "Username or email", Left = 16, Top = 85, Width = 490 };
            var login = new TextBox { Left = 16, Top = 110, Width = 490, Text = profile.Login };
            var passwordLabel = new Label { Text = "Password (leave blank to keep saved password on this server)", Left = 16, Top = 150, Width = 500 };
            var password = new TextBox { Left = 16, Top = 175, Width = 490, UseSystemPasswordChar = true };
            var note = new Label { Text = "Saving signs in and trusts this computer. Credentials are encrypted for your Windows account. Clear the username to remove saved login details.", Left = 16, Top = 218, Width = 490, Height = 45 };
            var accept = new Button { Text = "Save and connect", Left = 350, Top = 276, Width = 156, DialogResult = DialogResult.OK };
            // Editing the address clears the login and password boxes, so credentials typed for
            // one server are not submitted to another.
            server.TextChanged += (_, _) => { login.Clear(); password.Clear(); };
            dialog.Controls.AddRange(new Control[] { prompt, server, loginLabel, login, passwordLabel, password, note, accept });
            dialog.AcceptButton = accept;
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            value = server.Text.Trim();
            entered = login.Text.Trim();
            enteredPassword = password.Text;
        }
        if (!value.Contains("://")) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not "https" and not "http" || !string.IsNullOrEmpty(uri.UserInfo))
        {
            MessageBox.Show(this, "Enter an HTTP or HTTPS system address without embedded credentials.", Text);
            // Invalid input, a non-HTTP scheme or embedded user info reopens the dialog
            // recursively until the input is valid or the user cancels.
            return SetServer(true);
        }
        server = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        File.WriteAllText(serverFile, server.AbsoluteUri);
        // The lowercase hex SHA-256 of the normalized address names a per-server folder. Each
        // server therefore keeps its own credential file and, as seen in Start, its own WebView2
        // data.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.AbsoluteUri))).ToLowerInvariant();
        var serverFolder = Path.Combine(root, id);
        Directory.CreateDirectory(serverFolder);
        profilePath = Path.Combine(serverFolder, "credential.bin");
        profile = new();
        try
        {
            if (File.Exists(profilePath))
            {
                // The profile is DPAPI-encrypted for the current Windows user. A file from another
                // account or machine fails with CryptographicException, and corrupt JSON falls
                // back to an empty profile.
                profile = JsonSerializer.Deserialize<DeviceProfile>(ProtectedData.Unprotect(File.ReadAllBytes(profilePath), null, DataProtectionScope.CurrentUser)) ?? new();
            }
        }
        catch (CryptographicException)
        {
            MessageBox.Show(this, "The saved credential could not be opened. Sign in and trust this computer again.", Text);
            profile = new();
        }
        catch (JsonException)
        {
            profile = new();
        }
        if (entered is not null)
        {
            var sameAccount = originalServer == server.AbsoluteUri && entered == profile.Login;
            // A new non-empty login, or any typed password, replaces the device Id and Secret with
            // those of a newly constructed profile and resets the last page. The server then sees
            // a new device rather than the old one under another account.
            if (entered.Length > 0 && (entered != profile.Login || enteredPassword!.Length > 0))
            {
                var fresh = new DeviceProfile();
                profile.Id = fresh.Id;
                profile.Secret = fresh.Secret;
                profile.LastPage = "/dashboard";
            }
            profile.Login = entered;
            // Worked cases: a cleared login gives "", a typed password is stored as typed, and a
            // blank password keeps the saved one only when server and login are unchanged.
            // Otherwise the password becomes "".
            profile.Password = entered.Length == 0 ? "" : enteredPassword!.Length > 0 ? enteredPassword : sameAccount ? profile.Password : "";
            // Makes Start drop existing cookies, so the next session signs in with these
            // credentials.
            profile.RequireLogin = true;
        }
        autoTrust = server.Scheme == Uri.UriSchemeHttps;
        SaveProfile();
        return true;
    }

    private void SaveProfile() => File.WriteAllBytes(profilePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(profile), null, DataProtectionScope.CurrentUser));

    private async Task Start()
    {
        try
        {
            if (!SetServer()) { exitRequested = true; Close(); return; }
            // The browser profile lives beside credential.bin, so cookies are kept separate for
            // each server.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetDirectoryName(profilePath)!, "WebView2"));
            await web.EnsureCoreWebView2Async(environment);
            // Script bridges, web messages, developer tools and default context menus are all
            // disabled. The appended user-agent suffix carries the installer version.
            web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            web.CoreWebView2.Settings.IsWebMessageEnabled = false;
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.UserAgent += " IPAMDesktop/" + DesktopInstaller.Version;
            if (profile.RequireLogin)
            {
                web.CoreWebView2.CookieManager.DeleteAllCookies();
                profile.RequireLogin = false;
                SaveProfile();
            }
            // The "*" filter over every context and source kind routes every request through the
            // handler below.
            web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            web.CoreWebView2.WebResourceRequested += (_, e) =>
            {
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var candidate) && SameServer(candidate) && candidate.AbsolutePath == "/logout" && e.Request.Method == "POST")
                {
                    // A logout POST to the configured server wipes the saved password. It also
                    // marks auto-login as attempted, so the login page that follows is not filled
                    // in again.
                    profile.Password = "";
                    SaveProfile();
                    autoLoginAttempted = true;
                }
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var serverUri) && SameServer(serverUri) && serverUri.Scheme == Uri.UriSchemeHttps)
                {
                    // The device token, built as Id.Secret, is added only to HTTPS requests for
                    // the configured server.
                    e.Request.Headers.SetHeader("X-IPAM-Desktop-Token", profile.Id + "." + profile.Secret);
                    // Trust headers go only on POSTs to /login or /change-initial-password, and
                    // only when autoTrust is set. The machine name is URL-escaped to keep it valid
                    // as a header value.
                    if (autoTrust && (serverUri.AbsolutePath == "/login" || serverUri.AbsolutePath == "/change-initial-password") && e.Request.Method == "POST")
                    {
                        e.Request.Headers.SetHeader("X-IPAM-Desktop-Trust", "1");
                        e.Request.Headers.SetHeader("X-IPAM-Desktop-Name", Uri.EscapeDataString(Environment.MachineName));
                    }
                }
                else
                    foreach (var header in new[] { "X-IPAM-Desktop-Token", "X-IPAM-Desktop-Trust", "X-IPAM-Desktop-Name" })
                        if (e.Request.Headers.Contains(header)) e.Request.Headers.RemoveHeader(header);
            };
            web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                navigating = true;
                // Navigations that are unparsable or off-server are cancelled in the view and
                // handed to OpenExternal.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !SameServer(uri))
                {
                    e.Cancel = true;
                    OpenExternal(e.Uri);
                }
            };
            web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                OpenExternal(e.Uri);
            };
            web.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                navigating = false;
                if (!e.IsSuccess)
                {
                    // Only these network-level failure kinds schedule a reload by the timer. Other
                    // errors, such as certificate or HTTP failures, leave reconnectNeeded false.
                    reconnectNeeded = new[] { "ConnectionAborted", "ConnectionReset", "Disconnected", "CannotConnect", "HostNameNotResolved", "Timeout", "ServerUnreachable" }.Contains(e.WebErrorStatus.ToString());
                    if (reconnectNeeded) autoLoginAttempted = false;
                    return;
                }
                reconnectNeeded = false;
                Text = web.CoreWebView2.DocumentTitle + " · " + AppName;
                // Leaving the login page re-arms auto-login for the next time the login page
                // appears.
                if (web.Source?.AbsolutePath != "/login") autoLoginAttempted = false;
                // Only the dashboard and the two full-screen pages are remembered as the last
                // page, together with their query strings.
                if (Uri.TryCreate(web.Source?.AbsoluteUri, UriKind.Absolute, out var current) && SameServer(current) && new[] { "/dashboard", "/field-map/fullscreen", "/departments/fullscreen" }.Contains(current.AbsolutePath))
                {
                    profile.LastPage = current.PathAndQuery;
                    SaveProfile();
                }
                // Auto-login runs only over HTTPS, on /login, with both a saved login and a saved
                // password, and only once until it is re-armed.
                if (!autoLoginAttempted && server!.Scheme == Uri.UriSchemeHttps && web.Source?.AbsolutePath == "/login" && profile.Login.Length > 0 && profile.Password.Length > 0)
                {
                    autoLoginAttempted = true;
                    // JSON serialization turns the login and password into quoted, escaped
                    // JavaScript string literals before they are placed in the script.
                    var login = JsonSerializer.Serialize(profile.Login);
                    var password = JsonSerializer.Serialize(profile.Password);
                    // The script does nothing when the marked login form or either input is
                    // missing, so other pages served at /login are left alone.
                    await web.CoreWebView2.ExecuteScriptAsync($"(() => {{ const form=document.querySelector('form[data-refresh-login-session]'); if(!form)return; const login=form.querySelector('input[name=login]'),password=form.querySelector('input[name=password]'); if(!login||!password)return; login.value={login};password.value={password};form.requestSubmit(); }})();");
                }
            };
            // The stored page is checked without its query, so "/dashboard?x=1" passes the check
            // and is opened with the query intact. Anything else opens "/dashboard".
            Go(new[] { "/dashboard", "/field-map/fullscreen", "/departments/fullscreen" }.Contains(profile.LastPage.Split('?')[0]) ? profile.LastPage : "/dashboard");
            // The updater receives callbacks to exit for real and to show the toolbar again when
            // it is hidden in full screen.
            updates = new DesktopUpdates(server, this, toolbar, tray, () => { exitRequested = true; Close(); }, () => { if (fullScreen) toolbar.Visible = true; });
            reconnectTimer.Tick += async (_, _) => await RetryConnection();
            reconnectTimer.Start();
            _ = LoadServerLogo();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing WebView2 runtime offers Microsoft's download page, then exits.
            if (MessageBox.Show(this, "Microsoft Edge WebView2 Runtime is required. Open Microsoft's download page?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");
            exitRequested = true;
            Close();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Unable to start the application: " + error.Message, Text);
            exitRequested = true;
            Close();
        }
    }

    private async Task SelectLanguage(string code)
    {
        if (web.CoreWebView2 is null || server is null) return;
        try
        {
            // The code is serialized and URI-encoded, so it is passed to /locale/ as a single path
            // segment.
            await web.CoreWebView2.ExecuteScriptAsync("window.location.assign('/locale/' + encodeURIComponent(" + JsonSerializer.Serialize(code) + "))");
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Unable to change language: " + error.Message, AppName);
        }
    }

    private async Task RetryConnection()
    {
        // Skips a tick while a previous retry is running, during navigation, before WebView2
        // exists, and for HTTP servers.
        if (reconnectBusy || navigating || web.CoreWebView2 is null || server!.Scheme != Uri.UriSchemeHttps) return;
        reconnectBusy = true;
        try
        {
            // A pending network failure is handled by a plain reload. The return skips the login
            // check below, and the finally still clears the busy flag.
            if (reconnectNeeded) { web.Reload(); return; }
            if (web.Source?.AbsolutePath != "/login" || profile.Login.Length == 0 || profile.Password.Length == 0) return;
            // Reads a flag that the login form's dataset sets for a network error. The script
            // result is the JSON text "true" or "false".
            var networkError = await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('form[data-refresh-login-session]')?.dataset.loginNetworkError === '1'");
            // Re-arms auto-login before reloading, so the saved credentials are submitted again
            // once the page loads.
            if (networkError == "true") { autoLoginAttempted = false; web.Reload(); }
        }
        catch (Exception) { /* Keep polling until the network is available. */ }
        finally
        {
            reconnectBusy = false;
        }
    }

    private async Task LoadServerLogo()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var stream = new MemoryStream(await http.GetByteArrayAsync(new Uri(server!, "/branding/logo")));
            // Any download or decode failure falls through to the empty catch, which keeps the
            // current icon.
            using var image = Image.FromStream(stream);
            using var tile = new Bitmap(64, 64);
            using (var graphics = Graphics.FromImage(tile))
            {
                graphics.Clear(Color.Transparent);
                // The logo is scaled to fit 64×64 with its aspect ratio kept and then centered.
                // For a 200×100 logo the scale is 0.32, so it is drawn at 64×32 starting at y=16.
                var scale = Math.Min(64f / image.Width, 64f / image.Height);
                var width = image.Width * scale;
                var height = image.Height * scale;
                graphics.DrawImage(image, (64f - width) / 2, (64f - height) / 2, width, height);
            }
            var handle = tile.GetHicon();
            try
            {
                // The icon is cloned so the window keeps its own copy before DestroyIcon frees the
                // native handle from GetHicon.
                Icon = (Icon)System.Drawing.Icon.FromHandle(handle).Clone();
                tray.Icon = Icon;
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
        catch
        {
            // Keep the bundled icon when the system has not uploaded an organization logo.
        }
    }

    private static void OpenExternal(string value)
    {
        // Only absolute HTTP or HTTPS addresses reach the shell. Any other scheme, or an
        // unparsable value, is silently ignored.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private void ToggleFullScreen()
    {
        if (!fullScreen)
        {
            // Saves the bounds and state so that leaving full screen returns the window to exactly
            // where it was.
            previousBounds = Bounds; previousState = WindowState;
            // The window passes through Normal before the border is removed, so the following
            // Maximize applies to the borderless form.
            WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized; toolbar.Visible = false;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Normal;
            // Bounds are restored while the window is Normal, then the saved state is reapplied,
            // so a window that was maximized comes back maximized.
            Bounds = previousBounds; WindowState = previousState;
            toolbar.Visible = true;
        }
        fullScreen = !fullScreen;
    }

    private void Forget()
    {
        if (MessageBox.Show(this, "Forget this installation's credential? You must sign in and trust it again. You can revoke its old access in Trusted Computers.", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // A newly constructed profile replaces the device identity and saved login on disk, and
        // clearing cookies ends the current session.
        profile = new();
        SaveProfile();
        web.CoreWebView2?.CookieManager.DeleteAllCookies();
        Go("/login");
    }

    private void Install()
    {
        // Errors are reported in a message box rather than thrown, so a failed repair leaves the
        // window running.
        try { DesktopInstaller.Install(); MessageBox.Show(this, "The application is installed for your Windows account.", Text); }
        catch (Exception error) { MessageBox.Show(this, "Installation could not finish: " + error.Message, Text); }
    }
}
