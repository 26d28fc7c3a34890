// Stand-in: the cloud's database. One JSON document in the data folder (store.json), made from
// the seed files on first start and written back after every change.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers
{
    public class Store
    {
        public readonly JsonObject Root;
        readonly string path;

        public static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public Store(string dataDir, string seedDir)
        {
            path = Path.Combine(dataDir, "store.json");
            if (File.Exists(path))
            {
                Root = JsonNode.Parse(File.ReadAllText(path)).AsObject();
                return;
            }
            Root = new JsonObject();
            foreach (var seed in new[] { "users.json", "cloud.json" })
                foreach (var kv in JsonNode.Parse(File.ReadAllText(Path.Combine(seedDir, seed))).AsObject().ToList())
                    Root[kv.Key] = kv.Value?.DeepClone();
            var devices = new JsonObject();
            foreach (var d in JsonNode.Parse(File.ReadAllText(Path.Combine(seedDir, "envoys.json"))).AsArray())
                devices[(string)d["serial"]] = d.DeepClone();
            Root["devices"] = devices;
            Root["tokens"] = new JsonObject { ["oauth1"] = new JsonObject(), ["access"] = new JsonObject(), ["refresh"] = new JsonObject() };
            Save();
        }

        public void Save()
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            File.Move(tmp, path, true);
        }

        public JsonArray List(string name)
        {
            if (Root[name] is not JsonArray a) Root[name] = a = new JsonArray();
            return a;
        }

        public JsonObject Map(string name) => Root[name].AsObject();

        public int NextId()
        {
            int next = (int?)Root["next_id"] ?? 9000;
            Root["next_id"] = next + 1;
            return next;
        }

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
