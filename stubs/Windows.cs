// Stand-in for the Windows runtime APIs the monitor calls (app-service connection to the
// companion app, value sets, toast notifier setting), which cannot be had here. The companion
// app is state.json "companionApp": a connection opens only to an installed package family name
// and one of its "services"; a message is answered by its Command from the app's state
// ("settings", "carousel"), and every message sent is recorded under "messages", each toast
// asked for under "toasts".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting { Enabled, DisabledForApplication, DisabledForUser }

    public class ToastNotifier
    {
        /// <summary>
        /// Read from state.json "toastSetting", Enabled when absent, where Windows reports the
        /// notification setting actually in force.
        /// </summary>
        public NotificationSetting Setting => Machine.Get(NotificationSetting.Enabled, "toastSetting");
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier() => new ToastNotifier();
    }
}

namespace Windows.ApplicationModel.AppService
{
    using Windows.Foundation;
    using Windows.Foundation.Collections;

    /// <summary>
    /// Only three of the Windows statuses; AppUnavailable, Unknown and the others never occur here.
    /// </summary>
    public enum AppServiceConnectionStatus { Success, AppNotInstalled, AppServiceUnavailable }

    public class AppServiceClosedEventArgs : EventArgs
    {
    }

    public class AppServiceRequestReceivedEventArgs : EventArgs
    {
    }

    public class AppServiceResponse
    {
        public ValueSet Message { get; set; } = new ValueSet();
    }

    public class AppServiceConnection : IDisposable
    {
        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }
        /// <summary>
        /// Never raised in this stub, unlike Windows, which raises it when the other endpoint sends
        /// a request.
        /// </summary>
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        bool open;

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            var status = !Machine.Get(new List<string>(), "installedApps").Contains(PackageFamilyName) ? AppServiceConnectionStatus.AppNotInstalled
                : !Machine.Get(new List<string>(), "companionApp", "services").Contains(AppServiceName) ? AppServiceConnectionStatus.AppServiceUnavailable
                : AppServiceConnectionStatus.Success;
            open = status == AppServiceConnectionStatus.Success;
            return Task.FromResult(status);
        }

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            if (!open) throw new InvalidOperationException("The connection is not open.");
            Machine.Append("messages", message, "companionApp");
            var reply = new ValueSet();
            switch (message["Command"] as string)
            {
                case "GET_SMART_APP_CONFIG_INFO":
                    foreach (var setting in Machine.Token("companionApp", "settings") as JObject ?? new JObject())
                        reply[setting.Key] = ((JValue)setting.Value).Value;
                    break;
                case "IS_JOBQUEUE_FOUND":
                    var uuid = message.TryGetValue("Uuid", out var u) ? u as string : null;
                    reply["IsJobQueueFound"] = Machine.Get(new List<string>(), "companionApp", "carousel").Any(c => string.Equals(c, uuid, StringComparison.OrdinalIgnoreCase));
                    break;
                case "PSA_DRIVER_UPDATE_NOTIFICATION":
                    Machine.Append("toasts", message, "companionApp");
                    reply["IsToastNotificationInvoked"] = true;
                    break;
            }
            return Task.FromResult(new AppServiceResponse { Message = reply });
        }

        public void Dispose()
        {
            // Disposing raises ServiceClosed here, whereas Windows raises it when the other
            // endpoint closes the connection.
            if (open) ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
            open = false;
        }
    }
}
