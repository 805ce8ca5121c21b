/*
 * Stand-in for System.Management (WMI) under Mono, whose own assembly throws
 * NotImplementedException. It has the real assembly's identity (built by stubs/build, delay-signed
 * with the public key of Mono's System.Management.dll) and is put first on MONO_PATH. Queries are
 * answered from the JSON file that QUATERIX_WMI_DATA names: { "namespace": { "Class": [ {...} ] } }.
 * It reads "SELECT props FROM Class [WHERE a = 'x' AND b <> 3 AND c IS NOT NULL ...]", keeps the
 * objects that meet every condition and gives them only the selected properties. Only the members
 * that QuateRix calls are here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions : ManagementOptions { }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> props;
        internal ManagementBaseObject(Dictionary<string, object> props) { this.props = props; }

        public object this[string propertyName]
        {
            get
            {
                object v;
                // A missing property gives ArgumentException in this stub; System.Management
                // throws ManagementException with a not-found code.
                if (!props.TryGetValue(propertyName, out v)) throw new ArgumentException("Not found: " + propertyName);
                return v;
            }
            set { props[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> props) : base(props) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        /// <summary>
        /// Does nothing here; the real collection releases its WMI objects.
        /// </summary>
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> items;
            int i = -1;
            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) { this.items = items; }
            public ManagementBaseObject Current { get { return items[i]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++i < items.Count; }
            public void Reset() { i = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Cond = new Regex(@"^\s*(?<prop>\w+)\s*(?:(?<op><>|!=|<=|>=|=|<|>)\s*(?<val>'(?:[^']|'')*'|[-\w.]+)|IS\s+(?<not>NOT\s+)?NULL)\s*$", RegexOptions.IgnoreCase);

        readonly string scope, query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope; query = queryString;
            Options = new EnumerationOptions();
        }

        /// <summary>
        /// Options and its Timeout are kept but never read by Get, so a query here never times out;
        /// real WMI enforces the timeout.
        /// </summary>
        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get()
        {
            var m = Select.Match(query);
            if (!m.Success) throw new ManagementException("Invalid query");
            string path = Environment.GetEnvironmentVariable("QUATERIX_WMI_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new ManagementException("No WMI data file (QUATERIX_WMI_DATA)");
            // The data file is read again on every Get, so a test can change the file between
            // queries.
            var data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;

            var ns = Find(data, scope);
            if (ns == null) throw new ManagementException("Invalid namespace");
            object objs;
            if (!((Dictionary<string, object>)ns).TryGetValue(m.Groups["cls"].Value, out objs)) throw new ManagementException("Invalid class");

            string[] want = m.Groups["props"].Value.Split(',').Select(delegate(string p) { return p.Trim(); }).ToArray();
            var conds = m.Groups["where"].Success
                ? Regex.Split(m.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(delegate(string c)
                {
                    var cm = Cond.Match(c);
                    if (!cm.Success) throw new ManagementException("Invalid query");
                    return cm;
                }).ToList()
                : new List<Match>();

            var list = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> o in (object[])objs)
            {
                if (!conds.All(delegate(Match c) { return Meets(o, c); })) continue;
                var props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (want.Length == 1 && want[0] == "*") foreach (var kv in o) props[kv.Key] = kv.Value;
                else foreach (string p in want) props[p] = Value(o, p);
                list.Add(new ManagementObject(props));
            }
            return new ManagementObjectCollection(list);
        }

        static object Find(Dictionary<string, object> d, string key)
        {
            return d.Where(delegate(KeyValuePair<string, object> kv) { return string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase); })
                .Select(delegate(KeyValuePair<string, object> kv) { return kv.Value; }).FirstOrDefault();
        }

        static object Value(Dictionary<string, object> o, string prop) { return Find(o, prop); }

        static bool Meets(Dictionary<string, object> o, Match c)
        {
            object v = Value(o, c.Groups["prop"].Value);
            if (!c.Groups["op"].Success) return c.Groups["not"].Success ? v != null : v == null;
            if (v == null) return false;
            string lit = c.Groups["val"].Value;
            int cmp;
            if (lit.StartsWith("'")) cmp = string.Compare(Convert.ToString(v, CultureInfo.InvariantCulture), lit.Substring(1, lit.Length - 2).Replace("''", "'"), StringComparison.OrdinalIgnoreCase);
            else
            {
                double a, b;
                if (!double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out a) ||
                    !double.TryParse(lit, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) throw new ManagementException("Invalid query");
                cmp = a.CompareTo(b);
            }
            switch (c.Groups["op"].Value)
            {
                case "=": return cmp == 0;
                case "<>": case "!=": return cmp != 0;
                case "<": return cmp < 0;
                case ">": return cmp > 0;
                case "<=": return cmp <= 0;
                default: return cmp >= 0;
            }
        }

        public void Dispose() { }
    }
}
