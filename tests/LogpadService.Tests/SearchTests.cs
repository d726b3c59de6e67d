/*
 * Checks searching through the service's HTTP API on two files. big.log has 1500 numbered lines
 * that all match "match", and small.log has two lines with fields and quoted text. The tests cover
 * paging and continuing a search, the query syntax, CSV export, and the named lists of saved
 * searches and widget profiles.
 */
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace LogpadService.Tests
{
    [Collection("service")]
    public class SearchTests
    {
        private readonly ServiceFixture service;
        private readonly string token;

        public SearchTests(ServiceFixture service)
        {
            this.service = service;
            token = service.NewTenantWithDatabase();
            var big = new StringBuilder();
            // Line i gets the time 10:(i/60):(i%60) and n=i. For example, i=1400 is at 10:23:20
            // and i=300 is at 10:05:00.
            for (var i = 0; i < 1500; i++) big.AppendFormat("2026-01-01 10:{0:00}:{1:00} n={2} match\n", i / 60, i % 60, i);
            service.Api("POST", "File?database=app&path=big.log", token, big.ToString());
            service.Api("POST", "File?database=app&path=small.log", token,
                "2026-01-02 09:00:00 level=ERROR user=\"Ann Lee\" msg=disk, full\n2026-01-02 09:00:01 level=info user=bob said \"hello world\"\n");
        }

        /// <summary>
        /// The query is URL-encoded because it may contain quotes, spaces, pipes and backslashes.
        /// </summary>
        private int Hits(string query, string type = "Text") => (int)service.Api("GET", "Search/Start?database=app&type=" + type + "&query=" + WebUtility.UrlEncode(query), token)["Hits"];

        [Fact]
        public void SearchesRunOnInPagesOfHits()
        {
            var search = service.Api("GET", "Search/Start?database=app&query=match", token);
            var id = (string)search["SearchId"];
            // The first call stops at 1000 hits in 10 pages of 100 and is not done. Continue
            // finishes with 1500 hits in 15 pages. Done is read here as 0 or 1.
            Assert.Equal(new[] { 1000, 10, 0 }, new[] { search["Hits"], search["Pages"], search["Done"] }.Select(v => (int)v));
            search = service.Api("GET", "Search/Continue?searchid=" + id, token);
            Assert.Equal(new[] { 1500, 15, 1 }, new[] { search["Hits"], search["Pages"], search["Done"] }.Select(v => (int)v));

            var page = service.Api("GET", "Search/Page?searchid=" + id + "&page=14", token)["Hits"];
            Assert.Equal(100, page.Count());
            Assert.Equal(new[] { "big.log", "1401", "2026-01-01T10:23:20" }, new[] { page[0]["File"], page[0]["Line"], page[0]["Timestamp"] }.Select(v => v.ToString(Newtonsoft.Json.Formatting.None).Trim('"')));
            // The line at 10:05:00 is hit 300, and 300 / 100 gives page 3.
            Assert.Equal(3, (int)service.Api("GET", "Search/Find?searchid=" + id + "&timestamp=2026-01-01 10:05:00", token)["Page"]);

            // Page 15 is past the end, and an empty page number is refused. A deleted search can
            // no longer be continued.
            service.Api("GET", "Search/Page?searchid=" + id + "&page=15", token, status: HttpStatusCode.BadRequest);
            service.Api("GET", "Search/Page?searchid=" + id + "&page=", token, status: HttpStatusCode.BadRequest);
            service.Api("POST", "Search/Delete?searchid=" + id, token);
            service.Api("GET", "Search/Continue?searchid=" + id, token, status: HttpStatusCode.BadRequest);
        }

        [Fact]
        public void QueriesMatchWordsFieldsPhrasesAlternativesAndRegexes()
        {
            // level:error matches ERROR, so case is ignored. A quoted field value keeps its inner
            // space. Terms side by side must all occur on one line, while | accepts either term.
            Assert.Equal(1, Hits("level:error"));
            Assert.Equal(1, Hits("user:\"ann lee\""));
            Assert.Equal(1, Hits("\"HELLO WORLD\" bob"));
            Assert.Equal(0, Hits("hello user:ann"));
            Assert.Equal(2, Hits("disk | said"));
            // The first regex alternative matches n=1 and n=10 to 19, which is 11 lines; n of 100
            // and above has too many digits. The second adds the level=ERROR line, for 12 in
            // total. An unbalanced ( is refused.
            Assert.Equal(12, Hits("n:^1\\d?$|level:^e", "Regex"));
            service.Api("GET", "Search/Start?database=app&type=Regex&query=(", token, status: HttpStatusCode.BadRequest);
            // The field hints combine both files and come back sorted.
            Assert.Equal(new[] { "level", "msg", "n", "user" }, service.Api("GET", "SearchHints?database=app", token)["Fields"].Values<string>());
        }

        [Fact]
        public void ResultsExportAsCsv()
        {
            var id = (string)service.Api("GET", "Search/Start?database=app&query=2026-01-02", token)["SearchId"];
            var csv = service.Call("GET", "Api.ashx/Search/AsCsv?searchid=" + id + "&fields=user,msg", token).Body;
            // A field value ends at white space, so msg is "disk," and gets quoted because it
            // contains a comma. bob has no msg, so his cell is empty. Rows end in CRLF.
            Assert.Equal("user,msg\r\nAnn Lee,\"disk,\"\r\nbob,\r\n", csv);
            // Without a fields list, the whole line is one cell, quoted, with its inner quotes
            // doubled.
            Assert.Contains("\"2026-01-02 09:00:00 level=ERROR user=\"\"Ann Lee\"\" msg=disk, full\"", service.Call("GET", "Api.ashx/Search/AsCsv?searchid=" + id, token).Body);

            id = (string)service.Api("GET", "Search/Start?database=app&query=match", token)["SearchId"];
            var stats = service.Api("GET", "Search/DownloadCsv/Start?searchid=" + id, token);
            // DownloadCsv takes all 1500 rows in one Start call, and its End result must equal the
            // AsCsv export of the same search.
            Assert.Equal(new[] { 1500, 1 }, new[] { stats["Rows"], stats["Done"] }.Select(v => (int)v));
            Assert.Equal(service.Call("GET", "Api.ashx/Search/DownloadCsv/End?searchid=" + id, token).Body, service.Call("GET", "Api.ashx/Search/AsCsv?searchid=" + id, token).Body);
        }

        [Fact]
        public void SavedSearchesAndWidgetProfilesAreNamedLists()
        {
            // The same steps run against both lists, which differ only in the name of the value
            // parameter. The second a replaces the first, b is deleted and an empty name is
            // refused, which leaves only a=3. item.Last.First reads the value of each item's last
            // property.
            foreach (var (list, value) in new[] { ("SavedSearches", "query"), ("WidgetProfiles", "profile") })
            {
                service.Api("POST", list + "?name=a&" + value + "=1", token);
                service.Api("POST", list + "?name=b&" + value + "=2", token);
                service.Api("POST", list + "?name=a&" + value + "=3", token);
                service.Api("POST", list + "/_delete?name=b", token);
                service.Api("POST", list + "?name=&" + value + "=4", token, status: HttpStatusCode.BadRequest);
                Assert.Equal("a=3", string.Join(";", service.Api("GET", list, token).Select(item => item["Name"] + "=" + item.Last.First)));
            }
        }
    }
}
