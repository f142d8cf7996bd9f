// Stand-in for the diagnostics library's enums and settings (Hp.PrintScanDoctor.Enums), which
// cannot be had here. Only the members the monitor uses.
using System.Collections.Generic;

namespace Hp.PrintScanDoctor.Enums
{
    public enum PsdrResult
    {
        Success, ProblemsDetected, NoProblemsDetected, UWPAppMissing, WiFiConnectionIssue, PrinterInCarousel,
        SPT_SUCCESS, SPT_TIMEOUT, SPT_UNEXPECTED_EXCEPTION, SPT_APP_RESPONSE_FAILED, FR_FAILED, FR_TIMEOUT_EXPIRED, POSTCONDITION_FAILED
    }

    public enum TestId { Connectivity, PrinterStatus, PrintQueue, Driver, DfSH, Spooler }

    public enum StackType { Production, Stage, Pie, Dev }

    public enum DeviceConnection { Any, Network, Usb, Bluetooth }

    public enum NetworkConnectionType { None, Wifi, Wired }

    /// <summary>The record's MEP; 2, "not set" in the configuration, is the tied profile.</summary>
    public enum MonitorExecutionPolicy { AlwaysExecute = 0, NeverExecute = 1 }

    public enum MonitorExecutionProfile { EnableForTiedPrintQueues = 2, EnableForAllPrintQueues = 3 }

    public enum PSDRReg { LUC }

    /// <summary>The settings the companion app hands to the library's Initialize.</summary>
    public class PsdrConfigSettings
    {
        public bool userOptInValue { get; set; }
        public string hpSmartInstalledVersion { get; set; }
        public string hpSmartAppDeployedUUID { get; set; }
        public StackType hpSmartAppStackType { get; set; }
        public bool jobQueueFound { get; set; }
        public string psdrMonitorInstalledVersion { get; set; }
        public int telemetrySendingFrequency { get; set; }
        public uint stopNextGenTelemetry { get; set; }
    }

    /// <summary>An online printer found by discovery (state.json "onlinePrinters").</summary>
    public class Device
    {
        public string Uuid { get; set; }
        public string FriendlyName { get; set; }
        public string ModelName { get; set; }
        public string IpAddress { get; set; }
        public string Ipv4Address { get; set; }
        public string Ipv6Address { get; set; }
        public DeviceConnection ConnectionType { get; set; }
        public string VidPidString { get; set; } = "";
        public string ContainerId { get; set; }
        public int ProductId { get; set; }
    }
}

namespace Hp.PrintScanDoctor.Shared.Constants
{
    public enum PSDRCommon { PerfectPrintBinary }

    public static class PrintHistoryValues
    {
        public const string PrintSuccess = "PrintSuccess";
    }
}
