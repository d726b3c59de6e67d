// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): sign-up and
// reset mails sent through SMTP, and a plain stand-in for the directory sign-in service.
using System;
using System.Net;
using System.Net.Mail;
using Megatrace.LogpadServer.Database;

namespace Megatrace.LogpadServer.Email
{
    public class EmailSender
    {
        private readonly string host, user, password;
        private readonly int port;

        public EmailSender(string host, int port, string user, string password, string tempFolder)
        {
            this.host = host;
            this.port = port;
            this.user = user;
            this.password = password;
        }

        internal void Send(string from, string to, string subject, string body)
        {
            using (var client = new SmtpClient(host, port))
            using (var message = new MailMessage(from, to, subject, body))
            {
                if (!string.IsNullOrEmpty(user)) client.Credentials = new NetworkCredential(user, password);
                client.Send(message);
            }
        }
    }

    public class TemplateEmailSender
    {
        private readonly EmailSender sender;
        private readonly string from, serverUrl, registrationFormat, resetFormat;

        public TemplateEmailSender(EmailSender sender, string from, string serverUrl, string registrationFormat, string resetFormat, string templatesFolder)
        {
            this.sender = sender;
            this.from = from;
            this.serverUrl = serverUrl;
            this.registrationFormat = registrationFormat;
            this.resetFormat = resetFormat;
        }

        internal void SendRegistration(string email, string code) => Send(email, code, "Complete your registration", registrationFormat);
        internal void SendReset(string email, string code) => Send(email, code, "Reset your password", resetFormat);

        private void Send(string email, string code, string subject, string format)
        {
            var link = serverUrl + string.Format(format, Uri.EscapeDataString(email), code);
            sender.Send(from, email, subject, subject + ":\r\n" + link + "\r\n");
        }
    }

    public class RegistrationEmailSender
    {
        private readonly TemplateEmailSender template;

        public RegistrationEmailSender(TemplateEmailSender template)
        {
            this.template = template;
        }

        internal void Send(string email, string code) => template.SendRegistration(email, code);
    }
}

namespace Megatrace.LogpadServer
{
    // Plain stand-in for the Microsoft directory sign-in service: the code it is given is taken as the signed-in account's e-mail.
    public class AzureADAuthorizationService
    {
        public AzureADAuthorizationService(StorageService storage, string applicationId, string secret)
        {
        }

        internal string SignedInAccount(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new UnauthorizedAccessException("No sign-in code");
            return code;
        }
    }
}
