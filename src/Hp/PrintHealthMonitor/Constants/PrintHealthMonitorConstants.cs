/*
 * Holds string and integer constants shared by the monitor. They cover app package family names,
 * app service names, message keys and command values for requests to another app, and a cleanup
 * batch script template. They also cover logging and user lookup settings, and registry and
 * printer queue text. Success and Failure are the status strings written into response objects.
 */
namespace Hp.PrintHealthMonitor.Constants
{
    internal static class PrintHealthMonitorConstants
    {
        public const string HPSmartPackageFamilyName = "AD2F1837.HPPrinterControl_v10z8vjag6ke6";
        public const string MockAppPackageFamilyName = "SampleHPSmartHybridApp_v10z8vjag6ke6";

        public const string BatchFileName = "cleanup.bat";
        /// <summary>
        /// Template for cleanup.bat, where {0} is a directory path. F starts at -1, and rd /s /q
        /// runs before each increment with a one-second wait, so the directory gets up to 201
        /// removal attempts. The script then deletes itself through %0.
        /// </summary>
        public const string BatchFileCommand = "@echo off\nset /a F=-1\n:loop\nrd /s /q \"{0}\"\nset /a F += 1\nif %F% LSS  200 TIMEOUT /T 1\nif %F% LSS  200  GOTO loop\nrd /s /q %0";


        public const string File_Logging_Envirounment_VarirableName = "ENABLE_PSDR_LOGGING";
        /// <summary>
        /// Format string: {0} and {1} are filled in ahead of the fixed file name.
        /// </summary>
        public const string TempLogFileName = "{0}{1}mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt";
        public const string LoggedInUserNameQuery = "SELECT * FROM Win32_ComputerSystem";
        public const string UserPropertyName = "UserName";
        public const string ManagementScopePath = @"\\.\root\cimv2";
        public const string ImpersonateProcess = "explorer";


        /// <summary>
        /// The configuration request and the carousel lookup both use this service name; the
        /// toast request uses HpSmartAppServiceName.
        /// </summary>
        public const string UCDEAppServiceName = "InProcessAppService";
        public const string HpSmartAppServiceName = "AIPluginAppService";
        public const string Command = "Command";
        /// <summary>
        /// Sent under the Command key to request configuration settings.
        /// </summary>
        public const string CommandParameter = "GET_SMART_APP_CONFIG_INFO";
        public const string Result = "Result";
        public const string Failure = "Failure";
        public const string Success = "Success";
        public const string WSD_SCAN_ONLY = "Scan Only -";
        public const string WSD_DO_NOT_DEL_NEEDED = "DO NOT DELETE - Needed for ";

        public const int MAX_RETRIES = 3;
        public const string UUID = "Uuid";
        public const string ModelName = "ModelName";
        public const string IPAddress = "IPAddress";
        /// <summary>
        /// Command value for the carousel lookup, sent together with the UUID, ModelName and
        /// IPAddress keys.
        /// </summary>
        public const string JobQueueFound = "IS_JOBQUEUE_FOUND";

        public const string InvokeToastMessage = "PSA_DRIVER_UPDATE_NOTIFICATION";
        public const string QueueName = "QueueName";
        public const string FirmWareUpdateRequired = "FirmWareUpdateRequired";
        public const string PushNotificationsRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
    }
}
