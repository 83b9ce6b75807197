// Stand-in for Windows' WMI (System.Management), which these machines lack. Only the members that
// LanteNex calls. The disks come from the folder "disks" in the working directory: one text file a
// disk, lines Name=Value with Win32_DiskDrive's properties and Drive=E:, the letter of its volume.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString) { QueryString = queryString; }

        internal string QueryString { get; }
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner) { _owner = owner; }

        public PropertyData this[string name] => new PropertyData(_owner[name]);
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// In this stub a property the object lacks gives null. System.Management throws a
        /// ManagementException instead.
        /// </summary>
        public object this[string name] => Values.TryGetValue(name, out var value) ? value : null;

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        internal static T With<T>(params (string name, object value)[] values) where T : ManagementBaseObject, new()
        {
            var o = new T();
            foreach (var (name, value) in values) o.Values[name] = value;
            return o;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // GetOwner answers with the user that this process runs as.
        public object InvokeMethod(string methodName, object[] args)
        {
            // Any other method name throws here. System.Management invokes whichever WMI method is
            // named.
            if (methodName != "GetOwner") throw new NotSupportedException(methodName);
            args[0] = Environment.UserName;
            args[1] = Environment.UserDomainName;
            return 0;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }

        public ManagementBaseObject NewEvent { get; }
    }

    internal static class Disks
    {
        // File path -> the disk it describes.
        internal static Dictionary<string, ManagementObject> Read()
        {
            var disks = new Dictionary<string, ManagementObject>();
            if (!Directory.Exists("disks")) return disks;
            foreach (string file in Directory.GetFiles("disks"))
            {
                var disk = new ManagementObject();
                string[] lines;
                // A file removed since GetFiles is a disk already gone.
                try { lines = File.ReadAllLines(file); }
                catch (IOException) { continue; }
                foreach (string line in lines)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) disk.Values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                // A file still being written has no lines yet; it is seen on a later look.
                if (disk.Values.Count > 0) disks[file] = disk;
            }
            return disks;
        }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private readonly string _query;
        private readonly object _tick = new object();
        private Dictionary<string, ManagementObject> _known;
        private Timer _timer;

        public ManagementEventWatcher(WqlEventQuery query) { _query = query.QueryString; }

        public event EventHandler<EventArrivedEventArgs> EventArrived;

        // Disks already there at Start raise nothing; the folder is looked at once a second.
        public void Start()
        {
            _known = Disks.Read();
            _timer = new Timer(_ => Look(), null, 1000, 1000);
        }

        public void Stop() { _timer?.Dispose(); _timer = null; }

        public void Dispose() { Stop(); }

        private void Look()
        {
            if (!Monitor.TryEnter(_tick)) return;
            try
            {
                var now = Disks.Read();
                foreach (var added in now.Where(d => !_known.ContainsKey(d.Key))) Raise(added.Value, true);
                foreach (var removed in _known.Where(d => !now.ContainsKey(d.Key))) Raise(removed.Value, false);
                _known = now;
            }
            finally { Monitor.Exit(_tick); }
        }

        private void Raise(ManagementObject disk, bool arrived)
        {
            ManagementBaseObject e = null;
            if (_query.Contains("Win32_VolumeChangeEvent"))
            {
                if (disk["Drive"] != null)
                    e = ManagementBaseObject.With<ManagementBaseObject>(("DriveName", disk["Drive"]), ("EventType", arrived ? 2 : 3));
            }
            else if (_query.Contains(arrived ? "__InstanceCreationEvent" : "__InstanceDeletionEvent"))
                e = ManagementBaseObject.With<ManagementBaseObject>(("TargetInstance", disk));
            if (e != null) EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string PartitionSuffix = ", Partition #0";
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public List<ManagementObject> Get()
        {
            var found = new List<ManagementObject>();
            if (_query.Contains("FROM Win32_ComputerSystem"))
            {
                found.Add(ManagementBaseObject.With<ManagementObject>(("UserName", $@"{Environment.UserDomainName}\{Environment.UserName}")));
                return found;
            }
            // No explorer.exe runs here.
            if (_query.Contains("FROM Win32_Process")) return found;

            // A disk has one partition, "<disk DeviceID>, Partition #0", holding the logical disk of its Drive.
            var m = Regex.Match(_query, @"^ASSOCIATORS OF \{(\w+)\.DeviceID='(.*)'\} WHERE AssocClass = (\w+)$");
            // Any other query shape throws here. System.Management runs any WQL query it is given.
            if (!m.Success) throw new NotSupportedException(_query);
            string cls = m.Groups[1].Value, id = m.Groups[2].Value, assoc = m.Groups[3].Value;
            foreach (var disk in Disks.Read().Values)
            {
                string partition = disk["DeviceID"] + PartitionSuffix;
                if ((cls == "Win32_DiskDrive" && Equals(disk["DeviceID"], id)) || (cls == "Win32_LogicalDisk" && Equals(disk["Drive"], id)))
                    found.Add(ManagementBaseObject.With<ManagementObject>(("DeviceID", partition)));
                else if (cls == "Win32_DiskPartition" && partition == id)
                    found.Add(assoc == "Win32_DiskDriveToDiskPartition" ? disk : ManagementBaseObject.With<ManagementObject>(("DeviceID", disk["Drive"])));
            }
            return found;
        }

        public void Dispose() { }
    }
}
