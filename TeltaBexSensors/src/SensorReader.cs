/*
 * Command-line entry point that samples CPU sensors, GPU sensors when asked, and motherboard data
 * once a second, and emits each sample as JSON while an owner process is alive and an optional
 * named stop event is unset. Main parses options and opens the owner and event. Run opens the
 * LibreHardwareMonitor computer with PlatformSensors and an optional AMD PM log loader, and Sample
 * builds one dictionary per tick. Without --scan-output every sample is one JSON line on standard
 * output; with it, samples build up and the whole set is rewritten to the file each tick until the
 * third. A stage key in the shared initialization dictionary records how far startup got, for the
 * error JSON.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TeltaBex.Sensors
{
    internal static class SensorReader
    {
        /// <summary>
        /// Encoding without a byte-order mark, so neither console output nor written files start
        /// with BOM bytes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Raised to 16 MiB; serializing a larger payload throws.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// CPU clock sensor names that ReadHardware keeps, matched case-insensitively.
        /// </summary>
        private static readonly HashSet<string> Clocks = new HashSet<string>(
            new[] { "Bus Speed", "Memory", "Fabric", "Uncore", "Ring/LLC" },
            StringComparer.OrdinalIgnoreCase
        );
        private const string Source = "LibreHardwareMonitor 0.9.6 / PawnIO";
        private const string ScanSource = "LibreHardwareMonitor 0.9.6";
        /// <summary>
        /// Returns 0 after a normal stop or when the owner is already gone, and 1 after any
        /// exception; failure is also the initialization dictionary handed to Run, so its stage
        /// shows where an exception came from.
        /// </summary>
        private static int Main(string[] args)
        {
            Console.OutputEncoding = Utf8;
            var failure = new Dictionary<string, object>
            {
                {"stage", "arguments"},
                {"method", "bundled_managed_reader"}
            };
            // Preset so the catch can read ScanOutput even if Parse throws; in that case
            // ScanOutput is null and the error goes to standard output.
            var options = new Options();

            try
            {
                options = Options.Parse(args);
                failure["stage"] = "owner_open";
                using (var owner = Process.GetProcessById(options.OwnerPid))
                using (var stop = string.IsNullOrEmpty(options.StopEvent)
                    ? null
                    : EventWaitHandle.OpenExisting(options.StopEvent, EventWaitHandleRights.Synchronize))
                {
                    // && binds tighter than ||, so this exits when the owner has exited or when a
                    // stop event exists and is already signaled.
                    if (owner.HasExited || stop != null && stop.WaitOne(0))
                        return 0;

                    failure["stage"] = "assembly_load";
                    return Run(options, owner, stop, failure);
                }
            }
            catch (Exception ex)
            {
                var value = new
                {
                    status = "error",
                    message = ex.GetBaseException().Message,
                    errors = new object[0],
                    source = Source,
                    initialization = failure
                };
                // Only I/O and access errors while writing the error are swallowed; the exit code
                // is 1 either way.
                try { WriteResult(options.ScanOutput, value); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return 1;
            }
        }

        /// <summary>
        /// With no path, writes one line to standard output; otherwise it writes a uniquely named
        /// temp file beside the target and then replaces or moves it in, so the target is only ever
        /// swapped for a fully written file. The finally removes the temp file only when the swap
        /// did not consume it.
        /// </summary>
        private static void WriteResult(string scanOutput, object value)
        {
            var json = Json.Serialize(value);
            if (string.IsNullOrEmpty(scanOutput))
            {
                Console.WriteLine(json);
                Console.Out.Flush();
                return;
            }

            var temp = scanOutput + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, json, Utf8);
                if (File.Exists(scanOutput))
                    File.Replace(temp, scanOutput, null);
                else
                    File.Move(temp, scanOutput);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Kept out of line so the JIT compiles it, and resolves the LibreHardwareMonitor types it
        /// uses, only when Main calls it after setting stage to assembly_load; a load failure is
        /// then caught in Main with that stage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(Options options, Process owner, EventWaitHandle stop,
            Dictionary<string, object> initialization)
        {
            var computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = options.IncludeGpu };
            try
            {
                initialization["stage"] = "sensor_open";
                computer.Open();
                initialization["stage"] = "platform_open";
                using (var platform = new PlatformSensors(computer, initialization))
                using (var amdPmLog = new AmdLog(options.IncludeGpu ? options.AmdPowerTarget : null))
                {
                    initialization["stage"] = "ready";
                    // In scan mode the loop takes three samples: the third (taken when two are
                    // already held) asks for GPU reports, is marked complete and ends the loop.
                    var samples = new List<object>(3);
                    var rolling = !string.IsNullOrEmpty(options.ScanOutput);
                    while (!owner.HasExited && (stop == null || !stop.WaitOne(0)))
                    {
                        var includeReport = rolling && samples.Count == 2;
                        var payload = Sample(computer, platform, amdPmLog, options, initialization, includeReport);
                        if (rolling)
                        {
                            samples.Add(payload);
                            // The whole list is rewritten each tick, so the file holds 1, then 2,
                            // then 3 samples, with complete true only in the last write.
                            WriteResult(options.ScanOutput, new
                            {
                                status = "ok",
                                source = ScanSource,
                                samples = samples,
                                partial = false,
                                complete = includeReport,
                                initialization = initialization
                            });
                            if (includeReport) break;
                        }
                        else WriteResult(null, payload);
                        // With a stop event, the one-second wait also serves as the delay and ends
                        // the loop early when the event is signaled.
                        if (stop == null) Thread.Sleep(1000);
                        else if (stop.WaitOne(1000)) break;
                    }
                }
                return 0;
            }
            finally { computer.Close(); }
        }

        /// <summary>
        /// Builds one sample: board data first, then each CPU and, with --gpu, each hardware whose
        /// type name starts with Gpu; a device that throws adds an error record instead of ending
        /// the sample.
        /// </summary>
        private static Dictionary<string, object> Sample(Computer computer, PlatformSensors platform,
            AmdLog pmLog, Options options, Dictionary<string, object> initialization, bool includeReport)
        {
            var sensors = new List<object>();
            var gpus = new List<object>();
            var errors = new List<object>();
            var startQpc = Stopwatch.GetTimestamp();
            var value = new Dictionary<string, object>
            {
                {"status", "ok"},
                {"source", Source},
                {"sensors", sensors},
                {"gpus", gpus},
                {"errors", errors}
            };
            platform.Update(value, errors);
            foreach (var hw in computer.Hardware)
            {
                var kind = hw.HardwareType.ToString();
                var isCpu = hw.HardwareType == HardwareType.Cpu;
                if (!isCpu && !(options.IncludeGpu && kind.StartsWith("Gpu", StringComparison.Ordinal)))
                    continue;
                try
                {
                    var readings = ReadHardware(hw, isCpu);
                    if (isCpu) sensors.AddRange(readings);
                    else gpus.Add(GpuInfo(hw, kind, readings, pmLog, includeReport));
                }
                catch (Exception ex)
                { errors.Add(new { hardware_id = hw.Identifier.ToString(), hardware_name = hw.Name, message = ex.GetBaseException().Message }); }
            }
            var endQpc = Stopwatch.GetTimestamp();
            // Copied so later changes to the shared dictionary, such as dram_status, do not alter
            // samples already held for the scan file.
            value["initialization"] = new Dictionary<string, object>(initialization);
            var scale = (double)Stopwatch.Frequency;
            var startSeconds = startQpc / scale;
            var endSeconds = endQpc / scale;
            value["collection_start_qpc_s"] = startSeconds;
            value["collection_end_qpc_s"] = endSeconds;
            // Midpoint of collection in seconds; start 10.0 s and end 10.2 s give qpc_s 10.1.
            value["qpc_s"] = (startSeconds + endSeconds) / 2.0;
            return value;
        }

        private static List<object> ReadHardware(IHardware hw, bool isCpu)
        {
            // Named CPU clocks get Max cleared before Update; a clock whose Max is still unset
            // afterwards is skipped by the filter below.
            if (isCpu)
                // LHM cannot clear bus-speed history; other bus clocks can lag because LHM reuses the old reading within half its otherwise valid interval.
                foreach (var old in hw.Sensors)
                    if (old.SensorType == SensorType.Clock && Clocks.Contains(old.Name)) old.ResetMax();
            hw.Update();
            var readings = new List<object>();
            foreach (var item in hw.Sensors)
            {
                // For CPUs only temperature, power, voltage and named clocks with a fresh Max
                // pass; other hardware keeps every sensor.
                if (isCpu && item.SensorType != SensorType.Temperature &&
                    item.SensorType != SensorType.Power && item.SensorType != SensorType.Voltage &&
                    (!(item.SensorType == SensorType.Clock && Clocks.Contains(item.Name)) || !item.Max.HasValue))
                    continue;
                float? value = item.Value;
                // NaN and infinities are emitted as null.
                if (value.HasValue && (float.IsNaN(value.Value) || float.IsInfinity(value.Value)))
                    value = null;
                readings.Add(new
                {
                    hardware_id = hw.Identifier.ToString(),
                    hardware_name = hw.Name,
                    sensor_id = item.Identifier.ToString(),
                    sensor_name = item.Name,
                    sensor_type = item.SensorType.ToString(),
                    value = value
                });
            }
            return readings;
        }

        private static Dictionary<string, object> GpuInfo(IHardware hw, string kind, List<object> sensors,
            AmdLog log, bool report)
        {
            string device = null;
            try
            {
                // DeviceId is read by reflection; a missing property or one that throws leaves
                // device null, which also makes AmdLog skip this GPU, while other exceptions reach
                // Sample's catch.
                var prop = hw.GetType().GetProperty("DeviceId");
                if (prop != null) device = prop.GetValue(hw, null) as string;
            }
            catch (TargetInvocationException) { }
            var value = new Dictionary<string, object>
            {
                {"hardware_id", hw.Identifier.ToString()},
                {"hardware_name", hw.Name},
                {"hardware_type", kind},
                {"device_id", device},
                {"sensors", sensors}
            };
            log.AddSample(value, device);
            // Reports are fetched only on the sample marked includeReport.
            if (report)
                try
                {
                    // Keep each fixed-schema diagnostic snapshot small enough for a 5 s scan.
                    var text = hw.GetReport();
                    // Reports over 65536 characters are cut to that length and flagged with
                    // report_truncated.
                    if (text != null && text.Length > 65536)
                    {
                        text = text.Substring(0, 65536);
                        value["report_truncated"] = true;
                    }
                    value["report"] = text;
                }
                catch (Exception ex) { value["report_error"] = ex.GetBaseException().Message; }
            return value;
        }

        private sealed class Options
        {
            internal int OwnerPid; internal bool IncludeGpu;
            internal string StopEvent; internal string ScanOutput; internal string AmdPowerTarget;

            /// <summary>
            /// Each option name may appear once; --gpu is a flag and every other option takes the
            /// next argument as its value. Unknown names, duplicates, a missing value, or a missing
            /// or non-positive PID throw ArgumentException, which Main reports at stage arguments.
            /// </summary>
            internal static Options Parse(string[] args)
            {
                var value = new Options();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                for (var i = 0; i < args.Length; i++)
                {
                    var name = args[i];
                    if (!seen.Add(name)) throw new ArgumentException("Opção duplicada: " + name);
                    if (name == "--gpu") { value.IncludeGpu = true; continue; }
                    if (++i == args.Length) throw new ArgumentException("Valor ausente: " + name);
                    var text = args[i];
                    switch (name)
                    {
                        case "--owner-pid":
                            // NumberStyles.None accepts digits only, so "+5" or " 5" fail, and 0
                            // fails the <= 0 check.
                            if (!int.TryParse(text, System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out value.OwnerPid) || value.OwnerPid <= 0)
                                throw new ArgumentException("PID inválido.");
                            break;
                        case "--stop-event": value.StopEvent = text; break;
                        case "--scan-output": value.ScanOutput = text; break;
                        case "--amd-power-target": value.AmdPowerTarget = text; break;
                        default: throw new ArgumentException("Opção desconhecida: " + name);
                    }
                }
                if (value.OwnerPid <= 0) throw new ArgumentException("É necessário informar o PID do processo responsável.");
                return value;
            }
        }

        /// <summary>
        /// Loads a PM log reader from a DLL beside the executable, only when a PCI target was given
        /// and the file's SHA-256 matches the pinned hash; failures are kept in error and reported
        /// on the matching GPU instead of thrown.
        /// </summary>
        private sealed class AmdLog : IDisposable
        {
            private const string PinnedHash =
                "5c77892df99c18033028c2f32298dfc550352bf6a45a7e7344ae9d4c9713c12f";
            private readonly string target; private IDisposable reader;
            private MethodInfo read; private string error;
            internal AmdLog(string pci)
            {
                target = pci;
                // No target: nothing is loaded and AddSample always returns early.
                if (string.IsNullOrEmpty(pci)) return;
                try
                {
                    var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TeltaBexAmdPmLog.dll");
                    // Never let a directory junction replace the managed logger DLL.
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("Biblioteca PMLog inválida.");
                    using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var sha = SHA256.Create())
                    {
                        // Uppercase hex without dashes, compared case-insensitively with the
                        // pinned lowercase hex.
                        var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                        if (!string.Equals(PinnedHash, actual, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Biblioteca PMLog diferente do pacote TeltaBex.");
                        // Loaded while the hashing stream is still open with FileShare.Read, so
                        // the file cannot be opened for writing between the check and the load.
                        var assembly = Assembly.LoadFrom(path);
                        var type = assembly.GetType("TeltaBex.Sensors.AmdPmLog", true);
                        // Needs a public Read(string); the type must have a parameterless
                        // constructor and implement IDisposable, or the resulting exception is
                        // kept in error.
                        read = type.GetMethod("Read", new[] { typeof(string) });
                        if (read == null) throw new MissingMethodException(type.FullName, "Read");
                        reader = (IDisposable)Activator.CreateInstance(type);
                    }
                }
                catch (Exception ex) { error = ex.GetBaseException().Message; }
            }

            internal void AddSample(Dictionary<string, object> gpu, string device)
            {
                if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(device)) return;
                // LHM's device-link path uses '#' separators and a leading `\\?\`.
                var matched = device.Trim().Replace('#', '\\');
                if (matched.StartsWith(@"\\?\", StringComparison.Ordinal)) matched = matched.Substring(4);
                if (!string.Equals(target, matched, StringComparison.OrdinalIgnoreCase)) return;
                // The target matched but loading failed, so the stored load error is attached to
                // this GPU.
                if (reader == null) { gpu["adl_pmlog_error"] = error; return; }
                try { gpu["adl_pmlog"] = read.Invoke(reader, new object[] { target }); }
                catch (Exception ex) { gpu["adl_pmlog_error"] = ex.GetBaseException().Message; }
            }

            /// <summary>
            /// Only disposes a reader that was created.
            /// </summary>
            public void Dispose() { if (reader != null) reader.Dispose(); }
        }
    }
}
