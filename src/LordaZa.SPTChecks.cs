/*
 * Decides whether a print job whose network printer the PC cannot reach should enter the SPT flow.
 * It runs a fixed chain of gates over the print queue, the PC's connection, the printer's protocol
 * flags and the printer's Bluetooth LE network summary. Each gate appends a code to
 * sptInfo.DiagContext, ending in =1 when passed and =0 (or SPT=2) otherwise, and then continues or
 * stops the timer and returns. The chain reads and writes fields shared across the partial class,
 * such as printJobInfo, printerInfo, sysBleInfo, blePrinters, matchedBleDevice and networkSummary.
 * Only a run that passes every gate sets sptInfo.IsSPTFlow, after capturing BLE telemetry and
 * releasing the matched device.
 */
namespace IXVEVO.PrinterHealthMonitor
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Linq;
    using System.Resources;
    using System.Collections.Concurrent;

    using Hp.PrintScanDoctor.Shared;
    using Hp.PrintScanDoctor.Shared.Utils;
    using Hp.PrintScanDoctor.Enums;
    using Hp.PrintScanDoctor.Helpers;
    using Hp.PrintScanDoctor.Issues.Utils;
    using IXVEVO.PrinterHealthMonitor.AppService;
    using Hp.DataCollection;
    using HP.Jarvis.Discovery.Ble;
    using HP.Jarvis.Discovery;
    using Newtonsoft.Json;
    using System.Management;

    internal partial class LordaZa
    {
        /// <summary>
        /// Every early return stops the timer and logs exit itself, so LogExit at the end runs only
        /// for the full pass or the exception path.
        /// </summary>
        private void PerformSPTChecks()
        {
            LoggerUtil.LogEntry();
            try
            {
                Stopwatch elapsedTimer = PsdrServiceHelper.StartTimer();
                // A fresh SPTInfo per call keeps DiagContext codes from a previous run out of this
                // run's trace.
                sptInfo = new SPTInfo();

                string printQueueType = printJobInfo.QueueData.IsRoamQueue ? "Roam Queue" : "MS Queue";
                LoggerUtil.LogInfo($"PrintQueueType={printQueueType}");
                // A roam queue ends the chain at once, so the context is just "MSQ=0;".
                if (printQueueType != "MS Queue")
                {
                    sptInfo.DiagContext.Append("MSQ=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("MSQ=1;");

                NetworkConnectionType systemConnectionType = SystemInfo.GetInstance().GetConnectionType();
                LoggerUtil.LogInfo($"SystemConnType = {systemConnectionType}");
                // Only a PC on Wi-Fi or wired networking can take part; any other connection type
                // stops here with SC=0.
                if (systemConnectionType != NetworkConnectionType.Wifi && systemConnectionType != NetworkConnectionType.Wired)
                {
                    sptInfo.DiagContext.Append("SC=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("SC=1;");

                if (printerInfo == null)
                {
                    sptInfo.DiagContext.Append("PI=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PI=1;");

                string printerConnectionType = printerInfo.GetPrinterConnectionType();
                LoggerUtil.LogInfo("PrinterConnType = " + printerConnectionType);
                // For a USB printer on a wired PC with an MS queue, the context ends as
                // "MSQ=1;SC=1;PI=1;PNU=0;".
                if (printerConnectionType == "USB")
                {
                    sptInfo.DiagContext.Append("PNU=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PNU=1;");

                // The printer counts as reachable if any one of the five protocol flags is set.
                // The chain only goes on when all of them are false, meaning the printer is not
                // answering over the network.
                bool isPrinterReachable = printerInfo.isIppSupported
                                        || printerInfo.isLedmSupported
                                        || printerInfo.isCdmSupported
                                        || printerInfo.isIoctlSupported
                                        || printerInfo.isPingSupported;
                LoggerUtil.LogInfo($"PingStatus = {isPrinterReachable}");
                if (isPrinterReachable)
                {
                    sptInfo.DiagContext.Append("PNR=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PNR=1;");

                // Runs the async BLE discovery on a thread-pool thread and blocks until it
                // completes; a failure inside surfaces from Wait as an AggregateException and
                // lands in the catch below.
                Task.Run(async () =>
                {
                    await GetSystemAndPrinterBleNwInfo();
                }).Wait();

                // sysBleInfo is read only after the discovery above has run, so that call must
                // stay before this check.
                LoggerUtil.LogInfo($"SystemBleState={sysBleInfo.State}");
                if (sysBleInfo.State != SystemBleState.SystemDeviceFound)
                {
                    sptInfo.DiagContext.Append("SBS=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("SBS=1;");

                printerUUID = CommonUtil.GetDevInfoPrinterUUID(printJobInfo.QueueData);
                LoggerUtil.LogInfo("PrinterUUID = " + printerUUID);

                // The match compares Guid.ToString(), which yields the lowercase hyphenated form,
                // with printerUUID as a string. If blePrinters is null or nothing matches,
                // matchedBleDevice ends up null.
                matchedBleDevice = blePrinters?.FirstOrDefault(x => x.DevInfo.Uuid.ToString() == printerUUID);

                if (matchedBleDevice == null)
                {
                    sptInfo.DiagContext.Append("BLE=0;");
                    LoggerUtil.LogInfo("Unable to get the matched ble device info");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("BLE=1;");

                // The summary is requested at most twice; the second request is made only when the
                // first returns null.
                networkSummary = CommonUtil.GetNWSummary(matchedBleDevice);

                if (networkSummary == null)
                {
                    networkSummary = CommonUtil.GetNWSummary(matchedBleDevice);
                }

                if (networkSummary == null)
                {
                    sptInfo.DiagContext.Append("NWS=0;");
                    LoggerUtil.LogInfo("Unable to get the printer network summary ");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("NWS=1;");

                Guid? bleDeviceID = matchedBleDevice?.Device?.Uuid;
                LoggerUtil.LogInfo($"Matched device BleID = {bleDeviceID}");
                LoggerUtil.LogInfo($"BleFormatVersion = {networkSummary.BleFormatVersion}");
                // A BleFormatVersion of 0 stops the chain with PBF=0.
                if (networkSummary.BleFormatVersion == 0)
                {
                    sptInfo.DiagContext.Append("PBF=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PBF=1;");
               
                LoggerUtil.LogInfo($"IsEthernetConnected = {networkSummary.IsEthernetConnected}");
                // A printer that reports an Ethernet link is not handled by this flow.
                if (networkSummary.IsEthernetConnected)
                {
                    sptInfo.DiagContext.Append("PNE=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PNE=1;");

                LoggerUtil.LogInfo("IsSPTEnabled=" + sptEnabled);
                bool result = false;
                // sptEnabled is a string: null or empty gives SPT=2, "false" gives SPT=0, and
                // "true" gives SPT=1. Any other text makes Convert.ToBoolean throw a
                // FormatException, which ends in the catch with Ex=1.
                if (string.IsNullOrEmpty(sptEnabled))
                {
                    sptInfo.DiagContext.Append("SPT=2;");
                    result = true;
                }
                else if (!Convert.ToBoolean(sptEnabled))
                {
                    sptInfo.DiagContext.Append("SPT=0;");
                    result = true;
                }
                else
                {
                    sptInfo.DiagContext.Append("SPT=1;");
                }

                // For SPT=0 or SPT=2 the printer must also support the ResetNetworkDefaults BLE
                // command; with SPT=1 this gate is skipped and no POC code is written.
                if (result)
                {
                    isResetNetworkDefaultsSupport = networkSummary.PeripheralOpnCapabilities.Supports(HpBlePeripheralOpnCapabilities.CommandType.ResetNetworkDefaults);
                    LoggerUtil.LogInfo($"SupportResetNetworkDefaults={isResetNetworkDefaultsSupport}");
                    if (!Convert.ToBoolean(isResetNetworkDefaultsSupport))
                    {
                        sptInfo.DiagContext.Append("POC=0;");
                        PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                        LoggerUtil.LogExit();
                        return;
                    }
                    sptInfo.DiagContext.Append("POC=1;");
                }

                LoggerUtil.LogInfo("WifiIpv4Address=" + networkSummary.WifiIpv4Address);
                LoggerUtil.LogInfo("WifiIpv6Address=" + networkSummary.WifiIpv6Address);
                LoggerUtil.LogInfo($"IsWifiConnected={networkSummary.IsWifiConnected}");
                // A printer already on Wi-Fi stops the chain, since this flow goes on only for a
                // printer without a Wi-Fi link.
                if (networkSummary.IsWifiConnected)
                {
                    sptInfo.DiagContext.Append("PNW=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PNW=1;");

                LoggerUtil.LogInfo($"WifiConnectionState={networkSummary.WifiConnectionState}");
                // Only the AssociationInProgress, PreConnectedToneLocked and Idle states pass; any
                // other Wi-Fi state stops with PCS=0.
                if (networkSummary.WifiConnectionState != HpBleNetworkConnectionState.AssociationInProgress
                    && networkSummary.WifiConnectionState != HpBleNetworkConnectionState.PreConnectedToneLocked
                    && networkSummary.WifiConnectionState != HpBleNetworkConnectionState.Idle)
                {
                    sptInfo.DiagContext.Append("PCS=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PCS=1;");

                // Once set here, the flag stays true even if the carousel check below fails.
                isDeviceBlinkingBlue = true;
                HpSmartAppConfigInfoResponse response = null;
                Task.Run(async () =>
                {
                    response = await IsPrinterExistsInHPSmartCarousel(printerUUID,
                                                                    printJobInfo.QueueData.ModelName,
                                                                    printJobInfo.QueueData.PortIpAddress);
                }).Wait();
                // A null response or null psdrConfigSettings is treated as not found, because
                // GetValueOrDefault turns a null bool into false.
                bool isPrinterFoundInCarousel = (response?.psdrConfigSettings?.jobQueueFound).GetValueOrDefault();
                LoggerUtil.LogInfo($"IsPrinterFoundInCarousel={isPrinterFoundInCarousel}");
                if (!isPrinterFoundInCarousel)
                {
                    // Only this gate records a DiagResult, so this failure can be told apart from
                    // the others by more than the context string.
                    sptInfo.DiagResult = PsdrResult.PrinterInCarousel.ToString();
                    sptInfo.DiagContext.Append("PEC=0;");
                    PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer);
                    LoggerUtil.LogExit();
                    return;
                }
                sptInfo.DiagContext.Append("PEC=1;");

                sptInfo.InitialPrintQueueStatus = printJobInfo.QueueData.Status;
                // Telemetry has to be captured from matchedBleDevice before DisposeBleDevice
                // clears that field.
                sptInfo.CapturePrinterBleTeleData(matchedBleDevice, true);
                DisposeBleDevice();

                sptInfo.IsSPTFlow = true;
                sptInfo.DiagContext.Append($"PTE={printPathTimeElapsed};");
                // Stopping the timer here adds the total check time to the context as the last
                // code on the success path.
                sptInfo.DiagContext.Append($"STE={PsdrServiceHelper.StopTimerAndGetTimeElapsed(elapsedTimer)};");
            }
            catch (Exception ex)
            {
                // Releases any BLE device matched before the failure, so the connection does not
                // outlive the run; the context gets "Ex=1" after whatever codes were already
                // written.
                DisposeBleDevice();
                sptInfo.DiagContext.Append("Ex=1");
                LoggerUtil.LogException(ex, "PerformSPTChecks");
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Safe to call when no device was matched, because each step uses null-conditional access.
        /// </summary>
        private void DisposeBleDevice()
        {
            LoggerUtil.LogEntry();
            // The device is disconnected before it is disposed.
            matchedBleDevice?.Disconnect();
            matchedBleDevice?.Dispose();
            // Clearing the field makes repeated calls do nothing, and later code sees no matched
            // device.
            matchedBleDevice = null;
            LoggerUtil.LogExit();
        }
    }
}
