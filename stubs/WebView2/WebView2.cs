// Stand-in for Microsoft's WebView2 control and its Edge runtime, which do not exist on Linux.
// Only the members that daypack calls are here. Instead of showing the page itself, the control
// serves it over loopback to a real browser on this machine: DAYPACK_LISTEN sets the HttpListener
// prefix (http://127.0.0.1:8470/ when unset), and the window shows the address to open. Each
// request is handed to the WebResourceRequested handler on the window's thread, under the
// navigated origin, and the response that the handler sets is written back.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public System.Drawing.Color DefaultBackgroundColor { get; set; }

        /// <summary>
        /// Ignores the environment and finishes at once, whereas WebView2 builds the CoreWebView2
        /// from the given environment and completes only when the browser process is ready.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null) CoreWebView2.Stop();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment {
        /// <summary>
        /// Both folders are ignored and this always succeeds, unlike WebView2, which uses them to
        /// find the runtime and to keep user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    /// <summary>
    /// Nothing in this stub reads these flags, and they start false, whereas in WebView2 each of
    /// them starts true.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2 {
        private readonly Control view;
        private HttpListener listener;
        private string origin;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        // The browser, not this control, opens any new window.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        internal CoreWebView2(Control view) { this.view = view; }

        // Every request is handed on: the only filter daypack adds is "*".
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

        // There is no page inside the window to run a script in.
        public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult<string>(null); }

        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Raised synchronously before Navigate returns, whereas WebView2 raises
            // NavigationStarting later, after Navigate has returned.
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var target = new Uri(uri);
            origin = target.GetLeftPart(UriPartial.Authority) + "/";
            var prefix = Environment.GetEnvironmentVariable("DAYPACK_LISTEN") ?? "http://127.0.0.1:8470/";
            if (listener == null) {
                listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                listener.Start();
                listener.BeginGetContext(Accept, listener);
            }
            view.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = prefix + target.PathAndQuery.TrimStart('/') });
        }

        internal void Stop() { listener?.Close(); }

        private void Accept(IAsyncResult result) {
            var server = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try {
                context = server.EndGetContext(result);
                server.BeginGetContext(Accept, server);
            } catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
            var response = context.Response;
            try {
                var request = new CoreWebView2WebResourceRequest {
                    Uri = origin + context.Request.RawUrl.TrimStart('/'),
                    Method = context.Request.HttpMethod,
                    Headers = new CoreWebView2HttpRequestHeaders(context.Request.Headers),
                    Content = context.Request.InputStream
                };
                var args = new CoreWebView2WebResourceRequestedEventArgs { Request = request };
                view.Invoke((Action)(() => WebResourceRequested?.Invoke(this, args)));
                // A handler that sets no Response leaves this null and the request ends as a 500,
                // whereas WebView2 lets such a request go on to the network.
                var reply = args.Response;
                response.StatusCode = reply.StatusCode;
                response.StatusDescription = reply.ReasonPhrase;
                foreach (var line in reply.Headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                    var colon = line.IndexOf(':');
                    response.AddHeader(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
                if (reply.Content != null) using (reply.Content) reply.Content.CopyTo(response.OutputStream);
            } catch (Exception) {
                response.StatusCode = 500;
            } finally {
                try { response.Close(); } catch (Exception) { }
            }
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class CoreWebView2HttpRequestHeaders {
        private readonly NameValueCollection headers;
        internal CoreWebView2HttpRequestHeaders(NameValueCollection headers) { this.headers = headers; }
        public string GetHeader(string name) { return headers[name]; }
    }

    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; internal set; }
        public Stream Content { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2Deferral : IDisposable {
        public void Complete() { }
        public void Dispose() { }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        // The handler runs on the window's thread and its response is read when it returns.
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }
}
