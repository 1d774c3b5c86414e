/*
 * Runs WebViewWindow end to end and checks what it leaves behind: each test writes settings under
 * the current user's Software\powerAPS key, shows the window, then asserts on the dialog result,
 * the Code or Error value written back and the console output, where the WebView2 control writes
 * the scripts and HTML it is given. Show drives the browser by moving the control to the next
 * queued address after each completed navigation, closing the window on a null entry. All windows
 * run one after another on a single background STA thread fed through Work. The constructor
 * deletes the key, sets APS_BASE_URL to port 1 on loopback and captures the console, so each test
 * starts without settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

namespace powerAPS.WebView.Tests
{
    public class WebViewWindowTests
    {
        const string KeyName = @"Software\powerAPS";
        const string Callback = "http://localhost:8080/callback";
        /// <summary>
        /// Actions run in order by the one thread started in the static constructor; Show adds one
        /// per window.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// file: URI of a new empty temporary file; tests append fragments or queries to it to
        /// stand for sign-in page addresses.
        /// </summary>
        private readonly string _page = new Uri(Path.GetTempFileName()).AbsoluteUri;

        // Mono's Windows Forms posts every callback to the thread that first used it, so all windows are shown on one thread.
        static WebViewWindowTests()
        {
            var thread = new Thread(() =>
            {
                foreach (var work in Work.GetConsumingEnumerable())
                    work();
            });
            // Background, so the endless consuming loop does not keep the test process alive.
            thread.IsBackground = true;
            // STA, matching the attribute on Program's Main, as Windows Forms needs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public WebViewWindowTests()
        {
            // false: no exception when the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
            Environment.SetEnvironmentVariable("APS_BASE_URL", "http://127.0.0.1:1");
            Console.SetOut(_output);
        }

        private static void Settings(params string[] namesAndValues)
        {
            // ClientId and CallbackUrl are always written so the settings count as complete; pairs
            // follow as strings, e.g. ("Hidden", "True") stores the text True, which reads back as
            // true.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                key.SetValue("ClientId", "abc");
                key.SetValue("CallbackUrl", Callback);
                for (var i = 0; i < namesAndValues.Length; i += 2)
                    key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        private static string Value(string name)
        {
            return (string)Registry.CurrentUser.OpenSubKey(KeyName).GetValue(name);
        }

        // Shows the window as Program does; each completed navigation moves the browser to the next page, as the
        // sign-in pages' scripts would, or closes the window on a null page.
        private static WebViewWindow Show(params string[] pages)
        {
            WebViewWindow window = null;
            var closed = new ManualResetEventSlim();
            Work.Add(() =>
            {
                window = new WebViewWindow();
                // Relies on the WebView2 control being the window's first control.
                var webView = (WebView2)window.Controls[0];
                var next = new Queue<string>(pages);
                // Attached before ShowDialog, so the window's first navigation is already seen.
                webView.CoreWebView2.NavigationCompleted += (sender, e) =>
                {
                    // A null head is peeked, not dequeued, so every later completion closes again;
                    // an empty queue leaves the browser where it is.
                    if (next.Count > 0 && next.Peek() == null)
                        window.Close();
                    else if (next.Count > 0)
                        webView.Source = new Uri(next.Dequeue());
                };
                window.ShowDialog();
                closed.Set();
            });
            // ShowDialog blocks the worker thread until the window closes, so this waits up to 30
            // seconds for that.
            Assert.True(closed.Wait(TimeSpan.FromSeconds(30)), "The window did not close");
            return window;
        }

        [Fact]
        public void SignInReturnsTheCodeThatTheServiceIssued()
        {
            // Binding port 0 lets the system pick a free port, which is released again so
            // ApsSignIn.exe can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var signIn = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApsSignIn.exe"), port.ToString()) { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the Listening line, printed after the listener starts, so requests are
            // accepted before the window navigates.
            signIn.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("APS_BASE_URL", "http://127.0.0.1:" + port);
            Settings("Scope", "data:read", "Pkce", "True", "CodeChallenge", "challenge");
            WebViewWindow window;
            try
            {
                window = Show();
            }
            finally
            {
                // Killed in finally because ApsSignIn.exe loops forever; its output can then be
                // read to the end.
                signIn.Kill();
            }

            var log = signIn.StandardOutput.ReadToEnd();
            Assert.Equal(DialogResult.OK, window.DialogResult);
            Assert.Equal(Regex.Match(log, "Code: (\\w+)").Groups[1].Value, Value("Code"));
            // Success is expected to store an empty Error, not leave it missing.
            Assert.Equal("", Value("Error"));
            Assert.Contains("scope=data:read&prompt=login&code_challenge=challenge&code_challenge_method=S256", log);
        }

        [Fact]
        public void MissingSettingsEndWithInvalidConfiguration()
        {
            // null means no key at all, as the constructor left it; each name deletes just that
            // required value from otherwise complete settings.
            foreach (var missing in new[] { null, "ClientId", "CallbackUrl" })
            {
                if (missing != null)
                {
                    Settings();
                    Registry.CurrentUser.OpenSubKey(KeyName, true).DeleteValue(missing);
                }
                Assert.Equal(DialogResult.Abort, Show().DialogResult);
                Assert.Equal("APS Login: Invalid configuration", Value("Error"));
            }
        }

        [Fact]
        public void WindowClosedBeforeSignInLeavesUnknownError()
        {
            Settings();
            // The first completed navigation closes the window before any code arrives.
            Show(new string[] { null });
            Assert.Equal("APS Login: Unknown error!", Value("Error"));
        }

        [Fact]
        public void HiddenSignInFillsInTheCredentialsAndEndsOnEachRefusal()
        {
            // Files here answer the IsExistingUser and LogOn addresses when loaded as file: URIs.
            var service = Path.Combine(Path.GetTempPath(), "Authentication");
            Directory.CreateDirectory(service);
            File.WriteAllText(Path.Combine(service, "IsExistingUser"), "{\"UserExists\":false}");
            File.WriteAllText(Path.Combine(service, "LogOn"), "Username and password do not match");
            // Maps each expected error text to the pages that lead the window to it.
            var refusals = new Dictionary<string, string[]>
            {
                ["Invalid username"] = new[] { _page + "#username", _page + "#password", _page + "#username" },
                ["Invalid username or password"] = new[] { _page + "#password", _page + "#password" },
                ["Username is not recognized"] = new[] { new Uri(service + "/IsExistingUser").AbsoluteUri },
                ["Username and Password combination do not match"] = new[] { new Uri(service + "/LogOn").AbsoluteUri }
            };
            foreach (var refusal in refusals)
            {
                Settings("Hidden", "True", "Username", "user'1", "Password", "pass", "Debug", "False");
                var window = Show(refusal.Value);
                Assert.Equal(DialogResult.Abort, window.DialogResult);
                Assert.Equal("APS Login: " + refusal.Key, Value("Error"));
                // Hidden sign-in keeps the window fully transparent.
                Assert.Equal(0, window.Opacity);
            }

            Assert.Contains("value = 'user\\u00271'\n$(\"#verify_user_btn\").trigger('click');", _output.ToString());
            Assert.Contains("value = 'pass'\n$(\"#btnSubmit\").trigger('click');", _output.ToString());
        }

        [Fact]
        public void ExpressSignInFillsInTheCredentialsAndAllowsAccess()
        {
            Settings("Express", "True", "Username", "user", "Password", "pass");
            // Username page, password page, an opentoken page, then the callback carrying
            // code=xyz.
            var window = Show(_page + "#username", _page + "#password", _page + "?opentoken=1", Callback + "?code=xyz");
            var output = _output.ToString();
            Assert.Equal(DialogResult.OK, window.DialogResult);
            Assert.Equal("xyz", Value("Code"));
            Assert.Contains("value = 'user'\n$(\"#verify_user_btn\").trigger('click');", output);
            Assert.Contains("getElementById('password').value = 'pass'", output);
            // Express sign-in does not press the submit button.
            Assert.DoesNotContain("btnSubmit", output);
            Assert.Contains("val();\npostResponse('allow');", output);
        }

        [Fact]
        public void SignOutDeletesTheCookiesWithoutNavigating()
        {
            Settings("DeleteCookies", "True");
            var window = Show();
            Assert.Equal(DialogResult.OK, window.DialogResult);
            Assert.Equal("", Value("Error"));
            Assert.Contains("All cookies deleted", _output.ToString());
            // Null Source shows the window never navigated.
            Assert.Null(((WebView2)window.Controls[0]).Source);
        }
    }
}
