/*
 * Runs Start once on the unchanged default state. It expects the record to begin with PMR=1;, the
 * network queue alone to receive the five tests in this fixed order, and a SkipScanQ log entry.
 */
using System.Linq;
using Xunit;

namespace PrinterHealthMonitor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesTheRecordAndDiagnosesTheMatchedQueue()
        {
            var machine = new TestMachine();
            var log = machine.Start();

            Assert.StartsWith("PMR=1;", (string)machine.State["registry"]["commonDiagInfo"]);
            var tests = machine.Actions("RunSingleTest");
            Assert.All(tests, t => Assert.Equal("OfficeJet Pro 9010 (Network)", (string)t["queue"]));
            Assert.Equal(new[] { "Connectivity", "PrinterStatus", "PrintQueue", "Driver", "Spooler" }, tests.Select(t => (string)t["test"]));
            Assert.Contains("SkipScanQ", log);
        }
    }
}
