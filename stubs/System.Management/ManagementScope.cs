// Stand-in for System.Management (WMI) on an SCCM site server, which is a server that commands
// other machines and is not rebuilt here; Mono's own System.Management throws
// NotImplementedException for every call. Only the members the project calls: instances live in
// memory per server and namespace (\\server\namespace, case-insensitive) and per class, so what
// one call Puts the next call finds, for as long as the process runs.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementScope
    {
        internal static readonly Dictionary<string, List<ManagementObject>> Instances = new Dictionary<string, List<ManagementObject>>(StringComparer.OrdinalIgnoreCase);

        public string Path { get; private set; }

        public ManagementScope(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Throws when the path names no server, as "\\" followed straight by "\root\..." does.
        /// </summary>
        public void Connect()
        {
            if (!Path.StartsWith(@"\\") || Path.Length < 3 || Path[2] == '\\')
            {
                throw new InvalidOperationException(string.Format("The namespace path '{0}' names no server.", Path));
            }
        }

        internal List<ManagementObject> InstancesOf(string className)
        {
            lock (Instances)
            {
                string key = Path + ":" + className;
                List<ManagementObject> instances;
                if (!Instances.TryGetValue(key, out instances))
                {
                    instances = new List<ManagementObject>();
                    Instances.Add(key, instances);
                }
                return instances;
            }
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; private set; }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// The instances that "SELECT * FROM class" names, as they stand now.
        /// </summary>
        public List<ManagementObject> Get()
        {
            string[] words = query.QueryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 4 || !words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase) || words[1] != "*" || !words[2].Equals("FROM", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only SELECT * FROM <class> is served: " + query.QueryString);
            }
            List<ManagementObject> instances = scope.InstancesOf(words[3]);
            lock (ManagementScope.Instances)
            {
                return new List<ManagementObject>(instances);
            }
        }
    }

    public class ManagementClass
    {
        private readonly string className;

        public ManagementScope Scope { get; set; }

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(Scope.InstancesOf(className));
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ManagementObject> instances;

        internal ManagementObject(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                properties.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                properties[propertyName] = value;
            }
        }

        public void Put()
        {
            lock (ManagementScope.Instances)
            {
                if (!instances.Contains(this))
                {
                    instances.Add(this);
                }
            }
        }

        public void Delete()
        {
            lock (ManagementScope.Instances)
            {
                instances.Remove(this);
            }
        }
    }
}
