// Stand-in for LibreHardwareMonitorLib's hardware and sensor types: each Update moves every sensor
// to its next value from the LHM_STUB_HARDWARE file (the last one repeats, null leaves it as it was).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Builds the hardware tree from file entries: Hardware.Create makes a GenericCpu for type
    /// "Cpu", a Gpu for any type starting with "Gpu" and a plain Hardware otherwise, and each
    /// constructor reads its sensors and builds its subHardware the same way. A sensor identifier
    /// joins the hardware identifier, the lowercased sensor type and a count kept per type, so the
    /// second Fan under "/lpc/0" is "/lpc/0/fan/1". An entry with "error" makes Update throw that
    /// text before any sensor moves. GenericCpu reads "cpuid" as an array of groups, each an array
    /// of thread objects.
    /// </summary>
    public enum HardwareType { Motherboard, SuperIO, Cpu, GpuNvidia, GpuAmd, EmbeddedController }

    public enum SensorType { Voltage, Clock, Temperature, Power, Fan, Control }

    public sealed class Identifier
    {
        private readonly string text;

        internal Identifier(string text) { this.text = text; }

        public override string ToString() { return text; }
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        Identifier Identifier { get; }
        string Name { get; }
        float? Value { get; }
        float? Max { get; }
        void ResetMax();
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        Identifier Identifier { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        string GetReport();
    }

    internal sealed class Sensor : ISensor
    {
        private readonly IList values;
        private int next;

        internal Sensor(SensorType type, Identifier identifier, string name, IList values)
        {
            SensorType = type; Identifier = identifier; Name = name; this.values = values;
        }

        public SensorType SensorType { get; private set; }
        public Identifier Identifier { get; private set; }
        public string Name { get; private set; }
        public float? Value { get; private set; }
        public float? Max { get; private set; }

        public void ResetMax() { Max = null; }

        internal void Refresh()
        {
            if (values == null || values.Count == 0) return;
            var raw = values[Math.Min(next++, values.Count - 1)];
            if (raw == null) return;
            Value = Convert.ToSingle(raw, CultureInfo.InvariantCulture);
            if (!Max.HasValue || Value > Max) Max = Value;
        }
    }

    public class Hardware : IHardware
    {
        private readonly string error;
        private readonly string report;

        internal Hardware(IDictionary<string, object> entry)
        {
            HardwareType = (HardwareType)Enum.Parse(typeof(HardwareType), (string)StubFile.Get(entry, "type"));
            var id = (string)StubFile.Get(entry, "identifier");
            Identifier = new Identifier(id);
            Name = (string)StubFile.Get(entry, "name");
            error = (string)StubFile.Get(entry, "error");
            report = (string)StubFile.Get(entry, "report");
            var counts = new Dictionary<SensorType, int>();
            var sensors = new List<ISensor>();
            foreach (var item in StubFile.Entries(entry, "sensors"))
            {
                var type = (SensorType)Enum.Parse(typeof(SensorType), (string)StubFile.Get(item, "type"));
                int index;
                counts.TryGetValue(type, out index);
                counts[type] = index + 1;
                var sensorId = new Identifier(id + "/" + type.ToString().ToLowerInvariant() + "/" + index);
                sensors.Add(new Sensor(type, sensorId, (string)StubFile.Get(item, "name"), StubFile.Get(item, "values") as IList));
            }
            Sensors = sensors.ToArray();
            SubHardware = StubFile.Entries(entry, "subHardware").Select(Create).ToArray();
        }

        internal static IHardware Create(IDictionary<string, object> entry)
        {
            var type = (string)StubFile.Get(entry, "type");
            if (type == "Cpu") return new Cpu.GenericCpu(entry);
            if (type.StartsWith("Gpu", StringComparison.Ordinal)) return new Gpu(entry);
            return new Hardware(entry);
        }

        public HardwareType HardwareType { get; private set; }
        public Identifier Identifier { get; private set; }
        public string Name { get; private set; }
        public ISensor[] Sensors { get; private set; }
        public IHardware[] SubHardware { get; private set; }

        public void Update()
        {
            if (error != null) throw new InvalidOperationException(error);
            foreach (Sensor sensor in Sensors) sensor.Refresh();
        }

        public string GetReport() { return report; }
    }

    public sealed class Gpu : Hardware
    {
        internal Gpu(IDictionary<string, object> entry) : base(entry)
        {
            DeviceId = (string)StubFile.Get(entry, "deviceId");
        }

        public string DeviceId { get; private set; }
    }
}

namespace LibreHardwareMonitor.Hardware.Cpu
{
    public sealed class CpuId
    {
        public int Group { get; internal set; }
        public int Thread { get; internal set; }
        public int CoreType { get; internal set; }
        public uint Family { get; internal set; }
        public uint Model { get; internal set; }
    }

    public sealed class GenericCpu : Hardware
    {
        internal GenericCpu(IDictionary<string, object> entry) : base(entry)
        {
            var groups = StubFile.Get(entry, "cpuid") as IEnumerable ?? new object[0];
            CpuId = groups.Cast<IEnumerable>().Select(threads => threads.Cast<IDictionary<string, object>>().Select(t => new CpuId
            {
                Group = Convert.ToInt32(StubFile.Get(t, "group")),
                Thread = Convert.ToInt32(StubFile.Get(t, "thread")),
                CoreType = Convert.ToInt32(StubFile.Get(t, "coreType")),
                Family = Convert.ToUInt32(StubFile.Get(t, "family")),
                Model = Convert.ToUInt32(StubFile.Get(t, "model"))
            }).ToArray()).ToArray();
        }

        public CpuId[][] CpuId { get; private set; }
    }
}
