// Stand-in for the diagnostics library's printer query (Hp.PrintScanDoctor.PrinterInfo): the
// printer is a device that cannot be had here, so it answers from state.json "printers", keyed
// by the queue's IPv4 address, IPv6 address or PnP data. Readings are taken in order and the
// last one repeats.
using System.Collections.Generic;
using System.Linq;
using Hp.DataCollection;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Hp.PrintScanDoctor
{
    public class PrinterInfo
    {
        readonly JObject printer;
        readonly Dictionary<string, int> readingsTaken = new Dictionary<string, int>();

        public bool isIppSupported, isLedmSupported, isCdmSupported, isIoctlSupported, isPingSupported;
        public string ipOrUsbPort;

        public PrinterInfo(string ipv4Address, string ipv6Address, string pnpData = null)
        {
            ipOrUsbPort = new[] { ipv4Address, ipv6Address, pnpData }.FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? "";
            printer = new[] { ipv4Address, ipv6Address, pnpData }.Where(a => !string.IsNullOrEmpty(a))
                .Select(a => Machine.Token("printers", a) as JObject).FirstOrDefault(p => p != null) ?? new JObject();
            var protocols = printer["protocols"]?.ToObject<List<string>>() ?? new List<string>();
            isIppSupported = protocols.Contains("ipp");
            isLedmSupported = protocols.Contains("ledm");
            isCdmSupported = protocols.Contains("cdm");
            isIoctlSupported = protocols.Contains("ioctl");
            isPingSupported = protocols.Contains("ping");
        }

        JToken NextReading(string name)
        {
            var readings = printer[name] as JArray;
            if (readings == null || readings.Count == 0) return null;
            readingsTaken.TryGetValue(name, out int taken);
            readingsTaken[name] = taken + 1;
            return readings[System.Math.Min(taken, readings.Count - 1)];
        }

        string Value(string name) => (string)printer[name] ?? "unknown";

        public int GetTotalImpressions() => NextReading("impressions")?.ToObject<int>() ?? 0;

        public string GetPrinterState() => (string)NextReading("states") ?? "unknown";

        public string GetFirmwareVersion() => Value("firmware");

        public string GetProductNumber() => Value("productNumber");

        public string GetFamilyModelName() => Value("series");

        public string GetPrinterConnectionType() => Value("connectionType");

        public void UpdateAllPrinterAttributes(PrintQueue queue) => queue.FirmwareVersion = (string)printer["firmware"] ?? queue.FirmwareVersion;
    }
}
