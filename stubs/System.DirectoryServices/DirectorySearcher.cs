// Stand-in for Active Directory as System.DirectoryServices shows it (Mono leaves
// Forest.GetCurrentForest unimplemented): the directory is a plain text file of entries in LDIF
// style, named by the environment variable DIRECTORY_FILE. Entries are separated by blank lines and
// hold "attribute: value" lines; the DC parts of an entry's dn name its domain, and the domains of
// all entries form the forest. Filters of the form (attribute=value) are answered, '*' matching
// any text.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    internal static class DirectoryFile
    {
        public static List<Dictionary<string, List<string>>> Entries()
        {
            string file = Environment.GetEnvironmentVariable("DIRECTORY_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                // This stub throws InvalidOperationException when no directory file is named or
                // found; .NET's Forest.GetCurrentForest throws ActiveDirectoryOperationException
                // when the machine is in no domain.
                throw new InvalidOperationException("Current security context is not associated with an Active Directory domain or forest.");
            }
            var entries = new List<Dictionary<string, List<string>>>();
            Dictionary<string, List<string>> entry = null;
            foreach (string line in File.ReadAllLines(file))
            {
                int colon = line.IndexOf(':');
                if (line.Trim().Length == 0 || line.StartsWith("#") || colon < 0)
                {
                    entry = null;
                    continue;
                }
                if (entry == null)
                {
                    entry = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    entries.Add(entry);
                }
                string name = line.Substring(0, colon).Trim();
                if (!entry.ContainsKey(name))
                {
                    entry[name] = new List<string>();
                }
                entry[name].Add(line.Substring(colon + 1).Trim());
            }
            return entries;
        }

        public static string Domain(Dictionary<string, List<string>> entry)
        {
            List<string> dn;
            if (!entry.TryGetValue("dn", out dn))
            {
                return "";
            }
            return string.Join(".", dn[0].Split(',').Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));
        }
    }

    public class DirectoryEntry : IDisposable
    {
        public DirectoryEntry(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public void Dispose()
        {
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private static readonly Regex equality = new Regex(@"^\(\s*([^=()]+?)\s*=\s*([^()]*?)\s*\)$");

        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter { get; set; }

        public SearchResultCollection FindAll()
        {
            // Any filter other than a single (attribute=value) term, such as (&(a=b)(c=d)), throws
            // NotSupportedException, where .NET accepts the full LDAP filter syntax. A Filter left
            // null also throws here, while .NET's DirectorySearcher defaults to (objectClass=*).
            Match match = equality.Match(Filter ?? "");
            if (!match.Success)
            {
                throw new NotSupportedException("Filter not supported by this stand-in: " + Filter);
            }
            string domain = Regex.Replace(searchRoot.Path, "^LDAP://", "", RegexOptions.IgnoreCase).Split('/')[0];
            var value = new Regex("^" + Regex.Escape(match.Groups[2].Value).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            return new SearchResultCollection(DirectoryFile.Entries()
                .Where(e => DirectoryFile.Domain(e).Equals(domain, StringComparison.OrdinalIgnoreCase))
                .Where(e => e.ContainsKey(match.Groups[1].Value) && e[match.Groups[1].Value].Any(v => value.IsMatch(v)))
                .Select(e => new SearchResult(e)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public IEnumerator GetEnumerator()
        {
            return results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(Dictionary<string, List<string>> entry)
        {
            Properties = new ResultPropertyCollection(entry);
        }

        public ResultPropertyCollection Properties { get; private set; }
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, List<string>> entry;

        internal ResultPropertyCollection(Dictionary<string, List<string>> entry)
        {
            this.entry = entry;
        }

        /// <summary>
        /// The values of the property; none for a property the entry lacks.
        /// </summary>
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                List<string> values;
                return new ResultPropertyValueCollection(entry.TryGetValue(name, out values) ? values : new List<string>());
            }
        }
    }

    public class ResultPropertyValueCollection
    {
        private readonly List<string> values;

        internal ResultPropertyValueCollection(List<string> values)
        {
            this.values = values;
        }

        public int Count
        {
            get { return values.Count; }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class Forest
    {
        private Forest()
        {
        }

        public static Forest GetCurrentForest()
        {
            var forest = new Forest();
            forest.Domains = new DomainCollection(DirectoryFile.Entries().Select(DirectoryFile.Domain).Where(d => d.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(d => new Domain(d)).ToList());
            return forest;
        }

        public DomainCollection Domains { get; private set; }
    }

    public class DomainCollection : IEnumerable
    {
        private readonly List<Domain> domains;

        internal DomainCollection(List<Domain> domains)
        {
            this.domains = domains;
        }

        public IEnumerator GetEnumerator()
        {
            return domains.GetEnumerator();
        }
    }

    public class Domain
    {
        internal Domain(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
