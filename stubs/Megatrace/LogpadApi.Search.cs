// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): the server
// API. This part: search, CSV export, group-by, reports, saved searches and widget profiles. The
// stand-in has no index service: an indexed search reads the files like any other.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Megatrace.Core.GroupBy.Collector;
using Megatrace.Core.Search;
using Megatrace.Core.Search.Collector;
using Megatrace.Core.Search.Export;
using Megatrace.Core.Search.Query;
using Megatrace.Core.Search.Report;
using Megatrace.LogpadServer.Model;
using Megatrace.LogpadServer.RestClient;
using Newtonsoft.Json;

namespace Megatrace.LogpadServer
{
    public partial class LogpadApi
    {
        private const int HitsPerCall = 1000, PageSize = 100, RowsPerCall = 10000, FilesPerGroupByCall = 10;
        private static readonly Regex Pair = new Regex("([\\w.\\-]+)=(?:\"([^\"]*)\"|(\\S*))");

        private readonly Dictionary<string, SearchState> searches = new Dictionary<string, SearchState>();
        private readonly Dictionary<string, ExportState> exports = new Dictionary<string, ExportState>();
        private readonly Dictionary<string, GroupByState> groupBys = new Dictionary<string, GroupByState>();

        // A line matches when every term of one of the query's templates matches it.
        internal class Filter
        {
            private readonly List<QueryTemplate> templates;
            private readonly bool regex;

            internal Filter(string query, SearchRequest.QueryType type)
            {
                templates = new SearchRequest(query).Query.Templates;
                regex = type == SearchRequest.QueryType.Regex;
                if (regex) templates.ForEach(template => template.Terms.ForEach(term => new Regex(term)));
            }

            internal bool Matches(string line, DatabaseEntity database)
            {
                Dictionary<string, string> fields = null;
                return templates.Count == 0 || templates.Any(template => template.Terms.Select((term, i) =>
                {
                    var value = line;
                    if (template.FieldNames[i] != "" && !(fields = fields ?? Fields(line, database)).TryGetValue(template.FieldNames[i], out value)) return false;
                    return regex ? Regex.IsMatch(value, term, RegexOptions.IgnoreCase) : value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                }).All(matched => matched));
            }
        }

        internal class Scan
        {
            internal string Id, Tenant;
            internal DatabaseEntity Database;
            internal Filter Filter;
            internal List<FileMetadataResponse> Files;
            internal int NextFile;
        }

        internal class SearchState : Scan
        {
            internal Queue<SearchHit> Pending = new Queue<SearchHit>();
            internal List<SearchHit> Hits = new List<SearchHit>();
            internal bool Done => NextFile == Files.Count && Pending.Count == 0;
        }

        internal class ExportState
        {
            internal SearchState Search;
            internal string[] Columns;
            internal MemoryStream Csv = new MemoryStream();
            internal int Rows;
            internal bool Done;
        }

        internal class Aggregate
        {
            public string Function { get; set; }
            public string Field { get; set; }
            internal string Name => Function + "(" + Field + ")";
        }

        internal class Group
        {
            internal string[] Keys;
            internal int Count;
            internal List<double>[] Numbers;
        }

        internal class GroupByState : Scan
        {
            internal string[] Select, Columns;
            internal Aggregate[] Aggregates;
            internal List<(string field, GroupByCollector.OrderByType orderBy)> Order;
            internal Dictionary<string, Group> Groups = new Dictionary<string, Group>();
        }

        // A line's fields: its CSV columns where the database names them, else its key=value pairs.
        internal static Dictionary<string, string> Fields(string line, DatabaseEntity database)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (database.CsvFields != null && database.CsvFields.Length > 0)
            {
                var values = line.Split(new[] { database.Separator }, StringSplitOptions.None);
                for (int i = 0; i < database.CsvFields.Length && i < values.Length; i++) fields[database.CsvFields[i]] = values[i].Trim().Trim('"');
            }
            else
            {
                foreach (Match match in Pair.Matches(line)) fields[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            }
            return fields;
        }

        // The matching lines of each file, up to DEFAULT_SEARCH_THREADS files read at once.
        private List<SearchHit>[] ReadFiles(DatabaseEntity database, List<FileMetadataResponse> files, Filter filter)
        {
            var hits = new List<SearchHit>[files.Count];
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, SearchOptions.DEFAULT_SEARCH_THREADS) };
            Parallel.For(0, files.Count, options, i =>
                hits[i] = Lines(files[i].Path, FileRepository.Read(FilePath(database, files[i].Path))).Where(hit => filter.Matches(hit.Text, database)).ToList());
            return hits;
        }

        private List<SearchHit>[] ReadNextFiles(Scan scan, int count)
        {
            count = Math.Min(count, scan.Files.Count - scan.NextFile);
            var hits = ReadFiles(scan.Database, scan.Files.GetRange(scan.NextFile, count), scan.Filter);
            scan.NextFile += count;
            return hits;
        }

        private T Start<T>(T scan, UserAuth auth, string name, string query, SearchRequest.QueryType type, Dictionary<string, T> scans) where T : Scan
        {
            scan.Tenant = Check(auth, CanRead);
            scan.Database = GetDatabase(scan.Tenant, name);
            scan.Filter = new Filter(query, type);
            scan.Files = scan.Database.Files.OrderBy(file => file.From).ToList();
            scan.Id = Guid.NewGuid().ToString("N");
            return scans[scan.Id] = scan;
        }

        private T Find<T>(UserAuth auth, string id, Dictionary<string, T> scans) where T : Scan
        {
            var tenant = Check(auth, CanRead);
            if (id == null || !scans.TryGetValue(id, out var scan) || scan.Tenant != tenant) throw new ArgumentException("Unknown id " + id);
            return scan;
        }

        // Reads on until 1000 more hits are collected or every file is read.
        private SearchResponse Collect(SearchState search)
        {
            for (var found = 0; found < HitsPerCall && !search.Done;)
            {
                if (search.Pending.Count == 0)
                {
                    foreach (var hit in ReadNextFiles(search, SearchOptions.DEFAULT_SEARCH_THREADS).SelectMany(hits => hits)) search.Pending.Enqueue(hit);
                    continue;
                }
                search.Hits.Add(search.Pending.Dequeue());
                found++;
            }
            search.Hits = search.Hits.OrderBy(hit => hit.Timestamp).ToList();
            return new SearchResponse { SearchId = search.Id, Hits = search.Hits.Count, Pages = (search.Hits.Count + PageSize - 1) / PageSize, Done = search.Done };
        }

        [MethodImpl(Synchronized)]
        public SearchResponse StartSearch(UserAuth auth, string name, string query, SearchRequest.QueryType type, bool indexed)
        {
            return Collect(Start(new SearchState(), auth, name, query, type, searches));
        }

        [MethodImpl(Synchronized)]
        public SearchResponse ContinueSearch(UserAuth auth, string searchId)
        {
            return Collect(Find(auth, searchId, searches));
        }

        [MethodImpl(Synchronized)]
        public void DeleteSearch(UserAuth auth, string searchId)
        {
            searches.Remove(Find(auth, searchId, searches).Id);
            exports.Remove(searchId);
        }

        private static PageResponse Page(SearchState search, int page)
        {
            if (page < 0 || page * PageSize >= search.Hits.Count) throw new ArgumentException("No page " + page);
            return new PageResponse { SearchId = search.Id, Page = page, Hits = search.Hits.Skip(page * PageSize).Take(PageSize).ToArray() };
        }

        [MethodImpl(Synchronized)]
        public PageResponse GetPage(UserAuth auth, string searchId, int page)
        {
            return Page(Find(auth, searchId, searches), page);
        }

        // The page of the first hit at or after the timestamp.
        [MethodImpl(Synchronized)]
        public PageResponse FindPage(UserAuth auth, string searchId, string timestamp)
        {
            var search = Find(auth, searchId, searches);
            if (!DateTime.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) throw new ArgumentException("Invalid timestamp " + timestamp);
            var index = search.Hits.FindIndex(hit => hit.Timestamp >= time);
            if (index < 0) throw new ArgumentException("No hit at or after " + timestamp);
            return Page(search, index / PageSize);
        }

        [MethodImpl(Synchronized)]
        public SearchHints GetSearchHints(UserAuth auth, string name)
        {
            var database = GetDatabase(Check(auth, CanRead), name);
            var fields = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in ReadFiles(database, database.Files, new Filter("", SearchRequest.QueryType.Text)).SelectMany(lines => lines))
            {
                fields.UnionWith(Fields(line.Text, database).Keys);
            }
            return new SearchHints { Database = database.Name, Fields = fields.ToArray() };
        }

        private static string CsvValue(SearchHit hit, string column, DatabaseEntity database)
        {
            string value;
            switch (column)
            {
                case "Timestamp": value = Format(hit.Timestamp); break;
                case "Text": value = hit.Text; break;
                default: Fields(hit.Text, database).TryGetValue(column, out value); break;
            }
            value = value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static void WriteCsvLine(ExportState export, IEnumerable<string> values)
        {
            var bytes = Encoding.UTF8.GetBytes(string.Join(",", values) + "\r\n");
            export.Csv.Write(bytes, 0, bytes.Length);
        }

        // Writes up to 10000 more rows, stopping for good at the export limits.
        private static ExportStats ExportRows(ExportState export)
        {
            var hits = export.Search.Hits;
            for (var written = 0; written < RowsPerCall && !export.Done; written++)
            {
                var hit = hits[export.Rows++];
                WriteCsvLine(export, export.Columns.Select(column => CsvValue(hit, column, export.Search.Database)));
                export.Done = export.Rows >= hits.Count || export.Rows >= CombinedHitsCollector.MAX_DOCUMENTS_IN_EXPORT
                    || export.Csv.Length >= CombinedHitsCollector.MAX_MEGABYTES_IN_EXPORT * 1024L * 1024;
            }
            return new ExportStats { Rows = export.Rows, Bytes = export.Csv.Length, Done = export.Done };
        }

        // Reads the search to its end and starts its CSV with the header of the named columns.
        [MethodImpl(Synchronized)]
        public ExportStats StartDownloadResultAsCsv(UserAuth auth, string searchId, string fields)
        {
            var search = Find(auth, searchId, searches);
            while (!search.Done) Collect(search);
            var columns = (fields ?? "").Split(',').Select(field => field.Trim()).Where(field => field != "").ToArray();
            var export = exports[search.Id] = new ExportState { Search = search, Columns = columns.Length > 0 ? columns : new[] { "Timestamp", "Text" } };
            WriteCsvLine(export, export.Columns);
            export.Done = search.Hits.Count == 0;
            return ExportRows(export);
        }

        private ExportState FindExport(UserAuth auth, string searchId)
        {
            Find(auth, searchId, searches);
            return exports.TryGetValue(searchId, out var export) ? export : throw new ArgumentException("No export of search " + searchId);
        }

        [MethodImpl(Synchronized)]
        public ExportStats ContinueDownloadResultAsCsv(UserAuth auth, string searchId)
        {
            return ExportRows(FindExport(auth, searchId));
        }

        [MethodImpl(Synchronized)]
        public byte[] EndDownloadResultAsCsv(UserAuth auth, string searchId)
        {
            var export = FindExport(auth, searchId);
            exports.Remove(searchId);
            return export.Csv.ToArray();
        }

        [MethodImpl(Synchronized)]
        public byte[] DownloadResultAsCsv(UserAuth auth, string searchId, string fields)
        {
            while (!StartDownloadResultAsCsv(auth, searchId, fields).Done && !ContinueDownloadResultAsCsv(auth, searchId).Done) { }
            return EndDownloadResultAsCsv(auth, searchId);
        }

        [MethodImpl(Synchronized)]
        public GroupByResponse StartGroupBy(UserAuth auth, string name, string where, string select, string aggregateJson,
            List<(string field, GroupByCollector.OrderByType orderBy)> orderBy, SearchRequest.QueryType type, bool indexed)
        {
            Check(auth, CanRead);
            var groupBy = new GroupByState { Select = (select ?? "").Split(',').Select(field => field.Trim()).Where(field => field != "").ToArray(), Order = orderBy };
            try
            {
                groupBy.Aggregates = JsonConvert.DeserializeObject<Aggregate[]>(string.IsNullOrWhiteSpace(aggregateJson) ? "[]" : aggregateJson);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("Invalid aggregate " + aggregateJson, e);
            }
            foreach (var aggregate in groupBy.Aggregates)
            {
                aggregate.Function = aggregate.Function?.ToLowerInvariant();
                if (!new[] { "sum", "avg", "min", "max" }.Contains(aggregate.Function) || string.IsNullOrEmpty(aggregate.Field)) throw new ArgumentException("Invalid aggregate " + aggregate.Name);
            }
            groupBy.Columns = groupBy.Select.Concat(new[] { "count" }).Concat(groupBy.Aggregates.Select(aggregate => aggregate.Name)).ToArray();
            var unknown = orderBy.FirstOrDefault(rule => !groupBy.Columns.Contains(rule.field)).field;
            if (unknown != null) throw new ArgumentException("Unknown order by column " + unknown);
            return GroupMore(Start(groupBy, auth, name, where, type, groupBys));
        }

        [MethodImpl(Synchronized)]
        public GroupByResponse ContinueGroupBy(UserAuth auth, string groupById)
        {
            return GroupMore(Find(auth, groupById, groupBys));
        }

        // Adds the matching lines of up to 10 more files to their groups; returns all rows so far, sorted.
        private GroupByResponse GroupMore(GroupByState groupBy)
        {
            var aggregates = groupBy.Aggregates;
            foreach (var hit in ReadNextFiles(groupBy, FilesPerGroupByCall).SelectMany(hits => hits))
            {
                var fields = Fields(hit.Text, groupBy.Database);
                var keys = groupBy.Select.Select(field => fields.TryGetValue(field, out var value) ? value : "").ToArray();
                var key = string.Join("\u0001", keys);
                if (!groupBy.Groups.TryGetValue(key, out var group))
                {
                    groupBy.Groups[key] = group = new Group { Keys = keys, Numbers = aggregates.Select(aggregate => new List<double>()).ToArray() };
                }
                group.Count++;
                for (int i = 0; i < aggregates.Length; i++)
                {
                    if (fields.TryGetValue(aggregates[i].Field, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) group.Numbers[i].Add(number);
                }
            }
            var rows = groupBy.Groups.Values.Select(group => group.Keys.Cast<object>().Concat(new object[] { group.Count }).Concat(aggregates.Select((aggregate, i) =>
            {
                var numbers = group.Numbers[i];
                if (numbers.Count == 0) return null;
                return (object)(aggregate.Function == "sum" ? numbers.Sum() : aggregate.Function == "avg" ? numbers.Average() : aggregate.Function == "min" ? numbers.Min() : numbers.Max());
            })).ToArray()).ToList();
            rows.Sort((a, b) => groupBy.Order.Select(rule =>
            {
                var column = Array.IndexOf(groupBy.Columns, rule.field);
                return Compare(a[column], b[column]) * (rule.orderBy == GroupByCollector.OrderByType.Desc ? -1 : 1);
            }).FirstOrDefault(order => order != 0));
            return new GroupByResponse { GroupById = groupBy.Id, Columns = groupBy.Columns, Rows = rows.ToArray(), Done = groupBy.NextFile == groupBy.Files.Count };
        }

        // Numbers by value, anything else as text ignoring case.
        private static int Compare(object a, object b)
        {
            var textA = Convert.ToString(a, CultureInfo.InvariantCulture);
            var textB = Convert.ToString(b, CultureInfo.InvariantCulture);
            if (double.TryParse(textA, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberA) && double.TryParse(textB, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberB))
            {
                return numberA.CompareTo(numberB);
            }
            return string.Compare(textA, textB, StringComparison.OrdinalIgnoreCase);
        }

        private ReportResult.ReportDatabaseResult RunReport(DatabaseEntity database, string report)
        {
            var hits = ReadFiles(database, database.Files, new Filter(report, SearchRequest.QueryType.Text)).SelectMany(found => found).ToList();
            return new ReportResult.ReportDatabaseResult { Database = database.Name, Hits = hits.Count, From = hits.Min(hit => hit.Timestamp), To = hits.Max(hit => hit.Timestamp) };
        }

        [MethodImpl(Synchronized)]
        public ReportResult CreateReport(UserAuth auth, string report)
        {
            return new ReportResult { Report = report, Databases = TenantDatabases(Check(auth, CanRead)).Select(database => RunReport(database, report)).ToArray() };
        }

        [MethodImpl(Synchronized)]
        public ReportResult ReportGetDatabases(UserAuth auth, string report)
        {
            return new ReportResult
            {
                Report = report,
                Databases = TenantDatabases(Check(auth, CanRead)).Select(database => new ReportResult.ReportDatabaseResult { Database = database.Name }).ToArray()
            };
        }

        [MethodImpl(Synchronized)]
        public ReportResult.ReportDatabaseResult ReportRunForDatabase(UserAuth auth, string report, string name)
        {
            return RunReport(GetDatabase(Check(auth, CanRead), name), report);
        }

        [MethodImpl(Synchronized)]
        public SavedSearchResult[] GetSavedSearches(UserAuth auth)
        {
            return SavedSearchManager.TenantList(Store.SavedSearches, Check(auth, CanRead)).ToArray();
        }

        [MethodImpl(Synchronized)]
        public void AddSavedSearch(UserAuth auth, string name, string query)
        {
            SavedSearchManager.CreateSavedSearch(Check(auth, CanRead), name, query);
        }

        [MethodImpl(Synchronized)]
        public void DeleteSavedSearch(UserAuth auth, string name)
        {
            SavedSearchManager.TenantList(Store.SavedSearches, Check(auth, CanRead)).RemoveAll(search => search.Name == name);
            StorageService.Save();
        }

        [MethodImpl(Synchronized)]
        public WidgetProfileResult[] GetWidgetProfiles(UserAuth auth)
        {
            return SavedSearchManager.TenantList(Store.WidgetProfiles, Check(auth, CanRead)).ToArray();
        }

        [MethodImpl(Synchronized)]
        public void AddWidgetProfile(UserAuth auth, string name, string profile)
        {
            SavedSearchManager.Put(Store.WidgetProfiles, Check(auth, CanRead), name, new WidgetProfileResult { Name = name, Profile = profile }, item => item.Name);
            StorageService.Save();
        }

        [MethodImpl(Synchronized)]
        public void DeleteWidgetProfile(UserAuth auth, string name)
        {
            SavedSearchManager.TenantList(Store.WidgetProfiles, Check(auth, CanRead)).RemoveAll(profile => profile.Name == name);
            StorageService.Save();
        }
    }
}
