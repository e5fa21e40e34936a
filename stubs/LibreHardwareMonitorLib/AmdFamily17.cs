// Stand-in for LibreHardwareMonitorLib's PawnIO SMN access on AMD family 17h and later: the
// registers come from the "smn" object of the LHM_STUB_HARDWARE file, keyed by hex address.
using System;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace LibreHardwareMonitor.PawnIo
{
    public sealed class AmdFamily17
    {
        private readonly Dictionary<uint, uint> registers = new Dictionary<uint, uint>();

        public AmdFamily17()
        {
            var smn = StubFile.Get(StubFile.Read(), "smn") as IDictionary<string, object>;
            if (smn != null)
                foreach (var pair in smn) registers[Convert.ToUInt32(pair.Key, 16)] = Convert.ToUInt32(pair.Value);
        }

        /// <summary>An address not in the file reads all ones, as an unreadable register does.</summary>
        public uint ReadSmn(uint address)
        {
            uint value;
            return registers.TryGetValue(address, out value) ? value : uint.MaxValue;
        }

        public void Close() { }
    }
}
