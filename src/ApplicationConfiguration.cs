/*
 * Sets process-wide WinForms defaults; Initialize must run before the first window is created,
 * because SetCompatibleTextRenderingDefault throws after that.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
