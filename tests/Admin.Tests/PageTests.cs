/*
 * Checks through the shared "Admin" fixture's HTTP client that the root path answers with an HTML
 * admin page that refers to the random timetable endpoint.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Admin.Tests
{
    [Collection("Admin")]
    public class PageTests
    {
        private readonly AdminFixture _f;

        public PageTests(AdminFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public async Task A11_RootAnswersTheAdminPage()
        {
            var response = await _f.Http.GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            // Only the page text is searched for the endpoint path; the endpoint itself is never
            // called here.
            Assert.Contains("/api/timetable/random", await response.Content.ReadAsStringAsync());
        }
    }
}
