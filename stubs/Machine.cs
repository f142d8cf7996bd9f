// Stand-in support: the sample machine's state. Every stand-in reads state.json in the folder
// named by PHM_MACHINE on each call and writes back what it changes, as the registry would.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class Machine
    {
        public static string Folder => Environment.GetEnvironmentVariable("PHM_MACHINE") ?? ".";

        static string StatePath => Path.Combine(Folder, "state.json");

        public static JObject Load() => File.Exists(StatePath) ? JObject.Parse(File.ReadAllText(StatePath)) : new JObject();

        public static void Update(Action<JObject> change)
        {
            var state = Load();
            change(state);
            File.WriteAllText(StatePath, state.ToString(Formatting.Indented));
        }

        public static JToken Token(params string[] path)
        {
            JToken token = Load();
            foreach (var key in path)
            {
                token = (token as JObject)?[key];
            }
            return token;
        }

        public static T Get<T>(T fallback, params string[] path)
        {
            var token = Token(path);
            return token == null || token.Type == JTokenType.Null ? fallback : token.ToObject<T>();
        }

        public static JObject Section(JObject state, params string[] path)
        {
            var section = state;
            foreach (var key in path)
            {
                section = (JObject)(section[key] ?? (section[key] = new JObject()));
            }
            return section;
        }

        public static void Append(string list, object entry, params string[] path) =>
            Update(state => ((JArray)(Section(state, path)[list] ?? (Section(state, path)[list] = new JArray()))).Add(JToken.FromObject(entry)));

        /// <summary>Records an action the program asked for (install, uninstall, upgrade ...).</summary>
        public static void Record(string action, object arguments = null) =>
            Append("actions", new Dictionary<string, object> { ["action"] = action, ["arguments"] = arguments });

        public static void SetRegistry(string name, JToken value) => Update(state => Section(state, "registry")[name] = value);

        public static string Registry(string name, string fallback = "") => Get(fallback, "registry", name);
    }
}
