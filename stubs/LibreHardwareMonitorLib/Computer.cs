// Stand-in for LibreHardwareMonitorLib's Computer: no driver is opened. The hardware comes from the
// JSON file named by the environment variable LHM_STUB_HARDWARE (none: a machine with no hardware).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Open builds each entry of the file's hardware array through Hardware.Create, and Hardware
    /// filters that list by the enable flags at each read, so flags set after Open still apply.
    /// StubFile's lookups give null for a missing key and an empty sequence for a missing list.
    /// </summary>
    public sealed class Computer
    {
        private readonly List<IHardware> all = new List<IHardware>();
        private Mutex pciMutex;

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }

        public IEnumerable<IHardware> Hardware
        {
            get { return all.Where(Enabled).ToArray(); }
        }

        private bool Enabled(IHardware hardware)
        {
            if (hardware.HardwareType == HardwareType.Cpu) return IsCpuEnabled;
            if (hardware.HardwareType == HardwareType.Motherboard) return IsMotherboardEnabled;
            return IsGpuEnabled && hardware.HardwareType.ToString().StartsWith("Gpu", StringComparison.Ordinal);
        }

        public void Open()
        {
            // Held until Close, as the real library does for other tools that touch PCI.
            pciMutex = new Mutex(false, @"Global\Access_PCI");
            foreach (var entry in StubFile.Entries(StubFile.Read(), "hardware"))
                all.Add(LibreHardwareMonitor.Hardware.Hardware.Create(entry));
        }

        public void Close()
        {
            all.Clear();
            if (pciMutex != null) pciMutex.Dispose();
            pciMutex = null;
        }
    }

    internal static class StubFile
    {
        internal static IDictionary<string, object> Read()
        {
            var path = Environment.GetEnvironmentVariable("LHM_STUB_HARDWARE");
            if (string.IsNullOrEmpty(path)) return new Dictionary<string, object>();
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        internal static object Get(IDictionary<string, object> entry, string key)
        {
            object value;
            return entry.TryGetValue(key, out value) ? value : null;
        }

        internal static IEnumerable<IDictionary<string, object>> Entries(IDictionary<string, object> entry, string key)
        {
            var list = Get(entry, key) as IEnumerable;
            return list == null ? new IDictionary<string, object>[0] : list.Cast<IDictionary<string, object>>();
        }
    }
}
