// Stand-in for the diagnostics library's helpers (Hp.PrintScanDoctor.Helpers), which cannot be
// had here: timers do their real work, the notification settings come from state.json
// "notificationSettings" (absent: the service call yields null), and the DfSH checks compute
// their result from the request they are handed.
using System.Diagnostics;
using System.Threading.Tasks;
using Hp.DataCollection;
using Hp.PrintScanDoctor.Enums;
using HP.Jarvis.Discovery.Ble;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Hp.PrintScanDoctor.Helpers
{
    public static class PsdrServiceHelper
    {
        public static Stopwatch StartTimer() => Stopwatch.StartNew();

        public static int StopTimerAndGetTimeElapsed(Stopwatch stopwatch)
        {
            stopwatch.Stop();
            return (int)stopwatch.ElapsedMilliseconds;
        }
    }

    public static class PsdrHelper
    {
        public static Task<JObject> GetNotificationSettingsAsync() => Task.FromResult(Machine.Token("notificationSettings") as JObject);
    }

    public class DfSHRequest
    {
        public HpBleDevice BleDevice { get; set; }
        public bool? IsDeviceBlinkingBlue { get; set; }
        public bool? IsResetNetworkDefaultsSupport { get; set; }
        public bool? IsSPTSupport { get; set; }
        public HpBleNetworkSummary NetworkSummary { get; set; }
        public string PrinterUUID { get; set; }
        public PrintQueue QueueData { get; set; }
        public SystemBleInfo SystemBleInfo { get; set; }
    }

    public static class DfSHHelper
    {
        /// <summary>
        /// A printer on a network queue whose BLE network summary shows neither Wi-Fi nor Ethernet
        /// has a Wi-Fi connection issue; without a summary there is nothing to diagnose.
        /// </summary>
        public static Task<DfSHInfo> PerformDfSHChecks(DfSHRequest request)
        {
            var info = new DfSHInfo();
            var summary = request.NetworkSummary;
            info.DiagContext.Append($"NWS={(summary == null ? 0 : 1)};");
            if (summary != null && request.QueueData?.IsNetworkConnected == true && !summary.IsWifiConnected && !summary.IsEthernetConnected)
            {
                info.DiagResult = PsdrResult.WiFiConnectionIssue;
                info.ResolutionDetails = $"WIFI_{summary.WifiConnectionState}".ToUpper();
            }
            else
            {
                info.DiagResult = PsdrResult.NoProblemsDetected;
            }
            return Task.FromResult(info);
        }
    }
}
