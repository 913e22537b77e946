using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>
    /// The web program, started once for all tests (AppServicesHelper.Services can be set only once),
    /// on the database that .ci/run makes with AlraNix/database/create-database.sh.
    /// </summary>
    public class WebFixture : WebApplicationFactory<Program>
    {
        public HttpClient Client(bool redirects = false) =>
            CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = redirects, HandleCookies = true });

        /// <summary>A client signed in through the log-on page (the seeded administrator by default).</summary>
        public async Task<HttpClient> SignedIn(string login = "admin", string password = "admin")
        {
            var client = Client();
            var response = await client.PostAsync("/Login/LogOn", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Login"] = login, ["Password"] = password, ["RememberMe"] = "false"
            }));
            Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
            return client;
        }

        /// <summary>A client for the REST API with Basic authentication.</summary>
        public HttpClient Api(string login = "admin", string password = "admin")
        {
            var client = Client();
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(login + ":" + password)));
            return client;
        }
    }

    [CollectionDefinition("web")]
    public class WebCollection : ICollectionFixture<WebFixture> { }
}
