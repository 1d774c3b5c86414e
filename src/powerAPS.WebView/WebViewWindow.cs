/*
 * Runs an OAuth authorization-code sign-in inside a WebView2 browser and reports the outcome
 * through RegistryShare. The constructor loads the sign-in settings, records a default error and
 * starts the browser setup without waiting for it. OnLoad chooses whether the window is visible,
 * and the Load handler navigates to the authorize URL. The page handlers fill in and submit the
 * stored credentials, turn certain server replies into early exits, and catch the redirect to the
 * callback URL to store the authorization code. Every exit that goes through Exit records an error
 * string, which is empty on success, and closes the window with OK or Abort.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using WinFormsWebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

namespace powerAPS.WebView
{
    public class WebViewWindow : Form
    {
        /// <summary>
        /// The environment variable is read on every access, so the authorize URL can point at
        /// another host; the default endpoint is used when the variable is unset.
        /// </summary>
        static string BaseUrl => Environment.GetEnvironmentVariable("APS_BASE_URL") ?? "https://developer.api.autodesk.com";
        /// <summary>
        /// Loaded once in the constructor and may be null, which OnLoad treats as an invalid
        /// configuration.
        /// </summary>
        private readonly RegistryShare.AuthenticationInfo _authenticationInfo;
        /// <summary>
        /// Counts automatic username submissions; reaching the username step again after one
        /// submission is taken as a rejected name.
        /// </summary>
        private int _usernameRetryCount;
        /// <summary>
        /// Counts automatic password submissions; returning to the password step after one
        /// submission is taken as rejected credentials.
        /// </summary>
        private int _passwordRetryCount;

        public WebViewWindow()
        {
            var registryShare = new RegistryShare();
            _authenticationInfo = registryShare.GetAuthenticationInfo();
            // Any close that bypasses Exit leaves this message as the recorded error; Exit
            // overwrites it with the real result.
            registryShare.SetError("APS Login: Unknown error!");

            InitializeComponent();

            // Not awaited: it runs only until its first await, so the browser event handlers are
            // attached later, once the browser core exists.
            InitializeAsync();

            ShowInTaskbar = false;
            Opacity = 0;
            webView.Visible = false;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (_authenticationInfo == null)
            {
                Exit("APS Login: Invalid configuration");
                return;
            }

            if (_authenticationInfo.Pkce) Text += " (PKCE)";
            // The window stays invisible only when sign-in can finish unattended: hidden mode, not
            // debug, and both username and password present. If either credential is missing, the
            // window is shown so the user can type it.
            if (_authenticationInfo != null && !_authenticationInfo.Debug && _authenticationInfo.Hidden && !string.IsNullOrEmpty(_authenticationInfo.Username) && !string.IsNullOrEmpty(_authenticationInfo.Password))
            {
                ShowInTaskbar = false;
                Opacity = 0;
                webView.Visible = false;
            }
            else
            {
                ShowInTaskbar = true;
                Opacity = 100;
                webView.Visible = true;
            }

            // base.OnLoad raises Load, which runs WebViewWindow_Load, so visibility is settled
            // before navigation starts.
            base.OnLoad(e);
        }

        private async void InitializeAsync()
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!(assemblyFolder is null))
            {
                // A WebView2Runtime folder beside the assembly is used as a fixed runtime; when
                // there is none, FirstOrDefault yields null and the installed runtime is used.
                string browserExecutableFolder = Directory.EnumerateDirectories(assemblyFolder, "WebView2Runtime").FirstOrDefault();
                // Browser profile data, including cookies, persists in this temp subfolder between
                // runs; cookie-deletion mode clears it.
                string userDataFolder = Path.Combine(Path.GetTempPath(), "powerAPS");
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
                var env = await CoreWebView2Environment.CreateAsync(browserExecutableFolder, userDataFolder, options);
                await webView.EnsureCoreWebView2Async(env);
            }

            webView.CoreWebView2.SourceChanged += WebView_SourceChanged;
            webView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
            webView.CoreWebView2.NavigationStarting += WebView_NavigationStarting;
            webView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;

            // In cookie-deletion mode the window only clears cookies and exits with an empty error
            // (OK); the Load handler skips navigation in this mode.
            if (_authenticationInfo.DeleteCookies)
            {
                webView.CoreWebView2.CookieManager.DeleteAllCookies();
                Exit("");
            }
        }

        private void WebViewWindow_Load(object sender, EventArgs e)
        {
            if (_authenticationInfo == null || _authenticationInfo.DeleteCookies)
            {
                return;
            }

            var clientId = _authenticationInfo.ClientId;
            // The callback and scope are URL-encoded because they can contain reserved characters;
            // the client id and code challenge are inserted unchanged.
            var redirectUri = WebUtility.UrlEncode(_authenticationInfo.CallbackUrl);
            var scope = WebUtility.UrlEncode(_authenticationInfo.Scope);
            var codeChallenge = _authenticationInfo.CodeChallenge;
            // With Pkce true, prompt=login, code_challenge and code_challenge_method=S256 are
            // appended; otherwise only the four base parameters are sent.
            var url = $"{BaseUrl}/authentication/v2/authorize?response_type=code&client_id={clientId}&redirect_uri={redirectUri}&scope={scope}" + (_authenticationInfo.Pkce ? $"&prompt=login&code_challenge={codeChallenge}&code_challenge_method=S256" : "");
            webView.Source = new Uri(url);
        }

        private void WebView_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            // The sign-in page marks its current step in the URL fragment, and each step change
            // raises this event.
            if (webView.Source.AbsoluteUri.Contains("#username"))
            {
                if (_usernameRetryCount > 0)
                    Exit("APS Login: Invalid username");

                if (!string.IsNullOrEmpty(_authenticationInfo.Username))
                {
                    // JavaScriptStringEncode escapes quotes and backslashes, so the value cannot
                    // end the single-quoted script literal.
                    webView.ExecuteScriptAsync($"document.getElementById('userName').value = '{HttpUtility.JavaScriptStringEncode(_authenticationInfo.Username)}'");
                    // The click is sent only on the first visit, which lets the retry check above
                    // detect a rejection.
                    if ((_authenticationInfo.Hidden || _authenticationInfo.Express) && _usernameRetryCount == 0)
                    {
                        webView.ExecuteScriptAsync("$(\"#verify_user_btn\").trigger('click');");
                        _usernameRetryCount++;
                    }
                }
            }
            else if(webView.Source.AbsoluteUri.Contains("#password"))
            {
                if (_passwordRetryCount > 0)
                    Exit("APS Login: Invalid username or password");

                if (!string.IsNullOrEmpty(_authenticationInfo.Password))
                {
                    webView.ExecuteScriptAsync($"document.getElementById('password').value = '{HttpUtility.JavaScriptStringEncode(_authenticationInfo.Password)}'");
                    if (_authenticationInfo.Hidden && _passwordRetryCount == 0)
                    {
                        webView.ExecuteScriptAsync("$(\"#btnSubmit\").trigger('click');");
                        _passwordRetryCount++;
                    }
                }
                else
                {
                    // With no stored password, the field is focused and selected after a 500 ms
                    // delay so the user can type straight away.
                    webView.ExecuteScriptAsync("window.setTimeout(function () { document.getElementById('password').focus(); document.getElementById('password').select(); }, 500);");
                }
            }
        }

        private void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // In visible mode the user sees the page's own messages; only hidden mode turns server
            // replies into an early exit.
            if (!_authenticationInfo.Hidden)
                return;

            if (e.Request.Uri.Contains("/Authentication/IsExistingUser"))
            {
                // The body is read in a continuation that runs after this handler has returned, so
                // the response event is not blocked.
                var awaiter = e.Response.GetContentAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        // GetResult rethrows any failure from reading the body; the catch keeps
                        // that exception from escaping the continuation.
                        var contentStream = awaiter.GetResult();
                        var sr = new StreamReader(contentStream);
                        var response = sr.ReadToEnd();
                        // The raw JSON text is matched, not parsed. For example, a body containing
                        // {"UserExists":false exits, while a true value lets the flow continue.
                        if (response.Contains("{\"UserExists\":false"))
                        {
                            Exit("APS Login: Username is not recognized");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                });
            }

            // Same pattern for the logon reply; a body containing "do not match" ends the sign-in
            // with a credentials error.
            if (e.Request.Uri.Contains("/Authentication/LogOn"))
            {
                var awaiter = e.Response.GetContentAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        var contentStream = awaiter.GetResult();
                        var sr = new StreamReader(contentStream);
                        var response = sr.ReadToEnd();
                        if (response.Contains("do not match"))
                        {
                            Exit("APS Login: Username and Password combination do not match");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                });
            }
        }


        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // A URL carrying opentoken= marks the consent step; in Express mode the scripts
                // copy the CSRF token into the form and post 'allow'.
                if (webView.Source.AbsoluteUri.Contains("opentoken="))
                {
                    if (_authenticationInfo.Express)
                    {
                        webView.ExecuteScriptAsync("document.forms[0]['cSRFToken'].value = $('input[name =\"cSRFToken\"]').val();");
                        webView.ExecuteScriptAsync("postResponse('allow');");
                    }
                }
            }
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The redirect is cancelled, so the callback URL is never loaded, and the code is
            // taken from its query instead. For example, callback?code=abc stores "abc", and a
            // missing code yields null.
            if (e.Uri.StartsWith(_authenticationInfo.CallbackUrl))
            {
                e.Cancel = true;
                var uri = new Uri(e.Uri);
                var query = HttpUtility.ParseQueryString(uri.Query);
                var authorizationCode = query.Get("code");
                new RegistryShare().SetCode(authorizationCode);
                // Shows the HTML-encoded code in the page before the window closes.
                webView.NavigateToString("<html><header></header><body><p>" + WebUtility.HtmlEncode(authorizationCode) + "</p></body></hmtl>");
                Exit();
            }
        }

        /// <summary>
        /// Single exit point: stores the error, where an empty string means success, and closes
        /// with OK or Abort to match.
        /// </summary>
        private void Exit(string error = "")
        {
            new RegistryShare().SetError(error);
            // Response-body continuations may call this from a thread other than the UI thread, so
            // the close is marshalled through Invoke when required.
            if (this.InvokeRequired)
                this.Invoke(new Action(() =>
                {
                    DialogResult = string.IsNullOrEmpty(error) ? DialogResult.OK : DialogResult.Abort;
                    Close();
                }));
            else
            {
                DialogResult = string.IsNullOrEmpty(error) ? DialogResult.OK : DialogResult.Abort;
                Close();
            }
        }

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebViewWindow));
            webView = new WinFormsWebView2();
            ((System.ComponentModel.ISupportInitialize)webView).BeginInit();
            SuspendLayout();
            // 
            // webView
            // 
            webView.AllowExternalDrop = true;
            webView.CreationProperties = null;
            webView.DefaultBackgroundColor = System.Drawing.Color.White;
            webView.Dock = System.Windows.Forms.DockStyle.Fill;
            webView.Location = new System.Drawing.Point(0, 0);
            webView.Margin = new System.Windows.Forms.Padding(128, 44, 128, 44);
            webView.Name = "webView";
            webView.Size = new System.Drawing.Size(434, 661);
            webView.TabIndex = 0;
            webView.ZoomFactor = 1D;
            // 
            // WebViewWindow
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(434, 661);
            Controls.Add(webView);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Margin = new System.Windows.Forms.Padding(128, 44, 128, 44);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "WebViewWindow";
            Opacity = 0D;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "WELTAZO - APS Authentication";
            TopMost = true;
            Load += WebViewWindow_Load;
            ((ISupportInitialize)webView).EndInit();
            ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Created in InitializeComponent; its CoreWebView2 is null until InitializeAsync has
        /// finished EnsureCoreWebView2Async.
        /// </summary>
        private WinFormsWebView2 webView;

        #endregion
    }
}
