/*
 * Runs one monitor pass for a printer. It first checks the trigger flags and an execution policy
 * read from the registry, handles a print-job trigger, and applies web JSON settings. Only while
 * the psdr service is running does it maintain installed components and then branch into print-job
 * diagnosis, an early exit after queue creation, a driver install or the general monitor task. The
 * helpers below read Windows event-log output to bind the latest print job to an installed queue,
 * and poll the printer for impression counts and states. They share printJobInfo, printerInfo and
 * sptEnabled with Start as instance fields, and Start reads the counts and queue data stored
 * there.
 */
using Hp.DataCollection;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.Helpers;
using Hp.PrintScanDoctor.Issues;
using Hp.PrintScanDoctor.Issues.Utils;
using Hp.PrintScanDoctor.Shared.Constants;
using Hp.PrintScanDoctor.Shared.Utils;
using HP.Jarvis.Discovery;
using HP.Jarvis.Discovery.Ble;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Timers;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Hp.PrintHealthMonitor.Constants;

namespace IXVEVO.PrinterHealthMonitor
{
    internal partial class LordaZa
    {
        /// <summary>
        /// The policy is read twice: the first value gates only the print-job handling at the top,
        /// and the second read decides the abort under the all-queue or tied profile. Each path
        /// that returns early logs its own exit first.
        /// </summary>
        private void Start()
        {
            LoggerUtil.LogEntry();
            TryUpdateTriggerFlags();
            uint execPolicy = GetMonitorExecutionPolicyFromRegistry();
            // Print-job handling runs here only when the trigger flag is set and the policy is not
            // NeverExecute, and the time it takes is kept in printPathTimeElapsed.
            if (printJobTrigger && (uint)MonitorExecutionPolicy.NeverExecute != execPolicy)
            {
                Stopwatch sw = PsdrServiceHelper.StartTimer();
                HandlePrintJobTrigger();
                printPathTimeElapsed = PsdrServiceHelper.StopTimerAndGetTimeElapsed(sw);
            }
            ConfigurePsdrMonitorWithWebJsonSettings();
            TryUpdateCommonDiagInfoFields();
            //Get the latest ExecutionPolicy value from Reg.
            execPolicy = GetMonitorExecutionPolicyFromRegistry();
            if (psdr.IsPsdrServiceRunning())
            {
                LoggerUtil.LogInfoWithContext2("NTSvcSts:1");
                PsdrResult psdrAppResult = psdr.IsAppInstalled(PrintHealthMonitorConstants.HPSmartPackageFamilyName);
                // A missing app leads to removal of the installed components and the monitor task,
                // and execution still continues to the checks below.
                if (psdrAppResult == PsdrResult.UWPAppMissing)
                {
                    psdr.UninstallDjRip();
                    psdr.UnInstallBinary();
                    ClenupMonitorTask();
                }
                // Under the all-queue or the tied profile this aborts only when the policy is
                // NeverExecute.
                if (((uint)MonitorExecutionProfile.EnableForAllPrintQueues == mepFtp || (uint)MonitorExecutionProfile.EnableForTiedPrintQueues == mepFtp) && (uint)MonitorExecutionPolicy.NeverExecute == execPolicy)
                {
                    LoggerUtil.LogExit($"Aborting the monitor because execution policy is {MonitorExecutionPolicy.NeverExecute}");
                    return;
                }
                string lastPBUpdatedon = psdr.GetValueFromPSDrReg(PSDRReg.LUC);
                // The second argument tells IsSameDay whether a stored date exists at all. When
                // the date stored under LUC is not judged the same day, the binary is installed
                // and today's formatted date is written back, so a later pass that day finds a
                // same-day value.
                if (!TaskSchedulerUtil.IsSameDay(lastPBUpdatedon, !string.IsNullOrEmpty(lastPBUpdatedon)))
                {
                    LoggerUtil.LogInfo("Checking for updates...");
                    psdr.InstallBinary(PSDRCommon.PerfectPrintBinary);
                    psdr.SetValueInPSDrReg(PSDRReg.LUC, CommonUtil.GetFormattedDateMonthYearStringForNow());
                }
                if (printJobTrigger)
                {
                    // A device counts as known only when its info compares equal to "true"
                    // ignoring case; a null result makes the comparison false, so the device is
                    // treated as unknown.
                    bool isKnownDevice = CommonUtil.GetLedmOrCdmSupportedInfo(printJobInfo.QueueData)?.ToLower()?.Equals("true") == true;
                    LoggerUtil.LogInfo($"ImpressionCount = {printJobInfo.InitialImpressionCount}:{printJobInfo.FinalImpressionCount}");
                    // Success is reported when the count rose, for example from 120 to 121, or
                    // when the device is not known, so unknown devices never reach the SPT or DfSH
                    // diagnosis below.
                    if (printJobInfo.InitialImpressionCount < printJobInfo.FinalImpressionCount || !isKnownDevice)
                    {
                        // Print is success with LEDM
                        LoggerUtil.LogInfo(PrintHistoryValues.PrintSuccess);
                        SendPrintJobTriggerTelemetry(null, null);
                    }
                    else
                    {
                        // PerformSPTChecks fills sptInfo, and its IsSPTFlow flag selects the SPT
                        // flow instead of the DfSH checks.
                        PerformSPTChecks();
                        if (sptInfo.IsSPTFlow)
                        {
                            InvokeSPT();
                        }
                        else
                        {
                            DfSHRequest dfshRequest = new DfSHRequest {BleDevice = matchedBleDevice, IsDeviceBlinkingBlue = isDeviceBlinkingBlue, IsResetNetworkDefaultsSupport = isResetNetworkDefaultsSupport, IsSPTSupport = sptEnabled?.ToLower()?.Equals("true") == true, NetworkSummary = networkSummary, PrinterUUID = printerUUID, QueueData = printJobInfo.QueueData, SystemBleInfo = sysBleInfo};
                            // Result blocks until the asynchronous checks finish, so the BLE
                            // device passed in the request is disposed only after they have
                            // completed.
                            dfshInfo = DfSHHelper.PerformDfSHChecks(dfshRequest).Result;
                            if (matchedBleDevice != null)
                            {
                                DisposeBleDevice();
                            }
                            if (dfshInfo.DiagResult == PsdrResult.WiFiConnectionIssue)
                            {
                                dfshInfo.IsDfSHFlow = true;
                                string productNumber = "unknown";
                                string productSeries = "unknown";
                                // The status category is the text before the first underscore of
                                // ResolutionDetails, so "X_Y" gives "X"; with no underscore the
                                // whole string is used.
                                string statusCategory = dfshInfo.ResolutionDetails.Split('_')[0];
                                // Product data comes from the live printer only when it answered
                                // on at least one protocol. If either value is still "unknown",
                                // both are replaced from the queue's device info.
                                if (printerInfo.isIppSupported || printerInfo.isLedmSupported || printerInfo.isCdmSupported || printerInfo.isIoctlSupported || printerInfo.isPingSupported)
                                {
                                    productNumber = printerInfo.GetProductNumber();
                                    productSeries = printerInfo.GetFamilyModelName();
                                }
                                if(productNumber == "unknown" || productSeries == "unknown")
                                {
                                    CommonUtil.GetDevInfoProductNoAndSeries(printJobInfo.QueueData, out productNumber, out productSeries);
                                }
                                LoggerUtil.LogInfo("PrintQueueName:  " + printJobInfo.QueueData.FriendlyName);
                                LoggerUtil.LogInfo("ProductNumber: " + productNumber);
                                LoggerUtil.LogInfo("ProductSeries: " + productSeries);
                                LoggerUtil.LogInfo("StatusCategory: " + statusCategory);
                                LoggerUtil.LogInfo("SessionID: " + dfshInfo.AppSessionUuid);
                                //Construct URI and launch HP Smart.
                                string protocolUri = "hp-smart:///?command=dfshlaunch&printqueuename=" + Uri.EscapeDataString(printJobInfo.QueueData.FriendlyName) + "&productnumber=" + productNumber + "&productseriesname=" + productSeries + "&statuscategory=" + statusCategory + "&sessionid=" + dfshInfo.AppSessionUuid;
                                LoggerUtil.LogInfo("DfSH Protocol URI: " + protocolUri);

                                //Invoke HP Smart with URI to launch help flow
                                if(LaunchHPSmart(protocolUri))
                                {
                                    // IHS=1 or IHS=0 records in the diagnostic context whether the
                                    // launch call reported success.
                                    dfshInfo.DiagContext.Append("IHS=1;");
                                    LoggerUtil.LogInfo("Invoked HPSmart via protocol URI.");
                                }
                                else
                                {
                                    dfshInfo.DiagContext.Append("IHS=0;");
                                    LoggerUtil.LogInfo("Error orrcured while invoking HPSmart via protocol URI.");
                                }
                            }
                        }
                        // Both info objects are passed whichever flow ran in this pass.
                        SendPrintJobTriggerTelemetry(sptInfo, dfshInfo);
                    }                    
                }
                else if (addPrinterTrigger)
                {
                    LoggerUtil.LogExit("Aborting the monitor execution just after queue creation.");
                    return;
                }
                else
                {
                    // Without a driver, a discrete driver install is requested with the friendly
                    // name as the model name and lebiPid as the Pid.
                    if (isDriverMissing)
                    {
                        LoggerUtil.LogInfoWithContext2("NoDrvFound FN:" + friendlyName);
                        PsdrInstallRequest psdrInstallRequest = new PsdrInstallRequest();
                        psdrInstallRequest.ModelName = friendlyName;
                        psdrInstallRequest.Pid = lebiPid.ToString();
                        psdr.InstallPrintQueueDiscreteDriver(psdrInstallRequest);
                    }
                    else
                    {
                        ExecuteMonitorTask();
                    }
                }
            }
            else
            {
                // When the service is not running, every service-dependent step is skipped and
                // only this status marker is logged.
                LoggerUtil.LogInfoWithContext2("NTSvcSts:0");
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Runs wevtutil.exe hidden with the given arguments and returns its output as one XML
        /// document.
        /// </summary>
        private string ReadWindowsOSEvents(string arguments)
        {
            using Process process = new Process();
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = "wevtutil.exe";
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.Start();

            // The event output is a series of Event elements with no single root. Wrapping it in
            // an Events element with an XML declaration lets it parse as one document.
            string programOutput = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Events>";
            // This snippet ensures the output of the console program is captured
            programOutput += process.StandardOutput.ReadToEnd();
            // Standard output is read to the end before WaitForExit so the child process cannot
            // block on a full output pipe.
            process.WaitForExit();

            programOutput += "</Events>";
            // The two default namespace declarations are removed so element names in the result
            // carry no namespace.
            programOutput = programOutput.Replace(" xmlns='http://schemas.microsoft.com/win/2004/08/events/event'", "");
            programOutput = programOutput.Replace(" xmlns='http://manifests.microsoft.com/win/2005/08/windows/printing/spooler/core/events'", "");
            return programOutput;
        }

        /// <summary>
        /// Retries until the latest event's job is bound to an installed queue, the parsed events
        /// carry a port name, or 20 retries have passed. The delay grows by 250 ms before each
        /// sleep, giving 500, 750 … 5250 ms, or about 57.5 s in total over 20 retries. Each retry
        /// re-reads the print service events and parses them into printJobInfo before matching
        /// again.
        /// </summary>
        private void UpdateAllPrintEvents()
        {
            LoggerUtil.LogEntry();
            try
            {
                int retryCnt = 0;
                int retryQueryDelayInMs = 250;
                while (true)
                {
                    if (UpdatePrintQueueForLatestEvent())
                    {
                        break;
                    }

                    // A known port name ends the wait even when no queue matched.
                    if(!string.IsNullOrEmpty(printJobInfo.PortName))
                    {
                        break;
                    }
                    else if (++retryCnt > 20)
                    {
                        break;
                    }
                    Thread.Sleep(retryQueryDelayInMs += 250);
                    printJobInfo.Parse(ReadWindowsOSEvents(PrintServiceEventsArgs));
                }
                LoggerUtil.LogInfoWithContext2($"retryCnt:{retryCnt}");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Polls the printer every 3 s until its total impression count rises above the starting
        /// count or 21 passes have run, and records printer and queue states along the way. It
        /// returns early when there is no queue data, no port address or PnP data, or no protocol
        /// answers on a non-USB port.
        /// </summary>
        private void CaptureInitialAndFinalImpressionCounts()
        {
            LoggerUtil.LogEntry();
            int initialPrinterStateCheckCount = 0;
            string lastPrinterState = "";
            int lastPrinterStateRepeatCount = 0;
            string lastPrintQueueState = "";
            int lastPrintQueueStateRepeatCount = 0;
            PrintQueue queueData = printJobInfo?.QueueData;
            if (queueData == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(queueData?.PortIpv4Address) || !string.IsNullOrEmpty(queueData?.PortIpv6Address) || !string.IsNullOrEmpty(queueData?.PortNamePnPData))
            {
                sptEnabled = CommonUtil.GetDevInfoSPTEnabled(printJobInfo.QueueData);
                printerInfo = new PrinterInfo(queueData.PortIpv4Address, queueData.PortIpv6Address, queueData.PortNamePnPData);
                // A printer that answers on no protocol and is not on a USB port has no counts to
                // read, so IC=0_0 is logged and polling is skipped.
                if (!printerInfo.isIppSupported && !printerInfo.isLedmSupported && !printerInfo.isCdmSupported && !printerInfo.isIoctlSupported && !printerInfo.isPingSupported && !printerInfo.ipOrUsbPort.StartsWith("USB"))
                {
                    LoggerUtil.LogInfoWithContext2("IC=0_0");
                    LoggerUtil.LogExit();
                    return;
                }
                printJobInfo.InitialImpressionCount = printerInfo.GetTotalImpressions();
                while (true)
                {
                    //To avoid getting same data every time, tests show 1st try does get block on proxy/hub. 
                    if (initialPrinterStateCheckCount == 0)
                    {
                        // The full attribute refresh runs only on the first pass, because the
                        // counter leaves 0 as soon as a pass ends without a rise.
                        printerInfo?.UpdateAllPrinterAttributes(queueData);
                    }
                    printJobInfo.FinalPrinterState = printerInfo?.GetPrinterState();
                    // States are run-length encoded. For example, Idle, Idle, Printing appends
                    // "Idle*2_" when Printing arrives, and Printing then starts a new run with
                    // count 1. A closed run of one is written without the *count suffix.
                    if (string.IsNullOrEmpty(lastPrinterState) || lastPrinterState.Equals(printJobInfo.FinalPrinterState))
                    {
                        ++lastPrinterStateRepeatCount;
                        lastPrinterState = printJobInfo.FinalPrinterState;
                        LoggerUtil.LogInfo($"Same Printer State. printJobState={lastPrinterState}, RepeatCnt={lastPrinterStateRepeatCount}");
                    }
                    else
                    {
                        LoggerUtil.LogInfo($"New PrinterState. Adding last state in the states string.");
                        printJobInfo.PrinterStates += (lastPrinterStateRepeatCount > 1) ? $"{lastPrinterState}*{lastPrinterStateRepeatCount}_" : lastPrinterState + "_";
                        lastPrinterState = printJobInfo.FinalPrinterState;
                        lastPrinterStateRepeatCount = 1;
                        LoggerUtil.LogInfo($"UpdatedPrinterStates=" + printJobInfo.PrinterStates);
                    }

                    // Queue and job states use the same encoding, with ';' as the separator.
                    string printQueueState = psdr.GetPrintQueueAndJobStates(printJobInfo.QueueData.FriendlyName);
                    if (string.IsNullOrEmpty(lastPrintQueueState) || lastPrintQueueState.Equals(printQueueState))
                    {
                        ++lastPrintQueueStateRepeatCount;
                        lastPrintQueueState = printQueueState;
                        LoggerUtil.LogInfo($"Same QState. lastPrinterState={lastPrintQueueState}, RepeatCnt={lastPrintQueueStateRepeatCount}");
                    }
                    else
                    {
                        LoggerUtil.LogInfo($"New QState. Adding last state in the states string.");
                        printJobInfo.PrintQueueAndJobStates += (lastPrintQueueStateRepeatCount > 1) ? $"{lastPrintQueueState}*{lastPrintQueueStateRepeatCount};" : lastPrintQueueState + ";";
                        lastPrintQueueState = printQueueState;
                        lastPrintQueueStateRepeatCount = 1;
                    }
                    LoggerUtil.LogInfo("PrintQueueAndJobStates=" + printJobInfo.PrintQueueAndJobStates);

                    // The first observed printer state replaces the "unknown" initial state once.
                    if (printJobInfo.InitialPrinterState.Equals("unknown"))
                    {
                        printJobInfo.InitialPrinterState = printJobInfo.FinalPrinterState;
                    }
                    printJobInfo.FinalImpressionCount = printerInfo.GetTotalImpressions();
                    // A starting count of 0 is replaced by the current reading, so a first reading
                    // of 0 followed by 57 does not count as a rise.
                    if (printJobInfo.InitialImpressionCount == 0)
                    {
                        printJobInfo.InitialImpressionCount = printJobInfo.FinalImpressionCount;
                    }

                    // When the count rose, short-circuiting skips the increment, so success on the
                    // third pass logs 2. With no rise, the 21st pass ends the loop after 20 sleeps
                    // of 3 s, about 60 s. The open runs are then closed with an explicit *count
                    // even when it is 1.
                    if (printJobInfo.InitialImpressionCount < printJobInfo.FinalImpressionCount || ++initialPrinterStateCheckCount > 20)
                    {
                        printJobInfo.PrinterStates += string.Format("{0}*{1}", lastPrinterState, lastPrinterStateRepeatCount);
                        printJobInfo.PrintQueueAndJobStates += string.Format("{0}*{1}", lastPrintQueueState, lastPrintQueueStateRepeatCount);
                        LoggerUtil.LogInfoWithContext2("ICOK");
                        break;
                    }
                    Thread.Sleep(3000); // 3 seconds delay and retry
                }
                LoggerUtil.LogInfoWithContext2($"{initialPrinterStateCheckCount} ");
            }
            LoggerUtil.LogExit();
        }

        private void DumpQueueInfoInContextLog(List<PrintQueue> installedPrintQueues)
        {
            // A null list is treated as empty.
            foreach (PrintQueue printQueueData in installedPrintQueues ?? Enumerable.Empty<PrintQueue>())
            {
                CommonUtil.DumpQueueInfoInContextLog(printQueueData);
            }
        }

        /// <summary>
        /// Binds printJobInfo.QueueData to the first installed queue, in list order, that either
        /// holds jobs and has the latest event's job ID as its first job, or has the event's queue
        /// name as its friendly name. Returns whether such a queue was found.
        /// </summary>
        private bool UpdatePrintQueueForLatestEvent()
        {
            bool updatedPQ = false;
            List<PrintQueue> installedPrintQueues = psdr.GetInstalledPrintQueues(true, true, true, false, true);

            bool havePrintQueueName = !string.IsNullOrEmpty(printJobInfo.PrintQueueName);
            foreach (PrintQueue printQueueData in installedPrintQueues ?? Enumerable.Empty<PrintQueue>())
            {
                // JobsCount > 0 keeps an empty queue's first job ID out of the comparison.
                if (printQueueData.JobsCount > 0 && printJobInfo.LatestEventPrintJobID == printQueueData.FirstJobID)
                {
                    LoggerUtil.LogInfoWithContext3($"SameJid{printQueueData.FirstJobID}:", printQueueData.FriendlyName);                    
                    DumpQueueInfoInContextLog(installedPrintQueues);
                    printJobInfo.QueueData = printQueueData;
                    updatedPQ = true;
                    break;
                }
                else if (havePrintQueueName && printQueueData.FriendlyName.Equals(printJobInfo.PrintQueueName))
                {
                    LoggerUtil.LogInfoWithContext3($"SameQN{printQueueData.FirstJobID}:", printQueueData.FriendlyName);
                    DumpQueueInfoInContextLog(installedPrintQueues);
                    printJobInfo.QueueData = printQueueData;
                    updatedPQ = true;
                    break;
                }
            }

            // Model and manufacturer are logged even without a match, and then come from whatever
            // queue data printJobInfo already held.
            LoggerUtil.LogInfoWithContext2("IDMDL=" + CommonUtil.GetDevInfoModleName(printJobInfo.QueueData) + ",IDMFG=" + CommonUtil.GetDevInfoMfg(printJobInfo.QueueData));
            return updatedPQ;
        }
    }
}
