// Stand-in for the diagnostics library's event-log parsers (Hp.PrintScanDoctor.Job.PrintJobInfo
// and Hp.PrintScanDoctor.TriggerInfo). They parse for real what the event tool prints with
// /f:xml, wrapped in <Events> with the event namespaces removed, newest event first. A print
// job's id, queue and port are read from the elements JobId, PrinterName and PortName under the
// event's UserData. Ages are seconds since TimeCreated; an event that is absent has age 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Hp.DataCollection;

namespace Hp.PrintScanDoctor
{
    internal class EventRecord
    {
        public int Id;
        public string Time;
        public double Age;
        public XElement Data;

        public string Field(string name) => Data?.Descendants(name).FirstOrDefault()?.Value;

        public static List<EventRecord> Read(string xml) =>
            XDocument.Parse(xml).Descendants("Event").Select(e => new EventRecord
            {
                Id = int.Parse(e.Element("System")?.Element("EventID")?.Value ?? "0"),
                Time = (string)e.Element("System")?.Element("TimeCreated")?.Attribute("SystemTime"),
                Data = e.Element("UserData") ?? e.Element("EventData")
            }).Select(r => { r.Age = r.Time == null ? 0 : (DateTime.UtcNow - DateTime.Parse(r.Time, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal)).TotalSeconds; return r; }).ToList();

        public static double AgeOf(List<EventRecord> events, int id) => events.FirstOrDefault(e => e.Id == id)?.Age ?? 0;
    }

    public class TriggerInfo
    {
        public double LatestEvent10000Age { get; private set; }
        public double LatestEvent400Age { get; private set; }

        public void Parse(string xml)
        {
            var events = EventRecord.Read(xml);
            LatestEvent10000Age = EventRecord.AgeOf(events, 10000);
            LatestEvent400Age = EventRecord.AgeOf(events, 400);
        }
    }
}

namespace Hp.PrintScanDoctor.Job
{
    public class PrintJobInfo
    {
        public List<string> LatestPrintJobEvents { get; set; } = new List<string>();
        public int LatestEventPrintJobID { get; set; }
        public string LatestEvent800Time { get; set; }
        public double LatestEvent800Age { get; set; }
        public double LatestEvent300Age { get; set; }
        public string PrintQueueName { get; set; }
        public string PortName { get; set; }
        public PrintQueue QueueData { get; set; }
        public int InitialImpressionCount { get; set; }
        public int FinalImpressionCount { get; set; }
        public string InitialPrinterState { get; set; } = "unknown";
        public string FinalPrinterState { get; set; }
        public string PrinterStates { get; set; } = "";
        public string PrintQueueAndJobStates { get; set; } = "";

        /// <summary>
        /// Replaces everything the previous parse left (the matched queue stays). With jobId 0 the
        /// newest job-spooled (800) event's job is taken.
        /// </summary>
        public void Parse(string xml, int jobId = 0)
        {
            var events = EventRecord.Read(xml);
            var latest800 = events.FirstOrDefault(e => e.Id == 800);
            LatestEventPrintJobID = jobId != 0 ? jobId : int.TryParse(latest800?.Field("JobId"), out int id) ? id : 0;
            var jobEvents = events.Where(e => e.Field("JobId") == LatestEventPrintJobID.ToString()).ToList();
            LatestPrintJobEvents = jobEvents.Select(e => e.Id.ToString()).ToList();
            LatestEvent800Time = latest800?.Time;
            LatestEvent800Age = EventRecord.AgeOf(events, 800);
            LatestEvent300Age = EventRecord.AgeOf(events, 300);
            PrintQueueName = jobEvents.Select(e => e.Field("PrinterName")).FirstOrDefault(n => n != null);
            PortName = jobEvents.Select(e => e.Field("PortName")).FirstOrDefault(n => n != null);
            InitialImpressionCount = FinalImpressionCount = 0;
            InitialPrinterState = "unknown";
            FinalPrinterState = null;
            PrinterStates = PrintQueueAndJobStates = "";
        }
    }
}
