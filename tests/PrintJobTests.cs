/*
 * Tests what the monitor reports for a print job found in the PrintService event log. This covers
 * impressions before and after, printer and queue states, and the chain of gate checks whose trail
 * ends up in the SPT DiagContext, including the help-flow launch for a Wi-Fi issue. Each test
 * starts from one pending job 7 on the network queue and one matching event, then reads the single
 * telemetry record that was written.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterHealthMonitor.Tests
{
    public class PrintJobTests
    {
        const string NetworkQueue = "OfficeJet Pro 9010 (Network)";
        const string Uuid = "1c852a4d-b800-1f08-abcd-3c2af4a1b2c3";

        /// <summary>
        /// The job count and id are set before the caller's change runs, so a test can override
        /// them. The event uses id 800, is dated three seconds ago, and names job 7 on the same
        /// queue and port.
        /// </summary>
        static TestMachine PrintJob(Action<JObject> change)
        {
            var machine = new TestMachine(state =>
            {
                state["queues"][0]["JobsCount"] = 1;
                state["queues"][0]["FirstJobID"] = 7;
                change(state);
            });
            machine.Events("Microsoft-Windows-PrintService/Operational", (800, 3, 7, NetworkQueue, "WSD-5b1e1f3a-0001"));
            return machine;
        }

        /// <summary>An unreachable Wi-Fi printer seen over BLE, idle and off the network: every SPT gate passes.</summary>
        static void UnreachablePrinter(JObject state)
        {
            // With an empty protocols list, the stub reports every protocol as unsupported, so the
            // printer cannot be reached by any of them.
            state["printers"]["127.0.0.5"]["protocols"] = new JArray();
            // Appends SPT=true, plus the product number and series that later appear in the
            // help-flow URI.
            state["queues"][0]["DevInfo"] += "SPT=true;PN=3UK83A;SERIES=OfficeJet Pro 9010;";
            state["ble"] = JObject.Parse($@"{{ 'capability': 'Supported', 'state': 'On', 'printers': [ {{ 'Ddc': {{ 'Uuid': '{Uuid}' }}, 'DevInfo': {{ 'Uuid': '{Uuid}' }},
                'Device': {{ 'Uuid': '0b5e0000-0000-0000-0000-000000000001' }}, 'NetworkSummary': {{ 'BleFormatVersion': 2, 'WifiConnectionState': 'Idle' }} }} ] }}");
            state["processes"] = new JArray("HP.Smart");
        }

        /// <summary>
        /// Single also asserts that exactly one telemetry record was written.
        /// </summary>
        static JToken Telemetry(TestMachine machine) => machine.State["telemetry"].Single();

        [Fact]
        public void RiseInImpressionsIsASuccess()
        {
            var machine = PrintJob(state =>
            {
                // The stub hands out readings in order and repeats the last one, so the two
                // impression reads give 10 and then 11. The single state reading is expected to
                // appear as idle*1.
                state["printers"]["127.0.0.5"]["impressions"] = new JArray(10, 11);
                state["printers"]["127.0.0.5"]["states"] = new JArray("idle");
            });
            machine.Start();

            var telemetry = Telemetry(machine);
            Assert.Equal(7, (int)telemetry["jobId"]);
            Assert.Equal(NetworkQueue, (string)telemetry["queue"]);
            Assert.Equal(new[] { 10, 11 }, new[] { (int)telemetry["initialImpressions"], (int)telemetry["finalImpressions"] });
            Assert.Equal("idle*1", (string)telemetry["printerStates"]);
            Assert.Equal("Idle_1*1", (string)telemetry["queueStates"]);
            // A job whose impressions rose is expected to run no SPT flow, so spt is null.
            Assert.Equal(JTokenType.Null, telemetry["spt"].Type);
        }

        [Fact]
        public void AllSptGatesPassingRunTheSptFlow()
        {
            var machine = PrintJob(state =>
            {
                UnreachablePrinter(state);
                // Sets the SPT fix to report SPT_SUCCESS.
                state["sptStatus"] = new JArray("SPT_SUCCESS");
            });
            machine.Start();

            var spt = Telemetry(machine)["spt"];
            // Only the start and the end of the trail are fixed; the text after PTE= is left
            // unchecked.
            Assert.StartsWith("MSQ=1;SC=1;PI=1;PNU=1;PNR=1;SBS=1;BLE=1;NWS=1;PBF=1;PNE=1;SPT=1;PNW=1;PCS=1;PEC=1;PTE=", (string)spt["DiagContext"]);
            Assert.EndsWith("PLS=1;ALS=1;AIR=1;JC=1_1;JID=7_7;", (string)spt["DiagContext"]);
            Assert.True((bool)spt["IsSPTFlow"]);
            Assert.Equal("SPT_SUCCESS", (string)spt["FixResult"]);
            Assert.Equal($"BLE={Uuid};before=False", (string)spt["BleTeleData"]);
        }

        [Fact]
        public void AppBusyEndsTheSptFlow()
        {
            var machine = PrintJob(state =>
            {
                UnreachablePrinter(state);
                // When the status is APP_BUSY, the trail is expected to stop at ALS=0;, with the
                // result reported as an unexpected exception and the status given as the details.
                state["sptStatus"] = new JArray("APP_BUSY");
            });
            machine.Start();

            var spt = Telemetry(machine)["spt"];
            Assert.EndsWith("PLS=1;ALS=0;", (string)spt["DiagContext"]);
            Assert.Equal("SPT_UNEXPECTED_EXCEPTION", (string)spt["DiagResult"]);
            Assert.Equal("APP_BUSY", (string)spt["ResolutionDetails"]);
        }

        [Fact]
        public void WifiIssueLaunchesTheHelpFlow()
        {
            var machine = PrintJob(state =>
            {
                UnreachablePrinter(state);
                // Changing SPT=true to SPT=false ends the trail at SPT=0;POC=0;, and the help flow
                // runs instead.
                state["queues"][0]["DevInfo"] = ((string)state["queues"][0]["DevInfo"]).Replace("SPT=true;", "SPT=false;");
            });
            var log = machine.Start();

            var telemetry = Telemetry(machine);
            Assert.EndsWith("SPT=0;POC=0;", (string)telemetry["spt"]["DiagContext"]);
            Assert.Equal("WiFiConnectionIssue", (string)telemetry["dfsh"]["DiagResult"]);
            Assert.True((bool)telemetry["dfsh"]["IsDfSHFlow"]);
            Assert.Contains("IHS=", (string)telemetry["dfsh"]["DiagContext"]);
            // The queue name is percent-encoded in the URI (space %20, brackets %28 and %29),
            // while the series keeps its raw spaces. The session id varies, so the check ends
            // before it.
            Assert.Contains("DfSH Protocol URI: hp-smart:///?command=dfshlaunch&printqueuename=OfficeJet%20Pro%209010%20%28Network%29" +
                "&productnumber=3UK83A&productseriesname=OfficeJet Pro 9010&statuscategory=WIFI&sessionid=", log);
        }

        /// <summary>
        /// The USB row, with an ioctl-only printer, stops at PNU=0;. The network row, with a
        /// ping-only printer, passes PNU and stops at PNR=0;.
        /// </summary>
        [Theory]
        [InlineData("USB001", "USB", "PNU=0;")]
        [InlineData(null, "Network", "PNR=0;")]
        public void SptTrailStopsAtTheFirstFailingGate(string usbPort, string connectionType, string stop)
        {
            var machine = PrintJob(state =>
            {
                var port = usbPort ?? "127.0.0.5";
                if (usbPort != null)
                {
                    state["queues"][0]["PortIpv4Address"] = null;
                    state["queues"][0]["PortNamePnPData"] = usbPort;
                }
                state["printers"][port] = new JObject { ["protocols"] = new JArray(usbPort == null ? "ping" : "ioctl"), ["connectionType"] = connectionType };
            });
            machine.Start();

            var spt = Telemetry(machine)["spt"];
            // Expands to "PI=1;PNU=0;" for the USB row and "PI=1;PNU=1;PNR=0;" for the network
            // row.
            Assert.EndsWith("PI=1;" + (stop == "PNR=0;" ? "PNU=1;" : "") + stop, (string)spt["DiagContext"]);
            Assert.False((bool)spt["IsSPTFlow"]);
        }
    }
}
