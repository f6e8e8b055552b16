// Stand-in for the WebView2 WinForms control (Edge's WebView2 runtime exists only on Windows).
// It hosts a CoreWebView2 stand-in and shows the current page plainly: its title and its text.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { BackColor = Color.White; DoubleBuffered = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;
        public Uri Source => CoreWebView2?.Address;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void GoBack() => CoreWebView2?.GoBack();
        public void Reload() => CoreWebView2?.Reload();

        /// <summary>
        /// Paints only the page's title and its text nodes as plain wrapped text, where WebView2
        /// renders the page itself.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            using var title = new Font(Font.FontFamily, 16, FontStyle.Bold);
            var bounds = new Rectangle(24, 24, Math.Max(0, Width - 48), Math.Max(0, Height - 48));
            TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle, title, bounds, Color.Black, TextFormatFlags.WordBreak);
            bounds.Y += 48;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Text, Font, bounds, Color.Black, TextFormatFlags.WordBreak);
        }
    }
}
