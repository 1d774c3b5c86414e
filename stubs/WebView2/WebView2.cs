// Stand-in for the WebView2 runtime and its Windows Forms control (package Microsoft.Web.WebView2), which run only on Windows.
// It takes a while to start, as the runtime's browser process does, and loads pages with System.Net; it has no script engine and no renderer: it writes the scripts and HTML it is given to standard output.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // All three arguments are ignored; the real method uses the given browser folder, user
            // data folder and options.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2CookieManager
    {
        internal CookieContainer Cookies = new CookieContainer();

        public void DeleteAllCookies()
        {
            Cookies = new CookieContainer();
            Console.WriteLine("All cookies deleted");
        }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
    }

    public class CoreWebView2WebResourceResponseView
    {
        internal byte[] Content;

        public Task<Stream> GetContentAsync()
        {
            return Task.FromResult<Stream>(new MemoryStream(Content));
        }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponseView Response { get; set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _control;
        private int _navigation;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            _control = control;
        }

        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();

        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal async void Navigate(Uri uri)
        {
            var navigation = ++_navigation;
            await _control.Initialization;
            await Task.Yield();
            if (navigation != _navigation)
                return;

            var success = false;
            while (true)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                    return;

                var request = WebRequest.Create(uri);
                if (request is HttpWebRequest http)
                {
                    http.AllowAutoRedirect = false;
                    http.CookieContainer = CookieManager.Cookies;
                }

                WebResponse response;
                try
                {
                    response = await request.GetResponseAsync();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response = ex.Response;
                }
                catch (Exception)
                {
                    break;
                }

                var status = (int)((response as HttpWebResponse)?.StatusCode ?? HttpStatusCode.OK);
                var location = response.Headers["Location"];
                var content = new MemoryStream();
                using (response)
                {
                    response.GetResponseStream().CopyTo(content);
                }
                WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs
                {
                    Request = new CoreWebView2WebResourceRequest { Uri = uri.AbsoluteUri },
                    Response = new CoreWebView2WebResourceResponseView { Content = content.ToArray() }
                });

                success = status >= 200 && status < 300;
                if (status < 300 || status >= 400 || location == null)
                    break;
                uri = new Uri(uri, location);
            }

            _control.SetSource(uri);
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;
        internal Task Initialization = Task.CompletedTask;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                // Before EnsureCoreWebView2Async has run, this only stores the address, while the
                // real control starts its own initialization and then navigates.
                CoreWebView2?.Navigate(value);
            }
        }

        internal void SetSource(Uri uri)
        {
            _source = uri;
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // CoreWebView2 is set at once, before the returned task finishes, whereas the real
            // control leaves it null until initialization completes.
            CoreWebView2 = new CoreWebView2(this);
            return Initialization = Task.Delay(100);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            Console.WriteLine(script);
            // The script is only printed and the result is always the JSON text null; the real
            // control runs it in the page and returns its result as JSON.
            return Task.FromResult("null");
        }

        public void NavigateToString(string htmlContent)
        {
            // Only prints the HTML: nothing loads and no navigation events fire, unlike the real
            // method.
            Console.WriteLine(htmlContent);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
