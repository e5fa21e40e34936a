/*
 * Runs TeltaBexSensors.exe under mono against stub libraries. It hands the program a hardware JSON
 * file through LHM_STUB_HARDWARE and, when one is given, an adapter list through
 * ADL_STUB_ADAPTERS, both written to temp files, then parses the JSON the program prints or
 * writes. Stream makes a sleep process the owner, so the number of samples follows how long it
 * sleeps. Readings flattens chosen keys of a list of objects into compact text. The AmdPmLog test
 * instead calls that class inside the test process and sets ADL_STUB_ADAPTERS on the process
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using TeltaBex.Sensors;
using Xunit;

public class TeltaBexSensorsTests
{
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    const string Pnp = @"PCI\VEN_1002&DEV_73BF\6&1A2B&0&0019";
    /// <summary>
    /// These are register values keyed by hex address for the AmdFamily17 stub; AmdHost turns the
    /// single quotes into double quotes.
    /// </summary>
    const string Smn = "{'0x50DF0': 0, '0x50000': 1, '0x50008': 0, '0x50200': 1078, '0x50204': 302920720, '0x50208': 1179706, " +
        "'0x150DF0': 524288, '0x150000': 1, '0x150008': 0}";

    /// <summary>
    /// The file holds one CPU, a GpuAmd whose Update throws "not asked for", and a board whose
    /// SuperIO and embedded controller carry the voltage and fan sensors. The second Tctl value is
    /// the string NaN, and the second bus speed and CPU Fan values are null.
    /// </summary>
    static string AmdHost(string smn)
    {
        return (@"{'hardware': [
          {'type': 'Cpu', 'identifier': '/amdcpu/0', 'name': 'Ryzen', 'cpuid': [[{'group': 0, 'thread': 0, 'coreType': 0, 'family': 25, 'model': 33}]],
           'sensors': [{'type': 'Temperature', 'name': 'Tctl', 'values': [48.5, 'NaN']}, {'type': 'Clock', 'name': 'bus speed', 'values': [100, null]},
                       {'type': 'Clock', 'name': 'Core #1', 'values': [4450]}, {'type': 'Power', 'name': 'Package', 'values': [60]}]},
          {'type': 'GpuAmd', 'identifier': '/gpu-amd/0', 'name': 'Radeon', 'error': 'not asked for'},
          {'type': 'Motherboard', 'identifier': '/mb', 'name': 'Board', 'subHardware': [
            {'type': 'SuperIO', 'identifier': '/lpc/0', 'name': 'SIO', 'sensors': [{'type': 'Voltage', 'name': 'CPU Vcore', 'values': [1.25]},
              {'type': 'Voltage', 'name': '+12V', 'values': [12]}, {'type': 'Fan', 'name': 'CPU Fan', 'values': [1200, null]},
              {'type': 'Fan', 'name': 'Chassis', 'values': [0]}]},
            {'type': 'EmbeddedController', 'identifier': '/ec/0', 'name': 'EC', 'sensors': [{'type': 'Fan', 'name': 'EC Fan', 'values': [900]}]}]}],
         'smn': " + smn + "}").Replace('\'', '"');
    }

    static string Write(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Starts TeltaBexSensors.exe under mono, as its README does, and returns its exit code.</summary>
    static int Run(string folder, string hardware, string adapters, out string output, params string[] args)
    {
        // Each argument is wrapped in double quotes so that temp paths with spaces stay one
        // argument.
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(folder, "TeltaBexSensors.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["LHM_STUB_HARDWARE"] = Write(hardware);
        if (adapters != null) info.EnvironmentVariables["ADL_STUB_ADAPTERS"] = Write(adapters.Replace('|', '\n'));
        using (var process = Process.Start(info))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child while the test waits.
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>The samples printed while a short-lived owner process runs.</summary>
    static List<dynamic> Stream(string folder, string hardware, string adapters, string seconds, params string[] args)
    {
        // The reader has to exit on its own once the sleep owner ends, and HasExited confirms that
        // it did.
        using (var owner = Process.Start("sleep", seconds))
        {
            string output;
            Assert.Equal(0, Run(folder, hardware, adapters, out output, new[] { "--owner-pid", owner.Id.ToString() }.Concat(args).ToArray()));
            Assert.True(owner.HasExited);
            return output.Split('\n').Where(line => line.Trim().Length > 0).Select(line => (dynamic)Json.DeserializeObject(line)).ToList();
        }
    }

    static string Readings(dynamic list, params string[] keys)
    {
        // Keys are joined by spaces within an object and objects by commas; a null value joins as
        // an empty string, as in "Tctl ,Package 60".
        return string.Join(",", ((object[])list).Select(item => string.Join(" ", keys.Select(key => (object)((dynamic)item)[key]))));
    }

    [Fact]
    public void OwnerPid_StreamsCpuBoardAndDramSamplesUntilTheOwnerExits()
    {
        var samples = Stream(Folder, AmdHost(Smn), null, "3");
        Assert.InRange(samples.Count, 2, 4);
        dynamic first = samples[0], second = samples[1];
        Assert.Equal("ok", first["status"]);
        // The Core #1 clock is not in a sample's sensors list.
        Assert.Equal("Tctl 48.5,bus speed 100,Package 60", Readings(first["sensors"], "sensor_name", "value"));
        // In the second sample Tctl, whose stub value is NaN, has no value. Bus speed, whose stub
        // value stays 100 after its null entry, is no longer listed.
        Assert.Equal("Tctl ,Package 60", Readings(second["sensors"], "sensor_name", "value"));
        // Without --gpu the GpuAmd entry is not reported, and its throwing Update leaves no error.
        Assert.Empty(first["gpus"]);
        Assert.Empty(first["errors"]);
        // Of the two SuperIO voltages, only CPU Vcore appears as board_vcore.
        Assert.Equal("CPU Vcore 1.25", Readings(first["board_vcore"], "sensor_name", "value"));
        // StartsWith leaves room for the fans that follow. A fan reading 0 still has
        // activity_reported true but traction_confirmed false.
        Assert.StartsWith("/lpc/0/fan/0 1200 True True,/lpc/0/fan/1 0 True False",
            Readings(first["board_fans"], "sensor_id", "value", "activity_reported", "traction_confirmed"));
        // By the last sample the first fan has no value but keeps both flags true, and the
        // embedded controller's fan follows the SuperIO fans.
        Assert.StartsWith("/lpc/0/fan/0  True True,/lpc/0/fan/1 0 True False,/ec/0/fan/0 900",
            Readings(samples.Last()["board_fans"], "sensor_id", "value", "activity_reported", "traction_confirmed"));
        Assert.Equal("read", first["initialization"]["dram_status"]);
        Assert.Equal("ready", first["initialization"]["stage"]);
        // With the Smn registers the DRAM read succeeds, and the schema and per-slot timings below
        // come from those register values.
        Assert.Equal("vermeer_ddr4_v1", first["active_dram"]["schema"]);
        Assert.Equal("0 16 14 18 18 58 1 2",
            Readings(first["active_dram"]["slots"], "channel", "cl", "cwl", "rcd", "rp", "rc", "gear", "command_rate"));
    }

    /// <summary>
    /// With an empty smn object, every address reads all ones in the stub, which gives
    /// channel_unreadable; the second register set gives no_active_channel.
    /// </summary>
    [Theory]
    [InlineData("{}", "channel_unreadable")]
    [InlineData("{'0x50DF0': 524288, '0x50000': 1, '0x50008': 1, '0x150DF0': 0, '0x150000': 0, '0x150008': 0}", "no_active_channel")]
    public void OwnerPid_ReportsWhyNoDramWasRead(string smn, string status)
    {
        dynamic sample = Stream(Folder, AmdHost(smn.Replace('\'', '"')), null, "1")[0];
        Assert.Null(sample["active_dram"]);
        Assert.Equal(status, sample["initialization"]["dram_status"]);
    }

    [Fact]
    public void ScanOutput_WritesThreeSamplesTheLastWithGpuReports()
    {
        // The file holds a CPU with three threads, a GpuNvidia with a 70000-character report, and
        // a GpuAmd that fails on Update.
        var hardware = (@"{'hardware': [
          {'type': 'Cpu', 'identifier': '/intelcpu/0', 'name': 'Core', 'sensors': [{'type': 'Temperature', 'name': 'Package', 'values': [40]}],
           'cpuid': [[{'group': 0, 'thread': 0, 'coreType': 64}, {'group': 0, 'thread': 1, 'coreType': 32}, {'group': 0, 'thread': 2, 'coreType': 16}]]},
          {'type': 'GpuNvidia', 'identifier': '/gpu-nvidia/0', 'name': 'GeForce', 'report': '" + new string('r', 70000) + @"',
           'sensors': [{'type': 'Temperature', 'name': 'GPU Core', 'values': [50]}]},
          {'type': 'GpuAmd', 'identifier': '/gpu-amd/0', 'name': 'Radeon', 'error': 'sensor bus lost'}]}").Replace('\'', '"');
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        string output;
        // The test process itself is the owner, so it outlives the run; with --scan-output nothing
        // goes to stdout and the file gets every sample.
        Assert.Equal(0, Run(Folder, hardware, null, out output, "--owner-pid", Process.GetCurrentProcess().Id.ToString(), "--gpu", "--scan-output", file));
        Assert.Equal("", output);
        dynamic scan = Json.DeserializeObject(File.ReadAllText(file));
        Assert.Equal(true, scan["complete"]);
        Assert.Equal(3, scan["samples"].Length);
        dynamic first = scan["samples"][0], last = scan["samples"][2];
        // The GPU report appears only in the last sample, cut from 70000 to 65536 characters with
        // report_truncated set.
        Assert.False(first["gpus"][0].ContainsKey("report"));
        Assert.Equal("GPU Core 50", Readings(last["gpus"][0]["sensors"], "sensor_name", "value"));
        Assert.Equal(65536, last["gpus"][0]["report"].Length);
        Assert.Equal(true, last["gpus"][0]["report_truncated"]);
        Assert.Equal("/gpu-amd/0 sensor bus lost", Readings(last["errors"], "hardware_id", "message"));
        // Core types 64 and 32 come out as P and E, and thread 2, with core type 16, is left out.
        Assert.Equal("0 0 P,0 1 E", Readings(last["initialization"]["cpu_core_types"], "group", "thread", "type"));
        Assert.Equal("outside_supported_controller", last["initialization"]["dram_status"]);

        // PID 2147483647 cannot be opened as owner, so the run exits 1 and rewrites the scan file
        // with stage owner_open.
        Assert.Equal(1, Run(Folder, hardware, null, out output, "--owner-pid", "2147483647", "--scan-output", file));
        Assert.Equal("owner_open", ((dynamic)Json.DeserializeObject(File.ReadAllText(file)))["initialization"]["stage"]);
        File.Delete(file);
    }

    const string TwoGpus = @"{'hardware': [
        {'type': 'GpuAmd', 'identifier': '/gpu-amd/0', 'name': 'First', 'deviceId': '\\\\?\\PCI#VEN_1002&DEV_73BF#6&1A2B&0&0019'},
        {'type': 'GpuAmd', 'identifier': '/gpu-amd/1', 'name': 'Second', 'deviceId': '\\\\?\\PCI#VEN_1002&DEV_7480#6&3C4D&0&0021'}]}";
    /// <summary>
    /// Each adapter line ends with its PnP ID, and the sensor lines give sensor 0 the value 2450
    /// and sensor 255 the value -7.
    /// </summary>
    const string TwoAdapters = "0 3 0 0 1 1 0 " + Pnp + "|1 4 0 0 1 1 0 PCI\\VEN_1002&DEV_7480\\6&3C4D&0&0021|sensor 0 2450|sensor 255 -7|";

    [Fact]
    public void AmdPowerTarget_AttachesThePmLogToTheMatchingGpuOnly()
    {
        // The lowercased PnP ID still selects the first GPU, whose deviceId names the same
        // instance in device-path form with # separators.
        dynamic gpus = Stream(Folder, TwoGpus.Replace('\'', '"'), TwoAdapters, "1", "--gpu", "--amd-power-target", Pnp.ToLowerInvariant())[0]["gpus"];
        dynamic log = gpus[0]["adl_pmlog"];
        Assert.Equal(Pnp + " 0 0", Readings(new object[] { log }, "pnp_device_id", "adapter_index", "return_code"));
        Assert.True(log["qpc_s"] > 0);
        var words = new int[513];
        // The raw log is 2052 bytes, or 513 ints. Word 0 holds that size, and sensor n fills words
        // 1+2n and 2+2n with 1 and its value, so sensor 255 lands in words 511 and 512.
        Buffer.BlockCopy(Convert.FromBase64String(log["raw_base64"]), 0, words, 0, 2052);
        var expected = new int[513];
        expected[0] = 2052; expected[1] = 1; expected[2] = 2450; expected[511] = 1; expected[512] = -7;
        Assert.Equal(expected, words);
        Assert.False(gpus[1].ContainsKey("adl_pmlog") || gpus[1].ContainsKey("adl_pmlog_error"));
    }

    [Fact]
    public void AmdPowerTarget_RefusesAPmLogLibraryOfAnotherBuild()
    {
        // A private copy of the package lets one byte be appended to TeltaBexAmdPmLog.dll, so that
        // its contents differ and the error appears in the GPU entry.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var name in new[] { "TeltaBexSensors.exe", "LibreHardwareMonitorLib.dll", "TeltaBexAmdPmLog.dll", "libatiadlxx.so" })
            File.Copy(Path.Combine(Folder, name), Path.Combine(folder, name));
        File.AppendAllText(Path.Combine(folder, "TeltaBexAmdPmLog.dll"), " ");
        dynamic gpu = Stream(folder, TwoGpus.Replace('\'', '"'), TwoAdapters, "1", "--gpu", "--amd-power-target", Pnp)[0]["gpus"][0];
        Assert.Equal("Biblioteca PMLog diferente do pacote TeltaBex.", gpu["adl_pmlog_error"]);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void AmdPmLog_RefusesAmbiguousOrInactiveAdaptersAndKeepsAFailingReturnCode()
    {
        using (var log = new AmdPmLog())
        {
            // fails points this process's ADL_STUB_ADAPTERS at a new file and expects Read to
            // throw; the one AmdPmLog is reused, so each Read sees the current variable.
            Func<string, Exception> fails = adapters =>
            {
                Environment.SetEnvironmentVariable("ADL_STUB_ADAPTERS", Write(adapters.Replace('|', '\n')));
                return Assert.Throws<InvalidOperationException>(() => log.Read(Pnp));
            };
            // Two lines naming the same PnP ID count as ambiguous, a 0 in the sixth field makes
            // the adapter inactive, and a different PnP ID is not found.
            Assert.Equal("Identidade PCI ausente ou ambígua.", fails("0 3 0 0 1 1 0 " + Pnp + "|1 3 0 1 1 1 0 " + Pnp).Message);
            Assert.Equal("Adaptador AMD inativo.", fails("0 3 0 0 1 0 0 " + Pnp).Message);
            Assert.Equal("O ADL não encontrou a instância PCI selecionada.", fails("0 3 0 0 1 1 0 PCI\\VEN_1002&DEV_7480\\6&3C4D&0&0021").Message);
            // A failing code in the seventh field does not throw: Read returns the code with no
            // raw data.
            Environment.SetEnvironmentVariable("ADL_STUB_ADAPTERS", Write("0 3 0 0 1 1 -3 " + Pnp + "\nsensor 0 2450\n"));
            var sample = log.Read(Pnp);
            Assert.Equal(-3, sample.return_code);
            Assert.Null(sample.raw_base64);
            // An empty adapter file and a missing one fail with different messages.
            Assert.Equal("Inventário de adaptadores ADL indisponível.", fails("").Message);
            Environment.SetEnvironmentVariable("ADL_STUB_ADAPTERS", Path.Combine(Folder, "missing.txt"));
            Assert.Equal("Não foi possível iniciar o contexto ADL.", Assert.Throws<InvalidOperationException>(() => log.Read(Pnp)).Message);
        }
    }

    /// <summary>
    /// Each refused line prints one JSON error object and exits 1. A leading + is not taken as a
    /// PID, and the PID that cannot be opened fails at owner_open with its message left unchecked.
    /// </summary>
    [Theory]
    [InlineData("--gpu", "arguments", "É necessário informar o PID do processo responsável.")]
    [InlineData("--owner-pid +5", "arguments", "PID inválido.")]
    [InlineData("--gpu --owner-pid", "arguments", "Valor ausente: --owner-pid")]
    [InlineData("--gpu --gpu", "arguments", "Opção duplicada: --gpu")]
    [InlineData("--verbose 1", "arguments", "Opção desconhecida: --verbose")]
    [InlineData("--owner-pid 2147483647", "owner_open", null)]
    public void Arguments_ThatTheReaderRefusesGiveTheErrorObjectAndExitOne(string line, string stage, string message)
    {
        string output;
        Assert.Equal(1, Run(Folder, "{}", null, out output, line.Split(' ')));
        dynamic error = Json.DeserializeObject(output);
        Assert.Equal("error", error["status"]);
        Assert.Equal(stage, error["initialization"]["stage"]);
        if (message != null) Assert.Equal(message, error["message"]);
    }
}
