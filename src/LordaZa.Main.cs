/*
 * Part of the LordaZa class: shared static settings and flags, the program entry point, and two
 * ways of reaching the HP Smart app. InvokeSPT launches HP Smart through a protocol URI and then
 * polls psdr for the session's status. It then refreshes the print queue data and looks for the
 * printer over BLE, recording each outcome in sptInfo and its DiagContext codes.
 * InvokeToastMessage instead opens an app service connection to HP Smart, sends one command and
 * reads back whether a toast was shown. Main only constructs the object, calls Start and keeps the
 * process alive before flushing the log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Windows.ApplicationModel.AppService;
using System.Threading;
using Windows.Foundation.Collections;
using Windows.Foundation;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Shared.Utils;
using System.Management;
using System.Collections.Generic;
using Hp.PrintScanDoctor.Issues.Utils;
using HP.Jarvis.Discovery.Ble;
using Hp.PrintScanDoctor.Issues;
using Hp.PrintScanDoctor.Helpers;
using IXVEVO.PrinterHealthMonitor.AppService;
using System.Threading.Tasks;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using System.Drawing.Drawing2D;
using System.Management.Instrumentation;
using System.Collections.Concurrent;
using Hp.PrintHealthMonitor.Constants;

namespace IXVEVO.PrinterHealthMonitor
{
    internal partial class LordaZa
    {
        static string absolutefilename = null;
        static string DiagnosticsOutputBuffer = "";
        /// <summary>
        /// Filled by GetSystemAndPrinterBleNwInfo and searched by InvokeSPT for the printer
        /// matching printerUUID or deviceBleID; it stays null until discovery has run, which is why
        /// the lookups use ?. on it.
        /// </summary>
        private static List<HpBleDevice> blePrinters = null;
        static string rQueueTargetPrinterUuidPropertyName = "JobCloudPrinterUUID";
        static string rQueueTargetPrinterIpAddressPropertyName = "JobLocalNW_Device_IPAddress";
        static string RootPropertyName = "PROPERTIES";
        static string PropertyAttributeName = "name";
        /// <summary>
        /// Event log query arguments: /c sets how many events to return, /rd:true reads newest
        /// first, and /f:xml asks for XML output.
        /// </summary>
        static string PrintServiceEventsArgs = "qe Microsoft-Windows-PrintService/Operational /c:12 /rd:true /f:xml";
        static string NetworkProfileEventsArgs = "qe Microsoft-Windows-NetworkProfile/Operational /c:10 /rd:true /f:xml";
        static string PortChangeEventsArgs = "qe Microsoft-Windows-Kernel-PnP/Configuration /c:10 /rd:true /f:xml";
        static string rQueueFriendlyName = string.Empty;
        static uint mepFtp = 2;
        static uint tspFtp = 2;
        static uint dcpFtp = 2;
        static uint sngtFtp = 2;
        static string regPsdrLibVersion = string.Empty;
        static bool isRQueueInstalled = false;
        static bool printJobTrigger = false;
        static bool addPrinterTrigger = false;
        static bool nwConnectTrigger = false;
        static bool portChangeTrigger = false;
        static string lebiPid = "4554";
        static string hpVid = "03F0";
        static bool isDriverMissing = false;
        static string friendlyName = string.Empty;
        static string sptEnabled = null;
        static int printPathTimeElapsed = 0;

        /// <summary>
        /// Blocks the calling thread for up to about ten and a half minutes: the status polling, a
        /// fixed 10 second pause, and up to three BLE discovery rounds all run synchronously.
        /// Results go only into sptInfo; nothing is returned.
        /// </summary>
        private void InvokeSPT()
        {
            LoggerUtil.LogEntry();
            try
            {
                string protocolURI = "hp-smart:///?command=sptlaunch&printeruuid=" + printerUUID + "&sessionid=" + sptInfo.AppSessionUuid;


                // Wait() blocks until the shell start has been attempted. The bool from
                // LaunchHPSmart is ignored, so PLS=1 is recorded either way.
                Task.Run(async () => { LaunchHPSmart(protocolURI); }).Wait();
                sptInfo.DiagContext.Append("PLS=1;");
                var stopwatch = PsdrServiceHelper.StartTimer();

                string SPTResult = string.Empty;
                int multiplier = 30; //(10mins)
                while (multiplier > 0)
                {
                    // Checks are ordered: APP_BUSY first, then whether the HP.Smart process still
                    // exists, then whether a terminal status arrived. An empty status counts as
                    // still pending, the same as SPT_PROGRESS.
                    SPTResult = psdr.GetSPTStatus(sptInfo.AppSessionUuid);
                    LoggerUtil.LogInfo("SPTStatus = " + SPTResult);
                    if (SPTResult == "APP_BUSY")
                    {
                        // Both early returns capture BLE telemetry with whatever device was
                        // matched earlier, possibly null, and skip the queue refresh and BLE
                        // rediscovery below.
                        sptInfo.CapturePrinterBleTeleData(matchedBleDevice);
                        DisposeBleDevice();
                        sptInfo.DiagResult = PsdrResult.SPT_UNEXPECTED_EXCEPTION.ToString();
                        sptInfo.ResolutionDetails = SPTResult;
                        sptInfo.DiagContext.Append("ALS=0;");
                        sptInfo.TimeElapsed = PsdrServiceHelper.StopTimerAndGetTimeElapsed(stopwatch);
                        LoggerUtil.LogExit();
                        return;
                    }
                    else if (!CommonUtil.IsProcessRunning("HP.Smart"))
                    {
                        sptInfo.CapturePrinterBleTeleData(matchedBleDevice);
                        DisposeBleDevice();
                        sptInfo.DiagResult = PsdrResult.SPT_UNEXPECTED_EXCEPTION.ToString();
                        sptInfo.ResolutionDetails = SPTResult;
                        sptInfo.DiagContext.Append("AIR=0;");
                        sptInfo.FixResult = PsdrResult.SPT_APP_RESPONSE_FAILED.ToString();
                        sptInfo.TimeElapsed = PsdrServiceHelper.StopTimerAndGetTimeElapsed(stopwatch);
                        LoggerUtil.LogExit();
                        return;
                    }
                    else if (!string.IsNullOrEmpty(SPTResult) && SPTResult != "SPT_PROGRESS")
                        break;
                    else
                    {
                        multiplier--;
                        Task.Delay(20000).Wait();
                    }
                }
                sptInfo.DiagContext.Append("ALS=1;");
                sptInfo.DiagContext.Append("AIR=1;");
                sptInfo.TimeElapsed = PsdrServiceHelper.StopTimerAndGetTimeElapsed(stopwatch);
                // DiagResult is set to SPT_UNEXPECTED_EXCEPTION on every path; only FixResult and
                // ResolutionDetails tell the outcomes apart.
                if (SPTResult == "SPT_SUCCESS")
                {
                    sptInfo.DiagResult = PsdrResult.SPT_UNEXPECTED_EXCEPTION.ToString();
                    sptInfo.FixResult = PsdrResult.SPT_SUCCESS.ToString();
                    LoggerUtil.LogInfo("SPT Succeeded");
                }
                else
                {
                    // Timeout means all 30 polls were used and the last status was still empty or
                    // SPT_PROGRESS. For example, 30 SPT_PROGRESS replies bring multiplier from 30
                    // to 0 and end the loop without a break.
                    if (multiplier == 0 && (string.IsNullOrEmpty(SPTResult) || SPTResult == "SPT_PROGRESS"))
                    {
                        sptInfo.DiagResult = PsdrResult.SPT_UNEXPECTED_EXCEPTION.ToString();
                        sptInfo.FixResult = PsdrResult.SPT_TIMEOUT.ToString();
                        sptInfo.ResolutionDetails = PsdrResult.FR_TIMEOUT_EXPIRED.ToString();
                        LoggerUtil.LogInfo("SPT Flow Failed due to timeout");
                    }
                    else
                    {
                        sptInfo.DiagResult = PsdrResult.SPT_UNEXPECTED_EXCEPTION.ToString();
                        sptInfo.FixResult = PsdrResult.FR_FAILED.ToString();
                        sptInfo.ResolutionDetails = SPTResult;
                        LoggerUtil.LogInfo("SPT Failed due to " + SPTResult);
                    }
                }
                Task.Delay(10000).Wait();

                //if this is the latest print job event, update print queue, print port and printer info from PrintJobInfo
                int initialJobCount = printJobInfo.QueueData.JobsCount;
                int initialFirstJobID = printJobInfo.QueueData.FirstJobID;
                printJobInfo.PrintQueueName = printJobInfo.QueueData.FriendlyName;
                UpdatePrintQueueForLatestEvent();
                sptInfo.DiagContext.Append(
                    $"JC={initialJobCount}_{printJobInfo.QueueData.JobsCount};" +
                    $"JID={initialFirstJobID}_{printJobInfo.QueueData.FirstJobID};");

                //Identify BleInfo
                int bleDiscoveryTrials = 1;
                do
                {
                    LoggerUtil.LogInfo($"BleDiscovery trial : {bleDiscoveryTrials}");
                    Task.Run(async () => await GetSystemAndPrinterBleNwInfo()).Wait();
                    // First tries to match on the UUID reported in the device's Ddc data. The
                    // fallback compares the Guid parsed from deviceBleID with the BLE device's own
                    // Uuid. If deviceBleID is not a valid Guid, no device matches.
                    matchedBleDevice = blePrinters?.FirstOrDefault(x => x?.Ddc?.Uuid != null && x.Ddc.Uuid.Equals(printerUUID));
                    if (matchedBleDevice == null && deviceBleID != null)
                    {
                        matchedBleDevice = blePrinters?.FirstOrDefault(x => x?.Device?.Uuid != null && Guid.TryParse(deviceBleID, out Guid bleId) && x.Device.Uuid.Equals(bleId));
                        if (matchedBleDevice != null)
                            sptInfo.DiagContext.Append("UID=0");
                        // Logged whenever the fallback was attempted, whether or not it found a
                        // device.
                        LoggerUtil.LogInfo("Retried with deviceBleID since printer UUID is empty");
                    }
                    bleDiscoveryTrials++;
                } while (matchedBleDevice == null && bleDiscoveryTrials <= 3);
                sptInfo.CapturePrinterBleTeleData(matchedBleDevice);
                DisposeBleDevice();
            }
            catch (Exception ex)
            {
                // Disposes the BLE device so it is released even if discovery or telemetry capture
                // threw.
                DisposeBleDevice();
                sptInfo.DiagContext.Append("Ex=1");
                LoggerUtil.LogException(ex);
            }
            LoggerUtil.LogExit();
        }
        /// <summary>
        /// Returns true as soon as Process.Start returns without throwing. It does not wait for HP
        /// Smart to open or check that it handled the command.
        /// </summary>
        public static bool LaunchHPSmart(string protocolURI)
        {
            LoggerUtil.LogEntry();
            bool hpSmartLaunched = false;
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = protocolURI,
                    UseShellExecute = true
                };
                Process.Start(processStartInfo);
                hpSmartLaunched = true;
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
                LoggerUtil.LogInfo("Exception occured while launching HPSmart");
            }
            LoggerUtil.LogExit($"LaunchHPSmart:{hpSmartLaunched}");
            return hpSmartLaunched;
        }

        /// <summary>
        /// Empty handler; it is subscribed in InvokeToastMessage only so the connection has one.
        /// </summary>
        private void Connection_ServiceClosed(Windows.ApplicationModel.AppService.AppServiceConnection sender, Windows.ApplicationModel.AppService.AppServiceClosedEventArgs args)
        {
        }

        private void Connection_RequestReceived(Windows.ApplicationModel.AppService.AppServiceConnection sender, Windows.ApplicationModel.AppService.AppServiceRequestReceivedEventArgs args)
        {
        }

        /// <summary>
        /// Opens a short-lived connection, sends one message and disposes the connection in finally
        /// on every path. If the service cannot be opened, Status holds the connection status name,
        /// such as AppUnavailable. If any call throws, Status is "Failure" and
        /// InvokeToastNotification keeps its default.
        /// </summary>
        private async Task<HpSmartAppToastMessageInvokeResponse> InvokeToastMessage(string uuid, string modelName, string QueueName, string FirmwareUpdateRequired)
        {
            LoggerUtil.LogEntry();
            HpSmartAppToastMessageInvokeResponse toastInvokeResponse = new HpSmartAppToastMessageInvokeResponse();
            Windows.ApplicationModel.AppService.AppServiceConnection connection = null;

            try
            {
                connection = new Windows.ApplicationModel.AppService.AppServiceConnection
                {
                    AppServiceName = PrintHealthMonitorConstants.HpSmartAppServiceName,
                    PackageFamilyName = PrintHealthMonitorConstants.HPSmartPackageFamilyName
                };
                connection.RequestReceived += Connection_RequestReceived;
                connection.ServiceClosed += Connection_ServiceClosed;
                Windows.ApplicationModel.AppService.AppServiceConnectionStatus status = await connection.OpenAsync();
                if (status != Windows.ApplicationModel.AppService.AppServiceConnectionStatus.Success)
                {
                    toastInvokeResponse.Status = status.ToString();
                    LoggerUtil.LogInfo(string.Format("Failed to open AppService connection with status: {0}", status));
                }
                else
                {
                    Windows.Foundation.Collections.ValueSet message = new Windows.Foundation.Collections.ValueSet();
                    message.Add(PrintHealthMonitorConstants.Command, PrintHealthMonitorConstants.InvokeToastMessage);
                    message.Add(PrintHealthMonitorConstants.UUID, uuid);
                    message.Add(PrintHealthMonitorConstants.ModelName, modelName);
                    message.Add(PrintHealthMonitorConstants.QueueName, QueueName);
                    message.Add(PrintHealthMonitorConstants.FirmWareUpdateRequired, FirmwareUpdateRequired);

                    Windows.ApplicationModel.AppService.AppServiceResponse response = await connection.SendMessageAsync(message);
                    if (response != null)
                    {
                        // A reply without the IsToastNotificationInvoked key makes the indexer
                        // throw, so it ends in the catch with Status "Failure". The value's string
                        // form is compared to "true" ignoring case.
                        toastInvokeResponse.InvokeToastNotification = response.Message["IsToastNotificationInvoked"].ToString().ToLower().Equals("true");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
                LoggerUtil.LogInfo("Exception occured while invoking Toast message for PSA migration");
                toastInvokeResponse.Status = "Failure";
            }
            finally
            {
                connection?.Dispose();
            }
            LoggerUtil.LogExit($"Toast message invoke from HP Smart App = {toastInvokeResponse.InvokeToastNotification}");
            return toastInvokeResponse;
        }

        /// <summary>
        /// Any exception from construction or Start is logged, and the exit logging and forced save
        /// still run.
        /// </summary>
        static void Main(string[] args)
        {
            LoggerUtil.LogEntry();
            LoggerUtil.LogInfoWithContext2("PHMEn-12.4.0.1155");
            try
            {
                LordaZa phm = new LordaZa();
                phm.Start();

                // Holds the process open for 60 seconds after Start returns, so exit logging and
                // the log flush happen only after this wait.
                Thread.Sleep(60000);
            }
            catch (Exception ex) 
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExitWithContext();
            LoggerUtil.ForceSaveLog();
        }
    }
}
