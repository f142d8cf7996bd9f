/*
 * Runs automated printer diagnostics over the selected print queues and may then offer a migration
 * prompt through an HPSmart toast. RunAllTests ensures the spooler is running and puts the default
 * queue first. For each queue it runs every PSDR test except DfSH and writes that queue's results.
 * Until one queue passes every check in PerformPSAMigrationChecks, each queue is checked; the
 * first queue to pass sets skipPsaMigrationChecks and supplies the toast values. After the loop,
 * the toast is shown only if OS notification settings allow it. The remaining helpers read the
 * logged-in user through WMI and read two settings from the monitor config JSON.
 */
using IXVEVO.PrinterHealthMonitor.AppService;
using Hp.DataCollection;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.Helpers;
using Hp.PrintScanDoctor.Issues.Utils;
using Hp.PrintScanDoctor.Shared.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection.Emit;
using System.Threading.Tasks;
using System.Xml.Linq;
using Hp.PrintHealthMonitor.Constants;

namespace IXVEVO.PrinterHealthMonitor
{
    partial class LordaZa
    {
        /// <summary>
        /// Logs the count of the chosen queues and then each queue name; a null list logs nothing.
        /// </summary>
        private void LogSelectedPrinterQueuesList(List<string> selectedPrintQueueList)
        {
            if (selectedPrintQueueList != null)
            {
                LoggerUtil.LogInfoWithContext2("DnFQCnt:" + selectedPrintQueueList.Count);
                for (int i = 0; i < selectedPrintQueueList.Count; i++)
                {
                    LoggerUtil.LogInfo("QN:" + selectedPrintQueueList[i]);
                }
            }
        }

        /// <summary>
        /// Every step runs inside one try block, so an exception in any queue or test stops all
        /// remaining queues; the final summary write at the end still runs.
        /// </summary>
        private void RunAllTests()
        {
            LoggerUtil.LogEntry();

            //variables required for HPSmart Toast Notification
            string psaMigrationPrinterUuid = string.Empty;
            // These four values are declared outside the loop so they keep the values from the
            // queue that passed the PSA checks; later queues skip the checks and leave them
            // unchanged.
            string psaMigrationModelName = string.Empty;
            string psaMigrationQueueName = string.Empty;
            string psaMigrationFirmwareUpdate = string.Empty;


            try
            {
                // The spooler must be running before queues are read and tests are sent to them.
                psdr.EnsureSpoolerRunning();

                //discover default print queues if any and select queue to run d&f
                //avoid d&f flow for offline queue.
                (List<string> selectableQueueNames, List<PrintQueue> selectedPrintQueues) = GetSelectedQueuesToDiagonase();

                //Move default queue to index 0 if the selected queue list has default queue
                if (selectedPrintQueues?.Count > 0)
                {
                    // Only needed when there is at least one queue; the sort itself does nothing
                    // for a single queue.
                    SortPrintQueuesByDefaultQueue(selectedPrintQueues);
                }


                // A null queue list becomes an empty sequence, so the loop is skipped rather than
                // throwing.
                foreach (PrintQueue selectedQueue in selectedPrintQueues ?? Enumerable.Empty<PrintQueue>())
                {

                    // The context buffer is cleared so that context logged for one queue does not
                    // carry over into the next.
                    LoggerUtil.LogInfo("selectedQN:", selectedQueue.FriendlyName);
                    // clear the context buffer in logger
                    LoggerUtil.SysPrntBleCtxInfo = string.Empty;

                    // variables required for each Telemetry
                    queueSeletionInfoMap.TryGetValue(selectedQueue.FriendlyName, out string queueSelInfo);
                    // A queue missing from either map leaves queueSelInfo or device null; the test
                    // request still goes ahead, with null selection info and no device data.
                    queueOnlineDeviceMap.TryGetValue(selectedQueue.FriendlyName, out Device device);

                    // Each queue collects its own responses, which are written out together after
                    // its tests.
                    List<PsdrTestResponse> psdrTestResponses = new List<PsdrTestResponse>();

                    //check if the queue is bluetooth queue.
                    if (device != null && device.ConnectionType != DeviceConnection.Bluetooth)
                    {
                        UpdateBleQueueInfo(device.Uuid);
                    }

                    string psaMigrationChecksInfo = null;
                    // After a queue has passed every PSA check, later queues pass null check info
                    // to their tests.
                    if (!skipPsaMigrationChecks)
                    {
                        // Resets the four toast values to empty on entry, so a queue that fails a
                        // check cannot leave stale values behind.
                        psaMigrationChecksInfo = PerformPSAMigrationChecks(selectedQueue, out psaMigrationPrinterUuid, out psaMigrationModelName, out psaMigrationQueueName, out psaMigrationFirmwareUpdate);
                    }


                    // Tests run in the declaration order of the TestId enum, one synchronous call
                    // each.
                    foreach (TestId test in Enum.GetValues(typeof(TestId)))
                    {
                        //if test id is DfSH then skip running this test
                        if (test == TestId.DfSH)
                        {
                            LoggerUtil.LogInfo("Skipping DfSH Test since it is not needed in automated D&F");
                            continue;
                        }
                        LoggerUtil.LogInfo($"Calling {test} Test");  // info logged
                        // The PSA check string goes along with every test request for this queue,
                        // so each telemetry result carries the same migration outcome.
                        PsdrTestResponse psdrTestResponse = psdr.RunSingleTest(new PsdrTestRequest()
                        {
                            //change the diagnose print queue.

                            PrintQueueName = selectedQueue.FriendlyName,
                            Id = test,
                            TelemetryQueueSeletionInfo = queueSelInfo
                        }, psaMigrationChecksInfo);

                        //Populating realdevice only for Telemetry tests.
                        psdrTestResponse.UpdateRealDeviceData(device);
                        // Device data is copied into the response before it is stored; a null
                        // device is passed through unchanged.
                        psdrTestResponses.Add(psdrTestResponse);
                    }
                    // Writes this queue's results under its friendly name before the next queue
                    // starts.
                    WriteDiagonasticData(selectedQueue.FriendlyName, psdrTestResponses);
                } // foreach - printer queues

                //Launch HPSmart Toast Notification
                if (skipPsaMigrationChecks)
                {
                    // The service reading is tried first, and the local checks are used only when
                    // it fails or returns nothing.
                    if (!TryGetNotificationSettingsFromService(
                        out var notificationsEnabledInPC, out var doNotDisturbEnabledInPC))
                    {
                        notificationsEnabledInPC = AreSystemNotificationsEnabled();
                        doNotDisturbEnabledInPC = IsDoNotDisturbEnabled();
                    }

                    LoggerUtil.LogInfoWithContext3("notificationsEnabledInPC=", notificationsEnabledInPC ? "1" : "0");
                    LoggerUtil.LogInfoWithContext3("doNotDisturbEnabledInPC=", doNotDisturbEnabledInPC ? "1" : "0");

                    // Notifications disabled takes priority over do-not-disturb; the toast is
                    // launched only when notifications are on and do-not-disturb is off.
                    if (!notificationsEnabledInPC)
                    {
                        LoggerUtil.LogInfoWithContext2("SkipToast: notifications disabled");
                    }
                    else if (doNotDisturbEnabledInPC)
                    {
                        LoggerUtil.LogInfoWithContext2("SkipToast: DND active");
                    }
                    else
                    {
                        LaunchHPSmartToastNotification(psaMigrationPrinterUuid, psaMigrationModelName, psaMigrationQueueName, psaMigrationFirmwareUpdate);
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception is recorded in the output buffer and the log instead of being
                // rethrown.
                DiagnosticsOutputBuffer = "Exception occured in RunAllTests" + ex.Message;
                LoggerUtil.LogException(ex);
            }
            // The parameterless write runs on both the success path and the exception path.
            WriteDiagonasticData();
            LoggerUtil.LogExit();
        }


        /// <summary>
        /// Moves the first queue whose IsDefault is true to index 0 and keeps the others in order,
        /// e.g. [A, B(default), C] becomes [B, A, C].
        /// </summary>
        private void SortPrintQueuesByDefaultQueue(List<PrintQueue> selectedPrintQueues)
        {
            try
            {
                LoggerUtil.LogEntry();

                // Nothing to do if there is a single queue or the first queue is already the
                // default.
                if ((selectedPrintQueues.Count > 1) && !(selectedPrintQueues[0].IsDefault))
                {
                    PrintQueue defaultPrintQueue = selectedPrintQueues.FirstOrDefault(qData => qData.IsDefault);
                    if (defaultPrintQueue != null)
                    {
                        // Removal then insertion at 0 moves the same object and does not duplicate
                        // it.
                        selectedPrintQueues.Remove(defaultPrintQueue);
                        selectedPrintQueues.Insert(0, defaultPrintQueue);
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure is only logged, and the list keeps whatever order it had reached.
                LoggerUtil.LogException(exception, "SortPrintQueuesByDefaultQueue");
            }

            LoggerUtil.LogExit();

        }

        /// <summary>
        /// Gets the OS notification and do-not-disturb settings from the HubService.
        /// </summary>
        /// <param name="notificationsEnabled">False when notifications are disabled.</param>
        /// <param name="doNotDisturbEnabled">True when do-not-disturb is enabled.</param>
        /// <returns>True when both values were successfully retrieved from HubService; false if the service call failed.</returns>
        private bool TryGetNotificationSettingsFromService(out bool notificationsEnabled, out bool doNotDisturbEnabled)
        {
            LoggerUtil.LogEntry();

            // Defaults before the call: notifications on and do-not-disturb off.
            notificationsEnabled = true;
            doNotDisturbEnabled = false;

            try
            {
                JObject notificationSettings = null;
                // Blocks until the async service call finishes; a fault is raised from Wait as an
                // AggregateException and handled by the catch below.
                Task.Run(async () =>
                {
                    notificationSettings = await PsdrHelper.GetNotificationSettingsAsync();
                }).Wait();

                // A null reply skips the assignments and falls through to return false, so callers
                // use their local fallback.
                if (notificationSettings != null)
                {
                    // Both fields are read from the reply's JSON object and replace the defaults.
                    notificationsEnabled = notificationSettings.Value<bool>("notificationsEnabled");
                    doNotDisturbEnabled = notificationSettings.Value<bool>("doNotDisturbEnabled");

                    LoggerUtil.LogInfoWithContext2($"SvcNotifSettings: notif={notificationsEnabled}, dnd={doNotDisturbEnabled}");
                    LoggerUtil.LogExit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the method returns false so the caller can fall back
                // to local checks.
                LoggerUtil.LogInfoWithContext2("SvcNotifSettings: svc call failed, fallback to local");
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExit();
            return false;
        }


        /// <summary>
        /// Checks whether system notifications are enabled.
        /// <para>But doesn't check DND mode as of now.</para>
        /// </summary>
        /// <returns>true if notifications are enabled, false otherwise.</returns>
        internal static bool AreSystemNotificationsEnabled()
        {
            // Checks run in order: registry, then the UWP notifier setting, then a default of
            // true.
            LoggerUtil.LogEntry();

            // Primary check: registry — works in console apps and services
            try
            {
                using (var regKey = Registry.CurrentUser.OpenSubKey(
                    PrintHealthMonitorConstants.PushNotificationsRegistryPath))
                {
                    if (regKey != null)
                    {
                        // The value counts only when it is stored as an int; a missing or non-int
                        // value falls through to the UWP check.
                        var val = regKey.GetValue("ToastEnabled");
                        if (val != null && val is int flag)
                        {
                            // Any non-zero value means enabled, e.g. 1 gives true and 0 gives
                            // false.
                            bool result = flag != 0;
                            LoggerUtil.LogInfoWithContext2($"ChkNotif: Reg ToastEnabled={flag}, res={result}");
                            LoggerUtil.LogExit();
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogInfoWithContext2("ChkNotif: Reg failed, fallback to UWP API");
                LoggerUtil.LogException(ex);
            }

            // Fallback: UWP API
            try
            {
                // Reached when the registry key or value is missing or unreadable; only the
                // Enabled setting counts as on.
                var setting = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier().Setting;
                LoggerUtil.LogInfoWithContext2($"ChkNotif: UWP ToastNotifier.Setting={setting}");
                LoggerUtil.LogExit();
                return setting == Windows.UI.Notifications.NotificationSetting.Enabled;
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            // Default: assume enabled to avoid blocking the toast
            LoggerUtil.LogInfoWithContext2("ChkNotif: all checks failed, default=true");
            LoggerUtil.LogExit();
            // When neither source can be read, true is returned so the toast is not suppressed.
            return true;
        }

        /// <summary>
        /// Not supported — always returns false.
        /// </summary>
        internal static bool IsDoNotDisturbEnabled()
        {
            // With this constant, the local fallback never reports do-not-disturb as active.
            return false;
        }

        /// <summary>
        /// Returns the InvokeToastNotification flag from the HPSmart call; an exception is logged
        /// and the method returns false.
        /// </summary>
        private bool LaunchHPSmartToastNotification(string printerUuid, string modelName, string queueName, string firmwareUpdateRequired)
        {
            LoggerUtil.LogEntry();

            //Launch the HPSmart Toast Notification
            bool ToastHP_Smart_Notification = false;
            try
            {
                //launch the notification
                ToastHP_Smart_Notification = InvokeToastNotificationFromHPSmart(printerUuid, modelName, queueName, firmwareUpdateRequired).InvokeToastNotification;

                if (ToastHP_Smart_Notification)
                {

                    LoggerUtil.LogInfo("Successfully Invoked toast Notification for PQ:-" + modelName);
                }
                else
                {

                    LoggerUtil.LogInfo("Error occured while Invoking toast Notification for PQ:-" + modelName);
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExit();
            return ToastHP_Smart_Notification;
        }

        /// <summary>
        /// Perform various checks if queue is appropriate for PSA Migration
        /// </summary>
        /// <param name="selectedQueueForPSAMigration">Selected Queue for PSA Migration</param>
        /// <param name="psaMigrationPrinterUuid">Printer uuid to used in HPSmart launch Url for PSA flow Usage</param>
        /// <param name="psaMigrationModelName">Selected Queue details for PSA Migration - Model Name</param>
        /// <param name="psaMigrationQueueName">Selected Queue details for PSA Migration - Queue Name</param>
        /// <param name="psaMigrationFirmwareUpdate">Selected Queue details for PSA Migration - Required Firmware Version</param>
        /// <returns>A string containing all checks and the results</returns>
        private string PerformPSAMigrationChecks(
            PrintQueue selectedQueueForPSAMigration,
            out string psaMigrationPrinterUuid,
            out string psaMigrationModelName,
            out string psaMigrationQueueName,
            out string psaMigrationFirmwareUpdate)
        {
            // The checks run in a fixed order, and the first failure returns a single flag such as
            // "PNC=0;" without filling the toast values.
            LoggerUtil.LogEntry();

            // The out values start empty so that every early return leaves them blank.
            psaMigrationPrinterUuid = string.Empty;
            psaMigrationModelName = string.Empty;
            psaMigrationQueueName = string.Empty;
            psaMigrationFirmwareUpdate = string.Empty;

            // The printer ID prefers the WSD-discovery UUID and falls back to a device-info UUID
            // when it is null.
            string modelName = selectedQueueForPSAMigration.ModelName;
            // Get Printer ID from WSD-discovery UUID
            // There are some queues that WSD-discovery doesn't  work, so we use the device ID instead
            string psaMigrationPrinterId = selectedQueueForPSAMigration.WsdDiscoveryUUID ?? CommonUtil.GetDevInfoPrinterUUID(selectedQueueForPSAMigration);

            string psaMigrationQueueCheckInfo = string.Empty;

            // Queues that are not network connected are rejected first, before any call to another
            // service.
            if (!selectedQueueForPSAMigration.IsNetworkConnected)
            {
                LoggerUtil.LogInfo("PSAQueueCheck: Is not network Queue, PQ:-" + modelName);
                psaMigrationQueueCheckInfo = "PNC=0;";

                return psaMigrationQueueCheckInfo;
            }
            if (selectedQueueForPSAMigration.IsPsaQueue)
            {
                LoggerUtil.LogInfo("PSAQueueCheck: PQ-" + modelName + " is PSA Queue");
                psaMigrationQueueCheckInfo = "NPSA=0;";

                return psaMigrationQueueCheckInfo;
            }
            if (!PSAUtil.isWSDQueue(selectedQueueForPSAMigration.PortName, selectedQueueForPSAMigration.DriverName))
            {
                LoggerUtil.LogInfo("PSAQueueCheck: WSD queue check failed for PQ:-" + modelName);
                psaMigrationQueueCheckInfo = "WSDQ=0;";

                return psaMigrationQueueCheckInfo;
            }
            // Any job stuck in the queue rejects it.
            if (selectedQueueForPSAMigration.numJobsStuckInQueue > 0)
            {
                LoggerUtil.LogInfo("PSAQueueCheck: Queue is Busy for PQ:-" + modelName);
                psaMigrationQueueCheckInfo = "NJSQ=0;";

                return psaMigrationQueueCheckInfo;
            }
            // Calls the carousel lookup synchronously, using the printer ID chosen above.
            if (!isPQAvailableInHPSmartCarousal(selectedQueueForPSAMigration, psaMigrationPrinterId))
            {
                LoggerUtil.LogInfo("PSAQueueCheck: PQ is absent in HPSmart Carousal, PQ:-" + modelName);
                psaMigrationQueueCheckInfo = "PEC=0;";

                return psaMigrationQueueCheckInfo;
            }
            // On failure, the info string set by the consent check is replaced with "UCV=0;".
            if (!PSAUtil.IsUserConsentStatusValid(selectedQueueForPSAMigration.FriendlyName, out psaMigrationQueueCheckInfo))
            {
                LoggerUtil.LogInfo("PSAQueueCheck: user consent check not satisfied for PQ:-" + modelName);
                psaMigrationQueueCheckInfo = "UCV=0;";

                return psaMigrationQueueCheckInfo;
            }

            //check if FW version check has satifies
            PrinterInfo printerInfo = new PrinterInfo(selectedQueueForPSAMigration.PortIpv4Address, selectedQueueForPSAMigration.PortIpv6Address);
            // The firmware version is read from the printer at its port addresses and stored on
            // the queue before the support check uses it.
            selectedQueueForPSAMigration.FirmwareVersion = printerInfo.GetFirmwareVersion();

            (bool isPQSupportedForWave2Migration, string firmwareUpdateRequired) = PSAUtil.IsPQSupportedForWave2Migration(
                selectedQueueForPSAMigration.ModelNumber,
                selectedQueueForPSAMigration.WsdDiscoveryModelName,
                selectedQueueForPSAMigration.FirmwareVersion,
                CommonUtil.GetOsName().ToLower(),
                out psaMigrationQueueCheckInfo
            );

            // The support check sets the info string through its out parameter; on failure that
            // string is replaced with "queueSupportsMigration=0;".
            if (!isPQSupportedForWave2Migration)
            {
                LoggerUtil.LogInfo("PSAQueueCheck: PSA Wave2 Migration not supported for PQ:-" + modelName);
                psaMigrationQueueCheckInfo = "queueSupportsMigration=0;";

                return psaMigrationQueueCheckInfo;
            }
            // On success, flags are appended to the string returned by the support check, for
            // example ending
            // "queueSupportsMigration=1;notificationsEnabledInPC=1;doNotDisturbEnabledInPC=0;".
            psaMigrationQueueCheckInfo += "queueSupportsMigration=1;";

            //Skip  and PSA Migration Checks when ALL conditions are met
            skipPsaMigrationChecks = true;

            //Get Notification settings
            if (!TryGetNotificationSettingsFromService(
                out var notificationsEnabledInPC, out var doNotDisturbEnabledInPC))
            {
                // Same fallback order as in RunAllTests: service first, then the local checks.
                notificationsEnabledInPC = AreSystemNotificationsEnabled();
                doNotDisturbEnabledInPC = IsDoNotDisturbEnabled();
            }

            psaMigrationQueueCheckInfo += "notificationsEnabledInPC=" + (notificationsEnabledInPC ? "1" : "0") + ";";
            psaMigrationQueueCheckInfo += "doNotDisturbEnabledInPC=" + (doNotDisturbEnabledInPC ? "1" : "0") + ";";

            //variables required for HPSmart Toast Notification
            psaMigrationPrinterUuid = psaMigrationPrinterId;
            // The toast values are filled only on this success path.
            psaMigrationModelName = selectedQueueForPSAMigration.ModelName;
            psaMigrationQueueName = selectedQueueForPSAMigration.FriendlyName;
            psaMigrationFirmwareUpdate = firmwareUpdateRequired;

            LoggerUtil.LogExit();
            return psaMigrationQueueCheckInfo;
        }

        /// <summary>
        /// Checks whether the print queue is present in the HPSmart carousel
        /// </summary>
        /// <param name="PSAprintQueue">Print Queue to Validate</param>
        /// <param name="printerUuid">Printer uuid to used in HPSmart launch Url for PSA flow Usage</param>
        /// <returns>true if the printer was found in the carousel</returns>
        private bool isPQAvailableInHPSmartCarousal(PrintQueue PSAprintQueue, string printerUuid)
        {
            // Blocks on the async carousel lookup; an exception from it is not caught here and
            // reaches the handler in RunAllTests.
            LoggerUtil.LogEntry();

            HpSmartAppConfigInfoResponse hPSmartAppConfigInfoResponse = null;

            Task.Run(async () =>
            {
                hPSmartAppConfigInfoResponse = await IsPrinterExistsInHPSmartCarousel(printerUuid, PSAprintQueue.ModelName, PSAprintQueue.PortIpAddress);
            }).Wait();

            // True only when jobQueueFound is true; a null response or null settings give false.
            bool result = hPSmartAppConfigInfoResponse?.psdrConfigSettings?.jobQueueFound == true;
            LoggerUtil.LogInfo($"IsPrinterFoundInCarouselPSAFlow={result}");

            LoggerUtil.LogExit();
            return result;
        }

        /// <summary>
        /// Queries WMI and returns the first non-empty user property; returns an empty string when
        /// none is found or the query fails.
        /// </summary>
        private string GetLoggedInUserName()
        {
            string userName = "";
            try
            {
                var scope = new ManagementScope(PrintHealthMonitorConstants.ManagementScopePath);
                var query = new ObjectQuery(PrintHealthMonitorConstants.LoggedInUserNameQuery);
                using var searcher = new ManagementObjectSearcher(scope, query);
                using var results = searcher.Get();

                foreach (var computerSystem in results)
                {
                    // A null property makes ToString throw, which is caught; by then userName is
                    // still empty, because the loop stops at the first non-empty value.
                    userName = computerSystem[PrintHealthMonitorConstants.UserPropertyName].ToString();
                    if (userName != "")
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogInfo("current logged in user name is = [" + userName + "]");

            return userName;

        }


        /// <summary>
        /// Returns the telemetry interval in hours, kept within 1 to 100, with 5 as the default.
        /// </summary>
        private int GetTelemetrySendingFrequency(string psdrMonitorConfigJson)
        {
            int telemetrySendFrequencyInHrs = 5;
            try
            {
                // A missing key, invalid JSON or a non-integer value throws, and the method
                // returns the default of 5.
                telemetrySendFrequencyInHrs = JObject.Parse(psdrMonitorConfigJson)["telemetrySendingFrequency"].ToObject<int>();

                // Out-of-range values revert to 5, e.g. 0 or 150 gives 5, while 24 is kept.
                if (telemetrySendFrequencyInHrs < 1 || telemetrySendFrequencyInHrs > 100)
                {
                    LoggerUtil.LogInfoWithContext2($"TSFreqOutOfRange: {telemetrySendFrequencyInHrs}");
                    telemetrySendFrequencyInHrs = 5;
                }

                LoggerUtil.LogInfo($"TelemetrySendingFrequency: {telemetrySendFrequencyInHrs}");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "GetTelSndFrqEx");
            }
            return telemetrySendFrequencyInHrs;
        }

        /// <summary>
        /// Reads the execution policy from the config JSON and returns 0 when it cannot be read.
        /// </summary>
        private uint GetMonitorExecutionPolicy(string psdrMonitorConfigJson)
        {
            uint monitorExecutionPolicy = 0;
            try
            {
                // A missing key or a value that can't convert to uint throws and leaves the
                // default of 0.
                monitorExecutionPolicy = JObject.Parse(psdrMonitorConfigJson)["psdrMonitorExecutionPolicy"].ToObject<uint>();

                LoggerUtil.LogInfo($" mnitorExecutionPolicy : {monitorExecutionPolicy}");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "GtMepEx");
            }
            return monitorExecutionPolicy;
        }

    }
}
