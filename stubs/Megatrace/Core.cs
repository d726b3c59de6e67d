// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): core types,
// the query parser and the search, export, report and group-by types.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Megatrace.Core
{
    // Folders map to their subtrees, files to null.
    public class TreeDictionary : Dictionary<string, TreeDictionary>
    {
    }
}

namespace Megatrace.Core.Utils
{
    public class MetrTimer
    {
        private readonly Stopwatch watch = Stopwatch.StartNew();

        public override string ToString() => watch.ElapsedMilliseconds + " ms";
    }

    // Keeps recently stored contents up to a number of bytes, evicting the oldest first.
    public class DataCache
    {
        private readonly long capacity;
        private long size;
        private readonly Dictionary<string, byte[]> items = new Dictionary<string, byte[]>();
        private readonly LinkedList<string> order = new LinkedList<string>();

        public DataCache(long capacity)
        {
            this.capacity = capacity;
        }

        internal byte[] Get(string key)
        {
            lock (items) return items.TryGetValue(key, out var data) ? data : null;
        }

        internal void Put(string key, byte[] data)
        {
            lock (items)
            {
                Remove(key);
                if (data.Length > capacity) return;
                items[key] = data;
                order.AddLast(key);
                size += data.Length;
                while (size > capacity) Remove(order.First.Value);
            }
        }

        internal void Remove(string key)
        {
            lock (items)
            {
                if (!items.TryGetValue(key, out var data)) return;
                items.Remove(key);
                order.Remove(key);
                size -= data.Length;
            }
        }
    }
}

namespace Megatrace.Core.Search
{
    public static class SearchOptions
    {
        public static int DEFAULT_SEARCH_THREADS = Environment.ProcessorCount;
    }
}

namespace Megatrace.Core.Search.Collector
{
    public static class CombinedHitsCollector
    {
        public static int MAX_DOCUMENTS_IN_EXPORT = 1_000_000;
        public static int MAX_MEGABYTES_IN_EXPORT = 100;
    }
}

namespace Megatrace.Core.Search.Query
{
    public class SearchRequest
    {
        public enum QueryType { Text, Regex }

        private static readonly Regex Token = new Regex("(?:([^\\s:\"]+):)?(?:\"([^\"]*)\"|(\\S+))");

        public SearchQuery Query { get; } = new SearchQuery();

        // Alternatives are split on '|'; each token is field:term, field:"phrase", "phrase" or a word.
        public SearchRequest(string text)
        {
            foreach (var alternative in (text ?? "").Split('|'))
            {
                var template = new QueryTemplate();
                foreach (Match match in Token.Matches(alternative))
                {
                    template.FieldNames.Add(match.Groups[1].Value);
                    template.Terms.Add(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value);
                }
                if (template.Terms.Count > 0) Query.Templates.Add(template);
            }
        }
    }

    public class SearchQuery
    {
        public List<QueryTemplate> Templates { get; } = new List<QueryTemplate>();
    }

    public class QueryTemplate
    {
        public List<string> FieldNames { get; } = new List<string>();
        public List<string> Terms { get; } = new List<string>();
    }
}

namespace Megatrace.Core.Search.Export
{
    public class ExportStats
    {
        public int Rows { get; set; }
        public long Bytes { get; set; }
        public bool Done { get; set; }
    }
}

namespace Megatrace.Core.Search.Report
{
    public class ReportResult
    {
        public string Report { get; set; }
        public ReportDatabaseResult[] Databases { get; set; }

        public class ReportDatabaseResult
        {
            public string Database { get; set; }
            public int Hits { get; set; }
            public DateTime? From { get; set; }
            public DateTime? To { get; set; }
        }
    }
}

namespace Megatrace.Core.GroupBy.Collector
{
    public class GroupByCollector
    {
        public enum OrderByType { Asc, Desc }
    }
}
