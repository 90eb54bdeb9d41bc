// Stand-in for WMI (System.Management), compiled into TelneRio.exe off Windows, where Mono's
// assembly throws NotImplementedException from every member. It answers the queries that
// ServiceManager builds from this machine's processes (/proc and System.Diagnostics.Process),
// with only the members that ServiceManager calls.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs { }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] { get { return properties[propertyName]; } }

        internal ManagementObject With(string propertyName, object value)
        {
            properties[propertyName] = value;
            return this;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
            Clear();
        }
    }

    /// <summary>
    /// "SELECT * FROM class WHERE property = number" or "... property LIKE 'WQL string'", where
    /// the string escapes with a backslash and LIKE takes % and _ as wildcards.
    /// </summary>
    class WqlQuery
    {
        static readonly Regex Grammar = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)\s+where\s+(\w+)\s*(=|like)\s*(?:(\d+)|'((?:[^'\\]|\\.)*)')\s*$", RegexOptions.IgnoreCase);

        internal readonly string Property;
        internal readonly string Value;
        readonly Regex valuePattern;

        internal WqlQuery(string query, string className)
        {
            var match = Grammar.Match(query);
            if (!match.Success || !match.Groups[1].Value.Equals(className, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unsupported query: " + query);
            }
            Property = match.Groups[2].Value;
            Value = match.Groups[4].Success ? match.Groups[4].Value : Regex.Replace(match.Groups[5].Value, @"\\(.)", "$1");
            var pattern = Regex.Escape(Value);
            if (match.Groups[3].Value.Equals("like", StringComparison.OrdinalIgnoreCase))
            {
                pattern = pattern.Replace("%", ".*").Replace("_", ".");
            }
            valuePattern = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        internal bool Matches(object value)
        {
            return value != null && valuePattern.IsMatch(value.ToString());
        }
    }

    /// <summary>Win32_Process: the live processes, with ProcessID, ParentProcessID and ExecutablePath.</summary>
    public class ManagementObjectSearcher : ComponentModel.Component
    {
        readonly WqlQuery query;

        public ManagementObjectSearcher(string queryString)
        {
            query = new WqlQuery(queryString, "Win32_Process");
        }

        public ManagementObjectCollection Get()
        {
            var found = new ManagementObjectCollection();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    // "pid (comm) state ppid ...", where comm may hold spaces and parentheses.
                    var stat = File.ReadAllText(dir + "/stat");
                    var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    if (fields[0] == "Z") continue; // exited, not yet reaped

                    var process = new ManagementObject();
                    process.With("ProcessID", pid).With("ParentProcessID", int.Parse(fields[1]));
                    if (query.Property.Equals("ExecutablePath", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var p = Process.GetProcessById(pid)) process.With("ExecutablePath", p.MainModule.FileName);
                    }
                    if (query.Matches(process[query.Property])) found.Add(process);
                }
                catch (Exception) { } // gone meanwhile, or a kernel thread with no executable
            }
            return found;
        }
    }

    /// <summary>Win32_ProcessStopTrace for one ProcessID: raises EventArrived once, on its own thread, when that process has exited.</summary>
    public class ManagementEventWatcher : ComponentModel.Component
    {
        readonly int processId;
        volatile bool stopped;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(string query)
        {
            var wql = new WqlQuery(query, "Win32_ProcessStopTrace");
            if (!wql.Property.Equals("ProcessID", StringComparison.OrdinalIgnoreCase) || !int.TryParse(wql.Value, out processId))
            {
                throw new ArgumentException("Unsupported query: " + query);
            }
        }

        public void Start()
        {
            Process process = null;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (Exception) { } // already gone

            new Thread(() =>
            {
                while (process != null && !process.WaitForExit(200))
                {
                    if (stopped) return;
                }
                if (!stopped && EventArrived != null)
                {
                    EventArrived(this, new EventArrivedEventArgs());
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
        }
    }
}
