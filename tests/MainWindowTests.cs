/*
 * Drives the real MainWindow against the test server at Ui.Server. Each test first saves a profile
 * with a password, so the window signs in by itself. It then uses the toolbar menus and the page's
 * script, and checks the address, the page text, the saved profile, the registry or the window
 * state. OnDashboard's Exit click must dispose the window, which keeps each test from leaving a
 * live window on the shared UI thread.
 */
using IPAM.Desktop;
using Microsoft.Web.WebView2.WinForms;

public class MainWindowTests
{
    /// <summary>
    /// Saves a login and password for the server stand-in, opens the main window, which signs in
    /// by itself and lands on the dashboard, runs body and exits the window from its menu.
    /// </summary>
    static List<string> OnDashboard(Func<MainWindow, WebView2, Task> body, DialogResult answer = DialogResult.OK)
    {
        Ui.SaveProfile(new DeviceProfile { Login = "tester", Password = "secret", RequireLogin = true });
        // The answer given here is the one Ui.Run uses for every message box the window opens
        // during the test.
        return Ui.Run(async () =>
        {
            var window = new MainWindow();
            window.Show();
            var web = window.Controls.OfType<WebView2>().Single();
            // Until polls for up to about 30 seconds, since sign-in takes several navigations.
            await Ui.Until(() => web.Source?.AbsolutePath == "/dashboard", "The window did not open the dashboard but " + web.Source);
            await body(window, web);
            Ui.Item(window, "Application", "Exit application").PerformClick();
            // Exit from the menu disposes the window, unlike closing it, which only hides it (see
            // ClosingTheWindowHidesItToTheTray).
            Assert.True(window.IsDisposed);
        }, answer);
    }

    /// <summary>
    /// The result is JSON, so the text comes back quoted and escaped; Contains still works on it.
    /// </summary>
    static string Text(WebView2 web) => web.CoreWebView2.ExecuteScriptAsync("document.body.textContent").Result;

    /// <summary>
    /// The "Sign in" check keeps a sign-in page served at the expected path from passing as the
    /// page itself.
    /// </summary>
    static async Task Reach(WebView2 web, string page, string what) =>
        await Ui.Until(() => web.Source?.AbsolutePath == page && !Text(web).Contains("Sign in"), what + " did not reach " + page);

    [Fact]
    public void AutoSignInTrustsThisComputerAndItsTokenOpensPages()
    {
        OnDashboard(async (_, _) => { });
        using var http = new HttpClient();
        // The token is the saved profile's Id and Secret joined by a dot; it should let a fresh
        // client with no cookies open a page that needs sign-in.
        using var trusted = new HttpRequestMessage(HttpMethod.Get, new Uri(Ui.Server, "/desktop-app/devices")) { Headers = { { "X-IPAM-Desktop-Token", Ui.Profile.Id + "." + Ui.Profile.Secret } } };
        using var response = http.SendAsync(trusted).Result;
        // HttpClient follows redirects, so RequestUri is the final address: staying on
        // /desktop-app/devices means no redirect to /login happened.
        Assert.Equal("/desktop-app/devices", response.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains(Environment.MachineName, response.Content.ReadAsStringAsync().Result);
        // The same request without the header ends on /login, which shows that the header is what
        // grants access.
        Assert.Equal("/login", http.GetAsync(new Uri(Ui.Server, "/desktop-app/devices")).Result.RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public void KeepThisComputerSignedInListsItAmongTrustedComputers() => OnDashboard(async (window, web) =>
    {
        Ui.Item(window, "Connection & account", "Keep this computer signed in").PerformClick();
        await Reach(web, "/desktop-app/devices", "Keep this computer signed in");
        Assert.Contains(Environment.MachineName, Text(web));
    });

    [Fact]
    public void NavigateMenuReachesItsPagesAndGoesBack() => OnDashboard(async (window, web) =>
    {
        // The order matters: Back after Departments must return to /field-map, and Refresh must
        // stay there.
        foreach (var (item, page) in new[] { ("Infrastructure Map", "/field-map"), ("Departments", "/departments"), ("Back", "/field-map"), ("Refresh", "/field-map"), ("Dashboard", "/dashboard") })
        {
            Ui.Item(window, "Navigate", item).PerformClick();
            await Reach(web, page, item);
        }
    });

    [Fact]
    public void APageLogoutClearsTheSavedPasswordAndStaysSignedOut()
    {
        OnDashboard(async (_, web) =>
        {
            // Submitting the page's own logout form sends a POST through the page's script, not
            // through a menu.
            await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('form[action=\"/logout\"]').submit()");
            await Ui.Until(() => web.Source?.AbsolutePath == "/login", "The logout did not reach /login.");
            // The wait proves that the window does not sign in again on its own after a page
            // logout.
            await Task.Delay(1000);
            Assert.Equal("/login", web.Source!.AbsolutePath);
        });
        // The login is kept, but the password is cleared.
        Assert.Equal(("tester", ""), (Ui.Profile.Login, Ui.Profile.Password));
    }

    [Fact]
    public void ForgetThisComputerMakesANewCredentialAndOpensSignIn()
    {
        var id = "";
        var messages = OnDashboard(async (window, web) =>
        {
            id = Ui.Profile.Id;
            Ui.Item(window, "Connection & account", "Forget this computer").PerformClick();
            await Ui.Until(() => web.Source?.AbsolutePath == "/login", "Sign-in did not open.");
        }, DialogResult.Yes);
        Assert.Single(messages);
        // Forgetting must replace the credential's Id and clear the saved login.
        Assert.NotEqual(id, Ui.Profile.Id);
        Assert.Equal("", Ui.Profile.Login);
    }

    [Fact]
    public void ALanguageChoiceChangesThePageLanguage() => OnDashboard(async (window, web) =>
    {
        var languages = Ui.Menu(window, "Language / اللغة");
        // Opening the drop-down lets the window fill in or check the language entries; the test
        // waits for a checked one.
        languages.ShowDropDown();
        await Ui.Until(() => languages.DropDownItems.Cast<ToolStripMenuItem>().Any(item => item.Checked), "No language was checked.");
        Assert.Equal("English", languages.DropDownItems.Cast<ToolStripMenuItem>().Single(item => item.Checked).Text);
        languages.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "العربية").PerformClick();
        // The JSON result of a string carries quotes, so "ar" is compared as "\"ar\"".
        await Ui.Until(() => web.CoreWebView2.ExecuteScriptAsync("document.documentElement.lang").Result == "\"ar\"", "The page did not switch to Arabic.");
    });

    [Fact]
    public void ClosingTheWindowHidesItToTheTray() => OnDashboard(async (window, _) =>
    {
        window.Close();
        // Close only hides the window: it is neither visible nor disposed.
        Assert.Equal((false, false), (window.Visible, window.IsDisposed));
    });

    [Fact]
    public void FullScreenHidesTheToolbarAndTogglesBack() => OnDashboard(async (window, _) =>
    {
        var toolbar = window.Controls.OfType<ToolStrip>().Single();
        Ui.Item(window, "View", "Full screen").PerformClick();
        // Full screen takes away the border and the toolbar; a second click restores Sizable and
        // shows the toolbar.
        Assert.Equal((FormBorderStyle.None, false), (window.FormBorderStyle, toolbar.Visible));
        Ui.Item(window, "View", "Full screen").PerformClick();
        Assert.Equal((FormBorderStyle.Sizable, true), (window.FormBorderStyle, toolbar.Visible));
    });

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue() => OnDashboard(async (window, _) =>
    {
        const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
        var item = Ui.Item(window, "Application", "Start with Windows");
        item.PerformClick();
        // The Run value is the executable path in quotes, under the name IPAM.Desktop; a second
        // click deletes it.
        Assert.Equal("\"" + Application.ExecutablePath + "\"", Microsoft.Win32.Registry.GetValue(run, "IPAM.Desktop", null));
        item.PerformClick();
        Assert.Null(Microsoft.Win32.Registry.GetValue(run, "IPAM.Desktop", null));
    });

    [Fact]
    public void TheServerLogoBecomesTheWindowIcon()
    {
        // A plain red 32×16 PNG is written to the HOME folder before the window opens, so the red
        // can only come from this logo.
        using (var logo = new Bitmap(32, 16))
        {
            using (var graphics = Graphics.FromImage(logo)) graphics.Clear(Color.Red);
            logo.Save(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "logo.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        OnDashboard(async (window, _) =>
        {
            // The pixel at (32, 32) must be red, so the window's icon bitmap must be larger than
            // the logo itself.
            await Ui.Until(() => window.Icon.ToBitmap().GetPixel(32, 32).ToArgb() == Color.Red.ToArgb(), "The logo did not become the icon.");
        });
    }
}
