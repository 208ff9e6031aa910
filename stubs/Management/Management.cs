// Stand-in for System.Management (WMI) on Linux: answers the program's WQL from /proc and the stand-ins' state folder.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using WrpStubs;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string propertyName] => new PropertyData(_owner[propertyName]);
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _values;

        internal ManagementBaseObject(IDictionary<string, object> values)
        {
            _values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public object this[string propertyName] =>
            _values.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> values) : base(values)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        /// <summary>
        /// Releases nothing in this stub because the rows are an in-memory list, whereas the
        /// System.Management collection frees its underlying WMI enumerator here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// Runs the query at once against /proc and state files and answers only Win32_Process,
        /// Win32_OperatingSystem, Win32_Service and Win32_Share, with at most one equality test in
        /// WHERE; System.Management passes any class and full WQL to the WMI service.
        /// </summary>
        public ManagementObjectCollection Get() => new ManagementObjectCollection(Wmi.Query(_query));

        public void Dispose()
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        // CIM datetime: yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes (+UUU / -UUU).
        public static DateTime ToDateTime(string dmtfDate)
        {
            var time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return new DateTimeOffset(time, TimeSpan.FromMinutes(offset)).LocalDateTime;
        }

        internal static string ToDmtf(DateTime local) =>
            local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) +
            ((int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes).ToString("+000;-000", CultureInfo.InvariantCulture);
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        internal string QueryString { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    // Win32_ProcessStartTrace: a background thread polls /proc for new PIDs. A PID is looked at again
    // for its first few polls, so a child caught between fork and exec is reported again under its new name.
    public class ManagementEventWatcher : IDisposable
    {
        private const int YoungPolls = 5;
        private readonly WqlEventQuery _query;
        private CancellationTokenSource _cts;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            // Accepts only this one exact event query and throws for any other, whereas
            // System.Management hands any WQL event query to WMI.
            if (!Regex.IsMatch(_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+Win32_ProcessStartTrace\s*$", RegexOptions.IgnoreCase))
                throw new ManagementException("Invalid query");
            if (_cts != null)
                return;
            var cts = _cts = new CancellationTokenSource();
            var seen = Wmi.Pids().ToDictionary(pid => pid, pid => ((string)null, YoungPolls));
            new Thread(() => Watch(cts.Token, seen)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _cts?.Cancel();
            _cts = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Watch(CancellationToken token, Dictionary<uint, (string Comm, int Polls)> seen)
        {
            while (!token.WaitHandle.WaitOne(150))
            {
                var now = new Dictionary<uint, (string Comm, int Polls)>();
                foreach (uint pid in Wmi.Pids())
                {
                    seen.TryGetValue(pid, out var old);
                    if (old.Polls >= YoungPolls)
                    {
                        now[pid] = old;
                        continue;
                    }
                    string comm = Wmi.Comm(pid);
                    if (comm == null)
                        continue;
                    now[pid] = (comm, old.Polls + 1);
                    if (comm != old.Comm && !token.IsCancellationRequested)
                    {
                        // Each event carries only ProcessName and ProcessID, so reading another
                        // Win32_ProcessStartTrace property such as ParentProcessID throws a
                        // ManagementException here, unlike under WMI, which fills it.
                        var newEvent = new ManagementBaseObject(new Dictionary<string, object> { ["ProcessName"] = comm, ["ProcessID"] = pid });
                        try
                        {
                            EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                        }
                        catch
                        {
                            // A throwing handler must not end the process through this background thread.
                        }
                    }
                }
                seen = now;
            }
        }
    }

    internal static class Wmi
    {
        // The WQL the program sends: SELECT <props> FROM <class> [WHERE <prop>=<number or 'quoted text'>].
        internal static List<ManagementObject> Query(string wql)
        {
            var m = Regex.Match(wql, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(\d+|'(?:[^'\\]|\\.)*'))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                throw new ManagementException("Invalid query");
            IEnumerable<ManagementObject> rows;
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "win32_process":
                    // WHERE ProcessId=N reads only that process
                    rows = (m.Groups[2].Value.Equals("ProcessId", StringComparison.OrdinalIgnoreCase) && uint.TryParse(m.Groups[3].Value, out uint pid)
                        ? new[] { pid } : Pids()).Select(Process).Where(p => p != null);
                    break;
                case "win32_operatingsystem":
                    rows = new[] { Row("LastBootUpTime", ManagementDateTimeConverter.ToDmtf(BootTime())) };
                    break;
                case "win32_service":
                    rows = ReadState("services.txt", StubState.DefaultServices, 3).Select(f => Row("Name", f[0], "State", Title(f[2]), "StartMode",
                        f[1] == "auto" ? "Auto" : f[1] == "demand" ? "Manual" : f[1] == "disabled" ? "Disabled" : Title(f[1])));
                    break;
                case "win32_share":
                    rows = ReadState("shares.txt", new string[0], 2).Select(f => Row("Name", f[0], "Path", f[1]));
                    break;
                default:
                    throw new ManagementException("Invalid class");
            }
            if (m.Groups[2].Success)
            {
                string value = m.Groups[3].Value;
                if (value[0] == '\'')
                    value = Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1");
                rows = rows.Where(o => string.Equals(Convert.ToString(o[m.Groups[2].Value], CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase));
            }
            return rows.ToList();
        }

        internal static IEnumerable<uint> Pids()
        {
            foreach (string dir in Directory.EnumerateDirectories("/proc"))
            {
                if (uint.TryParse(Path.GetFileName(dir), out uint pid))
                    yield return pid;
            }
        }

        // The process name: a managed exe run by Mono shows under its own file name (as on Windows and in Mono's
        // Process.ProcessName), any other process under /proc/<pid>/comm.
        internal static string Comm(uint pid)
        {
            string comm = Read($"/proc/{pid}/comm")?.TrimEnd('\n');
            if (comm == "mono" || comm?.StartsWith("mono-") == true)
            {
                string exe = Read($"/proc/{pid}/cmdline")?.Split('\0').Skip(1).FirstOrDefault(a => a.Length > 0 && a[0] != '-');
                if (exe != null)
                    return Path.GetFileName(exe);
            }
            return comm;
        }

        private static ManagementObject Process(uint pid)
        {
            string stat = Read($"/proc/{pid}/stat");
            string name = Comm(pid);
            if (stat == null || name == null)
                return null;
            string cmd = Read($"/proc/{pid}/cmdline")?.Replace('\0', ' ').Trim();
            uint parent = uint.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1], CultureInfo.InvariantCulture);
            // A kernel thread (kthreadd and its children) has no command line; as ps does, it shows its name in brackets.
            // On Windows these are threads of the System process, not processes whose command line is looked up elsewhere.
            if (string.IsNullOrEmpty(cmd) && (pid == 2 || parent == 2))
                cmd = $"[{name}]";
            // Rows carry only these four properties, so any other Win32_Process property, such as
            // ExecutablePath, throws from the indexer here but is present under WMI.
            return Row("ProcessId", pid, "Name", name, "CommandLine", string.IsNullOrEmpty(cmd) ? null : cmd, "ParentProcessId", parent);
        }

        // The boot time a restart recorded by the shutdown stand-in, else the real one.
        private static DateTime BootTime()
        {
            string file = StubState.PathOf("boot.txt");
            if (File.Exists(file))
                return DateTimeOffset.Parse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).LocalDateTime;
            string btime = File.ReadLines("/proc/stat").First(l => l.StartsWith("btime ")).Substring(6);
            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(btime, CultureInfo.InvariantCulture)).LocalDateTime;
        }

        private static IEnumerable<string[]> ReadState(string name, string[] defaults, int fields)
        {
            string file = StubState.PathOf(name);
            return (File.Exists(file) ? File.ReadAllLines(file) : defaults).Select(l => l.Split('\t')).Where(f => f.Length >= fields);
        }

        private static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Title(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();

        private static ManagementObject Row(params object[] pairs)
        {
            var values = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                values[(string)pairs[i]] = pairs[i + 1];
            return new ManagementObject(values);
        }
    }
}
