/*
 * Runs the SureCheck web app through the shared App fixture to check that the root page reaches
 * local callers only and that /api/resource lists the web root. It then starts the program itself
 * with a malformed link to check its usage output and exit code.
 */
using Microsoft.AspNetCore.Http;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace SureCheck.Tests
{
    public class ServiceTests : IClassFixture<App>
    {
        private readonly App app;

        public ServiceTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public async Task RootServesTheIndexPageToLocalCallersOnly()
        {
            var response = await app.CreateClient().GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<title>SureCheck</title>", await response.Content.ReadAsStringAsync());

            // SendAsync builds the request context directly, so the remote address can be set to a
            // non-loopback one; the same path then answers 401.
            var remote = await app.Server.SendAsync(c =>
            {
                c.Request.Path = "/";
                c.Connection.RemoteIpAddress = IPAddress.Parse("203.0.113.7");
            });
            Assert.Equal(StatusCodes.Status401Unauthorized, remote.Response.StatusCode);
        }

        [Fact]
        public async Task ResourceListsTheWebRootFiles()
        {
            // The exact JSON array shows the web root holds only index.html.
            Assert.Equal("[\"index.html\"]", await app.CreateClient().GetStringAsync("/api/resource"));
        }

        [Fact]
        public void AnInvalidLinkPrintsTheUsageAndExits()
        {
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(System.AppContext.BaseDirectory, "SureCheck.dll"), "dorlabex://ocf?ShortDst=true&Foo=1" })
            {
                RedirectStandardOutput = true
            };
            using var program = Process.Start(start);
            // Output is read to the end before WaitForExit so a full pipe cannot block the child.
            var output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();

            Assert.Equal(1, program.ExitCode);
            Assert.StartsWith("DORLABEX://OCF URL", output);
            Assert.Contains(". bool : ShortDst", output);
        }
    }
}
