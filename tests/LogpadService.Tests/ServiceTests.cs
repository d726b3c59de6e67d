/*
 * Checks the shared running service: its HTTPS answer and certificate, rejection of unknown
 * commands and verbs, static file serving, CORS preflight headers, and that data survives the
 * restart the fixture performs. Every test works only through the fixture's helpers, and the class
 * joins the "service" collection, so it shares one instance with the sign-up tests.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace LogpadService.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void AnswersOverHttpsWithTheCertificateItMade()
        {
            Assert.Equal("Megatrace API v 1.2", (string)service.Api("GET", ""));
            // The fixture deleted certificate.cer before the first start. The certificate seen in
            // the handshake must equal that file, so the service must have written both.
            Assert.Equal(new X509Certificate2("certificate.cer").Thumbprint, service.ServerCertificate.Thumbprint);
        }

        [Fact]
        public void UnknownCommandsAndVerbsAreBadRequests()
        {
            service.Api("GET", "NoSuchCommand", status: HttpStatusCode.BadRequest);
            // PUT on the API root is expected to be a bad request, although GET on the same path
            // succeeds.
            service.Api("PUT", "", status: HttpStatusCode.BadRequest);
        }

        [Fact]
        public void ServesTheWebFolder()
        {
            var root = service.Call("GET", "");
            // The redirect is visible only because the fixture's client does not follow redirects.
            Assert.Equal(HttpStatusCode.Redirect, root.Status);
            Assert.EndsWith("index.html", root.Message.Headers.Location.ToString());
            Assert.Contains("<html>", service.Call("GET", "index.html").Body);

            // Writes a fresh file into the Web folder under the working folder so the expected
            // body is known exactly. The file stays after the test.
            File.WriteAllText("Web/app.js", "var answer = 42;");
            var script = service.Call("GET", "app.js");
            Assert.Equal("var answer = 42;", script.Body);
            // The body matched after Call unzipped it, and this header shows it was sent gzipped.
            Assert.Contains("gzip", script.Message.Content.Headers.ContentEncoding);

            Assert.Equal(HttpStatusCode.NotFound, service.Call("GET", "missing.html").Status);
            // A doubled dot in the file name is expected to give 500 rather than 404.
            Assert.Equal(HttpStatusCode.InternalServerError, service.Call("GET", "index..html").Status);
        }

        [Fact]
        public void OptionsGetsTheCorsHeaders()
        {
            // Call gives every non-GET request a body, so this preflight carries an empty one.
            var response = service.Call("OPTIONS", "Api.ashx/Login");
            Assert.Equal(HttpStatusCode.OK, response.Status);
            Assert.Equal("*", response.Message.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("Authorization", response.Message.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }

        [Fact]
        public void ASecondStartFindsTheDataAndMakesNoSecondAdmin()
        {
            var token = service.Login("admin", "admin-password");
            // Assert.Single with a predicate fails on zero matches or on more than one. So if the
            // second start had recreated the database, saved search or admin, these checks would
            // fail.
            Assert.Single(service.Api("GET", "Databases", token), database => (string)database["Name"] == "logs");
            Assert.Single(service.Api("GET", "SavedSearches", token), search => (string)search["Name"] == "All events");
            Assert.Single(service.Api("GET", "InternalUsers", token)["Users"], user => (string)user["Logon"] == "admin");
        }
    }
}
