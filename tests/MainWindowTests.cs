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
}
