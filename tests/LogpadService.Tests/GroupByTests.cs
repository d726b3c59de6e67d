/*
 * Checks group-by queries and reports through the service's HTTP API on the fixed set of files
 * built in the constructor, so every count, sum and maximum asserted here can be worked out from
 * that loop. A group-by Start call returns rows for part of the files. Continue calls add the rest
 * until Done is true.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LogpadService.Tests
{
    [Collection("service")]
    public class GroupByTests
    {
        /// <summary>
        /// Adds a sum and a maximum of ms as the columns after count.
        /// </summary>
        private const string Sum = "&aggregate=[{\"Function\":\"sum\",\"Field\":\"ms\"},{\"Function\":\"max\",\"Field\":\"ms\"}]";
        private readonly ServiceFixture service;
        private readonly string token;

        /// <summary>
        /// Twelve files, so that a group-by needs two calls, each with two lines of user a (10 ms) and one of b (5 ms).
        /// </summary>
        public GroupByTests(ServiceFixture service)
        {
            this.service = service;
            token = service.NewTenantWithDatabase();
            service.Api("POST", "Database?database=other", token);
            // Seconds 10 to 21 keep every timestamp two digits long. The empty database other
            // exists only for the report test.
            for (var i = 10; i < 22; i++)
            {
                service.Api("POST", "File?database=app&path=" + i + ".log", token,
                    "2026-01-01 10:00:" + i + " GET user=a ms=10\n2026-01-01 11:00:" + i + " GET user=a ms=10\n2026-01-01 12:00:" + i + " POST user=b ms=5\n");
            }
        }

        private string Rows(JToken groupBy) => JsonConvert.SerializeObject(groupBy["Rows"]);

        [Fact]
        public void GroupsCountAndAggregateOverCalls()
        {
            var groupBy = service.Api("GET", "GroupBy/Start?database=app&where=ms&select=user&orderby=user:asc" + Sum, token);
            Assert.Equal(new[] { "user", "count", "sum(ms)", "max(ms)" }, groupBy["Columns"].Values<string>());
            // The first call covers ten files. User a has 2×10 lines of 10 ms each, giving a sum
            // of 200. User b has 10 lines of 5 ms, giving 50. Sums are returned as decimals and
            // counts as integers.
            Assert.Equal("[[\"a\",20,200.0,10.0],[\"b\",10,50.0,5.0]]", Rows(groupBy));
            Assert.False((bool)groupBy["Done"]);
            groupBy = service.Api("GET", "GroupBy/Continue?groupbyid=" + groupBy["GroupById"], token);
            // Continue adds the last two files, bringing the totals to 24 and 12 lines and 240 and
            // 60 ms.
            Assert.Equal("[[\"a\",24,240.0,10.0],[\"b\",12,60.0,5.0]]", Rows(groupBy));
            Assert.True((bool)groupBy["Done"]);
        }

        [Fact]
        public void RowsAreSortedByTheRulesInOrder()
        {
            string Sorted(string where, string orderBy) => Rows(service.Api("GET", "GroupBy/Start?database=app&where=" + where + "&select=user&orderby=" + orderBy + Sum, token));
            // count:asc puts b (10 lines) before a (20 lines), and sum(ms):desc puts a (200 ms)
            // first.
            Assert.Equal("[[\"b\",10,50.0,5.0],[\"a\",20,200.0,10.0]]", Sorted("ms", "count:asc"));
            Assert.Equal("[[\"a\",20,200.0,10.0],[\"b\",10,50.0,5.0]]", Sorted("ms", "sum(ms):desc"));
            // The phrase "10:00" matches only a's first line in each file, and POST matches only
            // b's line. Both users therefore count 10 in the first call, and the tie is broken by
            // user:desc. An unknown sort direction or column is refused.
            Assert.Equal("[[\"b\",10,50.0,5.0],[\"a\",10,100.0,10.0]]", Sorted(WebUtility.UrlEncode("\"10:00\"|POST"), "count:asc user:desc"));
            service.Api("GET", "GroupBy/Start?database=app&select=user&orderby=count:up", token, status: HttpStatusCode.BadRequest);
            service.Api("GET", "GroupBy/Start?database=app&select=user&orderby=nosuch:asc", token, status: HttpStatusCode.BadRequest);
        }

        [Fact]
        public void ReportsCountMatchesPerDatabase()
        {
            var report = service.Api("GET", "ReportRun?report=POST", token)["Databases"];
            // POST matches b's line once in each of the twelve files, from 12:00:10 to 12:00:21,
            // all in a single call. The empty database other still gets a row, with null times.
            Assert.Equal("[{\"Database\":\"app\",\"Hits\":12,\"From\":\"2026-01-01T12:00:10\",\"To\":\"2026-01-01T12:00:21\"},{\"Database\":\"other\",\"Hits\":0,\"From\":null,\"To\":null}]",
                JsonConvert.SerializeObject(report));
            Assert.Equal(new[] { "app", "other" }, service.Api("GET", "Report/Databases?report=POST", token)["Databases"].Select(d => (string)d["Database"]));
            Assert.Equal(JsonConvert.SerializeObject(report[0]), JsonConvert.SerializeObject(service.Api("GET", "Report/Database?report=POST&database=app", token)));
        }
    }
}
