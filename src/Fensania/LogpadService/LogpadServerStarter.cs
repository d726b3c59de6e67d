/*
 * Builds the Logpad server at startup and tears it down at shutdown. Startup first logs to local
 * files only. It then wires storage, cache, optional e-mail and Azure services into the global
 * LogpadApi instance and seeds the admin tenant and its "logs" database on first run. Finally it
 * switches logging so that finished log files are stored in that database. Shutdown disposes the
 * same global instance and closes logging.
 */
using System;
using Megatrace.LogpadServer;
using Megatrace.Logging;
using Megatrace.Core.Utils;
using Megatrace.Core.Search;
using Megatrace.Core.Search.Collector;
using Megatrace.LogpadServer.Database;
using Megatrace.LogpadServer.Model.Storage;
using Megatrace.LogpadServer.Email;
using Megatrace.LogpadServer.Search;
using Megatrace.Core;

namespace Fensania.LogpadService
{
    public class LogpadServerStarter
    {
        public static void LogpadStart()
        {
            try
            {
                // The callback ignores finished files here because the "logs" database it would
                // write to may not exist yet.
                var logpadLogger = new LogpadLogger(ServerSettings.TempFolder + "/logs", "metrweb", (file, data) => { });
                Log.SetLogger(logpadLogger);
                Log.Info("LogpadServiceStarter: Starting server");

                // Stored in LogpadApi.Api so LogpadShutdown can dispose the same instance.
                var server = LogpadApi.Api = new LogpadApi();

                server.SystemTenant = ServerSettings.AdminTenant;
                server.IsSelfHosted = ServerSettings.IsSelfHosted;
                server.CanSignUp = ServerSettings.CanSignUp;

                // Converts megabytes to bytes in long arithmetic; 4096 MB gives 4,294,967,296,
                // which would overflow int.
                var cache = new DataCache(ServerSettings.CacheSizeMb * 1024L * 1024);
                var storage = StorageFactory.CreateRepository(ServerSettings.Storage);
                server.FileRepository = new FileRepository(storage, cache);
                server.StorageService = new StorageService(ServerSettings.DatabaseFolder, 128, 128);
                server.Prefetcher = new Prefetcher();
                // Without sign-up, the three e-mail sender properties stay unset.
                if (ServerSettings.CanSignUp)
                {
                    server.EmailSender = new EmailSender(
                        ServerSettings.EmailSmtpHost,
                        ServerSettings.EmailSmtpPort,
                        ServerSettings.EmailSmtpUser,
                        ServerSettings.EmailSmtpPassword,
                        ServerSettings.TempFolder
                    );
                    server.TemplateEmailSender = new TemplateEmailSender(
                        server.EmailSender,
                        ServerSettings.MailFrom,
                        ServerSettings.ServerUrl,
                        ServerSettings.RegistrationUrlFormat,
                        ServerSettings.ResetUrlFormat,
                        "./"
                    );
                    server.RegistrationEmailSender = new RegistrationEmailSender(server.TemplateEmailSender);
                }

                // Zero is also the value when the setting is missing, and it keeps the search
                // library's default thread count.
                if (ServerSettings.SearchThreads != 0)
                {
                    SearchOptions.DEFAULT_SEARCH_THREADS = ServerSettings.SearchThreads;
                }

                CombinedHitsCollector.MAX_DOCUMENTS_IN_EXPORT = 100_000_000;
                CombinedHitsCollector.MAX_MEGABYTES_IN_EXPORT = 512;

                if (!string.IsNullOrEmpty(ServerSettings.AzureApplicationID))
                {
                    server.AzureADAuthorizationService = new AzureADAuthorizationService(
                        server.StorageService,
                        ServerSettings.AzureApplicationID,
                        ServerSettings.AzureClientSecret
                    );
                }

                // First-run seeding creates the admin user only when it is missing, so a later
                // change to the AdminPassword setting does not touch an existing account.
                if (server.UserManager.FindUser(server.SystemTenant) == null)
                {
                    server.CreateUser(server.SystemTenant, ServerSettings.AdminPassword, "FensaNia Administrator", "FensaNia");
                    server.QuotaService.CreateSystemTenantQuota(server.SystemTenant);
                    server.SavedSearchManager.CreateSavedSearch(server.SystemTenant, "All events", "");
                }

                // The database must exist before the logger below starts adding files to it.
                if (server.DatabaseManager.FindDatabase(server.SystemTenant, "logs") == null)
                {
                    server.CreateDatabase(server.SystemTenant, "logs");
                }

                Log.Close();
                Log.SetLogger(new ConsoleLogger());
                // Each finished log file is added uncompressed to the admin tenant's "logs"
                // database.
                Log.SetLogger(new LogpadLogger(ServerSettings.TempFolder + "/logs", "metrweb", (file, data) =>
                {
                    server.AddFile(server.SystemTenant, "logs", file, data, compress: false);
                }));

                Log.Info("LogpadServiceStarter: Server initialized");
            }
            catch (Exception e)
            {
                // The exception is rethrown so the caller, and with it the service start, fails
                // instead of running half-initialized.
                Log.Error(e, "LogpadServiceStarter: error initializing application");
                throw;
            }
        }

        /// <summary>
        /// Expects LogpadStart to have set LogpadApi.Api; pending log entries are flushed before
        /// the logger is closed.
        /// </summary>
        public static void LogpadShutdown()
        {
            Log.Debug("LogpadServiceStarter: shutting down server");
            LogpadApi.Api.Dispose();
            Log.Info("LogpadServiceStarter: server shut down");
            Log.Flush();

            Log.Close();
        }
    }
}
