// Stand-in for the smart driver's function provider (Hp.PrintScanDoctor.FunctionProvider):
// the driver property bag cannot be had here, so GetUPB and SetUPB parse the XML parameter and
// answer from, or write to, state.json "registry.upb" of the queue the parameter names.
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Hp.PrintScanDoctor.FunctionProvider
{
    public class HallasanProvider
    {
        public string RunCommand(string command, string parameter)
        {
            var request = XElement.Parse(parameter);
            var queue = request.Element("QUEUE")?.Value.Trim();
            var properties = request.Descendants("PROPERTY").ToList();
            if (command == "SetUPB")
            {
                Machine.Record(command, parameter);
                Machine.Update(state =>
                {
                    var bag = Machine.Section(state, "registry", "upb", queue);
                    properties.ForEach(p => bag[(string)p.Attribute("name")] = p.Value);
                });
            }
            var stored = Machine.Token("registry", "upb", queue) as JObject ?? new JObject();
            return new XElement("PARAM", new XElement("QUEUE", queue), new XElement("PROPERTIES",
                properties.Select(p => new XElement("PROPERTY", new XAttribute("name", (string)p.Attribute("name")), (string)stored[(string)p.Attribute("name")] ?? "")))).ToString();
        }
    }
}
