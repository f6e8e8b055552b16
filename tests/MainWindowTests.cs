using IPAM.Desktop;
using Microsoft.Web.WebView2.WinForms;

public class MainWindowTests
{
    static async Task<(MainWindow Window, WebView2 Web)> Open(string page)
    {
        var window = new MainWindow();
        window.Show();
        var web = window.Controls.OfType<WebView2>().Single();
        await Ui.Until(() => web.Source?.AbsolutePath == page, "The window did not open " + page + " but " + web.Source);
        return (window, web);
    }

    static void Exit(MainWindow window) => Ui.Item(window, "Application", "Exit application").PerformClick();

    static DeviceProfile SignedInProfile()
    {
        var profile = new DeviceProfile { Login = "tester", Password = "secret", RequireLogin = true };
        Ui.SaveProfile(profile);
        return profile;
    }

    static string Text(WebView2 web) => web.CoreWebView2.ExecuteScriptAsync("document.body.textContent").Result;

    [Fact]
    public void AutoSignInTrustsThisComputerAndItsTokenOpensPages()
    {
        var profile = SignedInProfile();
        Ui.Run(async () =>
        {
            var (window, _) = await Open("/dashboard");
            Exit(window);
        });
        using var http = new HttpClient();
        using var trusted = new HttpRequestMessage(HttpMethod.Get, new Uri(Ui.Server, "/desktop-app/devices")) { Headers = { { "X-IPAM-Desktop-Token", profile.Id + "." + profile.Secret } } };
        using var response = http.SendAsync(trusted).Result;
        Assert.Equal("/desktop-app/devices", response.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains(Environment.MachineName, response.Content.ReadAsStringAsync().Result);
        Assert.Equal("/login", http.GetAsync(new Uri(Ui.Server, "/desktop-app/devices")).Result.RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public void KeepThisComputerSignedInListsItAmongTrustedComputers()
    {
        SignedInProfile();
        Ui.Run(async () =>
        {
            var (window, web) = await Open("/dashboard");
            Ui.Item(window, "Connection & account", "Keep this computer signed in").PerformClick();
            await Ui.Until(() => web.Source?.AbsolutePath == "/desktop-app/devices", "Trusted computers did not open.");
            Assert.Contains(Environment.MachineName, Text(web));
            Exit(window);
        });
    }

    [Fact]
    public void NavigateMenuReachesItsPagesAndGoesBack()
    {
        SignedInProfile();
        Ui.Run(async () =>
        {
            var (window, web) = await Open("/dashboard");
            foreach (var (item, page) in new[] { ("Infrastructure Map", "/field-map"), ("Departments", "/departments"), ("Back", "/field-map"), ("Refresh", "/field-map"), ("Dashboard", "/dashboard") })
            {
                Ui.Item(window, "Navigate", item).PerformClick();
                await Ui.Until(() => web.Source?.AbsolutePath == page && !Text(web).Contains("Sign in"), item + " did not reach " + page);
            }
            Exit(window);
        });
    }

    [Fact]
    public void APageLogoutClearsTheSavedPasswordAndStaysSignedOut()
    {
        SignedInProfile();
        Ui.Run(async () =>
        {
            var (window, web) = await Open("/dashboard");
            await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('form[action=\"/logout\"]').submit()");
            await Ui.Until(() => web.Source?.AbsolutePath == "/login", "The logout did not reach /login.");
            await Task.Delay(1000);
            Assert.Equal("/login", web.Source!.AbsolutePath);
            Exit(window);
        });
        Assert.Equal(("tester", ""), (Ui.Profile.Login, Ui.Profile.Password));
    }

    [Fact]
    public void ForgetThisComputerMakesANewCredentialAndOpensSignIn()
    {
        var profile = SignedInProfile();
        var messages = Ui.Run(async () =>
        {
            var (window, web) = await Open("/dashboard");
            Ui.Item(window, "Connection & account", "Forget this computer").PerformClick();
            await Ui.Until(() => web.Source?.AbsolutePath == "/login", "Sign-in did not open.");
            Exit(window);
        }, DialogResult.Yes);
        Assert.Single(messages);
        Assert.NotEqual(profile.Id, Ui.Profile.Id);
        Assert.Equal("", Ui.Profile.Login);
    }

    [Fact]
    public void ALanguageChoiceChangesThePageLanguage()
    {
        Ui.SaveProfile(new DeviceProfile { Login = "tester", Password = "secret", RequireLogin = true });
        Ui.Run(async () =>
        {
            var (window, web) = await Open("/dashboard");
            var languages = Ui.Menu(window, "Language / اللغة");
            languages.ShowDropDown();
            await Ui.Until(() => languages.DropDownItems.Cast<ToolStripMenuItem>().Any(item => item.Checked), "No language was checked.");
            Assert.Equal("English", languages.DropDownItems.Cast<ToolStripMenuItem>().Single(item => item.Checked).Text);
            languages.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "العربية").PerformClick();
            await Ui.Until(() => web.CoreWebView2.ExecuteScriptAsync("document.documentElement.lang").Result == "\"ar\"", "The page did not switch to Arabic.");
            Exit(window);
        });
    }

    [Fact]
    public void ClosingTheWindowHidesItToTheTray()
    {
        SignedInProfile();
        Ui.Run(async () =>
        {
            var (window, _) = await Open("/dashboard");
            window.Close();
            Assert.Equal((false, false), (window.Visible, window.IsDisposed));
            Exit(window);
            Assert.True(window.IsDisposed);
        });
    }

    [Fact]
    public void FullScreenHidesTheToolbarAndTogglesBack()
    {
        SignedInProfile();
        Ui.Run(async () =>
        {
            var (window, _) = await Open("/dashboard");
            var toolbar = window.Controls.OfType<ToolStrip>().Single();
            Ui.Item(window, "View", "Full screen").PerformClick();
            Assert.Equal((FormBorderStyle.None, false), (window.FormBorderStyle, toolbar.Visible));
            Ui.Item(window, "View", "Full screen").PerformClick();
            Assert.Equal((FormBorderStyle.Sizable, true), (window.FormBorderStyle, toolbar.Visible));
            Exit(window);
        });
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue()
    {
        SignedInProfile();
        Ui.Run(async () =>
        {
            var (window, _) = await Open("/dashboard");
            var item = Ui.Item(window, "Application", "Start with Windows");
            item.PerformClick();
            Assert.Equal("\"" + Application.ExecutablePath + "\"", Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "IPAM.Desktop", null));
            item.PerformClick();
            Assert.Null(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "IPAM.Desktop", null));
            Exit(window);
        });
    }

    [Fact]
    public void TheServerLogoBecomesTheWindowIcon()
    {
        SignedInProfile();
        using (var logo = new Bitmap(32, 16))
        {
            using (var graphics = Graphics.FromImage(logo)) graphics.Clear(Color.Red);
            logo.Save(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "logo.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        Ui.Run(async () =>
        {
            var window = new MainWindow();
            var bundled = window.Icon;
            window.Show();
            await Ui.Until(() => window.Icon != bundled, "The logo did not become the icon.");
            Assert.Equal(Color.Red.ToArgb(), window.Icon.ToBitmap().GetPixel(32, 32).ToArgb());
            Exit(window);
        });
    }
}
