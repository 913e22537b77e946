using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace AlraNix.Tests
{
    public class StartTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> factory;

        public StartTests(WebApplicationFactory<Program> factory) => this.factory = factory;

        [Fact]
        public async Task WebProgramStartsAndAnswersHttp()
        {
            var client = factory.CreateClient();
            var response = await client.GetAsync("/");
            Assert.NotEqual(System.Net.HttpStatusCode.InternalServerError, response.StatusCode);
        }
    }
}
