// Stand-in for the APS authentication service: answers GET /authentication/v2/authorize on 127.0.0.1:<port>
// with a redirect to redirect_uri that carries a new authorization code. It shows no sign-in page.
using System;
using System.Net;

namespace ApsSignIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
            while (true)
            {
                var context = listener.GetContext();
                var query = context.Request.QueryString;
                var redirectUri = query["redirect_uri"];
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url}");
                if (context.Request.Url.AbsolutePath != "/authentication/v2/authorize")
                {
                    context.Response.StatusCode = 404;
                }
                else if (query["response_type"] != "code" || query["client_id"] == null || redirectUri == null || (query["code_challenge"] != null && query["code_challenge_method"] != "S256"))
                {
                    context.Response.StatusCode = 400;
                }
                else
                {
                    // Any client_id and redirect_uri pass here; the real service accepts only a
                    // registered application's client ID and callback.
                    var code = Guid.NewGuid().ToString("N");
                    Console.WriteLine($"Code: {code}");
                    context.Response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + code);
                }
                context.Response.Close();
            }
        }
    }
}
