// Stand-in for the WebView2 WinForms control: it shows the page as Debian's Chromium draws it,
// at the control's size, and hands it left clicks (see CoreWebView2.cs).
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri _source;
        private Image _image;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// Setting it before EnsureCoreWebView2Async throws here, unlike the SDK, which starts
        /// initialization; the getter keeps the last value set instead of following navigations.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                CoreWebView2.Appel("Page.navigate", new { url = value.AbsoluteUri });
            }
        }

        /// <summary>
        /// A null environment fails here; the SDK creates a default one instead.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = await CoreWebView2.Ouvrir(environment);
            CoreWebView2.Evenement = Recevoir;
            OnSizeChanged(EventArgs.Empty);
            await CoreWebView2.Appel("Page.startScreencast", new { format = "jpeg" });
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JObject r = await CoreWebView2.Appel("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            JToken valeur = r["result"]["value"];
            return valeur == null ? "null" : valeur.ToString(Formatting.None);
        }

        private void Recevoir(string methode, JObject p)
        {
            if (methode == "Page.loadEventFired")
            {
                if (NavigationCompleted != null)
                    NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = CoreWebView2.Statut < 400 });
            }
            else if (methode == "Page.screencastFrame")
            {
                CoreWebView2.Appel("Page.screencastFrameAck", new { sessionId = (int)p["sessionId"] });
                Image ancienne = _image;
                _image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)p["data"])));
                if (ancienne != null) ancienne.Dispose();
                Invalidate();
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (CoreWebView2 != null)
                CoreWebView2.Appel("Emulation.setDeviceMetricsOverride",
                    new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_image != null) e.Graphics.DrawImageUnscaled(_image, 0, 0);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (CoreWebView2 == null || e.Button != MouseButtons.Left) return;
            foreach (string type in new[] { "mousePressed", "mouseReleased" })
                CoreWebView2.Appel("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = "left", clickCount = 1 });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null)
            {
                CoreWebView2.Fermer();
                CoreWebView2 = null;
            }
            base.Dispose(disposing);
        }
    }
}
