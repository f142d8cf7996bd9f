/*
 * Tests how the monitor picks print queues and matches them to online devices, which tests it runs
 * for each queue, the migration checks that decide whether a toast is shown, and the once-a-day
 * roam-queue work. Helpers append copies of the default state's first queue, or a bare roam queue,
 * before the run. The assertions read RunSingleTest actions, the companion app's toasts and
 * registry values from the state the run rewrote.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterHealthMonitor.Tests
{
    public class MonitorTaskTests
    {
        /// <summary>
        /// The friendly name of the default state's first queue, which StartTests shows is the
        /// queue diagnosed by default.
        /// </summary>
        const string NetworkQueue = "OfficeJet Pro 9010 (Network)";
        const string Uuid = "1c852a4d-b800-1f08-abcd-3c2af4a1b2c3";
        static string Today => DateTime.Today.ToString("dd-MM-yyyy");

        static JArray Queues(JObject state) => (JArray)state["queues"];

        /// <summary>
        /// Deep-clones so that edits to the copy leave queue 0 untouched. The copy is renamed, made
        /// non-default and appended at the end.
        /// </summary>
        static JObject CopyQueue(JObject state, string name)
        {
            var copy = (JObject)Queues(state)[0].DeepClone();
            copy["FriendlyName"] = name;
            copy["IsDefault"] = false;
            Queues(state).Add(copy);
            return copy;
        }

        /// <summary>
        /// A roam queue carries only a name, the roam flag and a driver name, with no port or
        /// address.
        /// </summary>
        static void AddRoamQueue(JObject state) =>
            Queues(state).Add(new JObject { ["FriendlyName"] = "HP Smart Printing", ["IsRoamQueue"] = true, ["DriverName"] = "HP Smart Printing" });

        [Fact]
        public void QueuesAreSelectedDefaultFirstAndEveryTestButDfSHRuns()
        {
            // Builds three queues: the original network queue (made non-default), a default copy
            // "Laser 107w" with its own container id, and the roam queue. It also adds an online
            // printer named "laser 107W", which differs from the copy's name only in case.
            var machine = new TestMachine(state =>
            {
                AddRoamQueue(state);
                var byName = CopyQueue(state, "Laser 107w");
                byName["ContainerID"] = "{00000000-0000-0000-0000-000000000107}";
                byName["IsDefault"] = true;
                state["queues"][0]["IsDefault"] = false;
                ((JArray)state["onlinePrinters"]).Add(new JObject { ["Uuid"] = "5e1f", ["FriendlyName"] = "laser 107W", ["Ipv4Address"] = "127.0.0.7", ["ConnectionType"] = "Network" });
            });
            machine.Start();

            var tests = machine.Actions("RunSingleTest");
            // Distinct keeps first appearances, so this checks the order in which queues were
            // diagnosed: the default queue first, then the others in list order.
            Assert.Equal(new[] { "Laser 107w", NetworkQueue, "HP Smart Printing" }, tests.Select(t => (string)t["queue"]).Distinct());
            // Fifteen matches the five tests of StartTests for each of the three queues, with DfSH
            // never among them.
            Assert.Equal(15, tests.Length);
            Assert.DoesNotContain(tests, t => (string)t["test"] == "DfSH");
            Assert.Equal($"Uuid={Uuid};IPv4Address=127.0.0.5;IPv6Address=;", (string)tests.First(t => (string)t["queue"] == NetworkQueue)["selectionInfo"]);
            Assert.Equal("Uuid=5e1f;IPv4Address=127.0.0.7;IPv6Address=;", (string)tests[0]["selectionInfo"]);
        }

        [Fact]
        public void UsbQueueOfANetworkDeviceIsRejected()
        {
            // Giving the network queue USB PnP data should be logged as NwDevUsbQ and stop every
            // test for it.
            var machine = new TestMachine(state => state["queues"][0]["PortNamePnPData"] = "USBPRINT\\HPOfficeJet_Pro_9010");
            var log = machine.Start();

            Assert.Contains("NwDevUsbQ", log);
            Assert.Empty(machine.Actions("RunSingleTest"));
        }

        /// <summary>
        /// Row one places first a "Laser 107w" queue with no port data. Row two gives it USB data
        /// but removes the first online printer's name. In both rows only the network queue is
        /// expected to be diagnosed, so the failure does not stop the loop.
        /// </summary>
        [Theory]
        [InlineData(null, "OfficeJet Pro 9010")]
        [InlineData("USBPRINT\\Laser107w", null)]
        public void QueueWithoutPortDataOrDeviceWithoutNameDoesNotStopTheOthers(string portPnPData, string deviceName)
        {
            var machine = new TestMachine(state =>
            {
                var first = CopyQueue(state, "Laser 107w");
                first["ContainerID"] = "{00000000-0000-0000-0000-000000000107}";
                first["PortNamePnPData"] = portPnPData;
                // Remove followed by Insert(0) moves the copy from the end of the list to the
                // front, so it is handled before the network queue.
                first.Remove();
                Queues(state).Insert(0, first);
                state["onlinePrinters"][0]["FriendlyName"] = deviceName;
            });
            machine.Start();

            Assert.Equal(new[] { NetworkQueue }, machine.Actions("RunSingleTest").Select(t => (string)t["queue"]).Distinct());
        }

        static void Migratable(JObject state)
        {
            // Adds a WSD-port copy "(Office)", gives it consent and a model entry in psa, and
            // turns notifications on and do-not-disturb off, so that the copy can pass every
            // migration check.
            CopyQueue(state, "OfficeJet Pro 9010 (Office)")["PortName"] = "WSD-5b1e1f3a-0003";
            state["psa"] = JObject.Parse("{ 'consent': { 'OfficeJet Pro 9010 (Office)': true }, 'models': [ { 'model': '3UK83A', 'minFirmware': '2501A', 'os': 'Windows 11' } ] }");
            state["notificationSettings"] = JObject.Parse("{ 'notificationsEnabled': true, 'doNotDisturbEnabled': false }");
        }

        [Fact]
        public void FirstQueuePassingTheMigrationChecksGetsTheToast()
        {
            var machine = new TestMachine(Migratable);
            machine.Start();

            // Single asserts that exactly one toast was sent, for the first queue that passes all
            // the checks.
            var toast = (JObject)machine.State["companionApp"]["toasts"].Single();
            Assert.Equal(Uuid, (string)toast["Uuid"]);
            Assert.Equal("OfficeJet Pro 9010", (string)toast["ModelName"]);
            Assert.Equal("OfficeJet Pro 9010 (Office)", (string)toast["QueueName"]);
            Assert.Equal("true", (string)toast["FirmWareUpdateRequired"]);
            var checks = machine.Actions("RunSingleTest").Select(t => (string)t["psaMigrationChecksInfo"]).Distinct();
            // Across all test requests exactly these two check strings appear, in first-seen
            // order: the short one stops at its first token, and the long one records every check,
            // including the two notification settings as 1 and 0.
            Assert.Equal(new[] { "UCV=0;", "MSM=1;FWU=1;queueSupportsMigration=1;notificationsEnabledInPC=1;doNotDisturbEnabledInPC=0;" }, checks);
        }

        [Theory]
        [InlineData("queues[0].IsNetworkConnected", "false", "PNC=0;")]
        [InlineData("queues[0].PortName", "'USB001'", "WSDQ=0;")]
        [InlineData("companionApp.carousel", "[]", "PEC=0;")]
        public void MigrationCheckFailingEarlyReachesTheTestRequest(string path, string value, string token)
        {
            // SelectToken follows the path into the state and Replace swaps that token in place.
            // For example, queues[0].PortName becomes 'USB001', which is expected to appear as
            // WSDQ=0; in every test request.
            var machine = new TestMachine(state => state.SelectToken(path).Replace(JToken.Parse(value)));
            machine.Start();

            Assert.All(machine.Actions("RunSingleTest"), t => Assert.Equal(token, (string)t["psaMigrationChecksInfo"]));
        }

        [Theory]
        [InlineData("{ 'notificationsEnabled': true, 'doNotDisturbEnabled': true }", null, "Enabled")]
        [InlineData(null, 0, "Enabled")]
        [InlineData(null, null, "DisabledForUser")]
        public void NotificationsOffOrDoNotDisturbSuppressTheToast(string serviceSettings, int? registryToastEnabled, string toastSetting)
        {
            // Row one turns do-not-disturb on. Rows two and three remove the notification
            // settings, leaving the registry ToastEnabled value 0 or the DisabledForUser toast
            // setting to suppress the toast.
            var machine = new TestMachine(state =>
            {
                Migratable(state);
                state["notificationSettings"] = serviceSettings == null ? null : JObject.Parse(serviceSettings);
                state["toastSetting"] = toastSetting;
            });
            const string key = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
            // This writes the real current-user registry, outside the machine folder, so the
            // finally block deletes the key even if Start throws. Passing false to
            // DeleteSubKeyTree avoids an exception when the key is absent, which is the case in
            // the rows that never create it.
            if (registryToastEnabled.HasValue) Registry.CurrentUser.CreateSubKey(key).SetValue("ToastEnabled", registryToastEnabled.Value);
            try
            {
                machine.Start();
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }

            // No toast is sent, yet queueSupportsMigration=1; still reaches a test request: only
            // the toast is suppressed, not the check.
            Assert.Null(machine.State["companionApp"]["toasts"]);
            Assert.Contains(machine.Actions("RunSingleTest"), t => ((string)t["psaMigrationChecksInfo"]).Contains("queueSupportsMigration=1;"));
        }

        static void RoamMachine(JObject state, string rqInfo)
        {
            AddRoamQueue(state);
            state["registry"]["rqInfo"] = new JObject { ["HP Smart Printing"] = rqInfo };
            state["registry"]["upb"] = new JObject { ["HP Smart Printing"] = new JObject { ["JobLocalNW_Device_IPAddress"] = "127.0.0.9", ["JobCloudPrinterUUID"] = Uuid } };
        }

        [Fact]
        public void RoamQueueTargetAddressIsRefreshedAndSmartDriverUpgraded()
        {
            var machine = new TestMachine(state => RoamMachine(state, "DRV=1;"));
            machine.Start();

            Assert.Equal("127.0.0.5", ((string)machine.State["registry"]["upb"]["HP Smart Printing"]["JobLocalNW_Device_IPAddress"]).Trim());
            Assert.Single(machine.Actions("UpgradeSmartDriver"));
            // RQU= followed by today's date is appended after the existing DRV=1; token.
            Assert.Equal($"DRV=1;RQU={Today};", (string)machine.State["registry"]["rqInfo"]["HP Smart Printing"]);
        }

        [Fact]
        public void RoamWorkIsSkippedOnTheSameDay()
        {
            // With RQU already set to today, the test expects neither SetUPB nor
            // UpgradeSmartDriver.
            var machine = new TestMachine(state => RoamMachine(state, $"RQU={Today};"));
            machine.Start();

            Assert.Empty(machine.Actions("SetUPB"));
            Assert.Empty(machine.Actions("UpgradeSmartDriver"));
        }

        [Fact]
        public void WithoutRoamQueueSmartDriverIsInstalledWhenRequired()
        {
            // The default state has no roam queue. With smartPrintingRequired set, the driver is
            // expected to be installed, not upgraded.
            var machine = new TestMachine(state => state["smartPrintingRequired"] = true);
            machine.Start();

            Assert.Single(machine.Actions("InstallSmartDriver"));
            Assert.Empty(machine.Actions("UpgradeSmartDriver"));
        }
    }
}
