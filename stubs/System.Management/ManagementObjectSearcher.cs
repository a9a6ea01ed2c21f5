// Stand-in for WMI as System.Management shows it (Mono leaves ManagementObjectSearcher.Get
// unimplemented): it answers one query, the Win32_Process instances of a parent process
// ("... FROM Win32_Process WHERE ParentProcessId=<id>"), from the running processes in /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex childrenQuery = new Regex(@"\bFROM\s+Win32_Process\s+WHERE\s+ParentProcessId\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = childrenQuery.Match(queryString);
            if (!match.Success)
            {
                // Any other WQL query throws NotSupportedException, where .NET runs it through
                // WMI.
                throw new NotSupportedException("Query not supported by this stand-in: " + queryString);
            }
            uint parentId = uint.Parse(match.Groups[1].Value);
            var processes = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                uint processId;
                if (!uint.TryParse(Path.GetFileName(folder), out processId))
                {
                    continue;
                }
                try
                {
                    // /proc/<pid>/stat: "pid (name) state ppid ..."; the name may hold spaces and parentheses
                    string stat = File.ReadAllText(Path.Combine(folder, "stat"));
                    string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    if (uint.Parse(fields[1]) == parentId)
                    {
                        processes.Add(new ManagementObject(processId, parentId));
                    }
                }
                catch (IOException)
                {
                    // the process has ended meanwhile
                }
            }
            return new ManagementObjectCollection(processes);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(uint processId, uint parentProcessId)
        {
            properties["ProcessId"] = processId;
            properties["ParentProcessId"] = parentProcessId;
        }

        public object this[string propertyName]
        {
            // Only ProcessId and ParentProcessId exist here; any other name throws
            // KeyNotFoundException, where .NET offers every Win32_Process property and throws
            // ManagementException for an unknown name.
            get { return properties[propertyName]; }
        }
    }
}
