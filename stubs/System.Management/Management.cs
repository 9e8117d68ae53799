// Stand-in for WMI's System.Management, which Mono only throws NotImplementedException for. It
// answers the two values that IUser asks for from this machine: win32_processor's processorID
// (from /proc/cpuinfo) and win32_logicaldisk's VolumeSerialNumber (the root file system's device).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        public object Value;
    }

    public class ManagementObject
    {
        private string className;
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        /// <param name="path">A WMI object path such as win32_logicaldisk.deviceid="C:"</param>
        public ManagementObject(string path)
        {
            this.className = path.Split('.')[0].ToLowerInvariant();
        }

        public object this[string name]
        {
            get { return Properties[name].Value; }
        }

        public void Get()
        {
            if (className == "win32_processor")
                Properties["processorID"] = new PropertyData() { Value = ProcessorId() };
            else if (className == "win32_logicaldisk")
                Properties["VolumeSerialNumber"] = new PropertyData() { Value = RootVolumeSerial() };
        }

        /// <summary>
        /// The CPU signature (family, model, stepping) of /proc/cpuinfo, as WMI's ProcessorId
        /// carries it in its low half.
        /// </summary>
        private static string ProcessorId()
        {
            Dictionary<string, string> cpu = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
            {
                int colon = line.IndexOf(':');
                if (colon < 0 && cpu.Count > 0)
                    break;
                if (colon > 0 && !cpu.ContainsKey(line.Substring(0, colon).Trim()))
                    cpu[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            int family = Value(cpu, "cpu family"), model = Value(cpu, "model"), stepping = Value(cpu, "stepping");
            int signature = (family > 15 ? ((family - 15) << 20) | 0xF00 : family << 8) | ((model >> 4) << 16) | ((model & 0xF) << 4) | stepping;
            return signature.ToString("X8");
        }

        private static int Value(Dictionary<string, string> cpu, string key)
        {
            int value;
            return cpu.ContainsKey(key) && int.TryParse(cpu[key], out value) ? value : 0;
        }

        /// <summary>
        /// The device number ("major:minor") of the file system mounted on "/", from
        /// /proc/self/mountinfo, as eight hex digits.
        /// </summary>
        private static string RootVolumeSerial()
        {
            string device = File.ReadAllLines("/proc/self/mountinfo").Select(l => l.Split(' ')).Last(f => f.Length > 4 && f[4] == "/")[2];
            string[] parts = device.Split(':');
            return ((uint.Parse(parts[0]) << 20) | uint.Parse(parts[1])).ToString("X8");
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementClass
    {
        private string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            ManagementObject instance = new ManagementObject(path);
            instance.Get();
            return new ManagementObjectCollection() { instance };
        }
    }
}
