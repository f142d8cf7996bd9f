// Stand-in for the diagnostics library's main entry (Hp.PrintScanDoctor.PrintScanDoctor) and
// its request and response types, which cannot be had here. It answers from the machine
// folder's state.json and records every install, uninstall, upgrade, initialise, scheduled task,
// spooler, service and test call under "actions", and each telemetry record under "telemetry".
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Hp.DataCollection;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.Job;
using Hp.PrintScanDoctor.Shared.Constants;
using HP.Jarvis.Discovery.Ble;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Hp.PrintScanDoctor
{
    public class PsdrResponse
    {
        public PsdrResult Result { get; set; }
        public string Message { get; set; }
        public bool SmartPrintingRequired { get; set; }
    }

    public class PsdrInstallRequest
    {
        public string ModelName { get; set; }
        public string Pid { get; set; }
    }

    public class PsdrTestRequest
    {
        public string PrintQueueName { get; set; }
        public TestId Id { get; set; }
        public string TelemetryQueueSeletionInfo { get; set; }
    }

    public class Problem
    {
        public string Description { get; set; }
    }

    public class FixAction
    {
        public string ProblemId { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
    }

    public class DiagnoseInfo
    {
        public PsdrResult Result { get; set; }
        public string Message { get; set; }
        public List<Problem> DetectedProblemsList { get; set; }
    }

    public class FixInfo
    {
        public PsdrResult Result { get; set; }
        public string Message { get; set; }
        public List<FixAction> AttemptedFixActionList { get; set; }
    }

    public class PsdrTestResponse
    {
        public TestId Id { get; set; }
        public int TimeElapsed { get; set; }
        public DiagnoseInfo DiagnoseInfo { get; set; } = new DiagnoseInfo();
        public FixInfo FixInfo { get; set; } = new FixInfo();
        public Device RealDevice { get; private set; }

        public void UpdateRealDeviceData(Device device) => RealDevice = device;
    }

    public class PrintScanDoctor
    {
        int sptStatusReadings;

        public bool IsPsdrServiceRunning() => Machine.Get(false, "serviceRunning");

        public PsdrResult IsAppInstalled(string packageFamilyName) =>
            Machine.Get(new List<string>(), "installedApps").Contains(packageFamilyName) ? PsdrResult.Success : PsdrResult.UWPAppMissing;

        public List<Device> DiscoverOnlinePrinters(DeviceConnection connection = DeviceConnection.Any) =>
            Machine.Get(new List<Device>(), "onlinePrinters").Where(d => connection == DeviceConnection.Any || d.ConnectionType == connection).ToList();

        public List<PrintQueue> GetInstalledPrintQueues(bool onlySharedQueues, bool onlyShownInFrontEndQueues, bool onlyPlugAndPrint, bool isAddHpNETworkConnected, bool withDevInfo) =>
            Machine.Get(new List<PrintQueue>(), "queues");

        public string GetPrintQueueAndJobStates(string queueName)
        {
            var queue = GetInstalledPrintQueues(true, true, true, false, true).FirstOrDefault(q => q.FriendlyName == queueName);
            return queue == null ? "" : $"{queue.Status}_{queue.JobsCount}";
        }

        public PsdrTestResponse RunSingleTest(PsdrTestRequest request, string psaMigrationChecksInfo)
        {
            Machine.Record("RunSingleTest", new { queue = request.PrintQueueName, test = request.Id.ToString(), selectionInfo = request.TelemetryQueueSeletionInfo, psaMigrationChecksInfo });
            var answer = Machine.Token("tests", request.PrintQueueName, request.Id.ToString()) as JObject ?? new JObject();
            var result = answer["result"]?.ToObject<PsdrResult>() ?? PsdrResult.Success;
            return new PsdrTestResponse
            {
                Id = request.Id,
                DiagnoseInfo = new DiagnoseInfo
                {
                    Result = result,
                    Message = (string)answer["message"],
                    DetectedProblemsList = answer["problems"]?.Select(p => new Problem { Description = (string)p }).ToList()
                },
                FixInfo = new FixInfo
                {
                    Result = answer["fixActions"] == null ? PsdrResult.Success : PsdrResult.ProblemsDetected,
                    AttemptedFixActionList = answer["fixActions"]?.ToObject<List<FixAction>>()
                }
            };
        }

        public string GetCommonDiagInfo() => Machine.Registry("commonDiagInfo");

        public void SetCommonDiagInfo(string value) => Machine.SetRegistry("commonDiagInfo", value);

        public string GetValueFromPSDrReg(PSDRReg name) => Machine.Registry(name.ToString());

        public void SetValueInPSDrReg(PSDRReg name, string value) => Machine.SetRegistry(name.ToString(), value);

        public string GetDsDriverRQInfo(string queueName) => Machine.Get("", "registry", "rqInfo", queueName);

        public void SetDsDriverRQInfo(string queueName, string value) => Machine.Update(state => Machine.Section(state, "registry", "rqInfo")[queueName] = value);

        public PsdrResponse GetSmartPrintingRequired() =>
            new PsdrResponse { Result = PsdrResult.Success, SmartPrintingRequired = Machine.Get(false, "smartPrintingRequired") };

        public string GetSPTStatus(string sessionId)
        {
            var readings = Machine.Get(new List<string>(), "sptStatus");
            return readings.Count == 0 ? "" : readings[System.Math.Min(sptStatusReadings++, readings.Count - 1)];
        }

        public void SendMonitorTelemetry(PrintJobInfo job, SPTInfo spt, DfSHInfo dfsh) =>
            Machine.Append("telemetry", new
            {
                jobId = job.LatestEventPrintJobID,
                queue = job.QueueData?.FriendlyName,
                initialImpressions = job.InitialImpressionCount,
                finalImpressions = job.FinalImpressionCount,
                printerStates = job.PrinterStates,
                queueStates = job.PrintQueueAndJobStates,
                spt = spt == null ? null : new { spt.IsSPTFlow, DiagContext = spt.DiagContext.ToString(), spt.DiagResult, spt.FixResult, spt.ResolutionDetails, spt.BleTeleData },
                dfsh = dfsh == null ? null : new { dfsh.IsDfSHFlow, DiagContext = dfsh.DiagContext.ToString(), DiagResult = dfsh.DiagResult.ToString(), dfsh.ResolutionDetails }
            });

        public void EnsureSpoolerRunning() => Machine.Record("EnsureSpoolerRunning");

        public void Initialize(PsdrConfigSettings settings) => Machine.Record("Initialize", settings);

        public void CreateOrUpdateScheduledTask(string configJson) => Machine.Record("CreateOrUpdateScheduledTask", configJson);

        public void InstallBinary(PSDRCommon binary) => Machine.Record("InstallBinary", binary.ToString());

        public void UninstallDjRip() => Machine.Record("UninstallDjRip");

        public void UnInstallBinary() => Machine.Record("UnInstallBinary");

        public PsdrResponse UnregisterMonitorService(bool force)
        {
            Machine.Record("UnregisterMonitorService", force);
            return new PsdrResponse { Result = PsdrResult.Success, Message = "Unregistered" };
        }

        public void UnInstallNTServiceAndMonitor() => Machine.Record("UnInstallNTServiceAndMonitor");

        public void InstallPrintQueueDiscreteDriver(PsdrInstallRequest request) => Machine.Record("InstallPrintQueueDiscreteDriver", request);

        public void InstallSmartDriver(PsdrInstallRequest request) => Machine.Record("InstallSmartDriver", request);

        public void UpgradeSmartDriver() => Machine.Record("UpgradeSmartDriver");
    }
}

namespace Hp.PrintScanDoctor.Enums
{
    public class SPTInfo
    {
        public StringBuilder DiagContext { get; } = new StringBuilder();
        public bool IsSPTFlow { get; set; }
        public string DiagResult { get; set; }
        public string FixResult { get; set; }
        public string ResolutionDetails { get; set; }
        public string InitialPrintQueueStatus { get; set; }
        public int TimeElapsed { get; set; }
        public string AppSessionUuid { get; } = System.Guid.NewGuid().ToString();
        public string BleTeleData { get; private set; }

        public void CapturePrinterBleTeleData(HpBleDevice device, bool beforeFlow = false) =>
            BleTeleData = device == null ? "BLE=none" : $"BLE={device.Ddc?.Uuid};before={beforeFlow}";
    }

    public class DfSHInfo
    {
        public StringBuilder DiagContext { get; } = new StringBuilder();
        public bool IsDfSHFlow { get; set; }
        public PsdrResult DiagResult { get; set; }
        public string ResolutionDetails { get; set; } = "";
        public string AppSessionUuid { get; } = System.Guid.NewGuid().ToString();
    }
}
