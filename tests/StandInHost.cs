/*
 * Runs the local server in-process and points a fresh ApiControl at it, with a test storage that
 * tests read back. SignIn performs the whole browser flow for an identity, StoredToken reads back
 * what it saved, and Dispose stops the server.
 */
using System;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Pegasus.HMRCRestInterfaces;
using StandIn;

namespace Pegasus.HMRCRest.Tests
{
    // Starts the stand-in server on a free loopback port, with the library's settings pointing at it.
    public sealed class StandInHost : IDisposable
    {
        public readonly WebApplication App;
        public readonly string Address;
        public readonly ApiControl ApiControl = new ApiControl();
        public readonly TestHostStorage Storage = new TestHostStorage();

        public StandInHost(Action<WebApplication> configure = null, params string[] args)
        {
            // Port 0 lets the system pick a free port; extra arguments such as --payments are
            // appended.
            App = StandInServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" }.Concat(args).ToArray());
            // configure runs before start, so it can still add routes.
            configure?.Invoke(App);
            App.StartAsync().GetAwaiter().GetResult();
            // Only after StartAsync do the Urls hold the bound port.
            Address = App.Urls.First();

            ApiControl.SetOverride("BaseAddress", Address + "/");
            ApiControl.SetOverride("BaseForAzure", Address);
            ApiControl.SetOverride("check", "standin-check");
            ApiControl.SetOverride("Application", "Desktop");
        }

        /// <summary>
        /// Each read builds a new Authentication over the same storage and settings.
        /// </summary>
        public Authentication Authentication => new Authentication(Storage, ApiControl);

        // Signs in as the user would: the authorize URL, a plain GET of it for the browser, then the token.
        public IResult SignIn(string identity)
        {
            var url = Authentication.GetAuthenticationUrl("MtdVat", "state-" + identity, "security-" + identity);
            using (var browser = new HttpClient())
            {
                // HttpClient follows the redirect from /oauth/authorize to /setcode, which fills
                // the box; a failing status fails the test here.
                browser.GetAsync(url.Message).GetAwaiter().GetResult().EnsureSuccessStatusCode();
            }
            return Authentication.FetchToken(identity, "MtdVat", "state-" + identity, "security-" + identity);
        }

        public PersistableToken StoredToken(string identity)
        {
            // This expects the library to have saved the token as a sandbox PersistableToken.
            return (PersistableToken)Storage.GetToken(identity, "MtdVat", true);
        }

        public void Dispose()
        {
            App.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
