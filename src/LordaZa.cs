/*
 * Picks which installed print queues to diagnose by matching each one against the online devices
 * that psdr discovers. A queue matches a device when the device UUID appears in the queue's
 * container ID, or failing that when the friendly names match, and only if the queue's port type
 * agrees with the device's connection type. Matched queues are recorded in the two queue maps, and
 * if any mapped device is network-connected, system and printer BLE info is loaded into the static
 * sysBleInfo and blePrinters. Other helpers block on async calls to the HP Smart app service and
 * turn test responses into text in DiagnosticsOutputBuffer, which is then written to a temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Hp.DataCollection;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.Issues;
using Hp.PrintScanDoctor.Issues.Utils;
using Hp.PrintScanDoctor.Job;
using HP.Jarvis.Discovery.Ble;
using IXVEVO.PrinterHealthMonitor.AppService;
using Hp.PrintScanDoctor.Shared.Utils;
using Windows.ApplicationModel;
using Hp.PrintHealthMonitor.Constants;


namespace IXVEVO.PrinterHealthMonitor
{
    partial class LordaZa
    {
        #region Fields

        private const int MaxPrintJobEventAgeInSeconds = 15;
        private const int MaxAddPrinterEventAgeInSeconds = 15;

        /// <summary>
        /// Static, so every instance shares it; the constructor replaces it and the static
        /// GetSystemAndPrinterBleNwInfo overwrites it with fetched data.
        /// </summary>
        private static SystemBleInfo sysBleInfo;

        private string printerUUID = string.Empty;
        private string deviceBleID = string.Empty;
        private List<Device> onlinePrinters;
        private PrintScanDoctor psdr;
        private PrintJobInfo printJobInfo;
        private PrinterInfo printerInfo;
        private TriggerInfo triggerInfo;
        private SPTInfo sptInfo;
        private DfSHInfo dfshInfo;
        private HpBleDevice matchedBleDevice;
        private HpBleNetworkSummary networkSummary;
        private bool? isDeviceBlinkingBlue;
        private bool? isSPTSupport;
        private bool? isResetNetworkDefaultsSupport;
        private bool skipPsaMigrationChecks;

        /// <summary>
        /// Keyed by queue friendly name; the value is a "Uuid=…;IPv4Address=…;IPv6Address=…;"
        /// string built by UpdateQueueSelectionInfo.
        /// </summary>
        private Dictionary<string, string> queueSeletionInfoMap;
        /// <summary>
        /// Keyed by queue friendly name and holds the matched device; GetSelectedQueuesToDiagonase
        /// scans it for any network device to decide whether to load BLE info.
        /// </summary>
        private Dictionary<string, Device> queueOnlineDeviceMap;

        #endregion Fields

        #region Constructors

        public LordaZa()
        {
            // Runs on every construction, so a new instance resets the shared BLE info that an
            // earlier fetch stored.
            sysBleInfo = new SystemBleInfo();
            // These fields are declared without initializers, so each ?? here creates a new
            // object.
            psdr = psdr ?? new PrintScanDoctor();
            printJobInfo = printJobInfo ?? new PrintJobInfo();
            triggerInfo = triggerInfo ?? new TriggerInfo();
            queueSeletionInfoMap = queueSeletionInfoMap ?? new Dictionary<string, string>();
            queueOnlineDeviceMap = queueOnlineDeviceMap ?? new Dictionary<string, Device>();
        }

        #endregion Constructors

        #region Private methods
        /// <summary>
        /// Blocks the caller until the HP Smart config fetch completes, then logs opt-in, version,
        /// deployed id and stack type. Any exception is logged and swallowed: if the fetch fails
        /// the method returns null, but if the fetch succeeds and only the logging throws, the
        /// fetched response is still returned because it is assigned first.
        /// </summary>
        private HpSmartAppConfigInfoResponse GetAppConfigInfoFromHPSmart()
        {
            LoggerUtil.LogEntry();
            HpSmartAppConfigInfoResponse appconfigInfo = null;
            try
            {
                // Task.Run lets the await resume on the thread pool while the calling thread
                // blocks on Wait.
                var fetchAppConfigFromHPSmartApp = Task.Run(async () => await AppServiceClient.FetchAppConfigInfoFromHPSmart());
                // A failed task makes Wait throw an AggregateException, which the catch below
                // logs.
                fetchAppConfigFromHPSmartApp.Wait();

                appconfigInfo = fetchAppConfigFromHPSmartApp.Result;


                LoggerUtil.LogInfo($"OptIn={Convert.ToInt32(appconfigInfo.psdrConfigSettings.userOptInValue)}");
                LoggerUtil.LogInfo("AppVer=" + appconfigInfo.psdrConfigSettings.hpSmartInstalledVersion);
                LoggerUtil.LogInfo("Duid=" + appconfigInfo.psdrConfigSettings.hpSmartAppDeployedUUID);
                LoggerUtil.LogInfo($"Stack={appconfigInfo.psdrConfigSettings.hpSmartAppStackType}");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExit();

            return appconfigInfo;
        }

        /// <summary>
        /// Uses the same blocking pattern as GetAppConfigInfoFromHPSmart to call
        /// InvokeToastMessage. It returns null if the call fails, and returns the response even
        /// when logging it throws.
        /// </summary>
        private HpSmartAppToastMessageInvokeResponse InvokeToastNotificationFromHPSmart(string uuid, string modelName, string QueueName, string FirmwareUpdateRequired)
        {
            LoggerUtil.LogEntry();
            HpSmartAppToastMessageInvokeResponse toastInvokeResponse = null;
            try
            {
                var invokeToastNotification = Task.Run(async () => await InvokeToastMessage(uuid, modelName, QueueName, FirmwareUpdateRequired)) ;
                invokeToastNotification.Wait();

                toastInvokeResponse = invokeToastNotification.Result;

                LoggerUtil.LogInfo($"InvokeToastNotification={toastInvokeResponse.InvokeToastNotification}");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExit();

            return toastInvokeResponse;
        }

        /// <summary>
        /// Builds one plain-text block for a test response. A null response yields a single line.
        /// The problem list appears only when the diagnose result is ProblemsDetected. The
        /// fix-action header appears whenever the list is non-null, even if it is empty. strTest is
        /// assigned only at the end, so any exception, such as a null DiagnoseInfo or FixInfo,
        /// returns an empty string.
        /// </summary>
        private string GetFormattedStringForRunSingleTest(string printQueueName, PsdrTestResponse response)
        {
            var strTest = "";
            var listOfDetectedProblems = "";
            var listOfAutoFixActions = "";

            if (response == null)
            { 
                return "\r\nNull response received for [" + printQueueName + "]";
            }

            try
            {
                if (response.DiagnoseInfo.Result == PsdrResult.ProblemsDetected)
                {
                    listOfDetectedProblems += "\tLIST OF PROBLEMS DETECTED:" + Environment.NewLine;
                    foreach (var p in response.DiagnoseInfo.DetectedProblemsList ?? Enumerable.Empty<Problem>())
                    {
                        listOfDetectedProblems += "\t\t=====> " + p.Description + Environment.NewLine;
                    }
                    listOfDetectedProblems += Environment.NewLine;
                }

                if (response.FixInfo.AttemptedFixActionList != null)
                {
                    listOfAutoFixActions += "\r\n\r\n\tLIST OF AUTO FIX ACTIONS PERFORMED:";
                    foreach (var f in response.FixInfo.AttemptedFixActionList ?? Enumerable.Empty<FixAction>())
                    {
                        // Pads the problem id to 30 characters so the description columns line up;
                        // a 10-character id gets 20 trailing spaces.
                        listOfAutoFixActions += "\r\n\t\t====> [" + f.ProblemId.ToString().PadRight(30) + "] [" + f.Description + "] [" + f.Status + "]";
                    }
                }

                var diagnoseOverAllMessage = "";
                if ((!string.IsNullOrEmpty(response.DiagnoseInfo.Message)))
                {
                    diagnoseOverAllMessage = "\tDIAGNOSE RESULT MESSAGE: " + response.DiagnoseInfo.Message + "\r\n\r\n";
                }
                var fixOverAllMessage = "";
                if ((!string.IsNullOrEmpty(response.FixInfo.Message)))
                {
                    // This text follows the fix result code directly, so the leading newline is
                    // what puts the message on its own line.
                    fixOverAllMessage = "\n" + "\tFIX RESULT MESSAGE:" + response.FixInfo.Message + "\r\n\r\n";
                }
               
                // Sections appear in a fixed order: test id, queue, elapsed time, diagnose code,
                // diagnose message, problems, fix code, fix message, fix actions. The trailing
                // blank lines separate consecutive responses in the buffer.
                strTest = "\tTEST ID: " + response.Id + "\r\n\r\n" +
                        "\tPrint Queue Name: " + printQueueName + "\r\n\r\n" +
                        "\tTIME ELAPSED: " + response.TimeElapsed + "\r\n\r\n" +
                        "\tDIAGNOSE RESULT CODE: " + response.DiagnoseInfo.Result + "\r\n\r\n" + diagnoseOverAllMessage + listOfDetectedProblems +
                        "\tFIX RESULT CODE: " + response.FixInfo.Result + fixOverAllMessage + listOfAutoFixActions + "\r\n\r\n\r\n";
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            return strTest;
        }

        /// <summary>
        /// Passes the temp directory and the directory separator as format arguments 0 and 1 of the
        /// constant.
        /// </summary>
        private string PrintReportFileName { get => string.Format(PrintHealthMonitorConstants.TempLogFileName, Path.GetTempPath(), Path.DirectorySeparatorChar); }

        /// <summary>
        /// Always returns true, so the parameterless WriteDiagonasticData always writes the file.
        /// </summary>
        private bool IsLogDumpingEnabled() 
        { 
            return true; 
            
        }

        /// <summary>
        /// File.WriteAllText replaces any existing report with the whole accumulated buffer, so
        /// call it after the overload that appends responses.
        /// </summary>
        private void WriteDiagonasticData()
        {
            LoggerUtil.LogEntry();
            if (IsLogDumpingEnabled())
            {
                File.WriteAllText(PrintReportFileName, DiagnosticsOutputBuffer);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Appends one formatted block per response, in list order, to the shared buffer; nothing
        /// reaches disk until the parameterless overload runs. A null list throws in the foreach.
        /// </summary>
        private void WriteDiagonasticData(string printQueueName, List<PsdrTestResponse> responses)
        {
            LoggerUtil.LogEntry();
            foreach (var response in responses)
            {
                DiagnosticsOutputBuffer += GetFormattedStringForRunSingleTest(printQueueName, response);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// The ref parameter lets a null list be replaced by a new one that the caller sees. A
        /// duplicate friendly name is skipped, so CheckAndUpdateDevInfoMFG runs once per name.
        /// </summary>
        private void AddPrintQueue(PrintQueue printQueue, ref List<string> printQueueList)
        {
            printQueueList = printQueueList ?? new List<string>();
            //make sure this printQueue should not be added again to the existing printQueueList
            if (!printQueueList.Contains(printQueue.FriendlyName))
            {
                LoggerUtil.LogInfoWithContext3("tbdQ ", printQueue.FriendlyName);
                printQueueList.Add(printQueue.FriendlyName);
                // update the driver version of queues 
                CommonUtil.CheckAndUpdateDevInfoMFG(printQueue);
            }
        }

        /// <summary>
        /// Rejects a network device whose queue's PnP port data contains "usb" in any case, and a
        /// USB device whose queue's port data does not. Empty port data skips both checks and the
        /// queue is accepted. The result is true even when AddPrintQueue skipped the name as a
        /// duplicate.
        /// </summary>
        private bool CheckConnectionTypeAndAddPrintQueue(PrintQueue printQueue, Device device, ref List<string> printQueueList)
        {
            var printQueueAdded = false;
            //if device is available in the snmp discovery, ensure for connect type match
            if (!string.IsNullOrEmpty(printQueue.PortNamePnPData))
            {
                if (device.ConnectionType == DeviceConnection.Network && printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfoWithContext2("NwDevUsbQ");
                    return printQueueAdded;
                }
                if (device.ConnectionType == DeviceConnection.Usb && !printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfoWithContext2("UsbDevNwQ");
                    return printQueueAdded;
                }
            }

            //updated the flag that a queue is successfuly added for this device
            printQueueAdded = true;
            AddPrintQueue(printQueue, ref printQueueList);
            return printQueueAdded;
        }

        /// <summary>
        /// Printer BLE info is fetched only when system BLE is supported and switched on; otherwise
        /// blePrinters keeps whatever it held before. LogExit runs after both the success and the
        /// exception path.
        /// </summary>
        private static async Task GetSystemAndPrinterBleNwInfo()
        {
            try
            {
                LoggerUtil.LogEntry();
                sysBleInfo = await CommonUtil.GetSystemBleInfo();
                if (sysBleInfo != null && SystemBleCapability.Supported == sysBleInfo.Capability && SystemBleState.On == sysBleInfo.State)
                {
                    blePrinters = await CommonUtil.GetPrinterBleInfo();
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// The first assignment uses = so any earlier string for this queue is replaced before the
        /// two appends. A null device leaves both maps untouched.
        /// </summary>
        private void UpdateQueueSelectionInfo(string queueName, Device device)
        {
            try
            {
                if (device != null)
                {
                    queueSeletionInfoMap[queueName] = $"Uuid={device.Uuid};";
                    queueSeletionInfoMap[queueName] += $"IPv4Address={device.Ipv4Address};";
                    queueSeletionInfoMap[queueName] += $"IPv6Address={device.Ipv6Address};";

                    queueOnlineDeviceMap[queueName] = device;
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
        }

        /// <summary>
        /// Takes the first BLE printer whose Ddc.Uuid equals the given uuid exactly, with case
        /// mattering. If blePrinters is null or nothing matches, device is null and is still passed
        /// to the dump.
        /// </summary>
        private void UpdateBleQueueInfo(string uuid)
        {
            LoggerUtil.LogEntry();
            LoggerUtil.LogInfoWithContext3("Device UUID=", uuid);
            var device = blePrinters?.FirstOrDefault(d => d.Ddc?.Uuid != null && d.Ddc.Uuid.Equals(uuid));
            CommonUtil.DumpBleQueueInfoInContextLog(sysBleInfo, device);
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Tests whether the device UUID is a case-insensitive substring of the queue's container
        /// ID. A device rejected by the connection-type check lets the loop try later devices. The
        /// first accepted device records selection info, stamps its model name and UUID onto the
        /// queue, and ends the loop, so a true result is never overwritten.
        /// </summary>
        private bool PerformUuidMatchAndAddPrintQueue(PrintQueue printQueue, List<Device> onlinePrinters, ref List<string> printQueueList)
        {
            //update return flag based on success on adding printQueue to the list of queues that needs to be diagnosed as we can have more true has return value
            var printQueueAdded = false;
            
            foreach (var device in onlinePrinters ?? Enumerable.Empty<Device>())
            {
                if (!string.IsNullOrWhiteSpace(device.Uuid) && printQueue.ContainerID.ToLower().Contains(device.Uuid.ToLower()))
                {
                    LoggerUtil.LogInfoWithContext2("UidMatch");
                    printQueueAdded = CheckConnectionTypeAndAddPrintQueue(printQueue, device, ref printQueueList);
                    if(printQueueAdded)
                    {
                        UpdateQueueSelectionInfo(printQueue.FriendlyName, device);
                        printQueue.WsdDiscoveryModelName = device.ModelName;
                        printQueue.WsdDiscoveryUUID = device.Uuid;
                        break;
                    }
                }
            }
            return printQueueAdded;
        }

        /// <summary>
        /// Each device gets two checks. The first is a culture-aware case-insensitive friendly-name
        /// match; on success it records selection info and stamps the queue like the UUID match.
        /// The second applies only to queues whose port data contains "usb" and compares lowercased
        /// names. On success it stops the loop without updating the maps or the queue's discovery
        /// fields.
        /// </summary>
        private bool PerformFullModelNameMatchAndAddPrintQueue(PrintQueue printQueue, List<Device> onlinePrinters, ref List<string> printQueueList)
        {
            //update return flag based on success on adding printQueue to the list of queues that needs to be diagnosed as we can have more true has return value
            var printQueueAdded = false;

            if (string.IsNullOrEmpty(printQueue.FriendlyName))
            {
                return printQueueAdded;
            }

            foreach (var device in onlinePrinters ?? Enumerable.Empty<Device>())
            {
                if (!string.IsNullOrEmpty(device.FriendlyName) && printQueue.FriendlyName.Equals(device.FriendlyName, StringComparison.CurrentCultureIgnoreCase))
                {
                    LoggerUtil.LogInfoWithContext2("FMdlMatch");
                    printQueueAdded = CheckConnectionTypeAndAddPrintQueue(printQueue, device, ref printQueueList);
                    if (printQueueAdded)
                    {
                        UpdateQueueSelectionInfo(printQueue.FriendlyName, device);
                        printQueue.WsdDiscoveryModelName = device.ModelName;
                        printQueue.WsdDiscoveryUUID = device.Uuid;
                        break;
                    }
                }
                //when device is not supporting snmp like USB only device will have short name like "OfficeJet Pro
                //we only perform this match for USB only devices
                if (!string.IsNullOrEmpty(printQueue.FriendlyName) 
                    && printQueue.PortNamePnPData?.ToLower().Contains("usb") == true
                    && printQueue.FriendlyName.ToLower().Equals(device.FriendlyName?.ToLower()))
                {
                    LoggerUtil.LogInfoWithContext2("MdlMatch");
                    printQueueAdded = CheckConnectionTypeAndAddPrintQueue(printQueue, device, ref printQueueList);
                    if (printQueueAdded)
                    {
                        break;
                    }

                }
            }
            return printQueueAdded;
        }

        /// <summary>
        /// Roam queues are added directly and set the roam-queue globals, and queues whose names
        /// contain either scan-only constant are skipped. Every other queue tries the UUID match
        /// and falls back to the name match only if that adds nothing. On an exception the lists
        /// built so far are still logged and returned.
        /// </summary>
        private (List<string> selectedPrintQueueList, List<PrintQueue> selectedPrintQueueObjList) GetSelectedQueuesToDiagonase()
        {
            LoggerUtil.LogEntry();

            var selectedPrintQueueList = new List<string>();
            var selectedPrintQueueObjList = new List<PrintQueue>();
            List<PrintQueue> installedPrintQueues = null;
            try
            {
                onlinePrinters = psdr.DiscoverOnlinePrinters(DeviceConnection.Any);
                installedPrintQueues = psdr.GetInstalledPrintQueues(onlySharedQueues: true, onlyShownInFrontEndQueues: true, onlyPlugAndPrint: true, isAddHpNETworkConnected: false, true);


                foreach (var printQueue in installedPrintQueues ?? Enumerable.Empty<PrintQueue>())
                {
                    LoggerUtil.LogInfoWithContext3("MapQN:", printQueue.FriendlyName);
                    LoggerUtil.LogInfoWithContext3("QUuid:", printQueue.ContainerID);

                    //bypass scan only queues
                    if (printQueue.IsRoamQueue)
                    {
                        AddPrintQueue(printQueue, ref selectedPrintQueueList);

                        //only for roam queue update global var
                        rQueueFriendlyName = printQueue.FriendlyName;
                        isRQueueInstalled = true;
                    }
                    else if(printQueue.FriendlyName.Contains(PrintHealthMonitorConstants.WSD_SCAN_ONLY) || printQueue.FriendlyName.Contains(PrintHealthMonitorConstants.WSD_DO_NOT_DEL_NEEDED))
                    {
                        LoggerUtil.LogInfoWithContext2("SkipScanQ");
                    }
                    else if (!PerformUuidMatchAndAddPrintQueue(printQueue, onlinePrinters, ref selectedPrintQueueList))
                    {
                        PerformFullModelNameMatchAndAddPrintQueue(printQueue, onlinePrinters, ref selectedPrintQueueList);
                    }
                }

                // Retrieving System BLE and BLE Printer's Info if any of the queues maps to a network device
                if (queueOnlineDeviceMap != null)
                {
                    // Any network-connected entry in the map triggers the BLE lookup; USB-only
                    // matches never do.
                    if (queueOnlineDeviceMap.Any(queue => queue.Value.ConnectionType == DeviceConnection.Network))
                    {
                        // Blocking here ensures sysBleInfo and blePrinters are filled before the
                        // selected queues are returned.
                        Task.Run(async () => await GetSystemAndPrinterBleNwInfo()).Wait();
                    }
                }


                if (selectedPrintQueueList.Count == 0)
                {
                    LoggerUtil.LogInfo("No online printers matched installed queues");
                }

                // Keeps the installed-queue order and filters by friendly name. If
                // installedPrintQueues is null, the object list becomes null rather than empty.
                selectedPrintQueueObjList = installedPrintQueues?.Where(x => selectedPrintQueueList.Contains(x.FriendlyName)).ToList(); 
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            // Runs after the try block, so the list is logged even when discovery threw.
            LogSelectedPrinterQueuesList(selectedPrintQueueList);

            return (selectedPrintQueueList, selectedPrintQueueObjList);
        }
        #endregion Private methods
    }
}
