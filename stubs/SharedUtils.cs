// Stand-in for the diagnostics library's shared utilities (Hp.PrintScanDoctor.Shared.Utils),
// which cannot be had here: the logger writes each line to stdout, the day check agrees with
// CommonUtil's date format, and the host's connection type comes from state.json.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Hp.PrintScanDoctor.Enums;
using Stubs;

namespace Hp.PrintScanDoctor.Shared.Utils
{
    public static class LoggerUtil
    {
        public static string SysPrntBleCtxInfo { get; set; } = "";

        static void Write(string level, string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {text}");

        public static void LogEntry(object marker = null, [CallerMemberName] string caller = "") => Write("ENTRY", $"{caller} {marker}");

        public static void LogExit(object message = null, [CallerMemberName] string caller = "") => Write("EXIT", $"{caller} {message}");

        public static void LogExitWithContext([CallerMemberName] string caller = "") => Write("EXIT", caller);

        public static void LogInfo(string message, string value = null) => Write("INFO", message + value);

        public static void LogInfoWithContext(string message) => Write("CTX", message);

        public static void LogInfoWithContext2(string message) => Write("CTX", message);

        public static void LogInfoWithContext3(string message, string value) => Write("CTX", message + value);

        public static void LogError(string message) => Write("ERROR", message);

        public static void LogException(Exception ex, string context = "") => Write("EXCEPTION", $"{context} {ex.GetType().Name}: {ex.Message}");

        public static void ForceSaveLog() => Console.Out.Flush();
    }

    public static class TaskSchedulerUtil
    {
        public const string DateFormat = "dd-MM-yyyy";

        /// <summary>True when the date (in DateFormat) is today; a blank or unreadable date is not.</summary>
        public static bool IsSameDay(string date, bool logDate)
        {
            var same = DateTime.TryParseExact(date, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) && day.Date == DateTime.Today;
            if (logDate) LoggerUtil.LogInfo($"IsSameDay({date})={same}");
            return same;
        }
    }

    public class SystemInfo
    {
        public static SystemInfo GetInstance() => new SystemInfo();

        public NetworkConnectionType GetConnectionType() => Machine.Get(NetworkConnectionType.None, "connectionType");
    }
}
