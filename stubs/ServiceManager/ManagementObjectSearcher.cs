// Stand-in of System.Management (WMI) for machines without Windows: only the query that
// WindowsServiceManager.GetStartType builds, answered from the services kept by ServiceRegistry
// with WMI's StartMode names.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ServiceManager;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private static readonly Regex StartModeQuery = new Regex(@"^SELECT StartMode FROM Win32_Service WHERE Name = '((?:[^'\\]|\\.)*)'$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = StartModeQuery.Match(_query);
            // Any other query throws NotSupportedException here, unlike System.Management, which
            // runs any WQL query.
            if (!match.Success)
                throw new NotSupportedException($"The stand-in answers only the start type query, not: {_query}");

            string name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
            var found = new List<ManagementObject>();
            using (var key = ServiceRegistry.Open(name))
            {
                if (key != null)
                    found.Add(new ManagementObject("StartMode", (int)key.GetValue("Start", 3) == 2 ? "Auto" : "Manual"));
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string property, object value)
        {
            _properties[property] = value;
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}
