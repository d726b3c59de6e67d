/*
 * Static accessors over appSettings in the application configuration; each read goes to
 * ConfigurationManager again, and nothing is cached. A missing key yields null for strings, while
 * numeric and boolean keys either fall back to a default or throw on parse.
 */
using System.Configuration;

namespace Fensania.LogpadService
{
    public class ServerSettings
    {
        /// <summary>
        /// SimpleWebServer adds a trailing slash and uses this value as the listener prefix, the
        /// URL reservation and the source of the certificate port.
        /// </summary>
        public static string Url { get { return ConfigurationManager.AppSettings["Url"]; } }

        /// <summary>
        /// The administrator tenant is a fixed value; its password, used when the administrator is
        /// first created, is read from the settings.
        /// </summary>
        public static string AdminTenant { get { return "admin"; } }
        public static string AdminPassword { get { return ConfigurationManager.AppSettings["AdminPassword"]; } }

        public static string Storage { get { return ConfigurationManager.AppSettings["Storage"]; } }

        /// <summary>
        /// A missing key reads as "0", which LogpadStart treats as keeping the default thread
        /// count.
        /// </summary>
        public static int SearchThreads { get { return int.Parse(ConfigurationManager.AppSettings["SearchThreads"] ?? "0"); } }

        public static string TempFolder { get { return ConfigurationManager.AppSettings["TempFolder"]; } }
        public static string DatabaseFolder { get { return ConfigurationManager.AppSettings["DatabaseFolder"]; } }
        /// <summary>
        /// There is no default: a missing key makes int.Parse throw ArgumentNullException, which
        /// aborts LogpadStart.
        /// </summary>
        public static int CacheSizeMb { get { return int.Parse(ConfigurationManager.AppSettings["CacheSizeMb"]); } }
        public static string AzureApplicationID { get { return ConfigurationManager.AppSettings["AzureApplicationID"]; } }
        public static string AzureClientSecret { get { return ConfigurationManager.AppSettings["AzureClientSecret"]; } }
        /// <summary>
        /// A missing key defaults to true here and to false for CanSignUp; bool.Parse accepts
        /// "true" or "false" in any letter case.
        /// </summary>
        public static bool IsSelfHosted { get { return bool.Parse(ConfigurationManager.AppSettings["IsSelfHosted"] ?? "true"); } }
        public static bool CanSignUp { get { return bool.Parse(ConfigurationManager.AppSettings["CanSignUp"] ?? "false"); } }

        public static string ServerUrl { get { return ConfigurationManager.AppSettings["ServerUrl"]; } }
        public static string EmailSmtpHost { get { return ConfigurationManager.AppSettings["EmailSmtpHost"]; } }
        /// <summary>
        /// Read only when sign-up is enabled; if the key is missing, it throws like CacheSizeMb.
        /// </summary>
        public static int EmailSmtpPort { get { return int.Parse(ConfigurationManager.AppSettings["EmailSmtpPort"]); } }
        public static string EmailSmtpUser { get { return ConfigurationManager.AppSettings["EmailSmtpUser"]; } }
        public static string EmailSmtpPassword { get { return ConfigurationManager.AppSettings["EmailSmtpPassword"]; } }
        public static string MailFrom { get { return ConfigurationManager.AppSettings["MailFrom"]; } }
        public static string RegistrationUrlFormat { get { return ConfigurationManager.AppSettings["RegistrationUrlFormat"]; } }
        public static string ResetUrlFormat { get { return ConfigurationManager.AppSettings["ResetUrlFormat"]; } }
    }
}
