/*
 * Detects the events that should start printer-health work and handles print-job events. It reads
 * recent Windows OS events into the shared printJobInfo and triggerInfo objects and compares event
 * ages against fixed windows to decide whether a print job, an added printer, a network connection
 * or a port change just happened. For a print job it captures impression counts and printer
 * states, logs the details and sends monitor telemetry through psdr. It also checks whether a
 * discovered device matching hpVid and lebiPid has no installed print queue, and records its
 * friendlyName and lebiPid for later use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using System.Management;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Shared.Utils;
using Hp.PrintScanDoctor.Enums;

namespace IXVEVO.PrinterHealthMonitor
{
    internal partial class LordaZa
    {
        private void LogPrintJobTriggerDetails()
        {
            LoggerUtil.LogEntry();
            // Builds the event summary as the count followed by each event and a comma. For
            // example, events "a" and "b" give "2 [a,b," and the closing bracket is added when
            // logged.
            string latestEventsWithInfo = string.Format("{0} [", printJobInfo.LatestPrintJobEvents.Count());
            foreach (string printJobEvent in printJobInfo.LatestPrintJobEvents ?? Enumerable.Empty<string>())
            {
                latestEventsWithInfo += printJobEvent + ",";
            }
            LoggerUtil.LogInfo("Latest Event Details");
            LoggerUtil.LogInfo(string.Format("JobID              = {0}", printJobInfo.LatestEventPrintJobID));
            LoggerUtil.LogInfo("TimeStamp          = " + printJobInfo.LatestEvent800Time);
            LoggerUtil.LogInfo(string.Format("EventAge           = {0}", printJobInfo.LatestEvent800Age));
            LoggerUtil.LogInfo("TotalEvents        = " + latestEventsWithInfo + "]");
            LoggerUtil.LogInfo("PrinterStates      = " + printJobInfo.PrinterStates);
            LoggerUtil.LogInfo("QueueName          = " + printJobInfo.PrintQueueName);
            LoggerUtil.LogInfo("PortName           = " + printJobInfo.PortName);
            LoggerUtil.LogInfo(string.Format("InitialImprCount   = {0}", printJobInfo.InitialImpressionCount));
            LoggerUtil.LogInfo(string.Format("FinalImprCount     = {0}", printJobInfo.FinalImpressionCount));

            // The matched system queue block is logged only when a queue was matched. Otherwise
            // only the event-derived fields above appear.
            if (printJobInfo.QueueData != null)
            {
                LoggerUtil.LogInfo("Matching System Queue Details");
                LoggerUtil.LogInfo("UUID               = " + printJobInfo.QueueData.ContainerID);
                LoggerUtil.LogInfo("QueueName          = " + printJobInfo.QueueData.FriendlyName);
                LoggerUtil.LogInfo("DriverName         = " + printJobInfo.QueueData.DriverName);
                LoggerUtil.LogInfo("PortName           = " + printJobInfo.QueueData.PortName);
                LoggerUtil.LogInfo("PortIpv4Address    = " + printJobInfo.QueueData.PortIpv4Address);
                LoggerUtil.LogInfo("PortIpv6Address    = " + printJobInfo.QueueData.PortIpv6Address);
                LoggerUtil.LogInfo("DriverName         = " + printJobInfo.QueueData.DriverName);
                LoggerUtil.LogInfo("SerialNumber       = " + printJobInfo.QueueData.SerialNumber);
                LoggerUtil.LogInfo("FirmwareVersion    = " + printJobInfo.QueueData.FirmwareVersion);
                LoggerUtil.LogInfo("ModelName          = " + printJobInfo.QueueData.ModelName);
                LoggerUtil.LogInfo("ModelNumber        = " + printJobInfo.QueueData.ModelNumber);
                LoggerUtil.LogInfo("Manufacturer       = " + printJobInfo.QueueData.Manufacturer);
                LoggerUtil.LogInfo("WsdPortXAddrs      = " + printJobInfo.QueueData.WsdPortXAddrs);
                LoggerUtil.LogInfo("LocationInfo       = " + printJobInfo.QueueData.LocationInfo);
                LoggerUtil.LogInfo(string.Format("QueueStatus        = {0}", printJobInfo.QueueData.Status));
                LoggerUtil.LogInfo(string.Format("FirstJobID         = {0}", printJobInfo.QueueData.FirstJobID));
                LoggerUtil.LogInfo(string.Format("JobsCount          = {0}", printJobInfo.QueueData.JobsCount));
                LoggerUtil.LogInfo("DiagInfo           = " + printJobInfo.QueueData.DiagInfo);
                LoggerUtil.LogInfo("DevInfo            = " + printJobInfo.QueueData.DevInfo);
                LoggerUtil.LogInfo(string.Format("DeviceNodeStatus   = {0}", printJobInfo.QueueData.DeviceNodeStatus));
                LoggerUtil.LogInfo(string.Format("Present            = {0}", printJobInfo.QueueData.Present));
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Always logs the trigger details, but sends telemetry only when a system queue was
        /// matched. The optional sptInfo and dfshInfo are passed through unchanged and may be null.
        /// </summary>
        private void SendPrintJobTriggerTelemetry(SPTInfo sptInfo = null, DfSHInfo dfshInfo = null)
        {
            LoggerUtil.LogEntry();
            LogPrintJobTriggerDetails();
            if (printJobInfo.QueueData != null)
            {
                psdr.SendMonitorTelemetry(printJobInfo, sptInfo, dfshInfo);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// The job ID and the 800-event age are saved before any refresh. This lets the trigger
        /// that started this handling be restored after the events are parsed again.
        /// </summary>
        private void HandlePrintJobTrigger()
        {
            LoggerUtil.LogEntry();
            try
            {
                var latestEvent800Age = printJobInfo.LatestEvent800Age;
                var latestEventPrintJobID = printJobInfo.LatestEventPrintJobID;
                UpdateAllPrintEvents();
                if (printJobInfo.QueueData != null)
                {
                    // Capturing the counts fills impression and printer-state fields that the
                    // re-parse below would overwrite. Those fields are snapshotted here and
                    // written back afterwards.
                    CaptureInitialAndFinalImpressionCounts();

                    var InitialImpressionCount = printJobInfo.InitialImpressionCount;
                    var FinalImpressionCount = printJobInfo.FinalImpressionCount;
                    var PrinterStates = printJobInfo.PrinterStates;
                    var PrintQueueAndJobStates = printJobInfo.PrintQueueAndJobStates;
                    var InitialPrinterState = printJobInfo.InitialPrinterState;
                    var FinalPrinterState = printJobInfo.FinalPrinterState;

                    // Re-parses the print service events using the job ID held at this point. The
                    // assignments that follow restore the saved trigger identity, impression
                    // counts and states, so only fields not listed here keep their refreshed
                    // values.
                    printJobInfo.Parse(ReadWindowsOSEvents(PrintServiceEventsArgs), printJobInfo.LatestEventPrintJobID);
                    printJobInfo.LatestEventPrintJobID = latestEventPrintJobID;
                    printJobInfo.LatestEvent800Age = latestEvent800Age;
                    printJobInfo.InitialImpressionCount = InitialImpressionCount;
                    printJobInfo.FinalImpressionCount = FinalImpressionCount;
                    printJobInfo.PrinterStates = PrinterStates;
                    printJobInfo.PrintQueueAndJobStates = PrintQueueAndJobStates;
                    printJobInfo.InitialPrinterState = InitialPrinterState;
                    printJobInfo.FinalPrinterState = FinalPrinterState;
                }
            }
            catch (Exception ex)
            {
                // Any failure while refreshing or capturing is logged and swallowed, so callers
                // continue with whatever state printJobInfo holds.
                LoggerUtil.LogException(ex);
            }
            LoggerUtil.LogExit();
        }

        private bool IsPrintJobTrigger()
        {
            LoggerUtil.LogEntry();
            var isJobTrigger = false;
            // The second argument passed here is 0. HandlePrintJobTrigger instead passes the
            // current job ID when it parses again.
            printJobInfo?.Parse(ReadWindowsOSEvents(PrintServiceEventsArgs), 0);
            // A print job counts as a trigger only if at least one event was found and the latest
            // 800-event age lies strictly between 0 and MaxPrintJobEventAgeInSeconds. An age of 0
            // or below never triggers.
            if (printJobInfo.LatestPrintJobEvents.Count > 0 && (printJobInfo.LatestEvent800Age < MaxPrintJobEventAgeInSeconds && printJobInfo.LatestEvent800Age > 0))
            {
                // At most the first three characters of the age are logged. For example, 12.75 is
                // logged as "12." and 5 as "5".
                string age = printJobInfo.LatestEvent800Age.ToString();
                // The logged context has the form "PJTrgr:<jobID>_<age prefix>".
                LoggerUtil.LogInfoWithContext2(String.Format("PJTrgr:{0}_{1}", printJobInfo.LatestEventPrintJobID, age.Substring(0, Math.Min(3, age.Length))));
                isJobTrigger = true;
            }
            LoggerUtil.LogExit();
            return isJobTrigger;
        }
        /// <summary>
        /// Reads no events itself. It relies on LatestEvent300Age already being set by an earlier
        /// Parse of printJobInfo, such as the one in IsPrintJobTrigger, so it must run after that
        /// parse.
        /// </summary>
        private bool IsAddPrinterTrigger()
        {
            LoggerUtil.LogEntry();
            var isAddPrinter = false;
            if (printJobInfo != null && (printJobInfo.LatestEvent300Age < MaxAddPrinterEventAgeInSeconds && printJobInfo.LatestEvent300Age > 0))
            {
                string age = printJobInfo.LatestEvent300Age.ToString();
                LoggerUtil.LogInfoWithContext2("APTrgr:" + age.Substring(0, Math.Min(3, age.Length)));
                isAddPrinter = true;
            }
            LoggerUtil.LogExit();
            return isAddPrinter;
        }

        private bool IsNWConnectTrigger()
        {
            var isNetworkTrigger = false;
            // Overwrites the shared triggerInfo with network profile events. IsPortChangeTrigger
            // reuses the same object with port events.
            triggerInfo.Parse(ReadWindowsOSEvents(NetworkProfileEventsArgs));
            // The window is exclusive at both ends. An age of 9.5 triggers, while 10 or 0 does
            // not.
            if (triggerInfo.LatestEvent10000Age > 0 && triggerInfo.LatestEvent10000Age < 10)
            {
                isNetworkTrigger = true;
            }
            LoggerUtil.LogInfo(String.Format("isNetworkTrigger={0}", isNetworkTrigger));
            return isNetworkTrigger;
        }

        private bool IsPortChangeTrigger()
        {
            var isPortChangeTrigger = false;
            // Uses the same exclusive window between 0 and 10 as the network check, but applies it
            // to the 400-event age.
            triggerInfo.Parse(ReadWindowsOSEvents(PortChangeEventsArgs));
            if (triggerInfo.LatestEvent400Age > 0 && triggerInfo.LatestEvent400Age < 10)
            {
                isPortChangeTrigger = true;
            }
            LoggerUtil.LogInfo(String.Format("isPortChangeTrigger={0}", isPortChangeTrigger));
            return isPortChangeTrigger;
        }

        private bool IsDriverMissingForDiscoveredDevice()
        {
            LoggerUtil.LogEntry('#');
            var isDriverMissing = false;
            List<Device> deviceList = psdr.DiscoverOnlinePrinters();
            // Takes the first discovered device whose VidPidString contains both the hpVid and
            // lebiPid substrings. A null device list leaves lebiDevice null and skips the check.
            Device lebiDevice = (deviceList?.Where(printer => printer.VidPidString.Contains(hpVid) && printer.VidPidString.Contains(lebiPid)).Select(printer => printer)
                .FirstOrDefault());
            if (lebiDevice != null)
            {
                var printQueueList = psdr.GetInstalledPrintQueues(true, true, true, false, true);
                try
                {
                    // A queue matches if its name, compared case-insensitively, contains the
                    // device name, or if its BaseContainerID equals the device ContainerId. The
                    // equality test is already covered by the containment test.
                    var installedPrintQueue = printQueueList?.Where(qData => qData.FriendlyName.ToLower().Contains(lebiDevice.FriendlyName.ToLower()) ||
                    qData.FriendlyName.ToLower().Equals(lebiDevice.FriendlyName.ToLower()) ||
                    qData.BaseContainerID == lebiDevice.ContainerId)
                    .Select(qData => qData).FirstOrDefault();
                    // No matching queue means the device is present but has no installed driver
                    // queue.
                    if (installedPrintQueue == null)
                    {
                        isDriverMissing = true;
                        // If the device name lacks the series text, a fixed series name is stored
                        // instead of the device's own name.
                        if (!lebiDevice.FriendlyName.Contains("IXVEVO Smart Tank 520_540"))
                        {
                            friendlyName = "IXVEVO Smart Tank 520_540 series";
                        }
                        else
                        {
                            friendlyName = lebiDevice.FriendlyName;
                        }
                        // Replaces the shared lebiPid with the device ProductId in uppercase hex
                        // without leading zeros. For example, 6699 becomes "1A2B", and later
                        // device matching at the top of this method uses the new value.
                        lebiPid = lebiDevice.ProductId.ToString("X");
                        LoggerUtil.LogInfo("isDriverMissing for FN=" + friendlyName);

                    }
                }
                catch (Exception ex)
                {
                    // Errors during matching, such as a null name, are logged and not rethrown.
                    // The flag keeps whatever value it had when the error occurred.
                    LoggerUtil.LogException(ex);
                }
            }
            LoggerUtil.LogInfo(String.Format("isDriverMissing={0}", isDriverMissing));
            LoggerUtil.LogExit('=');
            return isDriverMissing;
        }
    }
}
