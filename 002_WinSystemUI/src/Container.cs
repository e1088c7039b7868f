using System;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NativeCode;

namespace WinSystemUI
{
    /// <summary>
    /// A window that shows the web UI's page for one route in a WebView2 control and hands the
    /// page its host objects.
    /// </summary>
    public class Container : Form
    {
        private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");
        private readonly Program.RouteEnum _route;
        private readonly bool _exitOnClose;
        private WebView2? _webView;

        /// <param name="width">width of the page, in pixels</param>
        /// <param name="height">height of the page, in pixels</param>
        /// <param name="exitOnClose">false for a window that is shown again later (the launcher):
        /// closing it only hides it</param>
        /// <param name="padding">margin between the window's edge and the page, in pixels</param>
        public Container(Program.RouteEnum route, int width, int height, bool exitOnClose, int padding)
        {
            _route = route;
            _exitOnClose = exitOnClose;
            Text = "WinSystemUI - " + route;
            ClientSize = new Size(width + 2 * padding, height + 2 * padding);
            Padding = new Padding(padding);
            Load += OnLoad;
        }

        /// <summary>
        /// The page's address: the route, in lower case, below the web UI's address in App.config.
        /// </summary>
        private static Uri PageAddress(Program.RouteEnum route)
        {
            return new Uri(new Uri(ConfigurationManager.AppSettings["WebUIAddress"]), route.ToString().ToLowerInvariant());
        }

        private async void OnLoad(object? sender, EventArgs e)
        {
            _ = JalriraNativeUIService.RegisterNativeUIWindow(Text);
            try
            {
                // The runtime is looked for before the control is made: without it the control
                // can't even paint.
                var environment = await CoreWebView2Environment.CreateAsync();
                _webView = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(_webView);
                await _webView.EnsureCoreWebView2Async(environment);
                foreach (var hostObject in HostObjects.Create(_webView.ExecuteScriptAsync, SynchronizationContext.Current))
                {
                    _webView.CoreWebView2.AddHostObjectToScript(hostObject.Key, hostObject.Value);
                }
                _webView.Source = PageAddress(_route);
            }
            catch (Exception ex)
            {
                _log.Error($"The web view could not start (no WebView2 runtime?); the {_route} window stays empty.", ex);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_exitOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
