/*
 * Activates a licence through a browser sign-in, then asks the licence server to grant it.
 * ActivateLicenseAsync starts an HttpListener on a free loopback port and opens the browser at the
 * server's signin page, passing that address as redirect_uri. It waits for the browser to come
 * back, answers it with a short page, and reads code or error from the query. Unless error is
 * present, it POSTs the code to the activate endpoint and wraps the status and body in an
 * ActivationResult. Dispose and the caller's token can end only the wait for the browser.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GhostTask.Services
{
    /// <summary>
    /// Activates the licence: the user signs in in the browser, then the licence server decides.
    /// </summary>
    public class LicenseManager : IDisposable
    {
        private readonly string _serverUrl;
        /// <summary>
        /// Linked into every activation so that Dispose can end a pending wait for the browser.
        /// </summary>
        private readonly CancellationTokenSource _disposing = new CancellationTokenSource();

        /// <param name="serverUrl">The licence server's address; null takes LicenseServerUrl from App.config.</param>
        public LicenseManager(string serverUrl)
        {
            // The URL is joined directly with "signin" and "activate", so it must end with '/'.
            _serverUrl = serverUrl ?? ConfigurationManager.AppSettings["LicenseServerUrl"];
        }

        public async Task<ActivationResult> ActivateLicenseAsync(IProgress<string> progress, CancellationToken cancellationToken)
        {
            // Cancels when either the caller's token or Dispose fires.
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposing.Token))
            using (var listener = new HttpListener())
            {
                // The browser comes back to this loopback address once the user has signed in.
                string returnUrl = $"http://127.0.0.1:{FindFreePort()}/";
                listener.Prefixes.Add(returnUrl);
                listener.Start();

                OpenBrowser($"{_serverUrl}signin?redirect_uri={Uri.EscapeDataString(returnUrl)}");
                progress?.Report("Waiting for you to sign in in your browser...");

                HttpListenerContext context;
                // Closing the listener ends the wait.
                using (cancellation.Token.Register(listener.Close))
                {
                    try
                    {
                        // Exceptions raised while nothing was cancelled are not caught here and
                        // reach the caller.
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (cancellation.IsCancellationRequested)
                    {
                        return new ActivationResult(false, "Activation cancelled");
                    }
                }

                // A missing parameter reads as null, so a return with neither code nor error is
                // not stopped at the check below and goes on to post a null code.
                string code = context.Request.QueryString["code"];
                string error = context.Request.QueryString["error"];
                // The browser gets this page before the outcome is checked, whether the return
                // carried a code or an error.
                byte[] page = Encoding.UTF8.GetBytes("You can close this window and return to GhostTask.");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();

                if (error != null)
                    return new ActivationResult(false, "Authentication was cancelled.");

                progress?.Report("Activating your licence...");
                // The POST gets no cancellation token, so after sign-in neither the caller nor
                // Dispose can stop it, and a failed connection surfaces as HttpRequestException
                // instead of an ActivationResult.
                using (var http = new HttpClient())
                using (var response = await http.PostAsync(_serverUrl + "activate",
                    new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("code", code) })))
                {
                    // Success follows the 2xx status, and Message is the server's body as sent,
                    // for a grant or a refusal alike.
                    return new ActivationResult(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is read back and released for
        /// HttpListener to use.
        /// </summary>
        private static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void OpenBrowser(string url)
        {
            // Mono's shell execute cannot open a URL on Unix, so xdg-open is started with it there.
            var startInfo = Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", url) { UseShellExecute = false }
                : new ProcessStartInfo(url) { UseShellExecute = true };
            // Process.Start can return null when no new process is started; disposing the handle
            // does not close the browser.
            Process.Start(startInfo)?.Dispose();
        }

        public void Dispose()
        {
            // A pending activation then returns "Activation cancelled". A later call still opens
            // the browser, but the token is already cancelled, so Register closes the listener at
            // once.
            _disposing.Cancel();
        }
    }

    /// <summary>
    /// The outcome of a licence activation.
    /// </summary>
    public class ActivationResult
    {
        public ActivationResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; }
        public string Message { get; }
    }
}
