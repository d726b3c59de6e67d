/*
 * Builds one running instance of the service that the test classes in the "service" collection
 * share. The constructor clears the data folders and the certificate file, starts the service,
 * stops it, and starts it again over the data the first start left. Tests therefore run against a
 * restarted service. Call sends a request over one shared HttpClient and unzips gzip bodies. Api
 * wraps Call with a status assertion and JSON parsing, and Login, NewTenant and
 * NewTenantWithDatabase chain Api calls to set up sessions. Dispose stops the service once the
 * collection is done.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Fensania.LogpadService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LogpadService.Tests
{
    /// <summary>
    /// Starts the service as the program does, from fresh data folders and no certificate, and
    /// again over the same data.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Call appends the path to this base address, so the paths passed in start after the
        /// slash.
        /// </summary>
        public const string Url = "https://localhost:18443/";
        /// <summary>
        /// Redirects are not followed, so a test can see the Redirect status and its Location
        /// header.
        /// </summary>
        private readonly HttpClient client;
        public LogpadWindowsService Service;
        /// <summary>
        /// The validation callback sets this each time it runs, so it holds the certificate from
        /// the latest handshake.
        /// </summary>
        public X509Certificate2 ServerCertificate;

        public ServiceFixture()
        {
            // Relative folder and file names here and in the tests resolve against the test
            // binaries' folder, not wherever the runner started.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Deleting these makes the first Start behave as on a fresh install. Directory.Delete
            // throws on a missing folder, hence the Exists check.
            foreach (var folder in new[] { "Storage", "Temp", "Database", "certificates" })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            // File.Delete does nothing when the file is absent, so no check is needed.
            File.Delete("certificate.cer");
            client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                {
                    // The callback accepts any certificate and keeps a copy, which a test compares
                    // with certificate.cer.
                    ServerCertificate = new X509Certificate2(certificate);
                    return true;
                }
            });
            Start();
            // A second start over the same data, as after a restart of the service.
            Service.StopService();
            Start();
        }

        private void Start()
        {
            Service = new LogpadWindowsService();
            Service.StartService();
            // Polls the API root every half second until it answers 200. While the port refuses
            // connections, Call returns status 0, which keeps the loop going. At tries == 120,
            // about a minute, the assertion fails the fixture.
            for (var tries = 0; Call("GET", "Api.ashx/").Status != HttpStatusCode.OK; tries++)
            {
                Assert.True(tries < 120, "the service did not answer");
                Thread.Sleep(500);
            }
        }

        public (HttpStatusCode Status, string Body, HttpResponseMessage Message) Call(string method, string path, string token = null, string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            // Every verb except GET carries a body, which is empty when none is given.
            if (method != "GET") request.Content = new StringContent(body ?? "");
            try
            {
                var response = client.SendAsync(request).Result;
                var stream = response.Content.ReadAsStreamAsync().Result;
                // The handler has no automatic decompression set, so the body is unzipped here by
                // hand. The Content-Encoding header stays visible for tests to check.
                if (response.Content.Headers.ContentEncoding.Contains("gzip")) stream = new GZipStream(stream, CompressionMode.Decompress);
                return (response.StatusCode, new StreamReader(stream).ReadToEnd(), response);
            }
            catch (AggregateException)
            {
                // A failed send, such as a refused connection while the service starts, comes back
                // as status 0 with no body instead of throwing.
                return (0, null, null);
            }
        }

        /// <summary>
        /// Calls the API and asserts the status; returns the JSON answer, if any.
        /// </summary>
        public JToken Api(string method, string command, string token = null, string body = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = Call(method, "Api.ashx/" + command, token, body);
            Assert.True(status == response.Status, method + " " + command + ": " + response.Status + " " + response.Body);
            // Only an expected 200 with a non-empty body is parsed. Any other expected status, or
            // an empty body, yields null.
            return status == HttpStatusCode.OK && response.Body != "" ? JToken.Parse(response.Body) : null;
        }

        public string Login(string logon, string password)
        {
            // Api asserts 200 first, so a refused login fails with the server's status and body in
            // the message.
            return (string)Api("POST", "Login", body: new JObject { ["Logon"] = logon, ["Password"] = password }.ToString())["Token"];
        }

        /// <summary>
        /// A new user with its own tenant, made by the admin; returns its logon.
        /// </summary>
        public string NewTenant(string password = "secret")
        {
            // Eight hex characters of a fresh GUID keep logons distinct among tests sharing one
            // service.
            var logon = Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            // The admin logs in afresh on each call. The address and password go into the query
            // string unescaped.
            Api("POST", "Tenant?email=" + logon + "&password=" + password, Login("admin", "admin-password"));
            return logon;
        }

        /// <summary>
        /// A new tenant's session, with an empty database "app".
        /// </summary>
        public string NewTenantWithDatabase()
        {
            var token = Login(NewTenant(), "secret");
            Api("POST", "Database?database=app", token);
            return token;
        }

        public void Dispose()
        {
            // Stops the instance from the second Start; the constructor already stopped the first.
            Service.StopService();
        }
    }

    /// <summary>
    /// Classes marked with this collection name share one fixture instance, and xUnit does not run
    /// them in parallel with each other.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
