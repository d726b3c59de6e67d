/*
 * Checks databases and their files through the service's HTTP API, each test working in a tenant
 * that already has a database named app. The tests cover creating, renaming and deleting
 * databases, file metadata and directory trees, agent uploads by path, external and CSV databases,
 * and the server's own log. Most sizes, line counts and timestamps asserted here come from the Log
 * constant.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Megatrace.Logging;
using Xunit;

namespace LogpadService.Tests
{
    [Collection("service")]
    public class DatabaseTests
    {
        /// <summary>
        /// The text is 93 bytes in three lines. The first line is 40 bytes, the indented line
        /// without a timestamp is 12, and the last is 41. Timestamps run from 10:00:00 to 11:30:00.
        /// </summary>
        private const string Log = "2026-01-01 10:00:00 level=info user=bob\n  continued\n2026-01-01 11:30:00 level=error user=ann\n";
        private readonly ServiceFixture service;
        private readonly string token;

        public DatabaseTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit builds a new instance for every test, so each test gets its own tenant and
            // token.
            token = service.NewTenantWithDatabase();
        }

        [Fact]
        public void DatabasesAreMadeRenamedAndDeleted()
        {
            // Creating app again is refused because it already exists, as the upload into it below
            // shows. An empty name is refused as well.
            service.Api("POST", "Database?database=app", token, status: HttpStatusCode.BadRequest);
            service.Api("POST", "Database?database=", token, status: HttpStatusCode.BadRequest);
            service.Api("POST", "File?database=app&path=a.log", token, Log);
            service.Api("POST", "RenameDatabase?database=app&name=web", token);
            var database = service.Api("GET", "Databases", token).Single();
            Assert.Equal(new[] { "web", "1", "93" }, new[] { database["Name"], database["Files"], database["Bytes"] }.Select(v => (string)v));
            // Reindexing counts three lines: the indented line counts even though it has no
            // timestamp.
            Assert.Equal(2, (int)service.Api("POST", "ReindexFile?database=web&path=a.log", token)["Lines"] - 1);
            service.Api("POST", "_delete/Database?database=web", token);
            Assert.Empty(service.Api("GET", "Databases", token));
        }

        [Fact]
        public void FilesHaveTheirMetadata()
        {
            // The size is the 93 bytes of Log. The range skips the timestamp-less line and runs
            // from the first line's time to the last line's time.
            var file = service.Api("POST", "File?database=app&path=logs/a.log", token, Log);
            Assert.Equal(new[] { "93", "3", "2026-01-01T10:00:00", "2026-01-01T11:30:00" },
                new[] { file["Size"], file["Lines"], file["From"], file["To"] }.Select(v => v.ToString(Newtonsoft.Json.Formatting.None).Trim('"')));
            // Posting to the same path replaces the file: the count drops to one line, and the
            // file is still listed only once below.
            Assert.Equal(1, (int)service.Api("POST", "File?database=app&path=logs/a.log", token, "one line\n")["Lines"]);
            service.Api("POST", "File?database=app&path=logs/deep/b.log", token, "2025-12-31T23:59:59.5 early\n");
            service.Api("POST", "File?database=app&path=c.log", token, Log);

            Assert.Equal(3, service.Api("GET", "DatabaseFiles?database=app", token)["Files"].Count());
            // The range spans all files. b.log gives the earliest time, with its half second, and
            // c.log gives the latest. a.log now has no timestamp. Both ends are formatted with
            // milliseconds.
            Assert.Equal(new[] { "2025-12-31 23:59:59.500", "2026-01-01 11:30:00.000" }, service.Api("GET", "DatabaseFilesTimestampFromTo?database=app", token).Values<string>());
            // At depth 1 under logs, a.log is listed as null and the deep folder appears as an
            // empty object, not expanded. Depth 0 with an empty root is refused.
            var tree = service.Api("GET", "DatabaseDirectoryTreeAtPathWithDepth?database=app&rootPath=logs&depth=1", token);
            Assert.Equal("{\"a.log\":null,\"deep\":{}}", tree.ToString(Newtonsoft.Json.Formatting.None));
            service.Api("GET", "DatabaseDirectoryTreeAtPathWithDepth?database=app&rootPath=&depth=0", token, status: HttpStatusCode.BadRequest);

            // A deleted file cannot be reindexed, and two files remain.
            service.Api("POST", "_delete/File?database=app&path=c.log", token);
            service.Api("POST", "ReindexFile?database=app&path=c.log", token, status: HttpStatusCode.BadRequest);
            Assert.Equal(2, service.Api("GET", "DatabaseFiles?database=app", token)["Files"].Count());
        }

        [Fact]
        public void AgentsUploadIntoTheDatabaseOfTheirPath()
        {
            // The first segment of the upload path names the database, and the rest is the file's
            // path inside it. Asking about a file that was never uploaded gives null.
            Assert.Equal("x/b.log", (string)service.Api("POST", "Upload?path=app/x/b.log", token, Log)["Path"]);
            Assert.Equal(3, (int)service.Api("GET", "Upload?path=app/x/b.log", token)["Lines"]);
            Assert.Null(service.Api("GET", "Upload?path=app/never.log", token));
        }

        [Fact]
        public void ExternalAndCsvDatabasesAreSearchable()
        {
            // A temporary folder outside the service holds the external database. Its file is
            // listed by its path relative to that folder.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder + "/sub");
            File.WriteAllText(folder + "/sub/e.log", "2026-02-01 08:00:00;GET;/home;200\n2026-02-01 08:00:01;POST;/login;500\n");
            service.Api("POST", "Database/External", token, "{\"Database\":\"ext\",\"Storage\":\"" + folder + "\"}");
            Assert.Equal("sub/e.log", (string)service.Api("GET", "DatabaseFiles?database=ext", token)["Files"].Single()["Path"]);

            // Naming the four semicolon-separated columns makes them searchable fields. The hints
            // list them sorted, and status:500 hits only the second line.
            service.Api("POST", "Database/CsvFields", token, "{\"Database\":\"ext\",\"Fields\":[\"time\",\"method\",\"path\",\"status\"],\"Separator\":\";\"}");
            Assert.Equal(new[] { "method", "path", "status", "time" }, service.Api("GET", "SearchHints?database=ext", token)["Fields"].Values<string>());
            Assert.Equal(1, (int)service.Api("GET", "Search/Start?database=ext&query=status:500", token)["Hits"]);
        }

        [Fact]
        public void TheServersOwnLogGoesIntoTheLogsDatabase()
        {
            var admin = service.Login("admin", "admin-password");
            // The log is flushed before it is searched. The logs database is expected to hold two
            // start-up lines, one shut-down line and at least one line tagged with [admin].
            Megatrace.Logging.Log.Flush();
            Assert.Equal(2, (int)service.Api("GET", "Search/Start?database=logs&query=\"Starter: Server initialized\"", admin)["Hits"]);
            Assert.Equal(1, (int)service.Api("GET", "Search/Start?database=logs&query=\"server shut down\"", admin)["Hits"]);
            Assert.NotEqual(0, (int)service.Api("GET", "Search/Start?database=logs&query=\"[admin]\"", admin)["Hits"]);
        }
    }
}
