/*
 * ApiManager turns an HTTP request into a call on the LogpadApi service by joining the verb and
 * the path after "Api.ashx/" into a command key, finding that key's handler in a static routing
 * table and passing it the caller's UserAuth, the query-string values and the raw request body.
 * The static constructor fills the table once, and ProcessRequest is the single dispatch path: it
 * checks the path, the verb and the command, then reads the body and calls the handler. Handlers
 * pull named values from the query string, or decode the body as UTF-8 JSON through
 * GetRequestObject, and hand them to the matching LogpadApi method. Handlers with nothing to
 * report return null. Search, group-by and CSV export run as a start call that returns an
 * identifier, then continue or end calls that pass that identifier back.
 */
using Megatrace.Core.GroupBy.Collector;
using Megatrace.Core.Search.Export;
using Megatrace.Core.Search.Query;
using Megatrace.Core.Utils;
using Megatrace.Logging;
using Megatrace.LogpadServer;
using Megatrace.LogpadServer.Client;
using Megatrace.LogpadServer.RestClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace Fensania.LogpadService {

    public class ApiManager {

        /// <summary>
        /// Shared signature of every routed handler: the caller's auth, the decoded query string
        /// and the body bytes, which are empty when the request had none. The returned object is
        /// handed back unchanged from ProcessRequest.
        /// </summary>
        public delegate object RequestProcessor(UserAuth auth, NameValueCollection parameters, byte[] data);
        /// <summary>
        /// Keys are the HTTP verb, one space, then the path after "Api.ashx/", for example "GET
        /// Search/Start". Lookup is an exact, case-sensitive match with the default string
        /// comparer. The table is written only in the static constructor.
        /// </summary>
        static Dictionary<string, RequestProcessor> ROUTING;

        /// <summary>
        /// Reads LogpadApi.Api again on every access, so handlers always reach whichever instance
        /// that property returns at the time of the call.
        /// </summary>
        static LogpadApi Api { get => LogpadApi.Api; }
        static ApiManager() {
            // Api routing.
            ROUTING = new Dictionary<string, RequestProcessor>();
            // The empty path means a GET on ".../Api.ashx/" with nothing after the slash returns
            // the version string.
            ROUTING["GET "] = GetVersion;
            ROUTING["GET LogpadProperties"] = LogpadProperties;
            ROUTING["POST Login"] = Login;
            ROUTING["POST AzureLogin"] = AzureLogin;
            ROUTING["POST ChangePassword"] = ChangePassword;
            ROUTING["POST ResetInternalUserPassword"] = ResetInternalUserPassword;
            ROUTING["POST ChangeTenant"] = ChangeTenant;
            ROUTING["GET InternalUsers"] = GetInternalUsers;
            ROUTING["POST Tenant"] = CreateTenant;
            ROUTING["GET TenantUsers"] = GetTenantUsers;
            ROUTING["POST TenantUser"] = AddTenantUser;
            // Deletes are routed as POST with a "_delete/" prefix because ProcessRequest accepts
            // no verbs other than GET and POST.
            ROUTING["POST _delete/TenantUser"] = RemoveTenantUser;
            ROUTING["POST _delete/InternalUser"] = RemoveInternalUser;
            ROUTING["POST Activate"] = SignupActivate;
            ROUTING["GET CanRegister"] = SignupCanRegister;
            ROUTING["POST Register"] = SignupRegister;
            ROUTING["POST RequestResetPassword"] = RequestResetPassword;
            ROUTING["GET CanResetPassword"] = CanResetPassword;
            ROUTING["POST ResetPassword"] = ResetPassword;
            // The same path can map to two handlers because the verb is part of the key: POST
            // Upload stores a file and GET Upload fetches its metadata.
            ROUTING["POST Upload"] = AgentUploadFile;
            ROUTING["GET Upload"] = AgentGetFile;
            ROUTING["GET Quota"] = GetQuota;
            ROUTING["GET Databases"] = GetDatabases;
            ROUTING["POST Database"] = CreateDatabase;
            ROUTING["POST Database/External"] = PostDatabaseExternal;
            ROUTING["POST Database/CsvFields"] = PostDatabaseCsvFields;
            ROUTING["POST _delete/Database"] = DeleteDatabase;
            ROUTING["POST RenameDatabase"] = RenameDatabase;
            ROUTING["GET DatabaseFiles"] = GetDatabaseFiles;
            ROUTING["GET DatabaseFilesTimestampFromTo"] = GetDatabaseFilesTimestampFromTo;
            ROUTING["GET DatabaseDirectoryTreeAtPathWithDepth"] = GetDatabaseDirectoryTreeAtPathWithDepth;
            ROUTING["POST File"] = PostFile;
            ROUTING["POST _delete/File"] = DeleteFile;
            ROUTING["POST ReindexFile"] = ReindexFile;
            ROUTING["GET Search/Start"] = StartSearch;
            ROUTING["GET Search/Continue"] = ContinueSearch;
            ROUTING["POST Search/Delete"] = DeleteSearch;
            ROUTING["GET Search/Page"] = GetPage;
            ROUTING["GET Search/Find"] = FindPage;
            ROUTING["GET Search/AsCsv"] = DownloadResultAsCsv;
            ROUTING["GET Search/DownloadCsv/Start"] = StartDownloadResultAsCsv;
            ROUTING["GET Search/DownloadCsv/Continue"] = ContinueDownloadResultAsCsv;
            ROUTING["GET Search/DownloadCsv/End"] = EndDownloadResultAsCsv;
            ROUTING["GET SearchHints"] = GetSearchHints;
            ROUTING["GET SavedSearches"] = GetSavedSearches;
            ROUTING["POST SavedSearches"] = AddSavedSearch;
            ROUTING["POST SavedSearches/_delete"] = DeleteSavedSearch;
            ROUTING["GET GroupBy/Start"] = StartGroupBy;
            ROUTING["GET GroupBy/Continue"] = ContinueGroupBy;
            ROUTING["GET ReportRun"] = RunReport;
            ROUTING["GET Report/Databases"] = ReportGetDatabases;
            ROUTING["GET Report/Database"] = ReportRunForDatabase;
            ROUTING["GET Admin/Repositories"] = AdminGetRepositories;
            ROUTING["GET WidgetProfiles"] = GetWidgetProfiles;
            ROUTING["POST WidgetProfiles"] = AddWidgetProfile;
            ROUTING["POST WidgetProfiles/_delete"] = DeleteWidgetProfile;
        }

        public static object ProcessRequest(UserAuth auth, HttpListenerContext context) {

            // Parse API path
            var absolutePath = context.Request.Url.LocalPath;
            // Everything up to and including the first "Api.ashx/" is dropped, so
            // "/app/Api.ashx/Search/Start" leaves "Search/Start". A path without that marker is
            // refused before any other check.
            var startPath = absolutePath.IndexOf("Api.ashx/");
            if(startPath < 0) throw new Exception("Invalid endpoint");
            absolutePath = absolutePath.Substring(startPath + "Api.ashx/".Length);

            // Compute Api Command <verb> <api>[/<subapi>]
            var verb = context.Request.HttpMethod;
            // Only these two verbs can match a key, since every route in the table starts with
            // "GET " or "POST ".
            if(verb != "GET" && verb != "POST") throw new ArgumentException("Invalid HTTP request");
            // Builds the lookup key; for example, a POST to ".../Api.ashx/_delete/File" becomes
            // "POST _delete/File".
            absolutePath = verb + " " + absolutePath;

            // Check that the command exists
            RequestProcessor processor = ROUTING.ContainsKey(absolutePath) ? ROUTING[absolutePath] : null;
            // An unknown command fails here, before the body is read, so a request that is not
            // routable never has its body consumed.
            if(processor == null) throw new ArgumentException("Invalid command");

            // Parse parameters    
            var parameters = HttpUtility.ParseQueryString(context.Request.Url.Query, Encoding.UTF8);
            // The body is read for every command, including GET commands and handlers that ignore
            // it. Its size is limited by ReadBody.
            var data = ReadBody(context.Request);
            return processor(auth, parameters, data);
        }

        public static object GetVersion(UserAuth auth, NameValueCollection parameters, byte[] data) {
            // A fixed string; auth, parameters and body are not looked at.
            return "Megatrace API v 1.2";
        }

        public static object LogpadProperties(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return LogpadApi.Api.LogpadProperties();
        }

        public static LoginResponse Login(UserAuth auth, NameValueCollection parameters, byte[] data) {
            // The body must be the JSON form of a LoginRequest; the query string is not used.
            var loginRequest = GetRequestObject<LoginRequest>(data);
            return Api.Login(loginRequest);
        }

        public static LoginResponse AzureLogin(UserAuth auth, NameValueCollection parameters, byte[] data) {
            // Both values come from the query string and go to the service unchecked, as null when
            // absent.
            var code = parameters["code"];
            var replyUrl = parameters["replyUrl"];
            return Api.AzureLogin(code, replyUrl);
        }

        public static LoginResponse ChangePassword(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var changePasswordRequest = GetRequestObject<ChangePasswordRequest>(data);
            return Api.ChangePassword(auth, changePasswordRequest);
        }

        public static InternalUsersResponse ResetInternalUserPassword(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            var password = parameters["password"];
            return Api.ResetInternalUserPassword(auth, email, password);
        }

        public static LoginResponse ChangeTenant(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var tenant = parameters["tenant"];
            return Api.ChangeTenant(auth, tenant);
        }

        public static RepositoryResponse[] AdminGetRepositories(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return Api.AdminGetRepositories(auth);
        }

        public static InternalUsersResponse GetInternalUsers(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return Api.GetInternalUsers(auth);
        }

        public static InternalUsersResponse CreateTenant(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            var password = parameters["password"];
            // The email value is passed both as the second argument and as the fourth.
            return Api.CreateTenant(auth, email, password, email);
        }

        public static TenantUsersResponse GetTenantUsers(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return Api.GetTenantUsers(auth);
        }

        public static object AddTenantUser(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            // bool.Parse accepts only "true" or "false", in any letter case. A missing value or
            // any other text throws, so all three flags must be present.
            var isAdmin = bool.Parse(parameters["isAdmin"]);
            var canWrite = bool.Parse(parameters["canWrite"]);
            var canRead = bool.Parse(parameters["canRead"]);
            // The final argument is always null from this route.
            Api.AddTenantUser(auth, email, isAdmin, canWrite, canRead, null);
            return null;
        }

        public static object RemoveTenantUser(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            Api.RemoveTenantUser(auth, email);
            return null;
        }

        public static object RemoveInternalUser(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            Api.RemoveInternalUser(auth, email);
            return null;
        }

        public static object SignupActivate(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            Api.SignupActivate(email);
            return null;
        }

        public static object SignupCanRegister(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            var code = parameters["code"];
            Api.SignupCanRegister(email, code);
            return null;
        }

        public static object SignupRegister(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var code = parameters["code"];
            // The activation code comes from the query string while the user's details come from
            // the JSON body.
            var registerRequest = GetRequestObject<RegisterUserRequest>(data);
            Api.SignupRegister(registerRequest, code);
            return null;
        }

        public static object RequestResetPassword(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            Api.RequestResetPassword(email);
            return null;
        }

        public static object CanResetPassword(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var email = parameters["email"];
            var code = parameters["code"];
            Api.CanResetPassword(email, code);
            return null;
        }

        public static object ResetPassword(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var code = parameters["code"];
            // A RegisterUserRequest body is reused here, and only its Logon and Password fields
            // are passed on.
            var registerRequest = GetRequestObject<RegisterUserRequest>(data);
            Api.ResetPassword(registerRequest.Logon, code, registerRequest.Password);
            return null;
        }

        public static FileMetadataResponse AgentGetFile(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var path = parameters["path"];
            return Api.AgentGetFile(auth, path);
        }

        public static FileMetadataResponse AgentUploadFile(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var path = parameters["path"];
            // The raw body is the file content and is passed unchanged; it is not decoded as JSON.
            return Api.AgentUploadFile(auth, path, data);
        }

        public static Megatrace.LogpadServer.Model.QuotaEntity GetQuota(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return Api.GetQuota(auth);
        }

        public static DatabaseResponse[] GetDatabases(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return Api.GetDatabases(auth);
        }

        public static DatabaseResponse CreateDatabase(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var name = parameters["database"];
            return Api.CreateDatabase(auth, name);
        }

        public static DatabaseResponse PostDatabaseExternal(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var request = GetRequestObject<ExternalDatabaseRequest>(data);
            return Api.PostDatabaseExternal(auth, request);
        }

        public static DatabaseResponse PostDatabaseCsvFields(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var request = GetRequestObject<DatabaseCsvFieldsRequest>(data);
            return Api.PostDatabaseCsvFields(auth, request);
        }

        public static object DeleteDatabase(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var name = parameters["database"];
            Api.DeleteDatabase(auth, name);
            return null;
        }

        public static object RenameDatabase(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var db = parameters["database"];
            var name = parameters["name"];
            Api.RenameDatabase(auth, db, name);
            return null;
        }

        public static DatabaseFiles GetDatabaseFiles(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var database = parameters["database"];
            return Api.GetDatabaseFiles(auth, database);
        }

        public static string[] GetDatabaseFilesTimestampFromTo(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var database = parameters["database"];
            return Api.GetDatabaseFilesTimestampFromTo(auth, database);
        }

        public static Megatrace.Core.TreeDictionary GetDatabaseDirectoryTreeAtPathWithDepth(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var database = parameters["database"];
            var path = parameters["rootPath"];
            var depthS = parameters["depth"];
            // Depth must parse as an integer of at least 1. A missing value, "0", "-2" or "abc"
            // all throw, and the message includes the raw text that was given.
            if(!int.TryParse(depthS, out var depth) || depth <= 0) throw new ArgumentException("Invalid file tree depth " + depthS);
            return Api.GetDatabaseDirectoryTreeAtPathWithDepth(auth, database, path, depth);
        }

        public static FileMetadataResponse PostFile(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var dbName = parameters["database"];
            var path = parameters["path"];
            // As with agent uploads, the request body is forwarded unchanged as the file's bytes.
            return Api.AddFile(auth, dbName, path, data);
        }

        public static object DeleteFile(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var dbName = parameters["database"];
            var path = parameters["path"];
            Api.DeleteFile(auth, dbName, path);
            return null;
        }

        public static FileMetadataResponse ReindexFile(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var dbName = parameters["database"];
            var path = parameters["path"];
            return Api.ReindexFile(auth, dbName, path);
        }

        public static SearchHints GetSearchHints(UserAuth auth, NameValueCollection parameters, byte[] data) {
            // This is the only handler in this class that calls AuthenticateUser itself before
            // going to the service.
            auth.AuthenticateUser();
            var database = parameters["database"];
            return Api.GetSearchHints(auth, database);
        }

        /// <summary>
        /// Creates a searcher, and starts looking for logs that match the search terms. Returns when
        /// the search _termination criteria_ are met, or all results have been collected.
        /// You can call ContinueSearch to collect more results from the same search. 
        /// </summary>
        /// <param name="parameters">
        /// database = Database on which to run search
        /// query: the search query string
        /// type: query mode
        /// indexed (when true, uses indexing service if available)
        /// </param>
        /// <param name="data">Not used</param>
        public static SearchResponse StartSearch(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var dbName = parameters["database"];
            var query = parameters["query"];
            var type = parameters["type"];
            var indexed = parameters["indexed"];
            // A missing or unrecognised type falls back to the enum's default (zero) value instead
            // of failing. The match is case-sensitive, and a numeric string is also accepted by
            // Enum.TryParse.
            if(!Enum.TryParse(type, out SearchRequest.QueryType queryType)) queryType = default(SearchRequest.QueryType);
            // A missing or malformed indexed value leaves queryIndexed false, so the search then
            // runs unindexed.
            bool.TryParse(indexed, out var queryIndexed);
            return Api.StartSearch(auth, dbName, query, queryType, queryIndexed);
        }

        /// <summary>
        /// Continues processing logs in this search until termination criteria are met or
        /// there are no more logs to process for this query.
        /// </summary>
        /// <param name="parameters">
        /// searchid - search identifier created with the StartSearch method
        /// </param>
        /// <param name="data">Not used</param>
        public static SearchResponse ContinueSearch(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            // The search id is the one returned by StartSearch; all state of the running search is
            // held by the service under that id.
            return Api.ContinueSearch(auth, searchId);
        }

        public static object DeleteSearch(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            Api.DeleteSearch(auth, searchId);
            return null;
        }

        public static PageResponse GetPage(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            var pageS = parameters["page"];
            // An empty or missing page is rejected with a clear message. Non-numeric text or a
            // number outside int range then throws from int.Parse.
            if(string.IsNullOrEmpty(pageS)) throw new ArgumentException("page not set");
            int page = int.Parse(pageS);
            return Api.GetPage(auth, searchId, page);
        }

        public static PageResponse FindPage(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            var timestampS = parameters["timestamp"];
            // The timestamp goes through as raw text; any parsing or validation happens in the
            // service.
            return Api.FindPage(auth, searchId, timestampS);
        }

        public static GroupByResponse StartGroupBy(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var dbName = parameters["database"];
            var where = parameters["where"];
            var select = parameters["select"];
            var aggregateJson = parameters["aggregate"];
            var orderby = parameters["orderby"];
            var type = parameters["type"];
            var indexed = parameters["indexed"];
            // The orderby text is run through the search query parser, and only its first template
            // is used: its field names give the sort fields and its non-empty terms give the sort
            // directions.
            var aggregateQueryTemplates = new SearchRequest(orderby).Query.Templates;
            var orderBySortFields = aggregateQueryTemplates.FirstOrDefault()?.FieldNames.Where(fieldName => !string.IsNullOrEmpty(fieldName));
            var orderBySortOrders = aggregateQueryTemplates.FirstOrDefault()?.Terms.Where(term => term.Length != 0).Select(term => term.ToString());
            // Fields and directions are paired by position. With fields f1 and f2 but only one
            // direction term, f2 gets null from ElementAtOrDefault, the parse fails, and the call
            // throws "Invalid Order By rule f2 ". Direction terms beyond the number of fields are
            // ignored.
            var orderByRules = new List<(string field, GroupByCollector.OrderByType orderBy)>();
            for(int i = 0; i < orderBySortFields.Count(); i++) {
                var f = orderBySortFields.ElementAt(i);
                var o = orderBySortOrders.ElementAtOrDefault(i);
                // Direction names are matched case-insensitively against
                // GroupByCollector.OrderByType. Any term that is not one of its names aborts the
                // whole request.
                if(Enum.TryParse(o, true, out GroupByCollector.OrderByType ob)) orderByRules.Add((f, ob));
                else throw new ArgumentException("Invalid Order By rule " + f + " " + o);
            }
            // Same fallbacks as StartSearch: default query type when the type is unknown, and not
            // indexed unless "indexed" parses as true.
            if(!Enum.TryParse(type, out SearchRequest.QueryType queryType)) queryType = default(SearchRequest.QueryType);
            bool.TryParse(indexed, out var queryIndexed);
            return Api.StartGroupBy(auth, dbName, where, select, aggregateJson, orderByRules, queryType, queryIndexed);
        }

        public static GroupByResponse ContinueGroupBy(UserAuth auth, NameValueCollection parameters, byte[] data) {
            // The group-by identifier is read from "groupbyid", not from "searchid".
            var searchId = parameters["groupbyid"];
            return Api.ContinueGroupBy(auth, searchId);
        }

        /// <summary>
        /// Starts a staged CSV export of an existing search. The field list is given only here, and
        /// later Continue and End calls pass just the same searchid.
        /// </summary>
        public static ExportStats StartDownloadResultAsCsv(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            var fieldsS = parameters["fields"];
            return Api.StartDownloadResultAsCsv(auth, searchId, fieldsS);
        }

        public static ExportStats ContinueDownloadResultAsCsv(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            return Api.ContinueDownloadResultAsCsv(auth, searchId);
        }

        /// <summary>
        /// Returns the finished CSV as bytes once the Start and Continue calls for this searchid
        /// have built it.
        /// </summary>
        public static byte[] EndDownloadResultAsCsv(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            return Api.EndDownloadResultAsCsv(auth, searchId);
        }

        /// <summary>
        /// Single-call form of the export: fields and searchid in, CSV bytes out, with no staged
        /// Start, Continue or End calls.
        /// </summary>
        public static byte[] DownloadResultAsCsv(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var searchId = parameters["searchid"];
            var fieldsS = parameters["fields"];
            return Api.DownloadResultAsCsv(auth, searchId, fieldsS);
        }

        public static SavedSearchResult[] GetSavedSearches(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return Api.GetSavedSearches(auth);
        }

        public static object AddSavedSearch(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var name = parameters["name"];
            var query = parameters["query"];
            Api.AddSavedSearch(auth, name, query);
            return null;
        }

        public static object DeleteSavedSearch(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var name = parameters["name"];
            Api.DeleteSavedSearch(auth, name);
            return null;
        }

        public static WidgetProfileResult[] GetWidgetProfiles(UserAuth auth, NameValueCollection parameters, byte[] data) {
            return Api.GetWidgetProfiles(auth);
        }

        public static object AddWidgetProfile(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var name = parameters["name"];
            var profile = parameters["profile"];
            Api.AddWidgetProfile(auth, name, profile);
            return null;
        }

        public static object DeleteWidgetProfile(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var name = parameters["name"];
            Api.DeleteWidgetProfile(auth, name);
            return null;
        }

        public static Megatrace.Core.Search.Report.ReportResult RunReport(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var report = parameters["report"];
            // Routed as "ReportRun" but calls the service's CreateReport with the report
            // parameter.
            return Api.CreateReport(auth, report);
        }

        public static Megatrace.Core.Search.Report.ReportResult ReportGetDatabases(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var report = parameters["report"];
            return Api.ReportGetDatabases(auth, report);
        }

        public static Megatrace.Core.Search.Report.ReportResult.ReportDatabaseResult ReportRunForDatabase(UserAuth auth, NameValueCollection parameters, byte[] data) {
            var report = parameters["report"];
            var database = parameters["database"];
            return Api.ReportRunForDatabase(auth, report, database);
        }

        public static T GetRequestObject<T>(byte[] data) {
            // Decodes the whole body as UTF-8 text and deserializes it with Json.NET into the
            // requested type. Malformed JSON throws from here, before the service is called.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        public static byte[] ReadBody(HttpListenerRequest request) {
            // The timer is used only for the debug line written after the read.
            var timer = new MetrTimer();
            var cl = request.ContentLength64;
            // A body with a declared length of zero returns an empty array without touching the
            // input stream.
            if(cl == 0) return new byte[0];
            // The limit is 200 MiB, which is 209,715,200 bytes, checked against the declared
            // length before any buffer is allocated.
            if(cl > 200 * 1024 * 1024) throw new ArgumentException("Request too large");
            var dataBytes = new byte[request.ContentLength64];
            var stream = request.InputStream;
            var offset = 0;
            while(offset < dataBytes.Length) {
                // Reads at most 1 MiB per call and continues from the current offset, because Read
                // may return fewer bytes than asked. For a 2.5 MiB body with full reads, this
                // takes 1 MiB, 1 MiB, then 0.5 MiB.
                var read = stream.Read(dataBytes, offset, Math.Min(1024 * 1024, dataBytes.Length - offset));
                // A stream that ends before the declared length is refused, so a short body is
                // never taken for a full one.
                if(read <= 0) throw new ArgumentException("Incomplete request body");
                offset += read;
            }
            // Logs the declared length, which equals the bytes read once the loop has finished,
            // together with the elapsed time.
            Log.Debug("asp: Read {0} bytes in {1}", cl, timer);
            return dataBytes;
        }
    }
}
