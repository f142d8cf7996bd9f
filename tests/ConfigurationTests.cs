/*
 * Tests how the monitor combines its configuration string, registry values and the companion app's
 * settings into the library's Initialize call, the scheduled task and the stored record. Each test
 * builds a TestMachine from the shared state.json, edits it if needed, and runs Start in-process,
 * or the whole program as a child process where the path ends the process. It then reads the
 * recorded actions and the rewritten state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.PrinterHealthMonitor.AppService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterHealthMonitor.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Uses the same dd-MM-yyyy form as the monitor's day check, so LUC values can be compared
        /// as plain strings.
        /// </summary>
        static string Today => DateTime.Today.ToString("dd-MM-yyyy");

        [Fact]
        public void CompanionSettingsAndConfigurationInitialiseTheLibrary()
        {
            var machine = new TestMachine();
            machine.Start();

            // Single also asserts that Initialize was called exactly once during the run.
            var settings = machine.Actions("Initialize").Single();
            Assert.True((bool)settings["userOptInValue"]);
            Assert.Equal("7d0c6a52-2f4e-4b8a-9a51-0d3e5c1b7a10", (string)settings["hpSmartAppDeployedUUID"]);
            Assert.Equal("150.2.1", (string)settings["hpSmartInstalledVersion"]);
            Assert.Equal(12, (int)settings["telemetrySendingFrequency"]);
            Assert.Equal(0, (int)settings["stopNextGenTelemetry"]);
            // The scheduled task is expected to receive the default state's configuration string
            // unchanged.
            Assert.Equal((string)machine.State["config"], (string)machine.Actions("CreateOrUpdateScheduledTask").Single());
            // Contains rather than Equal, because the record also holds other tokens; StartTests
            // shows that it begins with PMR=1;.
            Assert.Contains("MEP=0;DCP=1;TSP=0;SNG=0;", (string)machine.State["registry"]["commonDiagInfo"]);
        }

        [Fact]
        public void WithoutConfigurationTheRegistryValuesAreUsed()
        {
            var machine = new TestMachine(state =>
            {
                // With an empty config string, the test expects frequency 5, the stop flag 1,
                // opt-in off and no scheduled task at all.
                state["config"] = "";
                state["registry"]["stopNextgenTmtryPolicy"] = 1;
                state["registry"]["telemetrySendPolicy"] = 1;
            });
            machine.Start();

            var settings = machine.Actions("Initialize").Single();
            Assert.Equal(5, (int)settings["telemetrySendingFrequency"]);
            Assert.Equal(1, (int)settings["stopNextGenTelemetry"]);
            Assert.False((bool)settings["userOptInValue"]);
            Assert.Empty(machine.Actions("CreateOrUpdateScheduledTask"));
        }

        /// <summary>
        /// Row one: a config policy of 1 turns opt-in off even though the registry policy is 0 on
        /// library 12.4.0.1155. Without a config policy, a registry policy of 1 turns it off on
        /// library 12.4 but not on 11.0.0.1.
        /// </summary>
        [Theory]
        [InlineData("\"telemetrySendingPolicy\":1,", 0, "12.4.0.1155", false)]
        [InlineData("", 1, "12.4", false)]
        [InlineData("", 1, "11.0.0.1", true)]
        public void TelemetrySendPolicyTurnsOptInOff(string policy, int registryPolicy, string libraryVersion, bool optIn)
        {
            var machine = new TestMachine(state =>
            {
                // For row one the concatenation gives
                // {"telemetrySendingPolicy":1,"psdrMonitorExecutionPolicy":0}, and the trailing
                // comma in the row's string keeps it valid JSON. For the other rows it gives
                // {"psdrMonitorExecutionPolicy":0}.
                state["config"] = "{" + policy + "\"psdrMonitorExecutionPolicy\":0}";
                state["registry"]["telemetrySendPolicy"] = registryPolicy;
                state["registry"]["psdrVersion"] = libraryVersion;
            });
            machine.Start();

            Assert.Equal(optIn, (bool)machine.Actions("Initialize").Single()["userOptInValue"]);
        }

        [Fact]
        public void FrequencyOutOfRangeBecomesFive()
        {
            // A frequency of 120 is expected to be rejected and replaced by 5.
            var machine = new TestMachine(state => state["config"] = "{\"psdrMonitorExecutionPolicy\":0,\"telemetrySendingFrequency\":120}");
            machine.Start();

            Assert.Equal(5, (int)machine.Actions("Initialize").Single()["telemetrySendingFrequency"]);
        }

        [Fact]
        public async Task CompanionReplyMissingAKeyEndsInFailure()
        {
            // Removing one key from the companion app's settings reply should give Status
            // "Failure", while fields read from the same reply, such as the UUID, are still
            // filled.
            var machine = new TestMachine(state => ((JObject)state["companionApp"]["settings"]).Remove("hpSmartVersion"));
            machine.Start();

            // Called directly rather than through Start, so only the settings fetch runs.
            var response = await AppServiceClient.FetchAppConfigInfoFromHPSmart();
            Assert.Equal("Failure", response.Status);
            Assert.Equal("7d0c6a52-2f4e-4b8a-9a51-0d3e5c1b7a10", response.psdrConfigSettings.hpSmartAppDeployedUUID);
        }

        /// <summary>
        /// Profile 3 with an empty record runs normally. Profile 2 aborts only when the stored
        /// record already holds MEP=1;.
        /// </summary>
        [Theory]
        [InlineData(3, "", false)]
        [InlineData(2, "MEP=1;", true)]
        [InlineData(2, "MEP=0;", false)]
        public void ExecutionPolicyAbortsBeforeAnyInstall(int profile, string record, bool aborts)
        {
            var machine = new TestMachine(state =>
            {
                state["config"] = "{\"psdrMonitorExecutionPolicy\":" + profile + "}";
                state["registry"]["commonDiagInfo"] = record;
            });
            var log = machine.Start();

            Assert.Equal(aborts, log.Contains("Aborting the monitor because execution policy is NeverExecute"));
            // An abort means neither InstallBinary nor RunSingleTest is recorded, while a run that
            // continues records at least one of them.
            Assert.Equal(aborts, machine.Actions("InstallBinary").Length == 0 && machine.Actions("RunSingleTest").Length == 0);
        }

        [Fact]
        public void CompanionAppMissingRemovesTheMonitorAndExits()
        {
            // An empty installedApps list makes the companion app appear missing. RunProgram is
            // used because this path ends the process.
            var machine = new TestMachine(state => state["installedApps"] = new JArray());
            var (exitCode, _) = machine.RunProgram();

            Assert.Equal(0, exitCode);
            // Only actions whose names start with "Un" are compared, and in this exact order, so
            // other recorded actions do not affect the result.
            Assert.Equal(new[] { "UninstallDjRip", "UnInstallBinary", "UnregisterMonitorService", "UnInstallNTServiceAndMonitor" },
                machine.State["actions"].Select(a => (string)a["action"]).Where(a => a.StartsWith("Un")));
        }

        /// <summary>
        /// A last update of 13-12-2001 is older than today, so one install is expected. Null is
        /// replaced by Today in the setup, so no install happens. Either way LUC ends as today.
        /// </summary>
        [Theory]
        [InlineData("13-12-2001", true)]
        [InlineData(null, false)]
        public void BinaryIsUpdatedOncePerDay(string lastUpdate, bool installs)
        {
            var machine = new TestMachine(state => state["registry"]["LUC"] = lastUpdate ?? Today);
            machine.Start();

            Assert.Equal(installs ? 1 : 0, machine.Actions("InstallBinary").Length);
            Assert.Equal(Today, (string)machine.State["registry"]["LUC"]);
        }
    }
}
