using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.PrinterHealthMonitor;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterHealthMonitor.Tests
{
    /// <summary>
    /// A machine folder of its own (state.json and event logs) on which the monitor is started
    /// in-process, with the static fields LordaZa keeps between runs reset first.
    /// </summary>
    internal sealed class TestMachine
    {
        static readonly Dictionary<FieldInfo, object> InitialStatics = typeof(LordaZa)
            .GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(f => !f.IsLiteral && !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));

        public static readonly string RepoRoot = FindRepoRoot();

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "phm-test-" + Guid.NewGuid().ToString("N"));
        public JObject State;

        public TestMachine(Action<JObject> change = null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "events"));
            State = JObject.Parse(File.ReadAllText(Path.Combine(RepoRoot, "stubs", "machine", "state.json")));
            change?.Invoke(State);
            Save();
        }

        static string FindRepoRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "bin", "wevtutil.exe"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public void Save() => File.WriteAllText(Path.Combine(Folder, "state.json"), State.ToString());

        public JObject Read() => State = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "state.json")));

        public JToken[] Actions(string name) => (Read()["actions"] ?? new JArray()).Where(a => (string)a["action"] == name).Select(a => a["arguments"]).ToArray();

        /// <summary>Writes one event log, newest first: (event id, seconds ago, job id, queue, port).</summary>
        public void Events(string log, params (int id, double secondsAgo, int jobId, string queue, string port)[] events) =>
            File.WriteAllText(Path.Combine(Folder, "events", log.Replace('/', '_') + ".xml"), string.Concat(events.Select(e =>
                $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>{e.id}</EventID>" +
                $"<TimeCreated SystemTime='{DateTime.UtcNow.AddSeconds(-e.secondsAgo):yyyy-MM-ddTHH:mm:ss.fffffffZ}'/></System>" +
                $"<UserData><JobDiag xmlns='http://manifests.microsoft.com/win/2005/08/windows/printing/spooler/core/events'>" +
                $"<JobId>{e.jobId}</JobId><PrinterName>{e.queue}</PrinterName><PortName>{e.port}</PortName></JobDiag></UserData></Event>\r\n")));

        void UseThisMachine()
        {
            Environment.SetEnvironmentVariable("PHM_MACHINE", Folder);
            var bin = Path.Combine(RepoRoot, "stubs", "bin");
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        }

        /// <summary>Runs LordaZa.Start once, as Main does, and returns what it logged.</summary>
        public string Start()
        {
            foreach (var field in InitialStatics) field.Key.SetValue(null, field.Value);
            UseThisMachine();
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                typeof(LordaZa).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new LordaZa(), null);
            }
            finally
            {
                Console.SetOut(console);
            }
            Read();
            return log.ToString();
        }

        /// <summary>
        /// Runs the built program as a child process with this folder as its temp folder, for jobs
        /// that end the process or write to the temp folder (Mono reads it once per process).
        /// </summary>
        public (int exitCode, string log) RunProgram()
        {
            UseThisMachine();
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinterHealthMonitor.exe")}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["TMPDIR"] = Folder;
            using (var process = Process.Start(start))
            {
                var log = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Read();
                return (process.ExitCode, log);
            }
        }
    }
}
