using GhostTask.Services;
using GhostTask.Stubs;
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace GhostTask.Tests
{
    // The browser is stubs/xdg-open, so stubs/ must come first on PATH (see README).
    public class LicenseManagerTests
    {
        private static readonly string ServerUrl = ConfigurationManager.AppSettings["LicenseServerUrl"];

        [Fact]
        public async Task SignInThenRefusalCarriesTheServersMessage()
        {
            using (LicenseServer.Start(ServerUrl, false))
            using (var manager = new LicenseManager(null))
            {
                // A null progress is accepted because every report goes through ?.Report.
                var result = await manager.ActivateLicenseAsync(null, default);

                Assert.False(result.Success);
                Assert.Equal("No licence is registered for this account.", result.Message);
            }
        }

        [Fact]
        public async Task DeniedSignInIsReportedAsCancelled()
        {
            using (LicenseServer.Start(ServerUrl, true))
            using (var manager = new LicenseManager(null))
            {
                var result = await manager.ActivateLicenseAsync(null, default);

                Assert.Equal("Authentication was cancelled.", result.Message);
            }
        }

        [Fact]
        public async Task DisposeWhileWaitingForSignInCancels()
        {
            // No server is started, so only Dispose can end the wait.
            var manager = new LicenseManager(null);
            // Not awaited: the method runs synchronously up to GetContextAsync, so the listener is
            // waiting before Dispose runs.
            var activation = manager.ActivateLicenseAsync(null, default);

            manager.Dispose();

            Assert.Equal("Activation cancelled", (await activation).Message);
        }

        [Fact]
        public async Task UnreachableServerAfterSignInThrows()
        {
            using (var server = LicenseServer.Start(ServerUrl, false))
            using (var manager = new LicenseManager(null))
            {
                // The server closes on the "Activating" report, after the browser has returned and
                // before the POST, so PostAsync cannot connect.
                await Assert.ThrowsAsync<HttpRequestException>(
                    () => manager.ActivateLicenseAsync(new StopOnActivating(server), default));
            }
        }

        // Reports at once, and stops the server when sign-in is done and the licence is asked for.
        private class StopOnActivating : IProgress<string>
        {
            private readonly HttpListener _server;

            public StopOnActivating(HttpListener server)
            {
                _server = server;
            }

            public void Report(string message)
            {
                // "Waiting..." is ignored; only the report sent just before the POST stops the
                // server.
                if (message.StartsWith("Activating")) _server.Close();
            }
        }
    }
}
