/*
 * Collects motherboard fan, fan-control and Vcore readings, and DDR4 timing fields on one specific
 * AMD processor, into the payload dictionary passed to Update. The constructor picks Super I/O
 * chips and fan-bearing embedded-controller chips from the LibreHardwareMonitor computer. It
 * records Intel core types and DRAM setup status in the shared initialization dictionary, then
 * starts a background embedded-controller read. Each Update reads Super I/O directly, takes the
 * embedded result only once its task has finished and then restarts that task, and rereads DRAM at
 * most every five seconds under a named PCI mutex. Dispose waits for any pending background read
 * before closing the SMN accessor and the mutex.
 */
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.PawnIo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaBex.Sensors
{
    internal sealed class PlatformSensors : IDisposable
    {
        /// <summary>
        /// Result of one pass over a set of chips: fan/control records, Vcore records and per-chip
        /// error records, with a fresh instance created on every ReadBoardChips call.
        /// </summary>
        private sealed class BoardReadout
        {
            public readonly List<object> Fans = new List<object>();
            public readonly List<object> Voltages = new List<object>();
            public readonly List<object> Errors = new List<object>();
        }

        /// <summary>
        /// Caller-owned status dictionary; this class writes cpu_core_types, board_voltage_error
        /// and dram_status into it, and later Updates keep overwriting dram_status.
        /// </summary>
        private readonly Dictionary<string, object> initialization;
        /// <summary>
        /// Start as empty arrays so ReadBoardChips and Update need no null checks when motherboard
        /// enumeration fails.
        /// </summary>
        private IHardware[] superIo = new IHardware[0];
        private IHardware[] embedded = new IHardware[0];
        /// <summary>
        /// Ids of fan sensors that have shown an in-range reading at least once; entries are only
        /// ever added, so traction_confirmed stays true after a fan later stops.
        /// </summary>
        private readonly HashSet<string> superIoSpinning = new HashSet<string>();
        private readonly HashSet<string> embeddedSpinning = new HashSet<string>();
        /// <summary>
        /// Stays null when no embedded controller has fan or control sensors; otherwise it always
        /// holds one running or finished read.
        /// </summary>
        private Task<BoardReadout> embeddedRead;
        /// <summary>
        /// Fans from the latest finished embedded read, appended to every Update until a newer read
        /// completes; starts empty, so early samples carry only Super I/O fans.
        /// </summary>
        private List<object> embeddedFans = new List<object>();
        /// <summary>
        /// vermeer is non-null only when InitializeDram succeeded; nextDramRead is a Stopwatch
        /// timestamp starting at 0, so the first Update reads at once; activeDram keeps the last
        /// result, null included, between reads.
        /// </summary>
        private AmdFamily17 vermeer; private Mutex pciMutex; private long nextDramRead; private object activeDram;

        internal PlatformSensors(Computer computer, Dictionary<string, object> initialization)
        {
            this.initialization = initialization;
            var cpus = computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu).ToArray();
            InitializeDram(cpus);
            var groups = new List<object>();
            // Intel-only P/E semantics: current LHM needs adding support for AMD X3D/compact-core topology.
            foreach (var cpu in cpus.OfType<GenericCpu>())
                if (cpu.Identifier.ToString().StartsWith("/intelcpu/", StringComparison.Ordinal))
                    foreach (var groupThreads in cpu.CpuId)
                        foreach (var thread in groupThreads)
                        {
                            // Only threads of core type 0x40 (recorded as P) or 0x20 (recorded as
                            // E) are kept, and the key is written only when at least one thread
                            // matched.
                            var type = (int)thread.CoreType;
                            if (type == 0x20 || type == 0x40)
                                groups.Add(new { group = thread.Group, thread = thread.Thread, type = type == 0x40 ? "P" : "E" });
                        }
            if (groups.Count > 0) initialization["cpu_core_types"] = groups;
            try
            {
                // Motherboard support is switched on here and its sub-hardware read back; if
                // anything throws, the error is recorded and any chip array not yet assigned stays
                // empty.
                computer.IsMotherboardEnabled = true;
                var boards = computer.Hardware
                    .Where(h => h.HardwareType == HardwareType.Motherboard)
                    .SelectMany(h => h.SubHardware)
                    .ToArray();
                superIo = boards.Where(h => h.HardwareType == HardwareType.SuperIO).ToArray();
                // Embedded controllers with no fan or control sensor are dropped, so a
                // temperature-only controller never starts the background read.
                embedded = boards.Where(h => h.HardwareType == HardwareType.EmbeddedController &&
                    h.Sensors.Any(s => s.SensorType == SensorType.Fan || s.SensorType == SensorType.Control)).ToArray();
            }
            catch (Exception ex) { initialization["board_voltage_error"] = ex.GetBaseException().Message; }
            // Do not make ordinary refreshes wait on the embedded controller. The completed
            // reading is reused once the background read finishes.
            if (embedded.Length != 0) embeddedRead = StartEmbeddedRead();
        }

        private Task<BoardReadout> StartEmbeddedRead()
        {
            // Update starts a new task only after the previous one has completed, so reads of the
            // embedded chips never overlap.
            return Task.Run(() => ReadBoardChips(embedded, embeddedSpinning));
        }

        private static bool IsBoardVcore(string name)
        {
            // Case-insensitive match on three names; any other voltage sensor is left out of the
            // board Vcore list.
            return string.Equals(name, "Vcore", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "CPU Vcore", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "CPU Core Voltage", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ReportsActivity(ISensor sensor)
        {
            // Judges whether a sensor's current reading looks live: a missing Max or Value counts
            // as silent, and only temperature, voltage and fan values inside these bounds count.
            // Example: a fan at 0 RPM or a voltage of 0.05 V returns false.
            if (!sensor.Max.HasValue || !sensor.Value.HasValue) return false;
            // Project calibration, not LHM defaults.
            var value = sensor.Value.Value;
            switch (sensor.SensorType)
            {
                case SensorType.Temperature: return value > 1 && value < 130;
                case SensorType.Voltage: return value > 0.1f && value < 18;
                case SensorType.Fan: return value > 0 && value < 100000;
                default: return false;
            }
        }

        /// <summary>
        /// Reads each chip in turn; if a chip throws, its error is recorded, records already added
        /// for it are kept, and the loop continues with the next chip.
        /// </summary>
        private static BoardReadout ReadBoardChips(IHardware[] chips, HashSet<string> spinning)
        {
            var result = new BoardReadout();
            foreach (var chip in chips)
            {
                var device = chip.Identifier.ToString();
                try
                {
                    // Clearing Max before Update makes a set Max afterwards mean this Update
                    // produced a value; a sensor whose Max stays unset is reported with a null
                    // value, not a stale one.
                    foreach (var old in chip.Sensors) old.ResetMax();
                    var begin = Stopwatch.GetTimestamp();
                    chip.Update();
                    // Midpoint of the update in seconds on the Stopwatch clock; with begin 1000,
                    // end 3000 and a 1 MHz frequency this gives 4000 / 2,000,000 = 0.002 s.
                    var middle = (begin + Stopwatch.GetTimestamp()) / (2.0 * Stopwatch.Frequency);
                    // Computed once per chip, so every fan record of a chip carries the same
                    // activity_reported flag.
                    var any = chip.Sensors.Any(ReportsActivity);
                    foreach (var sensor in chip.Sensors)
                    {
                        var id = sensor.Identifier.ToString();
                        var value = sensor.Max.HasValue ? sensor.Value : null;
                        if (sensor.SensorType == SensorType.Voltage && IsBoardVcore(sensor.Name))
                            result.Voltages.Add(new
                            {
                                hardware_id = device,
                                hardware_name = chip.Name,
                                sensor_id = id,
                                sensor_name = sensor.Name,
                                sensor_type = "Voltage",
                                value = value
                            });
                        else if (sensor.SensorType == SensorType.Fan || sensor.SensorType == SensorType.Control)
                        {
                            // A null value compares false here, and control sensors never enter
                            // the set; only fans with a reading in range do.
                            if (sensor.SensorType == SensorType.Fan && value > 0 && value < 100000)
                                spinning.Add(id);
                            result.Fans.Add(new
                            {
                                hardware_id = device,
                                hardware_type = chip.HardwareType.ToString(),
                                hardware_name = chip.Name,
                                sensor_id = id,
                                sensor_name = sensor.Name,
                                sensor_type = sensor.SensorType.ToString(),
                                value = value,
                                stroboscope_qpc_s = middle,
                                activity_reported = any,
                                traction_confirmed = spinning.Contains(id)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add(new { hardware_id = device, message = ex.GetBaseException().Message });
                }
            }
            return result;
        }

        private void InitializeDram(IHardware[] cpus)
        {
            // Set first, so this status stays unless exactly one CPU with identifier /amdcpu/0 and
            // family 0x19, model 0x21 is found.
            initialization["dram_status"] = "outside_supported_controller";
            if (cpus.Length != 1 || cpus[0].Identifier.ToString() != "/amdcpu/0") return;
            try
            {
                var cpu = cpus[0] as GenericCpu;
                // Guards the [0][0] index below; an empty CPUID table returns with the status
                // unchanged.
                if (cpu == null || cpu.CpuId.Length == 0 || cpu.CpuId[0].Length == 0) return;
                var id = cpu.CpuId[0][0];
                if (id.Family != 0x19 || id.Model != 0x21) return;
                initialization["dram_status"] = "opening";
                // Throws when no process has created this named mutex; the catch then sets
                // controller_unavailable and leaves vermeer null, so Update never attempts a DRAM
                // read.
                pciMutex = Mutex.OpenExisting(@"Global\Access_PCI");
                vermeer = new AmdFamily17();
            }
            catch (Exception) { initialization["dram_status"] = "controller_unavailable"; }
        }

        /// <summary>
        /// Returns one object with per-channel timings, or null with dram_status saying why; the
        /// mutex is held only during the SMN reads and released in finally whenever it was taken.
        /// </summary>
        private object ReadVermeerDdr4()
        {
            var locked = false;
            try
            {
                // Waits at most 10 ms; a thread that gets AbandonedMutexException still owns the
                // mutex, so it counts as taken and is released in finally.
                try { locked = pciMutex.WaitOne(10); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) { initialization["dram_status"] = "controller_busy"; return null; }
                var slots = new List<object>();
                for (var slot = 0; slot < 2; slot++)
                {
                    // The slot number goes into bit 20 of the SMN address: slot 1 gives 0x100000,
                    // so its presence read goes to 0x150DF0.
                    var index = (uint)slot << 20;
                    var presence = vermeer.ReadSmn(index | 0x50DF0);
                    var firstRank = vermeer.ReadSmn(index | 0x50000);
                    var secondRank = vermeer.ReadSmn(index | 0x50008);
                    // An all-ones reply from any read aborts the whole read and discards channels
                    // already collected.
                    if (presence == uint.MaxValue || firstRank == uint.MaxValue || secondRank == uint.MaxValue)
                    { initialization["dram_status"] = "channel_unreadable"; return null; }
                    // A channel is skipped when bit 19 of the presence word is set, or when
                    // neither rank word has bit 0 set.
                    if ((presence & (1U << 19)) != 0) continue;
                    if (((firstRank | secondRank) & 1) == 0) continue;
                    var config = vermeer.ReadSmn(index | 0x50200);
                    var timing = vermeer.ReadSmn(index | 0x50204);
                    var timing2 = vermeer.ReadSmn(index | 0x50208);
                    if (config == uint.MaxValue || timing == uint.MaxValue || timing2 == uint.MaxValue)
                    { initialization["dram_status"] = "timings_unreadable"; return null; }
                    // Each field is a bit slice: for timing = 0x1012000F, cl = 15, cwl = 0x12 = 18
                    // and rcd = 0x10 = 16; gear and command_rate are 1 or 2 from config bits 11
                    // and 10.
                    slots.Add(new
                    {
                        channel = slot,
                        cl = timing & 0x3F,
                        cwl = (timing >> 16) & 0x3F,
                        rcd = (timing >> 24) & 0x3F,
                        rp = (timing2 >> 16) & 0x3F,
                        rc = timing2 & 0xFF,
                        gear = 1U + ((config >> 11) & 1),
                        command_rate = 1U + ((config >> 10) & 1)
                    });
                }
                initialization["dram_status"] = slots.Count == 0 ? "no_active_channel" : "read";
                if (slots.Count == 0) return null;
                return new
                {
                    schema = "vermeer_ddr4_v1",
                    hardware_id = "/amdcpu/0",
                    slots = slots,
                    qpc_s = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency
                };
            }
            catch (Exception) { initialization["dram_status"] = "read_unavailable"; return null; }
            finally { if (locked) pciMutex.ReleaseMutex(); }
        }

        /// <summary>
        /// Sets active_dram, board_fans and board_vcore in payload on every call, even when the
        /// lists are empty or DRAM is null, and appends chip errors to issues.
        /// </summary>
        internal void Update(Dictionary<string, object> payload, List<object> issues)
        {
            var now = Stopwatch.GetTimestamp();
            // A read at timestamp T with frequency F schedules the next one for T + 5F; Updates in
            // between report the kept result.
            if (vermeer != null && now >= nextDramRead)
            {
                activeDram = ReadVermeerDdr4();
                nextDramRead = now + 5 * Stopwatch.Frequency;
            }
            payload["active_dram"] = activeDram;
            // Super I/O is local and cheap; keep its voltage and tach samples current.
            // Slower ACPI EC reads may lag, but their cached samples remain exact by qpc_s.
            var values = ReadBoardChips(superIo, superIoSpinning);
            issues.AddRange(values.Errors);
            // Only a finished task is consumed, so Update never blocks; until then the previous
            // embedded fans are repeated with their original stroboscope_qpc_s.
            if (embeddedRead != null && embeddedRead.IsCompleted)
            {
                try
                {
                    var value = embeddedRead.Result;
                    embeddedFans = value.Fans;
                    issues.AddRange(value.Errors);
                }
                catch (Exception ex)
                {
                    // A faulted read drops the cached fans, so no old fan values are reported
                    // after a failure.
                    embeddedFans.Clear();
                    issues.Add(new { hardware_id = "EmbeddedController", message = ex.GetBaseException().Message });
                }
                embeddedRead = StartEmbeddedRead();
            }
            // Embedded fans follow the Super I/O fans in the same list.
            values.Fans.AddRange(embeddedFans);
            payload["board_fans"] = values.Fans;
            payload["board_vcore"] = values.Voltages;
        }

        public void Dispose()
        {
            if (embeddedRead != null)
            {
                // Lets a running embedded read finish before the caller closes the Computer; a
                // faulted read is ignored here.
                try { embeddedRead.Wait(); } catch (AggregateException) { }
            }
            // The finally disposes the mutex even if closing the SMN accessor throws.
            try { if (vermeer != null) vermeer.Close(); }
            finally { if (pciMutex != null) pciMutex.Dispose(); }
        }
    }
}
