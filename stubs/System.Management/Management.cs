// Stand-in for WMI (System.Management), which Mono only declares, and for the drives it reports.
// Each subfolder of the folder named by the environment variable WMI_DRIVES is one attached
// logical disk: its full path is the DeviceID and its name the VolumeSerialNumber. The folder is
// read afresh on each Get(), so making or removing a subfolder plugs in or pulls out a drive.
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    public class ManagementObjectSearcher
    {
        // The queries on win32_logicaldisk, optionally filtered on one quoted VolumeSerialNumber
        // in which \\ and \' stand for \ and '.
        private static readonly Regex wql = new Regex(
            @"^\s*select\s+(?<props>.+?)\s+from\s+win32_logicaldisk(\s+where\s+VolumeSerialNumber\s*=\s*'(?<serial>(\\.|[^\\'])*)')?\s*$",
            RegexOptions.IgnoreCase);
        private string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            Match query = wql.Match(queryString);
            if (!query.Success)
                throw new NotSupportedException("Query not supported by the WMI stand-in: " + queryString);
            // Null for "*"; the regex leaves no white space around the list.
            HashSet<string> selected = query.Groups["props"].Value == "*" ? null
                : new HashSet<string>(Regex.Split(query.Groups["props"].Value, @"\s*,\s*"), StringComparer.OrdinalIgnoreCase);
            bool filtered = query.Groups["serial"].Success;
            string serial = Regex.Replace(query.Groups["serial"].Value, @"\\(.)", "$1");

            List<ManagementObject> disks = new List<ManagementObject>();
            foreach (string path in Directory.GetDirectories(Environment.GetEnvironmentVariable("WMI_DRIVES")))
            {
                string name = Path.GetFileName(path);
                if (filtered && !string.Equals(name, serial, StringComparison.OrdinalIgnoreCase))
                    continue;
                Dictionary<string, object> disk = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                disk["DeviceID"] = path;
                disk["VolumeSerialNumber"] = name;
                // Only the selected properties are kept, as WMI returns them.
                if (selected != null)
                    foreach (string key in new List<string>(disk.Keys))
                        if (!selected.Contains(key))
                            disk.Remove(key);
                disks.Add(new ManagementObject(disk));
            }
            return disks;
        }
    }

    public class ManagementObject
    {
        private Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                return properties[propertyName];
            }
        }
    }
}
