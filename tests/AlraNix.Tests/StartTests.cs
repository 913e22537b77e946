using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace AlraNix.Tests
{
    [Collection("web")]
    public class StartTests
    {
        private readonly WebFixture web;

        public StartTests(WebFixture web) => this.web = web;

        [Fact]
        public async Task EmptyPathShowsTheLogOnForm()
        {
            var response = await web.Client().GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("name=\"Password\"", await response.Content.ReadAsStringAsync());
        }
    }
}
