/*
 * Runs the whole program with two queues and checks the text report it leaves in the temp folder.
 * The report should hold one block per test for each queue, default queue first, and show the
 * problem and fix action given for the Office queue's Driver test.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterHealthMonitor.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportHoldsEveryTestOfEveryQueueDefaultQueueFirst()
        {
            var machine = new TestMachine(state =>
            {
                // The original queue is made non-default and a default clone "(Office)" is
                // appended, so default-first order differs from list order.
                var first = (JObject)state["queues"][0];
                first["IsDefault"] = false;
                var second = (JObject)first.DeepClone();
                second["FriendlyName"] = "OfficeJet Pro 9010 (Office)";
                second["IsDefault"] = true;
                ((JArray)state["queues"]).Add(second);
                state["tests"] = JObject.Parse(@"{ 'OfficeJet Pro 9010 (Office)': { 'Driver': { 'result': 'ProblemsDetected',
                    'problems': [ 'Driver is out of date' ], 'fixActions': [ { 'problemId': 'OldDriver', 'description': 'Updated driver', 'status': 'Fixed' } ] } } }");
            });
            machine.RunProgram();

            var report = File.ReadAllText(Path.Combine(machine.Folder, "mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt"));
            // Splitting on the tabbed TEST ID header gives one block per test: 10 blocks for two
            // queues of five tests each.
            var blocks = report.Split(new[] { "\tTEST ID: " }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(10, blocks.Length);
            Assert.All(blocks.Take(5), b => Assert.Contains("Print Queue Name: OfficeJet Pro 9010 (Office)", b));
            Assert.All(blocks.Skip(5), b => Assert.Contains("Print Queue Name: OfficeJet Pro 9010 (Network)", b));
            var driver = blocks.Single(b => b.StartsWith("Driver") && b.Contains("(Office)"));
            // Problems are expected on lines prefixed with "=====> ", and fixes as "[description]
            // [status]".
            Assert.Contains("=====> Driver is out of date", driver);
            Assert.Contains("[Updated driver] [Fixed]", driver);
        }
    }
}
