/*
 * Carries sign-in settings in and results out through the current user's Software\powerAPS
 * registry key. GetAuthenticationInfo reads the settings, and SetCode or SetError writes the
 * outcome back as the Code or Error value. Reading gives null unless both ClientId and CallbackUrl
 * exist; every other value may be absent. Each call opens the key anew, so nothing is kept between
 * calls.
 */
using System;
using Microsoft.Win32;

namespace powerAPS.WebView
{
    public class RegistryShare
    {
        const string KeyName = @"Software\powerAPS";

        public AuthenticationInfo GetAuthenticationInfo()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyName))
            {
                // The ?. handles a missing key; if either required value is absent the caller gets
                // null rather than partial settings.
                if (key?.GetValue("ClientId") == null || key.GetValue("CallbackUrl") == null)
                    return null;

                // An absent value gives a null string, not an error.
                string Text(string name) => (string)key.GetValue(name);
                // Convert.ToBoolean gives false for an absent value and reads the strings True or
                // False in any case; other text such as "1" throws FormatException.
                bool Flag(string name) => Convert.ToBoolean(key.GetValue(name));
                return new AuthenticationInfo
                {
                    ClientId = Text("ClientId"),
                    CallbackUrl = Text("CallbackUrl"),
                    Scope = Text("Scope"),
                    CodeChallenge = Text("CodeChallenge"),
                    Username = Text("Username"),
                    Password = Text("Password"),
                    Pkce = Flag("Pkce"),
                    Hidden = Flag("Hidden"),
                    Express = Flag("Express"),
                    Debug = Flag("Debug"),
                    DeleteCookies = Flag("DeleteCookies")
                };
            }
        }

        public void SetError(string error)
        {
            SetValue("Error", error);
        }

        public void SetCode(string code)
        {
            SetValue("Code", code);
        }

        private void SetValue(string name, string value)
        {
            // CreateSubKey creates the key if it is missing, so an error can be stored even when
            // no settings were ever written.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                key.SetValue(name, value);
            }
        }

        public class AuthenticationInfo
        {
            public string ClientId { get; set; }
            public string CallbackUrl { get; set; }
            public string Scope { get; set; }
            public string CodeChallenge { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public bool Pkce { get; set; }
            public bool Hidden { get; set; }
            public bool Express { get; set; }
            public bool Debug { get; set; }
            public bool DeleteCookies { get; set; }
        }
    }
}
