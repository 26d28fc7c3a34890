// Stand-in: the app's cloud. Sign-in (OAuth2 token endpoint with password and refresh grants, and
// the OAuth1 xAuth sign-in; signatures are not checked), the /api/v2 and /api/v3 calls of the app
// (systems, users, Envoys, inverters, arrays, battery arrays, NSRs, commissioning, replacements,
// Envoy software location, grid profile package), the service manager's RMAs and a small web
// page for the web host and for a system's activation checklist (no token). Answers are computed
// from the request and the Store.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Servers
{
    public class Cloud
    {
        const int TokenSeconds = 3600;
        readonly Store store;
        readonly string root;

        public Cloud(Store store, string root)
        {
            this.store = store;
            this.root = root;
        }

        JsonArray Users => store.List("users");
        JsonArray Systems => store.List("systems");
        JsonArray Envoys => store.List("envoys");
        JsonArray Inverters => store.List("inverters");
        JsonArray Arrays => store.List("arrays");
        JsonArray Batteries => store.List("batteries");
        JsonArray BatteryArrays => store.List("battery_arrays");
        JsonArray Nsrs => store.List("nsrs");
        JsonArray Replacements => store.List("replacements");
        JsonObject Tokens(string kind) => store.Map("tokens")[kind].AsObject();

        static JsonObject Find(JsonArray list, string field, JsonNode value) =>
            list.OfType<JsonObject>().FirstOrDefault(o => o[field]?.ToJsonString() == value?.ToJsonString());
        static JsonObject FindInt(JsonArray list, string field, int value) =>
            list.OfType<JsonObject>().FirstOrDefault(o => (int?)o[field] == value);
        static IEnumerable<JsonObject> Where(JsonArray list, string field, int value) =>
            list.OfType<JsonObject>().Where(o => (int?)o[field] == value);
        static Response Json(int status, JsonNode node) => Response.Json(status, node?.ToJsonString(Store.Compact) ?? "null");
        static Response Error(int status, int code, string message, JsonObject extra = null)
        {
            var e = extra ?? new JsonObject();
            e["errorCode"] = code;
            e["errorMessages"] = new JsonArray(message);
            return Json(status, e);
        }
        static bool IsSerial(string s) => s != null && Regex.IsMatch(s, @"^\d{12}$");
        static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

        /// <summary>A JSON body: raw JSON, or one form field holding JSON (system=, array=, user=...).</summary>
        static JsonNode BodyJson(Request r, string key)
        {
            var text = r.BodyText.Trim();
            if (text.StartsWith("{") || text.StartsWith("[")) return JsonNode.Parse(text);
            var prefix = key + "=";
            if (!text.StartsWith(prefix)) return null;
            var value = text.Substring(prefix.Length);
            try { return JsonNode.Parse(value.Replace("%26", "&").Replace("%2B", "+").Replace("%2b", "+")); }
            catch { return JsonNode.Parse(Form.Decode(value)); }
        }

        public Response Handle(Request r)
        {
            lock (store)
            {
                var resp = Route(r);
                if (r.Method != "GET" && r.Method != "HEAD") store.Save();
                return resp;
            }
        }

        Response Route(Request r)
        {
            var p = r.Path.TrimEnd('/');
            if (r.Host.StartsWith("web.") || r.Host.StartsWith("qa2.") || Regex.IsMatch(p, @"^/activations/\d+/checklist$")) return WebPage(r);
            if (p == "" && (r.Method == "GET" || r.Method == "HEAD")) return Response.Text(200, "ok");
            if (p == "/oauth/token" && r.Method == "POST") return OAuth2Token(r);
            if (p == "/oauth/access_token") return OAuth1SignIn(r);

            var user = Caller(r);
            if (user == null) return Response.Json(401, "{\"error\":\"invalid_token\"}");
            var seg = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string m = r.Method;

            if (p == "/api/v1/rmas") return Rmas(r, user);
            if (p == "/api/v2/users/self") return Json(200, UserJson(user, true));
            if (seg.Length >= 3 && seg[2] == "users")
            {
                if (seg.Length == 3 && m == "POST") return SaveUser(r, null);
                var u = FindInt(Users, "user_id", int.Parse(seg[3]));
                if (u == null) return Error(404, 16, "user not found");
                return m == "PUT" ? SaveUser(r, u) : Json(200, UserJson(u, r.Query.GetValueOrDefault("expand", "").Contains("company")));
            }
            if (p == "/api/v2/envoy_upgrades")
            {
                var channel = r.Query.GetValueOrDefault("version") == "beta" && Directory.Exists(Path.Combine(root, "buckets", "solarportal-envoy-software", "beta")) ? "beta" : "ga";
                return Json(200, new JsonObject { ["upgrade_url"] = "https://s3.amazonaws.com/solarportal-envoy-software/" + channel + "/" });
            }
            if (p == "/api/v2/grid_profiles/package" || p == "/api/v2/grid_profiles/check") return GridProfiles(r, p.EndsWith("package"));
            if (p == "/api/v2/envoy_replacements" && m == "POST") return ReplaceEnvoy(r, user);
            if (seg.Length == 5 && seg[2] == "commissioning" && seg[3] == "envoys")
            {
                if (!store.List("commissioning_envoys").Any(s => (string)s == seg[4])) return Error(404, 16, "not a commissioning Envoy");
                return Json(200, new JsonObject { ["SerialNumber"] = seg[4], ["IsCE"] = true });
            }
            if (seg.Length >= 4 && seg[2] == "commissioning" && seg[3] == "nonvoys") return Nonvoy(r, seg.Length > 4 ? seg[4] : null);

            if (seg.Length >= 3 && seg[2] == "activations")
            {
                if (seg.Length == 3) return m == "POST" ? SaveSystem(r, user, null) : ListSystems(r, user);
                var s = Visible(user, int.Parse(seg[3]));
                if (s == null) return Error(404, 16, "system not found");
                if (seg.Length == 6 && seg[4] == "users") return SystemUser(r, s, int.Parse(seg[5]));
                return m == "PUT" ? SaveSystem(r, user, s) : Json(200, SystemJson(s, r.Query.GetValueOrDefault("expand", "")));
            }
            if (seg.Length >= 5 && seg[2] == "systems")
            {
                var s = Visible(user, int.Parse(seg[3]));
                if (s == null) return Error(404, 16, "system not found");
                switch (seg[4])
                {
                    case "envoys": return SystemEnvoys(r, s, seg);
                    case "arrays": return ArraysCall(r, s, seg.Length > 5 ? int.Parse(seg[5]) : 0);
                    case "battery_arrays": return BatteryArraysCall(r, s, seg.Length > 5 ? int.Parse(seg[5]) : 0);
                    case "nsrs": return NsrCall(r, s, seg.Length > 5 ? seg[5] : null);
                    case "device_replacements": return ReplaceDevice(r, s);
                }
            }
            return Error(404, 16, "no such call: " + m + " " + p);
        }

        // ---------------------------------------------------------------- sign-in

        JsonObject UserByLogin(string email, string password) =>
            Users.OfType<JsonObject>().FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase)
                                                        && (string)u["password"] != null && (string)u["password"] == password);

        Response OAuth2Token(Request r)
        {
            var f = Form.Parse(r.BodyText);
            JsonObject user = null;
            var grant = f.GetValueOrDefault("grant_type");
            if (grant == "password")
            {
                user = UserByLogin(f.GetValueOrDefault("username"), f.GetValueOrDefault("password"));
                if (user == null) return Response.Json(401, "{\"error\":\"invalid_grant\",\"error_description\":\"bad user name or password\"}");
            }
            else if (grant == "refresh_token")
            {
                var refresh = Tokens("refresh");
                var rt = f.GetValueOrDefault("refresh_token") ?? "";
                if (refresh[rt] == null) return Response.Json(400, "{\"error\":\"invalid_grant\",\"error_description\":\"unknown refresh token\"}");
                user = FindInt(Users, "user_id", (int)refresh[rt]);
                refresh.Remove(rt);
            }
            else return Response.Json(400, "{\"error\":\"unsupported_grant_type\"}");
            string access = RandomToken(), newRefresh = RandomToken();
            Tokens("access")[access] = new JsonObject { ["user_id"] = (int)user["user_id"], ["expires_at"] = Store.Now + TokenSeconds };
            Tokens("refresh")[newRefresh] = (int)user["user_id"];
            return Json(200, new JsonObject { ["access_token"] = access, ["token_type"] = "bearer", ["refresh_token"] = newRefresh, ["expires_in"] = TokenSeconds, ["scope"] = "read write" });
        }

        /// <summary>xAuth: user and password in the form body, the query or the OAuth header.</summary>
        Response OAuth1SignIn(Request r)
        {
            var f = Form.Parse(r.BodyText);
            foreach (var kv in r.Query) f.TryAdd(kv.Key, kv.Value);
            foreach (var kv in OAuthHeader(r)) f.TryAdd(kv.Key, kv.Value);
            var user = UserByLogin(f.GetValueOrDefault("x_auth_username"), f.GetValueOrDefault("x_auth_password"));
            if (user == null) return Response.Text(401, "invalid user name or password");
            string token = RandomToken(), secret = RandomToken();
            Tokens("oauth1")[token] = new JsonObject { ["user_id"] = (int)user["user_id"], ["secret"] = secret };
            return Response.Text(200, "oauth_token=" + token + "&oauth_token_secret=" + secret, "application/x-www-form-urlencoded");
        }

        static Dictionary<string, string> OAuthHeader(Request r)
        {
            var d = new Dictionary<string, string>();
            var h = r.Header("Authorization") ?? "";
            if (!h.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase)) return d;
            foreach (Match mm in Regex.Matches(h, @"(\w+)=""([^""]*)"""))
                d[mm.Groups[1].Value] = Uri.UnescapeDataString(mm.Groups[2].Value);
            return d;
        }

        /// <summary>The signed-in user of a call: Bearer access token (checked for expiry) or OAuth1 token.</summary>
        JsonObject Caller(Request r)
        {
            var h = r.Header("Authorization") ?? "";
            if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var t = Tokens("access")[h.Substring(7).Trim()];
                if (t == null || (long)t["expires_at"] <= Store.Now) return null;
                return FindInt(Users, "user_id", (int)t["user_id"]);
            }
            var token = OAuthHeader(r).GetValueOrDefault("oauth_token") ?? r.Query.GetValueOrDefault("oauth_token");
            var entry = token == null ? null : Tokens("oauth1")[token];
            return entry == null ? null : FindInt(Users, "user_id", (int)entry["user_id"]);
        }

        // ---------------------------------------------------------------- users

        JsonObject UserJson(JsonObject u, bool withCompany)
        {
            var o = new JsonObject();
            foreach (var f in new[] { "user_id", "active", "company_id", "company_roles", "user_roles", "email", "first_name", "last_name", "phone" })
                o[f] = u[f]?.DeepClone();
            o["enlighten_emails"] = true;
            o["enlighten_view"] = u["company_roles"]?.AsArray().Any(x => (string)x == "installer") == true ? "installer" : "owner";
            if (withCompany && u["company_id"] != null)
                o["company"] = FindInt(store.List("companies"), "company_id", (int)u["company_id"])?.DeepClone();
            return o;
        }

        Response SaveUser(Request r, JsonObject existing)
        {
            var body = BodyJson(r, "user")?.AsObject();
            if (body == null) return Error(422, 12, "user data missing");
            var email = (string)body["email"] ?? (string)existing?["email"];
            if (email == null || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Error(422, 13, "email is not valid");
            if (string.IsNullOrWhiteSpace((string)body["first_name"] ?? (string)existing?["first_name"]) || string.IsNullOrWhiteSpace((string)body["last_name"] ?? (string)existing?["last_name"]))
                return Error(422, 12, "first and last name are required");
            var same = Users.OfType<JsonObject>().FirstOrDefault(x => string.Equals((string)x["email"], email, StringComparison.OrdinalIgnoreCase));
            if (existing == null && same != null) return Json(200, UserJson(same, false));
            var u = existing ?? new JsonObject { ["user_id"] = store.NextId(), ["company_roles"] = new JsonArray(), ["user_roles"] = new JsonArray("owner") };
            foreach (var f in new[] { "active", "email", "first_name", "last_name", "phone" })
                if (body[f] != null) u[f] = body[f].DeepClone();
            if (existing == null) Users.Add(u);
            return Json(existing == null ? 201 : 200, UserJson(u, false));
        }

        // ---------------------------------------------------------------- systems

        JsonObject Visible(JsonObject user, int systemId)
        {
            var s = FindInt(Systems, "system_id", systemId);
            return s != null && CanSee(user, s) ? s : null;
        }

        static bool CanSee(JsonObject user, JsonObject s) =>
            (user["company_id"] != null && (int?)s["installer"] == (int?)user["company_id"])
            || (int?)s["owner_id"] == (int)user["user_id"] || (int?)s["host_id"] == (int)user["user_id"];

        JsonObject SystemJson(JsonObject s, string expand)
        {
            var o = new JsonObject();
            foreach (var kv in s.ToList())
                if (kv.Key != "owner_id" && kv.Key != "host_id" && kv.Key != "installer_ref") o[kv.Key] = kv.Value?.DeepClone();
            o["envoy_serial_numbers"] = new JsonArray(Where(Envoys, "system_id", (int)s["system_id"]).Select(e => (JsonNode)(string)e["serial_number"]).ToArray());
            o["uri"] = "/api/v2/activations/" + s["system_id"];
            foreach (var role in new[] { "owner", "host" })
            {
                var u = s[role + "_id"] == null ? null : FindInt(Users, "user_id", (int)s[role + "_id"]);
                if (u == null) o[role] = null;
                else if (expand.Split(',').Contains(role)) o[role] = UserJson(u, expand.Split(',').Contains(role + ".company"));
                else o[role] = (string)u["email"];
            }
            return o;
        }

        Response ListSystems(Request r, JsonObject user)
        {
            IEnumerable<JsonObject> list = Systems.OfType<JsonObject>().Where(s => CanSee(user, s)).OrderBy(s => (int)s["system_id"]);
            if (r.Query.GetValueOrDefault("stage") == "in_progress") list = list.Where(s => !((bool?)s["operational"] ?? false));
            if (r.Query.TryGetValue("system_name", out var name)) list = list.Where(s => ((string)s["system_name"] ?? "").Contains(name, StringComparison.OrdinalIgnoreCase));
            if (r.Query.TryGetValue("reference", out var reference)) list = list.Where(s => ((string)s["reference"] ?? "").Contains(reference, StringComparison.OrdinalIgnoreCase));
            if (r.Query.TryGetValue("system_id", out var id)) list = list.Where(s => s["system_id"].ToString() == id.Trim());
            if (int.TryParse(r.Query.GetValueOrDefault("next"), out var after)) list = list.Where(s => (int)s["system_id"] > after);
            int limit = int.TryParse(r.Query.GetValueOrDefault("limit"), out var l) && l > 0 ? l : 100;
            var all = list.ToList();
            var page = all.Take(limit).ToList();
            var expand = r.Query.GetValueOrDefault("expand", "");
            return Json(200, new JsonObject
            {
                ["systems"] = new JsonArray(page.Select(s => (JsonNode)SystemJson(s, expand)).ToArray()),
                ["next"] = all.Count > limit ? page.Last()["system_id"].ToString() : null
            });
        }

        Response SaveSystem(Request r, JsonObject user, JsonObject existing)
        {
            var body = BodyJson(r, "system")?.AsObject();
            if (body == null || string.IsNullOrWhiteSpace((string)body["system_name"] ?? (string)existing?["system_name"]))
                return Error(422, 1, "system_name is required");
            int sid = existing == null ? store.NextId() : (int)existing["system_id"];
            var serials = (body["envoy_serial_numbers"] as JsonArray)?.Select(x => (string)x).ToList();
            if (serials != null)
            {
                var invalid = serials.Where(x => !IsSerial(x)).ToList();
                if (invalid.Count > 0)
                    return Error(422, 4, "invalid serial number", new JsonObject { ["invalids"] = new JsonArray(invalid.Select(x => (JsonNode)x).ToArray()) });
                var dups = serials.Where(x => Envoys.OfType<JsonObject>().Any(e => (string)e["serial_number"] == x && (int)e["system_id"] != sid)).ToList();
                if (dups.Count > 0)
                    return Error(422, 2, "serial number belongs to another system", new JsonObject { ["duplicates"] = new JsonArray(dups.Select(x => (JsonNode)x).ToArray()) });
            }
            var ids = new Dictionary<string, int?>();
            foreach (var role in new[] { "owner", "host" })
            {
                if (!body.ContainsKey(role)) continue;
                var email = (string)body[role];
                var u = Users.OfType<JsonObject>().FirstOrDefault(x => string.Equals((string)x["email"], email, StringComparison.OrdinalIgnoreCase));
                if (email != null && u == null) return Error(422, 10, role + " does not exist");
                ids[role] = (int?)u?["user_id"];
            }
            var s = existing ?? new JsonObject { ["system_id"] = sid, ["stage"] = 1, ["operational"] = false, ["installer"] = user["company_id"]?.DeepClone(), ["allow_public_access"] = false, ["system_type"] = "residential" };
            foreach (var f in new[] { "system_name", "reference", "expected_pcu_count", "address", "is_lease", "grid_profile", "attachment_type", "internet_connection", "pv_model", "interconnect_date" })
                if (body[f] != null) s[f] = body[f].DeepClone();
            foreach (var kv in ids) s[kv.Key + "_id"] = kv.Value;
            s["updated_at"] = Store.Now;
            if (existing == null) Systems.Add(s);
            if (serials != null)
            {
                foreach (var e in Where(Envoys, "system_id", sid).Where(e => !serials.Contains((string)e["serial_number"])).ToList()) Envoys.Remove(e);
                foreach (var sn in serials.Where(x => Find(Envoys, "serial_number", x) == null))
                {
                    var device = store.Map("devices")[sn];
                    Envoys.Add(new JsonObject
                    {
                        ["envoy_id"] = store.NextId(), ["system_id"] = sid, ["serial_number"] = sn,
                        ["part_number"] = (string)device?["part_number"] ?? "800-00550-r03", ["status"] = "normal",
                        ["name"] = "Envoy " + sn, ["last_report_at"] = null
                    });
                }
            }
            return Json(existing == null ? 201 : 200, SystemJson(s, ""));
        }

        Response SystemUser(Request r, JsonObject s, int userId)
        {
            var u = FindInt(Users, "user_id", userId);
            if (u == null) return Error(404, 10, "user not found");
            var role = Form.Parse(r.BodyText).GetValueOrDefault("role") ?? "owner";
            s[role == "host" ? "host_id" : "owner_id"] = userId;
            s["updated_at"] = Store.Now;
            return Json(200, SystemJson(s, ""));
        }

        Response Nonvoy(Request r, string id)
        {
            var list = store.List("nonvoys");
            var existing = id == null ? null : Find(list, "system_id_ce", id);
            if (id != null && existing == null) return Error(404, 16, "not found");
            var body = BodyJson(r, "nonvoy")?.AsObject();
            if (body == null) return Error(422, 1, "nonvoy data missing");
            var entry = existing ?? new JsonObject { ["system_id_ce"] = "CE" + store.NextId() };
            entry["data"] = body.DeepClone();
            if (existing == null) list.Add(entry);
            return Json(existing == null ? 201 : 200, new JsonObject { ["system_id_ce"] = (string)entry["system_id_ce"] });
        }

        // ---------------------------------------------------------------- Envoys and inverters

        Response SystemEnvoys(Request r, JsonObject s, string[] seg)
        {
            int sid = (int)s["system_id"];
            if (seg.Length == 5)
                return Json(200, new JsonObject { ["system_id"] = sid, ["envoys"] = new JsonArray(Where(Envoys, "system_id", sid).Select(e => e.DeepClone()).ToArray()) });
            var envoy = Where(Envoys, "system_id", sid).FirstOrDefault(e => e["envoy_id"].ToString() == seg[5]);
            if (envoy == null || seg.Length < 7) return Error(404, 16, "Envoy not found");
            int eid = (int)envoy["envoy_id"];
            if (seg[6] == "expected_inverters")
                return Json(200, new JsonObject
                {
                    ["envoy_id"] = eid,
                    ["expected_inverters"] = new JsonArray(Where(Inverters, "envoy_id", eid).Select(i => (JsonNode)new JsonObject
                    { ["serial_num"] = (string)i["serial_num"], ["inverter_id"] = (int)i["inverter_id"], ["part_num"] = (string)i["part_num"] }).ToArray())
                });
            if (seg[6] == "verified_inverters" && r.Method == "PUT")
            {
                var serials = BodyJson(r, "serial_nums")?.AsArray().Select(x => (string)x).ToList() ?? new List<string>();
                foreach (var sn in serials)
                {
                    var inv = Find(Inverters, "serial_num", sn);
                    if (inv == null) Inverters.Add(inv = new JsonObject { ["inverter_id"] = store.NextId(), ["serial_num"] = sn, ["part_num"] = "800-00103-r05" });
                    inv["system_id"] = sid;
                    inv["envoy_id"] = eid;
                    inv["verified"] = true;
                }
                s["updated_at"] = Store.Now;
                return Json(200, new JsonObject { ["envoy_id"] = eid, ["verified_inverters"] = new JsonArray(serials.Select(x => (JsonNode)x).ToArray()) });
            }
            return Error(404, 16, "no such call");
        }

        // ---------------------------------------------------------------- PV arrays

        JsonObject ArrayJson(JsonObject a)
        {
            var o = new JsonObject();
            foreach (var f in new[] { "array_id", "label", "azimuth", "tilt", "x", "y", "updated_at", "provisioned_envoy" }) o[f] = a[f]?.DeepClone();
            o["uri"] = "/api/v2/systems/" + a["system_id"] + "/arrays/" + a["array_id"];
            o["reporting_envoys"] = a["provisioned_envoy"] == null ? new JsonArray() : new JsonArray((string)a["provisioned_envoy"]);
            var modules = new JsonArray();
            foreach (var mod in (a["modules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var mo = new JsonObject { ["module_id"] = mod["module_id"]?.DeepClone(), ["x"] = mod["x"]?.DeepClone(), ["y"] = mod["y"]?.DeepClone(), ["rotation"] = mod["rotation"]?.DeepClone() };
                var inv = mod["inverter_id"] == null ? null : FindInt(Inverters, "inverter_id", (int)mod["inverter_id"]);
                if (inv != null)
                {
                    mo["serial_num"] = (string)inv["pv_module_serial_num"] ?? (string)inv["serial_num"];
                    mo["inverter"] = new JsonObject { ["serial_num"] = (string)inv["serial_num"], ["inverter_id"] = (int)inv["inverter_id"] };
                    if (inv["ac_module_serial_num"] != null) mo["ac_module"] = new JsonObject { ["serial_num"] = (string)inv["ac_module_serial_num"] };
                }
                modules.Add(mo);
            }
            var xs = modules.Select(x => (int?)x["x"] ?? 0).DefaultIfEmpty(0).ToList();
            var ys = modules.Select(x => (int?)x["y"] ?? 0).DefaultIfEmpty(0).ToList();
            o["extents"] = new JsonObject { ["x_min"] = xs.Min(), ["x_max"] = xs.Max(), ["y_min"] = ys.Min(), ["y_max"] = ys.Max() };
            o["modules"] = modules;
            return o;
        }

        JsonArray Unassigned(int sid)
        {
            var used = Where(Arrays, "system_id", sid).SelectMany(a => (a["modules"] as JsonArray ?? new JsonArray()).Select(mm => (int?)mm["inverter_id"])).ToHashSet();
            return new JsonArray(Where(Inverters, "system_id", sid).Where(i => !used.Contains((int)i["inverter_id"])).Select(i => (JsonNode)new JsonObject
            {
                ["inverter_serial_num"] = (string)i["serial_num"], ["ac_module_serial_num"] = (string)i["ac_module_serial_num"], ["pv_module_serial_num"] = (string)i["pv_module_serial_num"]
            }).ToArray());
        }

        Response ArraysCall(Request r, JsonObject s, int aid)
        {
            int sid = (int)s["system_id"];
            if (aid == 0 && r.Method == "GET")
                return Json(200, new JsonObject
                {
                    ["system_id"] = sid,
                    ["arrays"] = new JsonArray(Where(Arrays, "system_id", sid).Select(a => { var o = ArrayJson(a); o.Remove("modules"); o.Remove("extents"); return (JsonNode)o; }).ToArray()),
                    ["unassigned"] = Unassigned(sid)
                });
            var a = aid == 0 ? null : Where(Arrays, "system_id", sid).FirstOrDefault(x => (int)x["array_id"] == aid);
            if (aid != 0 && a == null) return Error(404, 16, "array not found");
            if (r.Method == "GET") return Json(200, ArrayJson(a));
            if (r.Method == "DELETE") { Arrays.Remove(a); s["updated_at"] = Store.Now; return Json(200, new JsonObject()); }

            var body = BodyJson(r, "array")?.AsObject();
            if (body == null) return Error(422, 1, "array data missing");
            var modules = new JsonArray();
            var dups = new List<string>();
            foreach (var mod in (body["modules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var m = new JsonObject { ["module_id"] = (int?)mod["module_id"] is int id && id != 0 ? id : store.NextId(), ["x"] = (int?)mod["x"] ?? 0, ["y"] = (int?)mod["y"] ?? 0, ["rotation"] = (int?)mod["rotation"] ?? 0 };
                var sn = (string)mod["inverter"]?["serial_num"];
                if (sn != null)
                {
                    var inv = Find(Inverters, "serial_num", sn);
                    if (inv != null && (int?)inv["system_id"] != sid) { dups.Add(sn); continue; }
                    if (inv == null)
                    {
                        var envoy = Find(Envoys, "serial_number", (string)body["provisioned_envoy"]);
                        Inverters.Add(inv = new JsonObject { ["inverter_id"] = store.NextId(), ["system_id"] = sid, ["envoy_id"] = envoy?["envoy_id"]?.DeepClone(), ["serial_num"] = sn, ["part_num"] = "800-00103-r05" });
                    }
                    m["inverter_id"] = (int)inv["inverter_id"];
                }
                modules.Add(m);
            }
            if (dups.Count > 0) return Error(422, 2, "serial number belongs to another system", new JsonObject { ["duplicates"] = new JsonArray(dups.Select(x => (JsonNode)x).ToArray()) });
            if (a == null) Arrays.Add(a = new JsonObject { ["array_id"] = store.NextId(), ["system_id"] = sid });
            foreach (var f in new[] { "label", "azimuth", "tilt", "x", "y", "provisioned_envoy" }) if (body[f] != null) a[f] = body[f].DeepClone();
            a["azimuth"] = int.TryParse(a["azimuth"]?.ToString(), out var az) ? az : 0;
            a["modules"] = modules;
            a["updated_at"] = Store.Now;
            s["updated_at"] = Store.Now;
            return Json(aid == 0 ? 201 : 200, ArrayJson(a));
        }

        // ---------------------------------------------------------------- battery arrays (at most one per system)

        JsonObject BatteryArrayJson(JsonObject a)
        {
            var o = (JsonObject)a.DeepClone();
            o.Remove("system_id");
            o["reporting_envoys"] = a["provisioned_envoy"] == null ? new JsonArray() : new JsonArray((string)a["provisioned_envoy"]);
            return o;
        }

        Response BatteryArraysCall(Request r, JsonObject s, int id)
        {
            int sid = (int)s["system_id"];
            var mine = Where(BatteryArrays, "system_id", sid).ToList();
            if (id == 0 && r.Method == "GET")
            {
                var placed = mine.SelectMany(a => a["modules"].AsArray().Select(mm => (string)mm["serial_num"])).ToHashSet();
                return Json(200, new JsonObject
                {
                    ["system_id"] = sid,
                    ["battery_arrays"] = new JsonArray(mine.Select(a => (JsonNode)BatteryArrayJson(a)).ToArray()),
                    ["unassigned"] = new JsonArray(Where(Batteries, "system_id", sid).Select(b => (string)b["serial_num"]).Where(x => !placed.Contains(x)).Select(x => (JsonNode)x).ToArray())
                });
            }
            var a = id == 0 ? null : mine.FirstOrDefault(x => (int)x["battery_array_id"] == id);
            if (id != 0 && a == null) return Error(404, 16, "battery array not found");
            if (r.Method == "GET") return Json(200, BatteryArrayJson(a));
            if (r.Method == "DELETE") { BatteryArrays.Remove(a); return Json(200, new JsonObject()); }
            if (a == null && mine.Count > 0) return Error(422, 19, "a system has at most one battery array");
            var body = BodyJson(r, "battery_array")?.AsObject();
            if (body == null) return Error(422, 1, "battery array data missing");
            var modules = new JsonArray();
            foreach (var mod in (body["modules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var sn = (string)mod["serial_num"];
                if (sn != null && Find(Batteries, "serial_num", sn) == null) Batteries.Add(new JsonObject { ["serial_num"] = sn, ["system_id"] = sid });
                modules.Add(new JsonObject { ["module_id"] = (int?)mod["module_id"] is int mid && mid != 0 ? mid : store.NextId(), ["serial_num"] = sn, ["top"] = (int?)mod["top"] ?? 0, ["left"] = (int?)mod["left"] ?? 0 });
            }
            if (a == null) BatteryArrays.Add(a = new JsonObject { ["battery_array_id"] = store.NextId(), ["system_id"] = sid });
            foreach (var f in new[] { "label", "provisioned_envoy", "top", "left" }) if (body[f] != null) a[f] = body[f].DeepClone();
            a["modules"] = modules;
            a["updated_at"] = Store.Now;
            return Json(id == 0 ? 201 : 200, BatteryArrayJson(a));
        }

        // ---------------------------------------------------------------- NSRs

        Response NsrCall(Request r, JsonObject s, string sn)
        {
            int sid = (int)s["system_id"];
            if (sn == null)
                return Json(200, new JsonArray(Where(Nsrs, "system_id", sid).Select(n => (JsonNode)new JsonObject
                { ["serial_num"] = (string)n["serial_num"], ["part_num"] = (string)n["part_num"], ["prov_envoy_id"] = (int?)n["prov_envoy_id"] ?? 0 }).ToArray()));
            var existing = Find(Nsrs, "serial_num", sn);
            if (r.Method == "DELETE")
            {
                if (existing == null || (int)existing["system_id"] != sid) return Error(404, 16, "NSR not found", new JsonObject { ["serial_num"] = sn });
                Nsrs.Remove(existing);
                return Json(200, new JsonObject());
            }
            if (r.Method != "PUT") return Error(404, 16, "no such call");
            if (!IsSerial(sn)) return Error(422, 19, "invalid serial number", new JsonObject { ["serial_num"] = sn });
            if (existing != null && (int)existing["system_id"] != sid && r.Query.GetValueOrDefault("skip_in_use") != "true")
                return Error(422, 17, "NSR in use in another system", new JsonObject { ["serial_num"] = sn });
            var body = BodyJson(r, "nsr")?.AsObject() ?? new JsonObject();
            if (existing == null) Nsrs.Add(existing = new JsonObject { ["serial_num"] = sn });
            existing["system_id"] = sid;
            existing["part_num"] = (string)body["part_num"] ?? "800-00595-r03";
            existing["prov_envoy_id"] = (int?)body["prov_envoy_id"] ?? 0;
            return Json(200, new JsonObject { ["serial_num"] = sn, ["part_num"] = (string)existing["part_num"], ["prov_envoy_id"] = (int)existing["prov_envoy_id"] });
        }

        // ---------------------------------------------------------------- replacements

        JsonObject SystemNamed(int? sid)
        {
            var s = sid == null ? null : FindInt(Systems, "system_id", sid.Value);
            return new JsonObject { ["name"] = (string)s?["system_name"], ["location"] = (string)s?["address"]?["city"] };
        }

        Response ReplaceEnvoy(Request r, JsonObject user)
        {
            var body = BodyJson(r, "replacement")?.AsObject() ?? new JsonObject();
            string oldSn = (string)body["old_serial_num"], newSn = (string)body["new_serial_num"];
            var ids = new JsonObject { ["serial_num"] = oldSn, ["old_serial_num"] = oldSn, ["new_serial_num"] = newSn };
            if (Replacements.OfType<JsonObject>().Any(x => (string)x["old_serial_num"] == oldSn && (string)x["kind"] == "envoy"))
                return Error(422, 18, "replacement already requested", ids);
            var envoy = Find(Envoys, "serial_number", oldSn);
            if (envoy == null || Visible(user, (int)envoy["system_id"]) == null) return Error(404, 16, "Envoy not found", ids);
            if (!IsSerial(newSn) || newSn == oldSn) return Error(422, 19, "new serial number is not valid", ids);
            var inUse = Find(Envoys, "serial_number", newSn);
            if (inUse != null) { ids["system"] = SystemNamed((int)inUse["system_id"]); ids["serial_num"] = newSn; return Error(422, 17, "new Envoy is in use", ids); }
            envoy["serial_number"] = newSn;
            envoy["name"] = "Envoy " + newSn;
            var s = FindInt(Systems, "system_id", (int)envoy["system_id"]);
            s["updated_at"] = Store.Now;
            foreach (var a in Where(Arrays, "system_id", (int)s["system_id"]).Where(a => (string)a["provisioned_envoy"] == oldSn)) a["provisioned_envoy"] = newSn;
            foreach (var a in Where(BatteryArrays, "system_id", (int)s["system_id"]).Where(a => (string)a["provisioned_envoy"] == oldSn)) a["provisioned_envoy"] = newSn;
            Replacements.Add(new JsonObject { ["kind"] = "envoy", ["system_id"] = (int)s["system_id"], ["old_serial_num"] = oldSn, ["new_serial_num"] = newSn, ["at"] = Store.Now });
            return Json(200, new JsonObject
            {
                ["microinverters"] = Where(Inverters, "envoy_id", (int)envoy["envoy_id"]).Count(),
                ["batteries"] = Where(Batteries, "system_id", (int)s["system_id"]).Count()
            });
        }

        Response ReplaceDevice(Request r, JsonObject s)
        {
            int sid = (int)s["system_id"];
            var body = BodyJson(r, "replacement")?.AsObject() ?? new JsonObject();
            string oldSn = (string)body["old_serial_num"], newSn = (string)body["new_serial_num"];
            var ids = new JsonObject { ["serial_num"] = oldSn, ["old_serial_num"] = oldSn, ["new_serial_num"] = newSn };
            if (Replacements.OfType<JsonObject>().Any(x => (string)x["old_serial_num"] == oldSn && (string)x["kind"] == "device"))
                return Error(422, 18, "replacement already requested", ids);
            var fields = new[] { "serial_num", "ac_module_serial_num", "pv_module_serial_num" };
            JsonObject device = null; string field = null;
            foreach (var inv in Where(Inverters, "system_id", sid))
                foreach (var f in fields)
                    if (device == null && (string)inv[f] == oldSn) { device = inv; field = f; }
            if (device == null) return Error(404, 16, "device not found in this system", ids);
            if (string.IsNullOrEmpty(newSn) || newSn == oldSn) return Error(422, 19, "new serial number is not valid", ids);
            var inUse = Inverters.OfType<JsonObject>().FirstOrDefault(i => fields.Any(f => (string)i[f] == newSn));
            if (inUse != null) { ids["system"] = SystemNamed((int?)inUse["system_id"]); ids["serial_num"] = newSn; return Error(422, 17, "new device is in use", ids); }
            device[field] = newSn;
            s["updated_at"] = Store.Now;
            Replacements.Add(new JsonObject { ["kind"] = "device", ["system_id"] = sid, ["old_serial_num"] = oldSn, ["new_serial_num"] = newSn, ["at"] = Store.Now });
            foreach (var rma in store.List("rmas").OfType<JsonObject>().Where(x => (string)x["site_id"] == sid.ToString()))
            {
                foreach (var rep in rma["replacements"].AsArray().OfType<JsonObject>().Where(x => (string)x["serial_number"] == oldSn)) rep["replaced_by"] = newSn;
                if (rma["replacements"].AsArray().All(x => x["replaced_by"] != null)) rma["status"] = "closed";
            }
            return Json(201, new JsonObject { ["old_serial_num"] = oldSn, ["new_serial_num"] = newSn });
        }

        Response Rmas(Request r, JsonObject user)
        {
            var site = r.Query.GetValueOrDefault("site_id");
            var status = r.Query.GetValueOrDefault("status");
            var list = store.List("rmas").OfType<JsonObject>()
                .Where(x => site == null || (string)x["site_id"] == site)
                .Where(x => int.TryParse((string)x["site_id"], out var sid) && Visible(user, sid) != null)
                .Where(x => status == null || (string)x["status"] == status)
                .Select(x => (JsonNode)new JsonObject
                {
                    ["case_number"] = (string)x["case_number"], ["site_id"] = (string)x["site_id"],
                    ["replacements"] = new JsonArray(x["replacements"].AsArray().Select(rep => (JsonNode)new JsonObject
                    { ["replacement_type"] = (string)rep["replacement_type"], ["serial_number"] = (string)rep["serial_number"] }).ToArray())
                });
            return Json(200, new JsonArray(list.ToArray()));
        }

        // ---------------------------------------------------------------- grid profiles

        Response GridProfiles(Request r, bool withBody)
        {
            var file = Path.Combine(root, "seed", "grid_profiles_package.bin");
            if (!File.Exists(file)) return new Response { Status = 204 };
            var bytes = File.ReadAllBytes(file);
            var etag = "\"" + Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant() + "\"";
            var modified = DateTimeOffset.FromUnixTimeSeconds((long?)store.Root["grid_profiles_modified"] ?? 1767225600);
            var resp = new Response { Status = 200 };
            if (DateTimeOffset.TryParse(r.Header("If-Modified-Since"), out var since) && since >= modified) resp.Status = 304;
            else if (withBody) resp.Body = bytes;
            resp.Headers.Add(new("ETag", etag));
            resp.Headers.Add(new("X-Expected-Entity-Length", bytes.Length.ToString()));
            resp.Headers.Add(new("Last-Modified", modified.ToString("R")));
            if (resp.Status == 200) resp.Headers.Add(new("Content-Type", "application/octet-stream"));
            return resp;
        }

        // ---------------------------------------------------------------- web pages (web.* host, activation checklists)

        Response WebPage(Request r)
        {
            var m = Regex.Match(r.Path, @"/(builder|systems|activations)/(\d+)");
            JsonObject s;
            lock (store) s = m.Success ? FindInt(Systems, "system_id", int.Parse(m.Groups[2].Value)) : null;
            var title = s != null ? System.Net.WebUtility.HtmlEncode((string)s["system_name"]) : "Installer web";
            return Response.Text(200, "<!DOCTYPE html><html><head><title>" + title + "</title></head><body><h1>" + title + "</h1><p>"
                + System.Net.WebUtility.HtmlEncode(r.Path) + "</p></body></html>", "text/html; charset=utf-8");
        }
    }
}
