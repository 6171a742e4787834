// Stand-in for Windows' WMI (System.Management), which Mono does not implement.
// Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration instances live in the file named by the
// environment variable WMI_REPOSITORY, one a line: the class name, then tab-separated Name=Value fields,
// where {a,b} is a string array. Win32_Process instances are this machine's running processes, from /proc.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public string QueryString;

        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Evaluates "select * from CLASS where COND and COND ...": an instance matches when every condition holds.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // Only "select * from" with conditions joined by "and", each using = or like, is
            // understood here; System.Management accepts general WQL.
            Match q = Regex.Match(query.QueryString, @"^\s*select \* from (\w+)(?:\s+where\s+(.*))?$", RegexOptions.IgnoreCase);
            if (!q.Success)
            {
                throw new ArgumentException("Invalid query: " + query.QueryString);
            }
            string[] conditions = q.Groups[2].Success ? Regex.Split(q.Groups[2].Value.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase) : new string[0];
            ManagementObjectCollection found = new ManagementObjectCollection();
            found.AddRange(ManagementObject.All(q.Groups[1].Value).Where(o => conditions.All(c => Holds(o, c))));
            return found;
        }

        private static bool Holds(ManagementBaseObject o, string condition)
        {
            Match c = Regex.Match(condition, @"^(\w+)\s*(=|like)\s*(?:'((?:[^'\\]|\\.)*)'|(\S+))$", RegexOptions.IgnoreCase);
            if (!c.Success)
            {
                throw new ArgumentException("Invalid condition: " + condition);
            }
            object actual = o[c.Groups[1].Value];
            string wanted = c.Groups[3].Success ? Regex.Replace(c.Groups[3].Value, @"\\(.)", "$1") : c.Groups[4].Value;
            if (actual == null || actual is string[])
            {
                return false;
            }
            if (c.Groups[2].Value == "=")
            {
                return string.Equals(actual.ToString(), wanted, StringComparison.OrdinalIgnoreCase);
            }
            string pattern = "^" + Regex.Escape(wanted).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(actual.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class PropertyData
    {
        public string Name;
        public object Value;
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that is not set gives null in this stub, whereas System.Management throws
            // a ManagementException for a property the class does not define.
            get
            {
                object value;
                fields.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                fields[propertyName] = value;
            }
        }

        public IEnumerable<PropertyData> Properties
        {
            get { return fields.Select(f => new PropertyData { Name = f.Key, Value = f.Value }); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string className;
        private readonly int line;

        private ManagementObject(string className, int line)
        {
            this.className = className;
            this.line = line;
        }

        private static string Repository
        {
            get { return Environment.GetEnvironmentVariable("WMI_REPOSITORY"); }
        }

        internal static IEnumerable<ManagementObject> All(string className)
        {
            if (className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(dir), out pid))
                    {
                        continue;
                    }
                    ManagementObject process = new ManagementObject(className, -1);
                    try
                    {
                        process["Name"] = File.ReadAllText(dir + "/comm").TrimEnd('\n');
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    process["ProcessId"] = (uint)pid;
                    yield return process;
                }
                yield break;
            }
            string[] lines = File.ReadAllLines(Repository);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split('\t');
                if (!parts[0].Equals(className, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ManagementObject o = new ManagementObject(parts[0], i);
                foreach (string field in parts.Skip(1))
                {
                    int eq = field.IndexOf('=');
                    string value = field.Substring(eq + 1);
                    bool isArray = value.StartsWith("{") && value.EndsWith("}");
                    o[field.Substring(0, eq)] = isArray ? (object)value.Trim('{', '}').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : value;
                }
                yield return o;
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Returns an empty object whatever the method name, so any parameter name can be set
            // on it; System.Management returns the method's declared in-parameters and rejects
            // names that are not defined.
            return new ManagementBaseObject();
        }

        /// <summary>
        /// The options argument is ignored and ReturnValue is always 0, whereas System.Management
        /// returns the method's own return code.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            switch (methodName)
            {
                case "Terminate":
                    Process.GetProcessById(Convert.ToInt32(this["ProcessId"])).Kill();
                    break;
                case "EnableStatic":
                    this["IPAddress"] = inParameters["IPAddress"];
                    this["IPSubnet"] = inParameters["SubnetMask"];
                    Save();
                    break;
                case "SetDNSServerSearchOrder":
                    this["DNSServerSearchOrder"] = inParameters["DNSServerSearchOrder"];
                    Save();
                    break;
                default:
                    throw new NotSupportedException(methodName);
            }
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = 0u;
            return outParameters;
        }

        /// <summary>
        /// Writes this instance's line into the repository as it is now, through a temporary file renamed over it.
        /// </summary>
        private void Save()
        {
            string[] lines = File.ReadAllLines(Repository);
            lines[line] = className + string.Concat(fields.Select(f => "\t" + f.Key + "=" + (f.Value is string[] ? "{" + string.Join(",", (string[])f.Value) + "}" : f.Value)));
            string temporary = Repository + "." + Process.GetCurrentProcess().Id;
            File.WriteAllLines(temporary, lines);
            File.Replace(temporary, Repository, null);
        }
    }
}
