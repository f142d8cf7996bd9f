/*
 * Keeps the print queue's recorded target printer pointed at the address that printer now reports,
 * and drives the periodic monitor work. ExecuteMonitorTask runs the tests; when the queue is
 * installed and its upgrade date is not the same day, it reads the queue's UUID and IP with
 * "GetUPB", validates the IP, looks that UUID up in onlinePrinters, and writes back with "SetUPB"
 * only when the address differs, then upgrades the driver and records the time.
 * ConfigurePsdrMonitorWithWebJsonSettings fetches app config with retries, merges JSON and
 * registry policy values into it, and initializes psdr. The state shared across methods includes
 * psdr, onlinePrinters, isRQueueInstalled, the *Ftp policy fields and the trigger flags.
 */
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Hp.PrintScanDoctor.FunctionProvider;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.Shared.Utils;
using Hp.PrintScanDoctor.Issues.Utils;

namespace IXVEVO.PrinterHealthMonitor
{
    /// <summary>
    /// class LordaZa
    /// </summary>
    partial class LordaZa
    {

#region: Class public methods

        /// <summary>
        /// Function to get the MEP from registry
        /// </summary>
        /// <returns> MEP value </returns>
        private uint GetMonitorExecutionPolicyFromRegistry()
        {
            // Default returned when no cell contains "MEP" or when anything below throws.
            uint mepFromRegistry = 0x2;
            try
            {
                // The info string is treated as ';'-separated cells of the form key=value.
                var commonDiagArray = psdr.GetCommonDiagInfo().Split(';');
                foreach (string cellValue in commonDiagArray ?? Enumerable.Empty<string>())
                {
                    // Substring match, so every matching cell overwrites the previous value and
                    // the last one wins; for "A=1;MEP=3" the result is 3.
                    if (cellValue.Contains("MEP"))
                    {
                        // A matching cell without '=' or with a non-numeric value throws; the
                        // catch then returns whatever value was set before that cell.
                        mepFromRegistry = Convert.ToUInt32(cellValue.Split('=')[1]);
                    }
                }
            }
            catch (Exception)
            {
            }
            return mepFromRegistry;
        }

        /// <summary>
        /// Function to validate the IP Address
        /// </summary>
        /// <param name="ipAddress">The IP address of the device.</param>
        /// <param name="IsIpV4Address">True if the IP address is V4 else false</param>
        /// <returns>True if the IP address is valid else false.</returns>
        static internal bool ValidateIPAddress(string ipAddress, ref bool IsIpV4Address)
        {
            LoggerUtil.LogEntry();
            var result = false;
            // Reset first so that every rejection path leaves the flag false.
            IsIpV4Address = false;
            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                // remove whitespaces from both sides.
                ipAddress = ipAddress.Trim();
                IPAddress parsedAddress = IPAddress.None;
                string[] ipAddressArray = ipAddress.Split('.');
                // Only strings with exactly four dot-separated parts, or with a colon, are parsed
                // at all; "10.0.0" is rejected without parsing, while "::1" goes on to TryParse.
                if (4 == ipAddressArray.Length || ipAddress.Contains(":"))
                {
                    result = IPAddress.TryParse(ipAddress, out parsedAddress);
                    if (result && 4 == ipAddressArray.Length)
                    {
                        IsIpV4Address = true;
                        LoggerUtil.LogInfo($"IsIpV4Address={IsIpV4Address}");
                    }
                }
            }
            LoggerUtil.LogExit($"result={result}");
            return result;
        }
        /// <summary>
        /// Method to get Rqueue target printer UUID ad Ip
        /// </summary>
        /// <param name="targetPrinterUuid">The Rqueue target printer UUID</param>
        /// <param name="targetPrinterIpAddress">The Rqueue target printer IP address</param>
        private void GetRqueueTargetPrinterIpAndUuid(ref string targetPrinterUuid, ref string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();
            // Request naming the queue and the two properties to read; their values are left
            // empty.
            string cmdParameter = @"<PARAM>
  <QUEUE>HP Smart Printing</QUEUE>
  <PROPERTIES>
     <PROPERTY name=""JobLocalNW_Device_IPAddress""></PROPERTY>
     <PROPERTY name=""JobCloudPrinterUUID""></PROPERTY>
  </PROPERTIES>
</PARAM>";
            // Outputs are cleared first, so a failed command or parse leaves empty strings, which
            // UpdateRQueueUUIDAndIPAddress treats as nothing to update.
            targetPrinterUuid = "";
            targetPrinterIpAddress = "";
            try
            {
                string result = new HallasanProvider().RunCommand("GetUPB", cmdParameter);
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfo("GetUPB returns [" + result + "]");

                // A malformed or empty response makes Parse throw, which is logged by the catch
                // below.
                XElement parentElement = XElement.Parse(result);
                // Takes every descendant under the elements named by RootPropertyName, so each
                // property element is matched by its attribute rather than by its position.
                var properties = parentElement?.Descendants(RootPropertyName).Descendants();
                if (null != properties)
                {
                    // If no property carries the matching attribute value, FirstOrDefault yields
                    // null and the output becomes null rather than empty.
                    targetPrinterIpAddress = properties.Where(property => property?.Attribute(PropertyAttributeName)?.Value == rQueueTargetPrinterIpAddressPropertyName)?.FirstOrDefault()?.Value?.Trim();
                    targetPrinterUuid = properties.Where(property => property?.Attribute(PropertyAttributeName)?.Value == rQueueTargetPrinterUuidPropertyName)?.FirstOrDefault()?.Value?.Trim();
                }
            }
            catch (Exception ex)
            {
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogException(ex, "Failed to run GetUPB command");
            }
            Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfo($"targetPrinterUuid={targetPrinterUuid}, targetPrinterIpAddress={targetPrinterIpAddress}");
        }

        /// <summary>
        /// Method to find a Rqueue target printer Ip adddress in online printer list
        /// </summary>
        /// <param name="targetPrinterUuid">The Rqueue target printer UUID</param>
        /// <param name="targetPrinterIpAddress">The Rqueue target printer IP address</param>
        /// <param name="IsTargetPrinterAddressIpV4">if true, dtargetPrinterIpAddress holds an IpV4 address else holds otherwise</param>
        /// <returns>True if the Rqueue target printer Ip address is changed else false.</returns>
        private bool PerformRqueueTargetPrinterUuidAndIpMatch(ref string targetPrinterUuid, ref string targetPrinterIpAddress, bool IsTargetPrinterAddressIpV4)
        {
            LoggerUtil.LogEntry();
            string onlinePrinterIpAddress = "";
            bool changed = false;
            try
            {
                // A null list means no candidates, so the method returns false.
                foreach (Device printer in onlinePrinters ?? Enumerable.Empty<Device>())
                {
                    // UUIDs are compared case-insensitively; only the first match is used because
                    // every branch below breaks.
                    if (targetPrinterUuid.ToLower().Equals(printer.Uuid.ToLower()))
                    {
                        LoggerUtil.LogInfo($"Found UUId match for targetPrinterUuid. Online printer: [{printer.ModelName}][{printer.IpAddress}][{printer.Uuid}]");
                        onlinePrinterIpAddress = printer.IpAddress;
                        bool IsOnlinePrinterIpAddressV4 = false;
                        // Only the IPv4 flag is used here; the validity result is ignored.
                        ValidateIPAddress(onlinePrinterIpAddress, ref IsOnlinePrinterIpAddressV4);
                        LoggerUtil.LogInfo($"IsOnlinePrinterIpAddressV4 [{IsOnlinePrinterIpAddressV4}]");

                        // The stored and reported addresses are of different families, so the
                        // printer's address of the stored family is taken instead, keeping the
                        // comparison below like for like.
                        if (!IsTargetPrinterAddressIpV4 && IsOnlinePrinterIpAddressV4)
                        {
                            onlinePrinterIpAddress = printer.Ipv6Address;
                            break;
                        }

                        if (IsTargetPrinterAddressIpV4 && !IsOnlinePrinterIpAddressV4)
                        {
                            onlinePrinterIpAddress = printer.Ipv4Address;
                            break;
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the scan, but an address already captured is still compared
                // below.
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogException(ex, "");
            }

            // Empty means no UUID match or no address reported, so the stored address is kept and
            // false is returned.
            if (!string.IsNullOrWhiteSpace(onlinePrinterIpAddress))
            {
                LoggerUtil.LogInfo($"targetPrinterIpAddress={targetPrinterIpAddress}, onlinePrinterIpAddress={onlinePrinterIpAddress}");

                if (!targetPrinterIpAddress.ToLower().Equals(onlinePrinterIpAddress.Trim().ToLower()))
                {
                    targetPrinterIpAddress = onlinePrinterIpAddress.Trim();
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfoWithContext3("targetPrinterIpAddress changed to", targetPrinterIpAddress);
                    changed = true;
                }
            }

            LoggerUtil.LogExit($"result={changed}");
            return changed;
        }

        /// <summary>
        /// Method to set Rqueue target printer UUID ad Ip.
        /// </summary>
        /// <param name="targetPrinterUuid">The Rqueue target printer UUID</param>
        /// <param name="targetPrinterIpAddress">The Rqueue target printer IP address</param>
        private void SetRqueueTargetPrinterIpAndUuid(string targetPrinterUuid, string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();
            // Values are escaped with SecurityElement.Escape so characters such as & or < cannot
            // break the XML; a space precedes each value, which the Trim in
            // GetRqueueTargetPrinterIpAndUuid removes when the values are read back.
            string cmdParameter = $@"<PARAM>
<QUEUE>HP Smart Printing</QUEUE>
  <PROPERTIES>
     <PROPERTY name=""JobLocalNW_Device_IPAddress""> {SecurityElement.Escape(targetPrinterIpAddress)}</PROPERTY>
     <PROPERTY name=""JobCloudPrinterUUID""> {SecurityElement.Escape(targetPrinterUuid)}</PROPERTY>
  </PROPERTIES>
</PARAM>";
            try
            {
                // Failures are only logged, and the caller gets no result, so a failed write is
                // not retried in this run.
                string result = new HallasanProvider().RunCommand("SetUPB", cmdParameter);
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfo("SetUPB returns [" + result + "]");
            }
            catch (Exception ex)
            {
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogException(ex, "Failed to run SetUPB command");
            }
        }


        /// <summary>
        /// Method to update the RQueue UUID and IP address
        /// </summary>
        private void UpdateRQueueUUIDAndIPAddress()
        {
            LoggerUtil.LogEntry();
            string targetPrinterUuid = null;
            string targetPrinterIpAddress = null;
            bool IsTargetPrinterAddressIpV4 = false;

            // Get Upb
            GetRqueueTargetPrinterIpAndUuid(ref targetPrinterUuid, ref targetPrinterIpAddress);
            // if null: no printer associated with version, abort changing
            if (string.IsNullOrWhiteSpace(targetPrinterUuid) || string.IsNullOrWhiteSpace(targetPrinterIpAddress))
            {
                // Either value missing means there is nothing to compare, so no write happens.
                return;
            }

            // if not null: we have a printer. Proceed to IP check
            // Check if target IP address is IPV4
            if (!ValidateIPAddress(targetPrinterIpAddress, ref IsTargetPrinterAddressIpV4))
            {
                // An address that fails validation is left untouched rather than replaced.
                LoggerUtil.LogInfo("Invalid ip addresss");
                return;
            }
            LoggerUtil.LogInfo($"IstargetPrinterAddressIpV4 [{IsTargetPrinterAddressIpV4}]");

            // Check if IP address has changed
            if (PerformRqueueTargetPrinterUuidAndIpMatch(ref targetPrinterUuid, ref targetPrinterIpAddress, IsTargetPrinterAddressIpV4))
            {
                // If IP address has changed, set new IP 
                SetRqueueTargetPrinterIpAndUuid(targetPrinterUuid, targetPrinterIpAddress);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Method to run monitor Task
        /// </summary>
        private void ExecuteMonitorTask()
        {
            LoggerUtil.LogEntry();
            //Run PsdrTestSuite
            RunAllTests();

            // for hallasan
            LoggerUtil.LogInfoWithContext($"RQExists={isRQueueInstalled}");
            // We execute the code inside below "if block" if there is at least one printer assigned to R queue
            if (isRQueueInstalled)
            {
                // Limits the IP refresh and driver upgrade to once per day, based on the date
                // returned for rQueueFriendlyName.
                if (!TaskSchedulerUtil.IsSameDay(GetRQUpgradeDate(rQueueFriendlyName), false))
                {
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfoWithContext2("UpRQIpUid");
                    UpdateRQueueUUIDAndIPAddress();
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfoWithContext2("UpgrdSD");
                    psdr.UpgradeSmartDriver();
                    // Recorded after both steps, so a later run on the same day takes the skip
                    // branch even if those steps logged failures.
                    SetLastRQUpgradeTime();
                }
                else
                {
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfoWithContext2("SkipUpgrdSD");
                }
            }
            else // RQ is not installed
            {
                // GetSmartPrintingRequired
                var psdrResponse = psdr.GetSmartPrintingRequired();
                // A driver is installed only when the response exists, reports Success and says
                // smart printing is required; a null response counts as not required.
                if (psdrResponse != null && psdrResponse.Result == PsdrResult.Success && psdrResponse.SmartPrintingRequired)
                {
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfoWithContext2("DoSDInst");
                    psdr.InstallSmartDriver(null); // Install recommended SD
                }
                else
                {
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfoWithContext2("SkipSDInst");
                }
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Method to Clean up the Monitor Task
        /// </summary>
        private void ClenupMonitorTask()
        {
            // Order matters: unregister first, then uninstall, then Environment.Exit ends the
            // process; an exception before the exit is logged and control returns to the caller.
            try
            {
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfo("HP Smart is un-installed. Self deleting the Printer Health Monitor Task.");
                // The null-conditional operators let the status be logged even when no response
                // object comes back.
                var psdrResponse = psdr.UnregisterMonitorService(false);
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfo($"Unregistering Monitor Service status ={psdrResponse?.Result}, Message = {psdrResponse?.Message}");
                psdr.UnInstallNTServiceAndMonitor();
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfo("Exiting PSDr Monitor.");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogException(ex, "Failed to do self-deletion. Exiting.");
            }
        }

        /// <summary>
        /// Configure Psdr monitor with Web Json settings
        /// </summary>
        private void ConfigurePsdrMonitorWithWebJsonSettings()
        {
            LoggerUtil.LogEntry();
            try
            {
                AppService.HpSmartAppConfigInfoResponse HpConfigInfo = null;
                // Up to three attempts, with a 3-second sleep after each failed one, including the
                // last, so the worst case waits about 9 seconds.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    HpConfigInfo = GetAppConfigInfoFromHPSmart();
                    // An attempt succeeds only with a non-null response whose UUID is non-blank
                    // and differs from the fixed value; a null psdrConfigSettings throws here and
                    // goes to the outer catch.
                    if (HpConfigInfo != null && !string.IsNullOrWhiteSpace(HpConfigInfo.psdrConfigSettings.hpSmartAppDeployedUUID) && !HpConfigInfo.psdrConfigSettings.hpSmartAppDeployedUUID.Equals("12345678-1234-1234-1234-123456780002"))
                    {
                        break;
                    }
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfoWithContext2("DuidFetchFailed");
                    Thread.Sleep(3000);
                }

                // After three failures HpConfigInfo still holds the last fetched result, which may
                // be null.
                if (HpConfigInfo != null && HpConfigInfo.psdrConfigSettings != null)
                {
                    // The installed version reported to psdr is overwritten with a fixed string.
                    HpConfigInfo.psdrConfigSettings.psdrMonitorInstalledVersion = "12.4.0.1155";
                }
                string psdrMonitorConfigJson = Hp.PrintScanDoctor.Issues.Utils.CommonUtil.GetPsdrConfigurationInfo();
                uint userOptInValueFromRegistry = CommonUtil.GetTelemetrySendPolicyFromRegistry();
                uint sngtFromRegistry = CommonUtil.GetStopNextgenTmtryPolicyFromRegistry();

                // For Hallasan TmpTextFile Changes
                regPsdrLibVersion = Hp.PrintScanDoctor.Issues.Utils.CommonUtil.GetPsdrVersionFromRegistry();

                if (!string.IsNullOrWhiteSpace(psdrMonitorConfigJson))
                {
                    Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogInfo("psdrMonitorConfigJson=" + psdrMonitorConfigJson);

                    mepFtp = GetMonitorExecutionPolicy(psdrMonitorConfigJson);
                    dcpFtp = CommonUtil.GetDriverCheckPolicy(psdrMonitorConfigJson);
                    tspFtp = Hp.PrintScanDoctor.Issues.Utils.CommonUtil.GetTelemetrySendingPolicy(psdrMonitorConfigJson);
                    sngtFtp = CommonUtil.GetStopNextgenTmtryPolicy(psdrMonitorConfigJson);

                    // Opt-in is forced off when tspFtp is 1, or when tspFtp is 2, the registry
                    // opt-in is 1 and the fixed version string starts with the registry version;
                    // for example, registry "12.4" matches and "12.5" does not.
                    if (1u == tspFtp || (2u == tspFtp && 1 == userOptInValueFromRegistry && "12.4.0.1155".StartsWith(regPsdrLibVersion))) // For hallasan temorary chnages
                    {
                        HpConfigInfo.psdrConfigSettings.userOptInValue = false;
                    }

                    //telemetrySendingFrequency updation
                    HpConfigInfo.psdrConfigSettings.telemetrySendingFrequency = GetTelemetrySendingFrequency(psdrMonitorConfigJson);

                    // A policy value of 2 is passed to psdr as 0; any other value, such as 1,
                    // passes through unchanged.
                    HpConfigInfo.psdrConfigSettings.stopNextGenTelemetry = sngtFtp == 2u ? 0 : sngtFtp;
                    // Initialization comes after all settings are adjusted, so psdr sees the final
                    // values.
                    psdr.Initialize(HpConfigInfo.psdrConfigSettings);
                    // Scheduled tasks are created or updated only when the JSON contains the text
                    // "taskList".
                    if (psdrMonitorConfigJson.Contains("taskList"))
                    {
                        psdr.CreateOrUpdateScheduledTask(psdrMonitorConfigJson);
                    }
                }
                else
                {
                    // With no JSON config, the registry value is used instead, with the same
                    // 2-to-0 mapping.
                    HpConfigInfo.psdrConfigSettings.stopNextGenTelemetry = sngtFromRegistry == 2u ? 0 : sngtFromRegistry;
                    // tspFtp is not read again on this path, so it keeps whatever value the field
                    // already had.
                    if (2u == tspFtp && 1 == userOptInValueFromRegistry && "12.4.0.1155".StartsWith(regPsdrLibVersion)) // For hallasan temorary chnages
                    {
                        HpConfigInfo.psdrConfigSettings.userOptInValue = false;
                    }
                    HpConfigInfo.psdrConfigSettings.telemetrySendingFrequency = 5;
                    psdr.Initialize(HpConfigInfo.psdrConfigSettings);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null HpConfigInfo reaching the property writes above,
                // skips psdr initialization for this run.
                Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogException(ex);
            }
            LoggerUtil.LogExit();
        }
        
        /// <summary>
        /// Method to Update the trigger flags
        /// </summary>
        private void TryUpdateTriggerFlags()
        {
            try
            {
                // Checks run in a fixed priority order, and at most one flag is set per call: the
                // first check that returns true wins. Flags are only set here, never cleared, and
                // an exception from one check stops the checks after it.
                if (IsPrintJobTrigger())
                {
                    printJobTrigger = true;
                }
                else if (IsAddPrinterTrigger())
                {
                    addPrinterTrigger = true;
                }
                else if (IsNWConnectTrigger())
                {
                    nwConnectTrigger = true;
                }
                else if (IsDriverMissingForDiscoveredDevice())
                {
                    isDriverMissing = true;
                }
                else if (IsPortChangeTrigger())
                {
                    portChangeTrigger = true;
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
        }
#endregion: Class public methods
    }
}
