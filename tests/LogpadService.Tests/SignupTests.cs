/*
 * Exercises the mail-based sign-up and password-reset flows, plus refusal of bad codes, disabled
 * sign-up and the AzureLogin command. Each test instance starts a minimal SMTP listener in a
 * background task. It answers every command with 250 and queues the text between DATA and the lone
 * dot. MailedCode takes the next mail from that queue, checks its headers and pulls the code out
 * of its link. Two tests change static members of LogpadApi.Api, which the running service also
 * reads, and restore them in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Megatrace.LogpadServer;
using Xunit;

namespace LogpadService.Tests
{
    [Collection("service")]
    public class SignupTests : IDisposable
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// xUnit creates one class instance per test, so each test binds this fixed port anew.
        /// Dispose must stop the listener before the next test starts.
        /// </summary>
        private readonly TcpListener smtp = new TcpListener(IPAddress.Loopback, 12525);
        /// <summary>
        /// The listener task fills this queue and MailedCode drains it; only the taker blocks,
        /// never the listener.
        /// </summary>
        private readonly BlockingCollection<string> mails = new BlockingCollection<string>();

        /// <summary>
        /// Listens on the port of the test settings and keeps what each mail's DATA holds.
        /// </summary>
        public SignupTests(ServiceFixture service)
        {
            this.service = service;
            smtp.Start();
            // The accept loop has no exit condition. It ends when Stop makes AcceptTcpClient
            // throw.
            Task.Run(() =>
            {
                while (true)
                {
                    using (var client = smtp.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        // The greeting goes first, since an SMTP client waits for it before
                        // sending HELO or EHLO.
                        writer.WriteLine("220 localhost");
                        // Serves one connection at a time. Commands are read until QUIT, which
                        // gets no reply before the connection is disposed.
                        for (var line = reader.ReadLine(); !line.StartsWith("QUIT"); line = reader.ReadLine())
                        {
                            if (line.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go on");
                                var mail = "";
                                // Lines are joined with a newline up to the single dot that ends
                                // the message.
                                for (line = reader.ReadLine(); line != "."; line = reader.ReadLine()) mail += line + "\n";
                                mails.Add(mail);
                            }
                            // After a DATA block this 250 acknowledges the whole mail, not the
                            // DATA command itself.
                            writer.WriteLine("250 OK");
                        }
                    }
                }
            });
        }

        public void Dispose()
        {
            smtp.Stop();
        }

        /// <summary>
        /// The code of the link in the next mail, which must go to the address.
        /// </summary>
        private string MailedCode(string email, string link)
        {
            // Waits up to ten seconds. The queue takes mail from every test, so the next mail
            // taken must be addressed as asserted below.
            Assert.True(mails.TryTake(out var mail, 10000), "no mail");
            Assert.Contains("To: " + email, mail);
            Assert.Contains("From: logpad@localhost", mail);
            // Escaping the fixed part makes its dots and question mark match literally, and only
            // the trailing word characters are captured as the code. The address must appear
            // percent-encoded, as Uri.EscapeDataString gives it, so "@" shows up as %40.
            var match = Regex.Match(mail, Regex.Escape("https://localhost:18443/index.html#" + link + "?email=" + Uri.EscapeDataString(email) + "&code=") + "(\\w+)");
            Assert.True(match.Success, mail);
            return match.Groups[1].Value;
        }

        [Fact]
        public void SignUpByMail()
        {
            var email = Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            // Activate is sent without a session token; the code reaches the test only through the
            // mail.
            service.Api("POST", "Activate?email=" + email);
            var code = MailedCode(email, "register");
            service.Api("GET", "CanRegister?email=" + email + "&code=" + code);
            var user = "{\"Logon\":\"" + email + "\",\"Password\":\"pw\",\"Name\":\"Ann\",\"Company\":\"Co\"}";
            service.Api("POST", "Register?code=" + code, body: user);
            // The expected tenant equals the address, so this requires registration to give the
            // user a tenant named after it.
            Assert.Equal(email, (string)service.Api("POST", "ChangeTenant?tenant=" + email, service.Login(email, "pw"))["Tenant"]);
            // Reusing the code, and activating an address that is already registered, are both
            // expected to be refused.
            service.Api("POST", "Register?code=" + code, body: user, status: HttpStatusCode.BadRequest);
            service.Api("POST", "Activate?email=" + email, status: HttpStatusCode.BadRequest);
        }

        [Fact]
        public void ResetPasswordByMail()
        {
            var email = service.NewTenant("old");
            service.Api("POST", "RequestResetPassword?email=" + email);
            var code = MailedCode(email, "reset");
            service.Api("GET", "CanResetPassword?email=" + email + "&code=" + code);
            service.Api("POST", "ResetPassword?code=" + code, body: "{\"Logon\":\"" + email + "\",\"Password\":\"new\"}");
            // Login asserts 200, so this fails unless the new password now works.
            service.Login(email, "new");
        }

        [Fact]
        public void WrongCodesAndDisabledSignUpAreRefused()
        {
            var email = Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            service.Api("GET", "CanRegister?email=" + email + "&code=nope", status: HttpStatusCode.BadRequest);
            // An empty code is expected to be refused just like a wrong one.
            service.Api("GET", "CanResetPassword?email=" + email + "&code=", status: HttpStatusCode.BadRequest);
            // The running service sees this static switch. The finally block restores it even when
            // the assertion fails, so later sign-ups still work.
            LogpadApi.Api.CanSignUp = false;
            try
            {
                service.Api("POST", "Activate?email=" + email, status: HttpStatusCode.Unauthorized);
            }
            finally
            {
                LogpadApi.Api.CanSignUp = true;
            }
        }

        [Fact]
        public void DirectorySignInOpensASessionForAnExistingUser()
        {
            var email = service.NewTenant();
            // The test passes the user's address as the code and expects the answer to name that
            // same logon.
            Assert.Equal(email, (string)service.Api("POST", "AzureLogin?code=" + email + "&replyUrl=x")["Logon"]);
            service.Api("POST", "AzureLogin?code=unknown@example.com", status: HttpStatusCode.Unauthorized);
            service.Api("POST", "AzureLogin?code=", status: HttpStatusCode.Unauthorized);
            // The configured object is kept so finally can put it back. While it is null, even a
            // known user must be refused.
            var directory = LogpadApi.Api.AzureADAuthorizationService;
            LogpadApi.Api.AzureADAuthorizationService = null;
            try
            {
                service.Api("POST", "AzureLogin?code=" + email, status: HttpStatusCode.Unauthorized);
            }
            finally
            {
                LogpadApi.Api.AzureADAuthorizationService = directory;
            }
        }
    }
}
