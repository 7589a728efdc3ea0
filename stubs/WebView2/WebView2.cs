// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.WinForms): the control. The page runs in a
// headless chromium (Core.cs); the control paints a screenshot of it once a second.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly Timer _shot = new Timer { Interval = 1000 };
        CoreWebView2Controller _ctl;
        double _zoom = 1.0;
        Image _img;
        bool _busy;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            _shot.Tick += delegate { Shoot(); };
        }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get { return _ctl != null ? _ctl.CoreWebView2 : null; } }
        public event EventHandler<EventArgs> ZoomFactorChanged;

        /// <summary>zoom do navegador: a página vê a área 1/zoom menor com devicePixelRatio = zoom</summary>
        public double ZoomFactor
        {
            get { return _zoom; }
            set
            {
                if (value == _zoom) return;
                _zoom = value;
                Metrics();
                var h = ZoomFactorChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (_ctl != null) return;
            // Passing no environment makes this line throw in this stub. WebView2 instead creates
            // a default environment when none is given.
            _ctl = await environment.CreateCoreWebView2ControllerAsync(Handle, controllerOptions);
            Metrics();
            _shot.Start();
        }

        // a página tem o tamanho do controle
        void Metrics()
        {
            var c = CoreWebView2;
            if (c == null || Width < 1 || Height < 1) return;
            c.Call("Emulation.setDeviceMetricsOverride", new { width = (int)(Width / _zoom), height = (int)(Height / _zoom), deviceScaleFactor = _zoom, mobile = false }).Forget();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Metrics();
        }

        async void Shoot()
        {
            var c = CoreWebView2;
            if (c == null || _busy || !Visible) return;
            _busy = true;
            try
            {
                // Unlike WebView2, which shows the live page, this stub paints a JPEG screenshot
                // that is at most about one second old. Capture errors are swallowed, so the last
                // image stays on screen.
                var r = await c.Call("Page.captureScreenshot", new { format = "jpeg", quality = 70 });
                Image img;
                using (var ms = new MemoryStream(Convert.FromBase64String((string)r["data"])))
                using (var src = Image.FromStream(ms)) img = new Bitmap(src);
                if (IsDisposed) { img.Dispose(); return; }
                if (_img != null) _img.Dispose();
                _img = img;
                Invalidate();
            }
            catch { }
            finally { _busy = false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_img != null) e.Graphics.DrawImage(_img, ClientRectangle);
            else TextRenderer.DrawText(e.Graphics, CoreWebView2 != null ? CoreWebView2.Source : "", Font, ClientRectangle, Color.Gray);
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _shot.Dispose();
                if (_ctl != null) _ctl.Close();
                _ctl = null;
                if (_img != null) _img.Dispose();
                _img = null;
            }
            base.Dispose(disposing);
        }
    }
}
