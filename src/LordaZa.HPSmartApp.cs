/*
 * Part of LordaZa handling two interactions with another app. LaunchSPT starts that app through a
 * protocol URI; when the launch fails, it records the failure in sptInfo and releases the BLE
 * device. IsPrinterExistsInHPSmartCarousel sends a printer's uuid, model name and IP address over
 * an app service connection and reports whether the other side found a matching job queue. The
 * lookup reuses HpSmartAppConfigInfoResponse but fills only jobQueueFound and Status.
 */
using Hp.PrintHealthMonitor.Constants;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.Shared.Utils;
using IXVEVO.PrinterHealthMonitor.AppService;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace IXVEVO.PrinterHealthMonitor
{
    internal partial class LordaZa
    {

        private async Task LaunchSPT(string protocolURI, string installedPrinterUuid, bool userOptInValue)
        {
            bool hpSmartLaunched = LaunchHPSmart(protocolURI);
            if (!hpSmartLaunched)
            {
                // Telemetry is captured before DisposeBleDevice runs, because matchedBleDevice is
                // passed in here. The diagnosis is then marked POSTCONDITION_FAILED and PLS=0 is
                // appended to the context.
                sptInfo.CapturePrinterBleTeleData(matchedBleDevice, false);
                DisposeBleDevice();
                sptInfo.DiagResult = PsdrResult.POSTCONDITION_FAILED.ToString();
                sptInfo.DiagContext.Append("PLS=0;");
                LoggerUtil.LogInfo($"Failed to launch HPSmart");
                LoggerUtil.LogExit();
            }
        }

        /// <summary>
        /// Method to identify whether printer exists in carousel or not 
        /// </summary>
        private async Task<AppService.HpSmartAppConfigInfoResponse> IsPrinterExistsInHPSmartCarousel(string uuid, string modelName, string ipAddress)
        {
            LoggerUtil.LogEntry();
            var result = new AppService.HpSmartAppConfigInfoResponse();
            try
            {
                using AppServiceConnection connection = new AppServiceConnection()
                {
                    AppServiceName = PrintHealthMonitorConstants.UCDEAppServiceName,
                    PackageFamilyName = PrintHealthMonitorConstants.HPSmartPackageFamilyName
                };
                connection.RequestReceived += Connection_RequestReceived;
                connection.ServiceClosed += Connection_ServiceClosed;
                var status = await connection.OpenAsync();
                if (status != AppServiceConnectionStatus.Success)
                {
                    result.Status = status.ToString();
                    return result;
                }
                var message = new ValueSet();
                message.Add(PrintHealthMonitorConstants.Command, PrintHealthMonitorConstants.JobQueueFound);
                message.Add(PrintHealthMonitorConstants.UUID, uuid);
                message.Add(PrintHealthMonitorConstants.ModelName, modelName);
                message.Add(PrintHealthMonitorConstants.IPAddress, ipAddress);
                var response = await connection.SendMessageAsync(message);
                if (response != null)
                {
                    // The reply key IsJobQueueFound differs from the command value that was sent.
                    // Only the text true, in any letter case, sets the flag, and a null response
                    // leaves it unset. A null value or absent key throws and turns Status into
                    // Failure.
                    result.psdrConfigSettings.jobQueueFound = response.Message["IsJobQueueFound"].ToString().ToLower().Equals("true");
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, nameof(IsPrinterExistsInHPSmartCarousel));
                LoggerUtil.LogInfo("Exception occured while fetching the printer existance in HPSmart carousel");
                result.Status = PrintHealthMonitorConstants.Failure;
            }
            // When the lookup failed or returned nothing, this logs the unchanged default of
            // jobQueueFound.
            LoggerUtil.LogExit($"PrinterAvailableInHPSmartCarousel = {result.psdrConfigSettings.jobQueueFound}");
            return result;
        }
    }
}
