// Stand-in for the sign-in service and the licence server, listening on LicenseServerUrl from
// src/App.config. Its sign-in page signs the user in at once and sends the browser back to the
// return address with a code it issued; with --deny it sends error=access_denied, as when the user
// cancels. Its activation endpoint always refuses: no key, setting or code makes it grant.
using System;
using System.Configuration;
using System.Net;
using System.Text;
using System.Threading;

namespace GhostTask.Stubs
{
    public static class LicenseServer
    {
        public static void Main(string[] args)
        {
            Start(ConfigurationManager.AppSettings["LicenseServerUrl"], Array.IndexOf(args, "--deny") >= 0);
            Console.WriteLine("Licence server stand-in listening; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string url, bool deny)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Serve(listener, deny);
            return listener;
        }

        private static async void Serve(HttpListener listener, bool deny)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;  // stopped
                }

                string path = context.Request.Url.AbsolutePath;
                if (path.EndsWith("/signin"))
                {
                    string answer = deny ? "error=access_denied" : "code=" + Guid.NewGuid().ToString("N");
                    context.Response.Redirect(context.Request.QueryString["redirect_uri"] + "?" + answer);
                }
                else if (path.EndsWith("/activate") && context.Request.HttpMethod == "POST")
                {
                    context.Response.StatusCode = 403;
                    byte[] message = Encoding.UTF8.GetBytes("No licence is registered for this account.");
                    context.Response.OutputStream.Write(message, 0, message.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
