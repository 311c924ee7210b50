// Stand-in for WMI (System.Management; Mono's throws NotImplementedException): answers
// "SELECT <properties|*> FROM Win32_PnPEntity [WHERE <property>='<value>']" from the device nodes
// kept by the devcon stand-in under HKLM SYSTEM\CurrentControlSet\Enum\ROOT\SMARTCARDREADER\NNNN.
// Properties: Name (FriendlyName), Status, DeviceID ("ROOT\SMARTCARDREADER\NNNN"), Service.
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private const string Enumerator = @"ROOT\SMARTCARDREADER";
        private readonly string m_Query;

        public ManagementObjectSearcher(string queryString)
        {
            m_Query = queryString;
        }

        public ManagementObjectSearcher(SelectQuery query)
        {
            m_Query = query.QueryString;
        }

        /// <summary>
        /// Runs the query on the device nodes; a query of another shape or class throws.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(m_Query, @"^\s*select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            // A query of another shape, or a class other than Win32_PnPEntity, throws
            // ArgumentException here; System.Management reports an invalid query or class with a
            // ManagementException.
            if (!query.Success)
                throw new ArgumentException("Invalid query", m_Query);
            if (!query.Groups[2].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid class", query.Groups[2].Value);
            List<ManagementObject> found = new List<ManagementObject>();
            using (RegistryKey nodes = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + Enumerator))
            {
                string[] names = nodes == null ? new string[0] : nodes.GetSubKeyNames();
                Array.Sort(names, StringComparer.Ordinal);
                foreach (string number in names)
                {
                    using (RegistryKey node = nodes.OpenSubKey(number))
                    {
                        if (node == null)
                            continue;
                        Dictionary<string, object> all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        all["Name"] = node.GetValue("FriendlyName");
                        all["Status"] = node.GetValue("Status");
                        all["DeviceID"] = String.Format(@"{0}\{1}", Enumerator, number.ToUpperInvariant());
                        all["Service"] = node.GetValue("Service");
                        object value;
                        // Only a single property='value' condition is understood, compared without
                        // regard to case, where WQL also takes AND, OR and other operators.
                        if (query.Groups[3].Success && !(all.TryGetValue(query.Groups[3].Value, out value) && query.Groups[4].Value.Equals(value as string, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        found.Add(new ManagementObject(Select(all, query.Groups[1].Value)));
                    }
                }
            }
            return new ManagementObjectCollection(found);
        }

        private static Dictionary<string, object> Select(Dictionary<string, object> all, string selected)
        {
            if (selected.Trim() == "*")
                return all;
            Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in selected.Split(','))
            {
                if (!all.ContainsKey(name.Trim()))
                    throw new ArgumentException("Invalid property", name.Trim());
                properties[name.Trim()] = all[name.Trim()];
            }
            return properties;
        }
    }

    /// <summary>
    /// Unlike the library's collection, this one is neither ICollection nor IDisposable, so it has
    /// no CopyTo and cannot be used in a using statement.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_Objects = objects;
        }

        public int Count
        {
            get { return m_Objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_Objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> m_Properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            m_Properties = properties;
        }

        /// <summary>
        /// The value of a selected property (null when the node has none); others throw.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object value;
            // An unknown or unselected property throws ArgumentException in this stub, where
            // System.Management throws a ManagementException.
            if (!m_Properties.TryGetValue(propertyName, out value))
                throw new ArgumentException("Not found", propertyName);
            return value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }
}
