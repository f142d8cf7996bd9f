/*
 * Asks another app package, through a Windows app service connection, for configuration settings
 * and returns them wrapped with a status string. FetchAppConfigInfoFromHPSmart opens the
 * connection, sends one command message, parses four reply fields into a PsdrConfigSettings, and
 * disposes the connection on every exit path. Status starts as Success. It becomes the connection
 * status name when opening fails, or Failure when an exception is thrown, so callers must check
 * Status before trusting the settings.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Hp.PrintScanDoctor.Shared.Utils;
using Constants = Hp.PrintHealthMonitor.Constants;

namespace IXVEVO.PrinterHealthMonitor.AppService
{
    /// <summary>
    /// Result of a configuration or lookup request. The settings object is created up front, so
    /// callers and the exit log can read its fields even when the request fails.
    /// </summary>
    internal class HpSmartAppConfigInfoResponse
    {
        public Hp.PrintScanDoctor.Enums.PsdrConfigSettings psdrConfigSettings { get; set; }
        public string Status { get; set; }
        public HpSmartAppConfigInfoResponse()
        {
            psdrConfigSettings = new Hp.PrintScanDoctor.Enums.PsdrConfigSettings();
            Status = Constants.PrintHealthMonitorConstants.Success;
        }
    }

    internal class HpSmartAppToastMessageInvokeResponse
    {
        public string Status { get; set; }
        public Boolean InvokeToastNotification { get; set; }
        /// <summary>
        /// Defaults to Success with no toast, so a response that is never filled in reports success
        /// without a notification.
        /// </summary>
        public HpSmartAppToastMessageInvokeResponse()
        {
            InvokeToastNotification = false;
            Status = Constants.PrintHealthMonitorConstants.Success;
        }
    }

    internal static class AppServiceClient
    {
        /// <summary>
        /// Shared by all calls. Each call replaces it with a new connection, which the finally
        /// block disposes.
        /// </summary>
        private static AppServiceConnection connection = null;

        public static async Task<HpSmartAppConfigInfoResponse> FetchAppConfigInfoFromHPSmart()
        {
            LoggerUtil.LogEntry();
            var result = new HpSmartAppConfigInfoResponse();
            try
            {
                connection = new AppServiceConnection
                {
                    AppServiceName = Constants.PrintHealthMonitorConstants.UCDEAppServiceName,
                    PackageFamilyName = Constants.PrintHealthMonitorConstants.HPSmartPackageFamilyName
                };
                connection.RequestReceived += Connection_RequestReceived;
                connection.ServiceClosed += Connection_ServiceClosed;
                // Any status other than Success, such as AppUnavailable, is stored by its enum
                // name and the settings keep their defaults. The finally block still disposes the
                // connection after this early return.
                var status = await connection.OpenAsync();
                if (status != AppServiceConnectionStatus.Success)
                {
                    result.Status = status.ToString();
                    return result;
                }
                var message = new ValueSet
                {
                    { Constants.PrintHealthMonitorConstants.Command, Constants.PrintHealthMonitorConstants.CommandParameter }
                };
                AppServiceResponse response = await connection.SendMessageAsync(message);
                if (response != null)
                {
                    // Text is lowered before comparing, so True or TRUE gives true and any other
                    // text gives false. A null value or absent key throws, and the catch turns
                    // that into Failure.
                    result.psdrConfigSettings.userOptInValue = response.Message["userOptInValue"].ToString().ToLower().Equals("true");
                    result.psdrConfigSettings.hpSmartAppDeployedUUID = response.Message?["hpSmartAppDeployedUUID"].ToString();
                    result.psdrConfigSettings.hpSmartInstalledVersion = response.Message?["hpSmartVersion"].ToString();
                    // Spaces are stripped before the case-sensitive Enum.Parse, so "Some Name"
                    // must match a member named SomeName. Unknown text throws and sets Failure,
                    // but the fields parsed above stay filled.
                    result.psdrConfigSettings.hpSmartAppStackType = (Hp.PrintScanDoctor.Enums.StackType)Enum.Parse(typeof(Hp.PrintScanDoctor.Enums.StackType), response.Message?["hpSmartAppStackType"].ToString().Replace(" ", string.Empty));
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
                result.Status = Constants.PrintHealthMonitorConstants.Failure;
            }
            finally
            {
                // Also runs after the early return and after any exception.
                connection?.Dispose();
            }
            // When the request failed before parsing, these are the PsdrConfigSettings defaults.
            LoggerUtil.LogExit($"OptInChoice = {result.psdrConfigSettings.userOptInValue}, AppDeployedUuid = {result.psdrConfigSettings.hpSmartAppDeployedUUID}, HPSmartInstalledVersion = {result.psdrConfigSettings.hpSmartInstalledVersion}, HPSmartAppStackType = {result.psdrConfigSettings.hpSmartAppStackType}");
            return result;
        }

        /// <summary>
        /// Both handlers are attached before opening and ignore their events, so an incoming
        /// request or a closed service never changes the result.
        /// </summary>
        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
        }

        private static void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
        }
    }
}
