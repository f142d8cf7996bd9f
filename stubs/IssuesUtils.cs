// Stand-in for the diagnostics library's issue utilities (Hp.PrintScanDoctor.Issues.Utils:
// CommonUtil, PSAUtil), which cannot be had here. Device info parsing ("KEY=value;"), JSON
// policy parsing and dates do their real work; registry, OS, BLE radio and process answers come
// from state.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hp.DataCollection;
using Hp.PrintScanDoctor.Shared.Utils;
using HP.Jarvis.Discovery.Ble;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Hp.PrintScanDoctor.Issues.Utils
{
    public static class CommonUtil
    {
        static SystemBleInfo lastSystemBleInfo;

        static string DevInfoValue(PrintQueue queue, string key) =>
            (queue?.DevInfo ?? "").Split(';').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2 && p[0].Trim() == key).Select(p => p[1]).FirstOrDefault();

        public static string GetDevInfoPrinterUUID(PrintQueue queue) => DevInfoValue(queue, "UUID");

        public static string GetDevInfoModleName(PrintQueue queue) => DevInfoValue(queue, "MDL") ?? "";

        public static string GetDevInfoMfg(PrintQueue queue) => DevInfoValue(queue, "MFG") ?? "";

        public static string GetDevInfoSPTEnabled(PrintQueue queue) => DevInfoValue(queue, "SPT");

        public static string GetLedmOrCdmSupportedInfo(PrintQueue queue) => DevInfoValue(queue, "LEDMCDM");

        public static void GetDevInfoProductNoAndSeries(PrintQueue queue, out string productNumber, out string series)
        {
            productNumber = DevInfoValue(queue, "PN") ?? "unknown";
            series = DevInfoValue(queue, "SERIES") ?? "unknown";
        }

        /// <summary>Adds the manufacturer to the device info when it lacks one.</summary>
        public static void CheckAndUpdateDevInfoMFG(PrintQueue queue)
        {
            if (GetDevInfoMfg(queue) == "" && !string.IsNullOrEmpty(queue.Manufacturer))
            {
                queue.DevInfo += $"MFG={queue.Manufacturer};";
            }
        }

        public static void DumpQueueInfoInContextLog(PrintQueue queue) =>
            LoggerUtil.LogInfoWithContext3("Q:", $"{queue.FriendlyName}|{queue.PortName}|{queue.DriverName}|{queue.JobsCount}");

        public static void DumpBleQueueInfoInContextLog(SystemBleInfo systemBleInfo, HpBleDevice device) =>
            LoggerUtil.SysPrntBleCtxInfo = $"SBC={systemBleInfo?.Capability};SBS={systemBleInfo?.State};BLE={(device == null ? 0 : 1)};";

        public static string GetOsName() => Machine.Get("", "osName");

        public static bool IsProcessRunning(string name) => Machine.Get(new List<string>(), "processes").Contains(name);

        public static string GetFormattedDateMonthYearStringForNow() => DateTime.Today.ToString(TaskSchedulerUtil.DateFormat);

        public static string GetPsdrConfigurationInfo() => Machine.Get("", "config");

        public static string GetPsdrVersionFromRegistry() => Machine.Registry("psdrVersion");

        /// <summary>The library's major.minor version, from the version in the registry.</summary>
        public static string GetPsdrLibShortVersion() => string.Join(".", GetPsdrVersionFromRegistry().Split('.').Take(2));

        public static uint GetTelemetrySendPolicyFromRegistry() => Machine.Get(2u, "registry", "telemetrySendPolicy");

        public static uint GetStopNextgenTmtryPolicyFromRegistry() => Machine.Get(2u, "registry", "stopNextgenTmtryPolicy");

        /// <summary>Reads a policy from the monitor configuration JSON; 2 when it is not set.</summary>
        static uint Policy(string configJson, string key)
        {
            try
            {
                return JObject.Parse(configJson)[key]?.ToObject<uint>() ?? 2u;
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, key);
                return 2u;
            }
        }

        public static uint GetDriverCheckPolicy(string configJson) => Policy(configJson, "driverCheckPolicy");

        public static uint GetTelemetrySendingPolicy(string configJson) => Policy(configJson, "telemetrySendingPolicy");

        public static uint GetStopNextgenTmtryPolicy(string configJson) => Policy(configJson, "stopNextgenTelemetryPolicy");

        public static Task<SystemBleInfo> GetSystemBleInfo() => Task.FromResult(lastSystemBleInfo = new SystemBleInfo
        {
            Capability = Machine.Get(SystemBleCapability.NotSupported, "ble", "capability"),
            State = Machine.Get(SystemBleState.Off, "ble", "state")
        });

        /// <summary>Scans for BLE printers; once one is found the system BLE state is SystemDeviceFound.</summary>
        public static Task<List<HpBleDevice>> GetPrinterBleInfo()
        {
            var printers = Machine.Get(new List<HpBleDevice>(), "ble", "printers");
            if (printers.Count > 0 && lastSystemBleInfo != null)
            {
                lastSystemBleInfo.State = SystemBleState.SystemDeviceFound;
            }
            return Task.FromResult(printers);
        }

        public static HpBleNetworkSummary GetNWSummary(HpBleDevice device) => device.NetworkSummary;
    }

    public static class PSAUtil
    {
        public static bool isWSDQueue(string portName, string driverName) =>
            portName?.StartsWith("WSD", StringComparison.OrdinalIgnoreCase) == true && !string.IsNullOrEmpty(driverName);

        public static bool IsUserConsentStatusValid(string queueName, out string checkInfo)
        {
            var valid = Machine.Get(false, "psa", "consent", queueName);
            checkInfo = $"UCV={(valid ? 1 : 0)};";
            return valid;
        }

        /// <summary>
        /// Supported when a model in state.json "psa.models" matches the model number or name and
        /// the OS; the firmware update is required when the firmware is below the model's minimum.
        /// </summary>
        public static (bool, string) IsPQSupportedForWave2Migration(string modelNumber, string modelName, string firmwareVersion, string osName, out string checkInfo)
        {
            var model = (Machine.Token("psa", "models") as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(m =>
                ((string)m["model"] == modelNumber || (string)m["model"] == modelName) && osName.Contains(((string)m["os"] ?? "").ToLower()));
            var updateRequired = model != null && string.CompareOrdinal(firmwareVersion ?? "", (string)model["minFirmware"] ?? "") < 0;
            checkInfo = $"MSM={(model == null ? 0 : 1)};FWU={(updateRequired ? 1 : 0)};";
            return (model != null, updateRequired.ToString().ToLower());
        }
    }
}
