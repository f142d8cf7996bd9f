/*
 * Tests that a monitor built on a TestMachine's JSON state (registry, config, event logs, printers
 * and queues) records its trigger result in a semicolon-separated record under registry
 * commonDiagInfo and logs actions. Each test seeds events per log and adjusts state before Start,
 * then reads back the record and the actions. State is changed either through the constructor
 * callback or by editing State and calling Save before a later Start. Two tests reach private
 * members of the monitor by reflection.
 */
using System.Linq;
using System.Reflection;
using Hp.PrintScanDoctor.Job;
using IXVEVO.PrinterHealthMonitor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterHealthMonitor.Tests
{
    public class TriggerTests
    {
        const string PrintLog = "Microsoft-Windows-PrintService/Operational";
        const string NetworkLog = "Microsoft-Windows-NetworkProfile/Operational";
        const string PnPLog = "Microsoft-Windows-Kernel-PnP/Configuration";

        /// <summary>
        /// Casting the JToken to string gives the record text, or null if the key is absent.
        /// </summary>
        static string Record(TestMachine machine) => (string)machine.State["registry"]["commonDiagInfo"];

        [Fact]
        public void FirstTriggerThatHoldsIsTheOneSet()
        {
            var machine = new TestMachine();
            machine.Events(PrintLog, (800, 20, 7, "OfficeJet Pro 9010 (Network)", "WSD-5b1e1f3a-0001"));
            machine.Events(NetworkLog, (10000, 3, 0, null, null));
            machine.Events(PnPLog, (400, 3, 0, null, null));
            machine.Start();

            // Events are present in all three logs, yet only NCT is 1 while PJT and PCT stay 0.
            Assert.StartsWith("PMR=1;PJT=0;NCT=1;PCT=0;", Record(machine));
        }

        [Fact]
        public void EventsOlderThanTheirWindowSetNoTrigger()
        {
            var machine = new TestMachine();
            machine.Events(PrintLog, (300, 16, 0, null, null));
            machine.Events(NetworkLog, (10000, 11, 0, null, null));
            machine.Events(PnPLog, (400, 11, 0, null, null));
            machine.Start();

            // The same three logs with larger second tuple values leave every trigger key at 0,
            // and a single test still runs.
            Assert.StartsWith("PMR=1;PJT=0;NCT=0;PCT=0;", Record(machine));
            Assert.NotEmpty(machine.Actions("RunSingleTest"));
        }

        [Fact]
        public void LaterRunRaisesCountsAndRewritesPolicies()
        {
            var machine = new TestMachine();
            machine.Start();
            // The whole UID entry is kept, so the later check compares the full value across runs.
            var uid = Record(machine).Split(';').Single(k => k.StartsWith("UID="));

            // The config is replaced with a raw JSON string and saved before the second Start
            // runs.
            machine.State["config"] = "{\"psdrMonitorExecutionPolicy\":0,\"telemetrySendingPolicy\":1}";
            machine.Save();
            machine.Events(PnPLog, (400, 3, 0, null, null));
            machine.Start();

            var record = Record(machine);
            // PMR goes from 1 to 2 over the two runs, and MEP=0 and TSP=1 match the config values
            // written above.
            Assert.StartsWith("PMR=2;PJT=0;NCT=0;PCT=1;DF1=0;DF2=0;MEP=0;DCP=1;TSP=1;SNG=0;PLV=12.4;", record);
            Assert.Contains(uid + ";", record);
        }

        [Fact]
        public void OlderRecordGainsTheKeysItLacks()
        {
            var machine = new TestMachine(state => state["registry"]["commonDiagInfo"] = "PMR=4;PJT=2;UID=abc;");
            machine.Start();

            // PMR=4 becomes 5, PJT and UID keep their values, and the missing keys are appended
            // after them in this fixed order.
            Assert.Equal("PMR=5;PJT=2;UID=abc;NCT=0;PCT=0;MEP=0;TSP=0;SNG=0;DCP=1;PLV=12.4;PSN=1;", Record(machine));
        }

        [Fact]
        public void PrinterJustAddedStopsAfterTheRecord()
        {
            // LUC holds today's date in dd-MM-yyyy form.
            var machine = new TestMachine(state => state["registry"]["LUC"] = System.DateTime.Today.ToString("dd-MM-yyyy"));
            machine.Events(PrintLog, (300, 4, 0, null, null));
            var log = machine.Start();

            Assert.StartsWith("PMR=1;", Record(machine));
            Assert.Contains("Aborting the monitor execution just after queue creation.", log);
            Assert.Empty(machine.Actions("RunSingleTest"));
            // No logged action name may start with Install.
            Assert.DoesNotContain(machine.Read()["actions"], a => ((string)a["action"]).StartsWith("Install"));
        }

        [Fact]
        public void WholeSecondAgeOfAnAddedPrinterIsATrigger()
        {
            var monitor = new LordaZa();
            // If the private field is renamed, GetField returns null and the test throws instead
            // of failing an assertion.
            var field = typeof(LordaZa).GetField("printJobInfo", BindingFlags.NonPublic | BindingFlags.Instance);
            ((PrintJobInfo)field.GetValue(monitor)).LatestEvent300Age = 5;

            Assert.True((bool)typeof(LordaZa).GetMethod("IsAddPrinterTrigger", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(monitor, null));
        }

        /// <summary>
        /// The doubled escaping becomes one backslash after JSON parsing, and ProductId 17748 is
        /// 0x4554.
        /// </summary>
        static void AddSmartTank(JObject state) => ((JArray)state["onlinePrinters"]).Add(JObject.Parse(
            "{ 'FriendlyName': 'Smart Tank 5101', 'VidPidString': 'USB\\\\VID_03F0&PID_4554', 'ProductId': 17748, 'ContainerId': '{c0ffee00-0000-0000-0000-000000000001}', 'ConnectionType': 'Usb' }"));

        [Fact]
        public void MissingDriverIsInstalledBySeriesAndPid()
        {
            var machine = new TestMachine(AddSmartTank);
            machine.Start();

            var install = machine.Actions("InstallPrintQueueDiscreteDriver").Single();
            Assert.Equal("IXVEVO Smart Tank 520_540 series", (string)install["ModelName"]);
            // The Pid is the hex form of ProductId: 17748 gives "4554".
            Assert.Equal("4554", (string)install["Pid"]);
            Assert.Empty(machine.Actions("RunSingleTest"));
        }

        /// <summary>
        /// In one case the queue name begins with the device's name, and in the other the
        /// BaseContainerID equals the device's ContainerId. Either match must prevent a driver
        /// install.
        /// </summary>
        [Theory]
        [InlineData("Smart Tank 5101 (USB)", null)]
        [InlineData("Printer in the hall", "{c0ffee00-0000-0000-0000-000000000001}")]
        public void QueueMatchingTheDeviceMeansNoDriverMissing(string queueName, string baseContainerId)
        {
            var machine = new TestMachine(state =>
            {
                AddSmartTank(state);
                ((JArray)state["queues"]).Add(new JObject { ["FriendlyName"] = queueName, ["BaseContainerID"] = baseContainerId });
            });
            machine.Start();

            Assert.Empty(machine.Actions("InstallPrintQueueDiscreteDriver"));
        }
    }
}
